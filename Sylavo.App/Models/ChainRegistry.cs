/*
 * Builds the network list the app works with: a fixed set of built-in EVM entries plus one Solana
 * entry. Stored per-chain RPC and explorer overrides are applied to the built-ins, and stored
 * custom networks are appended. Storage is read again on every AllEvmChains or FindEvm call, so
 * changes show up without a reload. DefaultFor picks the starting network by account type.
 */
using System.Text.Json.Nodes;
using Sylavo.App.Services;

namespace Sylavo.App.Models;

public sealed record ChainInfo(
    int ChainId,
    string Name,
    string Symbol,
    string Rpc,
    string ExplorerTxBase,
    string NativeName,
    string NativeSymbol,
    int NativeDecimals = 18
)
{
    /// <summary>
    /// Any chain whose id matches the Solana entry's id of 3, a custom network included, reports
    /// false here.
    /// </summary>
    public bool IsEvm => ChainId != ChainRegistry.Solana.ChainId;
}

/// <summary>
/// The app's network list: built-in EVM networks (with RPC/explorer overrides layered
/// on top from the networkRpcOverrides storage) plus custom networks from customNetworks,
/// and Solana for non-EVM accounts.
/// </summary>
public static class ChainRegistry
{
    /// <summary>
    /// Order matters: DefaultFor returns the first entry for every account type except NON-EVM.
    /// Entries given no decimals value use 18.
    /// </summary>
    public static readonly IReadOnlyList<ChainInfo> EvmChains = new[]
    {
        new ChainInfo(1066, "Layer One X", "ZALNEVIA", "https://v2-mainnet-rpc.zalnevia.foundation",
            "https://explorer.l1xapp.com/tx/", "Layer One X", "ZALNEVIA"),
        new ChainInfo(1, "Ethereum", "ETH", "https://eth.drpc.org",
            "https://etherscan.io/tx/", "Ethereum", "ETH"),
        new ChainInfo(137, "Polygon", "MATIC", "https://polygon.drpc.org",
            "https://polygonscan.com/tx/", "Polygon", "MATIC"),
        new ChainInfo(56, "Binance", "BNB", "https://bsc-dataseed.bnbchain.org",
            "https://bscscan.com/tx/", "Binance", "BNB"),
        new ChainInfo(43114, "Avalanche", "AVAX", "https://api.avax.network/ext/bc/C/rpc",
            "https://snowtrace.io/tx/", "Avalanche", "AVAX"),
        new ChainInfo(10, "Optimism", "OP", "https://mainnet.optimism.io/",
            "https://optimistic.etherscan.io/tx/", "Optimism", "OP"),
        new ChainInfo(42161, "Arbitrum One", "ARB", "https://arb1.arbitrum.io/rpc",
            "https://arbiscan.io/tx/", "Ethereum", "ETH"),
        new ChainInfo(8453, "Base", "BASE", "https://mainnet.base.org",
            "https://basescan.org/tx/", "Ethereum", "ETH"),
    };

    /// <summary>
    /// Uses 9 native decimals instead of the default 18.
    /// </summary>
    public static readonly ChainInfo Solana = new(
        3, "Solana", "SOL", "https://api.mainnet-beta.solana.com",
        "https://solana.fm/tx/", "Solana", "SOL", 9
    );

    public static IReadOnlyList<ChainInfo> AllEvmChains(AppStorage storage)
    {
        var overrides = ReadOverrides(storage);
        // An override replaces Rpc and ExplorerTxBase together. ReadOverrides turns a missing
        // field into an empty string, so an override for chain 137 with only rpc set leaves that
        // chain with an empty explorer base.
        var result = EvmChains
            .Select(c => overrides.TryGetValue(c.ChainId, out var o) ? c with { Rpc = o.Rpc, ExplorerTxBase = o.Exploreruri } : c)
            .ToList();
        // Custom networks go after the built-ins without de-duplication. If a custom network
        // reuses a built-in id, FindEvm returns the built-in one because it comes first.
        result.AddRange(ReadCustom(storage));
        return result;
    }

    public static ChainInfo? FindEvm(AppStorage storage, int chainId) =>
        AllEvmChains(storage).FirstOrDefault(c => c.ChainId == chainId);

    /// <summary>
    /// Matching is exact and case-sensitive; any other value returns the first built-in EVM entry.
    /// </summary>
    public static ChainInfo DefaultFor(string accountType) =>
        accountType == "NON-EVM" ? Solana : EvmChains[0];

    private static Dictionary<int, (string Rpc, string Exploreruri)> ReadOverrides(AppStorage storage)
    {
        var result = new Dictionary<int, (string Rpc, string Exploreruri)>();
        // A missing key, or a value that is not a JSON object, yields no overrides.
        if (storage.App.GetNode("networkRpcOverrides") is not JsonObject obj)
        {
            return result;
        }
        foreach (var (key, member) in obj)
        {
            // Members whose key is not an integer chain id, or whose value is not an object, are
            // skipped.
            if (int.TryParse(key, out var chainId) && member is JsonObject m)
            {
                result[chainId] = (
                    m["rpc"]?.GetValue<string>() ?? "",
                    m["exploreruri"]?.GetValue<string>() ?? ""
                );
            }
        }
        return result;
    }

    private static List<ChainInfo> ReadCustom(AppStorage storage)
    {
        var result = new List<ChainInfo>();
        if (storage.App.GetNode("customNetworks") is not JsonArray arr)
        {
            return result;
        }
        foreach (var node in arr.OfType<JsonObject>())
        {
            // The id is read as a JSON number and cast to int, so 137.0 becomes 137; a missing or
            // zero id drops the entry.
            int chainId = (int?)(node["chainId"] as JsonValue)?.GetValue<double>() ?? 0;
            if (chainId == 0)
            {
                continue;
            }
            // The native symbol falls back to the network's own symbol and the native name to an
            // empty string. Decimals are always left at the default 18.
            var native = node["nativeToken"] as JsonObject;
            result.Add(new ChainInfo(
                chainId,
                node["name"]?.GetValue<string>() ?? "Custom",
                node["symbol"]?.GetValue<string>() ?? "",
                node["rpc"]?.GetValue<string>() ?? "",
                node["exploreruri"]?.GetValue<string>() ?? "",
                native?["name"]?.GetValue<string>() ?? "",
                native?["symbol"]?.GetValue<string>() ?? node["symbol"]?.GetValue<string>() ?? ""
            ));
        }
        return result;
    }
}
