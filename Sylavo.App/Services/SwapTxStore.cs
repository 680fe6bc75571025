/*
 * Resolves an RPC URL for an EVM chain and keeps a local swap history as a JSON array under the
 * "transactions" storage key. SwapRpc.For asks the chain registry first and uses its own table
 * only when the registry gives no URL. SwapTxStore.Save puts a new swap row at the front and trims
 * older swap rows to a cap while keeping other entries. Confirm rereads the array, marks the first
 * matching swap confirmed and writes it back.
 */
using System.Globalization;
using System.Text.Json.Nodes;

using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>Per-chain EVM RPC lookup: the chain registry's URL first, else a
/// built-in table for chains the registry may lack an RPC for.
/// </summary>
public static class SwapRpc {
    public static string? For(AppStorage storage, int chainId) {
        // With no matching chain, or a null or empty Rpc, execution falls through to the built-in
        // table.
        var url = ChainRegistry.AllEvmChains(storage).FirstOrDefault(c => c.ChainId == chainId)?.Rpc;
        if (!string.IsNullOrEmpty(url)) return url;
        // Returns null when neither source knows the chain id.
        return Extra.GetValueOrDefault(chainId);
    }

    /// <summary>
    /// Consulted only after the registry, so an entry here never overrides a registry URL.
    /// </summary>
    private static readonly Dictionary<int, string> Extra = new() {
        [25] = "https://evm.cronos.org", [100_000_019] = "https://evm.cronos.org",
        [4663] = "https://rpc.mainnet.chain.robinhood.com", [5042] = "https://rpc.mainnet.arc.io",
        [59144] = "https://rpc.linea.build", [100_000_013] = "https://mainnet.storyrpc.io",
        [100_000_022] = "https://rpc.hyperliquid.xyz/evm", [100_000_029] = "https://sentry.evm-rpc.injective.network",
        [100_000_030] = "https://rpc.monad.xyz", [100_000_031] = "https://mainnet.megaeth.com/rpc",
    };

    /// <summary>Public fallback RPC URLs per chain.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string[]> Fallbacks = new Dictionary<int, string[]> {
        // Ethereum
        [1] = [
            "https://ethereum-rpc.publicnode.com",
        ],
        // Optimism
        [10] = [
            "https://optimism-rpc.publicnode.com",
        ],
        // BSC
        [56] = [
            "https://bsc-rpc.publicnode.com",
            "https://binance.llamarpc.com",
        ],
        // Polygon
        [137] = [
            "https://polygon-bor-rpc.publicnode.com",
        ],
        // Base
        [8453] = [
            "https://base-rpc.publicnode.com",
        ],
        // Arbitrum One
        [42161] = [
            "https://arbitrum-one-rpc.publicnode.com",
        ],
        // Avalanche C-Chain
        [43114] = [
            "https://avalanche-c-chain-rpc.publicnode.com",
        ],
        // Cronos (both chain ids)
        [25] = [
            "https://cronos-evm-rpc.publicnode.com",
        ],
        [100_000_019] = [
            "https://cronos-evm-rpc.publicnode.com",
        ],
        // Robinhood Chain
        [4663] = [
            "https://robinhood.drpc.org",
        ],
        // Arc Mainnet
        [5042] = [
            "https://rpc.drpc.mainnet.arc.io",
        ],
        // Linea
        [59144] = [
            "https://linea-rpc.publicnode.com",
        ],
        // Story
        [100_000_013] = [
            "https://mainnet.datarpc.io",
        ],
        // HyperEVM
        [100_000_022] = [
            "https://hyperliquid.drpc.org",
        ],
        // Injective EVM
        [100_000_029] = [
            "https://injectiveevm-rpc.polkachu.com",
        ],
        // Monad
        [100_000_030] = [
            "https://monad-mainnet.drpc.org",
        ],
        // MegaETH
        [100_000_031] = [
            "https://megaeth.drpc.org",
        ],
    };
}

/// <summary>Local swap history kept under the app's "transactions" key. Cross-chain
/// swaps are stored as pending until confirmed by order id or hash; other swaps are
/// stored as confirmed.
/// </summary>
public sealed class SwapTxStore(AppStorage storage) {
    /// <summary>
    /// Caps only rows whose type is "swap"; other rows are kept without limit.
    /// </summary>
    private const int MaxSwaps = 40;

    /// <summary>
    /// A missing or non-array node yields a fresh empty array, which the next Write stores in its
    /// place.
    /// </summary>
    private JsonArray Read() => storage.App.GetNode("transactions") as JsonArray ?? [];
    private void Write(JsonArray all) => storage.App.SetJson("transactions", all.ToJsonString());

    public void Save(SwapExecution result, SwapNetwork fromChain, SwapToken fromToken, string fromAmount,
                     SwapNetwork toChain, SwapToken toToken, string toAmount, string wallet) {
        // The id comes from the hash alone, and nothing removes an earlier row with the same hash,
        // so saving one hash twice leaves two rows.
        var row = new JsonObject {
            ["id"] = "swap-" + result.Hash, ["hash"] = result.Hash,
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["source"] = "app", ["type"] = "swap", ["swapType"] = result.Type.ToString(),
            ["networkType"] = fromChain.ChainId == SwapClient.ZALNEVIAChainId ? "ZALNEVIA" : "EVM", ["from"] = wallet,
            ["chainId"] = fromChain.ChainId.ToString(CultureInfo.InvariantCulture),
            ["txStatus"] = result.Type == SwapType.DebridgeCrossChain ? "pending" : "confirmed",
            ["fromSymbol"] = fromToken.Symbol, ["fromAmount"] = fromAmount, ["fromChainId"] = fromChain.ChainId,
            ["toSymbol"] = toToken.Symbol, ["toAmount"] = toAmount, ["toChainId"] = toChain.ChainId,
            ["orderId"] = result.OrderId,
        };
        var all = Read();
        var kept = new JsonArray { row }; // newest first, at most MaxSwaps swaps kept
        // Starts at 1 because the new row counts. With 40 swaps stored, the new row and the 39
        // newest old swaps are kept, and the oldest is dropped.
        var swaps = 1;
        foreach (var n in all) {
            if (n is JsonObject o && o["type"]?.GetValue<string>() == "swap") {
                // Older swaps past the cap are skipped, but non-swap rows after them are still
                // copied.
                if (swaps >= MaxSwaps) continue;
                swaps++;
            }
            // A JsonNode can have only one parent, and n still belongs to all, so it is cloned
            // before being added. Null entries stay as nulls.
            kept.Add(n?.DeepClone());
        }
        Write(kept);
    }

    public void Confirm(string key) {
        var all = Read();
        // Only the first swap whose orderId or hash equals key is updated. If none matches,
        // nothing is written.
        foreach (var o in all.OfType<JsonObject>())
            if (o["type"]?.GetValue<string>() == "swap"
                && (o["orderId"]?.GetValue<string>() == key || o["hash"]?.GetValue<string>() == key)) {
                // o is a live node of all, so writing all saves the change.
                o["txStatus"] = "confirmed";
                Write(all);
                return;
            }
    }
}
