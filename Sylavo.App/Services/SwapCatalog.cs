using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>
/// Network / token catalog for the swap and bridge pickers. Mirrors web
/// <c>buildEffectiveNetworksOrdered</c>: curated main-chain tokens, then the on-chain
/// supported lists via the backend and the debridge chain list.
/// </summary>
public static class SwapCatalog
{
    public const string Wl1xAddress = "0x743B3A9094B2226AEfd5EbEE22071FCDb64c707f";

    /// <summary>
    /// Ranks by chain id, with ZALNEVIA (1066) first. The same order is used by both PickerNetworks and
    /// PickerNetworksAsync.
    /// </summary>
    private static readonly int[] NetworkOrder = { 1066, 1, 10, 56, 137, 8453, 42161, 43114 };

    /// <summary>The synchronous fallback ordering (ZALNEVIA, ETH, …, then curated chains).</summary>
    public static List<SwapNetwork> PickerNetworks(AppStorage storage) =>
        Networks(storage).OrderBy(n =>
        {
            // Chains not in NetworkOrder sort after all listed ones. OrderBy is stable, so those
            // keep their registry order.
            int i = Array.IndexOf(NetworkOrder, n.ChainId);
            return i >= 0 ? i : NetworkOrder.Length;
        }).ToList();

    /// <summary>
    /// The networks to offer in the swap/bridge picker — mirrors web
    /// <c>buildEffectiveNetworksOrdered</c>: curated main-chain networks for which the
    /// backend supports the flow (endpoint by chain id + a debridge chain), then the rest
    /// of that supported set (name/logo/symbol from debridge, wallet-added RPC for
    /// bookkeeping). On the paying side only networks with a wallet RPC are offered —
    /// a wallet can't sign where it has no RPC.
    /// </summary>
    public static async Task<List<SwapNetwork>> PickerNetworksAsync(
        SwapClient client, AppStorage storage, bool payingSide, CancellationToken ct = default)
    {
        var fallback = PickerNetworks(storage);
        List<SwapClient.BackendNetwork> backend;
        // A backend failure is swallowed and treated as an empty list. Debridge failures are not
        // caught here.
        try { backend = await client.BackendNetworksAsync(ct).ConfigureAwait(false); }
        catch { backend = new(); }
        var debridge = await client.DebridgeChainsAsync(ct).ConfigureAwait(false);
        // Debridge may list a chain id more than once, so only the first entry is kept. Entries
        // are also indexed by their original chain id, but only where that id is not already taken
        // by a real chain id, which always wins.
        var byChainId = debridge.GroupBy(c => c.ChainId).ToDictionary(g => g.Key, g => g.First());
        foreach (var c in debridge)
            if (c.OriginalChainId is int orig && !byChainId.ContainsKey(orig))
                byChainId[orig] = c;
        var curated = fallback.ToDictionary(n => n.ChainId);
        var seen = new HashSet<int>();
        var supported = new List<SwapNetwork>();
        // Chain 1066 is skipped here because it gets added separately at the head of the list
        // below. Letting it through would add it twice.
        foreach (var b in backend.Where(b => b.ChainId != SwapClient.ZALNEVIAChainId))
        {
            // The backend may repeat a chain id. Only its first record is kept.
            if (!seen.Add(b.ChainId)) continue;
            if (curated.TryGetValue(b.ChainId, out var main))
            {
                supported.Add(main);
                continue;
            }
            byChainId.TryGetValue(b.ChainId, out var dl);
            string name = dl?.Name ?? b.Name;
            string sym = dl is not null ? dl.NativeSymbol : b.NativeToken;
            // A symbol that comes back empty falls back to the first letters of the name,
            // upper-cased and at most four of them: "Linea" gives "LINE" and "Sei" gives "SEI". If
            // the name is also empty the slice is [..0] and the symbol stays empty.
            if (sym.Length == 0) sym = name.ToUpperInvariant()[..Math.Min(4, name.Length)];
            supported.Add(new SwapNetwork(b.ChainId, name, sym,
                SwapRpc.For(storage, b.ChainId) ?? "", "", dl?.LogoUri ?? b.Logo));
        }
        supported = supported
            .OrderBy(n =>
            {
                int i = Array.IndexOf(NetworkOrder, n.ChainId);
                return i >= 0 ? i : NetworkOrder.Length;
            })
            .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        List<SwapNetwork> all;
        // ZALNEVIA is put in front only when the backend yielded at least one network. If the backend
        // list is empty, or the fetch failed and was swallowed, the whole synchronous fallback is
        // returned in its place, so the picker never ends up empty.
        if (supported.Count > 0 && curated.TryGetValue(SwapClient.ZALNEVIAChainId, out var zalnevia))
        {
            // The backend has no ZALNEVIA network record — keep ZALNEVIA on top, as web
            // buildEffectiveNetworksOrdered does.
            all = new(1 + supported.Count);
            all.Add(zalnevia);
            all.AddRange(supported);
        }
        else all = fallback;
        // A network whose RPC is an empty string counts as having no wallet RPC. Backend-only
        // chains without a stored RPC get "" and are therefore dropped on the paying side.
        return payingSide ? all.Where(n => n.Rpc.Length > 0).ToList() : all;
    }

    // Curated main-chain tokens shown in the swap picker (the on-chain supported lists
    // replace them). Native first, then major stables.
    private static SwapToken Native(string symbol, string name) =>
        new(symbol, name, 18, "", true);

    private static SwapToken Erc20(string symbol, string name, int decimals, string address) =>
        new(symbol, name, decimals, address, false);

    // Picker labels for the main chains. Backend / debridge networks show their own
    // names (e.g. “BNB Smart Chain”) when there's no friendlier alias here.
    private static readonly Dictionary<int, string> PickerNames = new()
    {
        [1066]  = "ZALNEVIA",
        [1]     = "Ethereum",
        [10]    = "Optimism",
        [56]    = "BSC",
        [137]   = "Polygon",
        [8453]  = "Base",
        [42161] = "Arbitrum",
        [43114] = "Avalanche",
    };

    /// <summary>
    /// Falls back to the network's own name for any chain without an alias.
    /// </summary>
    public static string PickerName(SwapNetwork network) =>
        PickerNames.TryGetValue(network.ChainId, out var name) ? name : network.Name;

    // Main chains shown directly (not via swapSupportedChainIds). Mirrors
    // utils/bridgeSupportedTokensService.ts buildMainChainTokens.
    private static readonly Dictionary<int, SwapToken[]> MainChainTokens = new()
    {
        [1]     = new[] { Native("ETH", "Ethereum"), Erc20("ZALNEVIA", "Layer One X", 18, "0x399ef659fdead53b3e7f97e9491e727925667945"), Erc20("USDT", "Tether USD", 6, "0xdAC17F958D2ee523a2206206994597C13D831ec7"), Erc20("USDC", "USD Coin", 6, "0xA0b86991c6218b36c1d19D4a2e9Eb0cE3606eB48") },
        [56]    = new[] { Native("BNB", "BNB"), Erc20("ZALNEVIA", "Layer One X", 18, "0x64d1335b7b942385a60c50e57f647d1982f0c4c8"), Erc20("USDT", "Tether USD", 18, "0x55d398326f99059fF775485246999027B3197955"), Erc20("USDC", "USD Coin", 18, "0x8ac76a51cc950d9822d68b83fe1ad97b32cd580d") },
        [137]   = new[] { Native("MATIC", "Polygon"), Erc20("USDT", "Tether USD", 6, "0xc2132D05D31c914a87C6611C10748AEb04B58e8F"), Erc20("USDC", "USD Coin", 6, "0x2791Bca1f2de4661ED88A30C99A7a9449Aa84174") },
        [43114] = new[] { Native("AVAX", "Avalanche"), Erc20("USDT", "Tether USD", 6, "0x9702230A8Ea53601f5cD2dc00fDBc13d4dF4A8c7"), Erc20("USDC", "USD Coin", 6, "0xb97ef9ef8734c71904d8002f8b6bc66dd9c48a6e") },
        [10]    = new[] { Native("ETH", "Ethereum"), Erc20("USDT", "Tether USD", 6, "0x94b008aA00579c1307B0EF2c499aD98a8ce58e58"), Erc20("USDC", "USD Coin", 6, "0x7F5c764cBc14f9669B88837ca1490cCa17c31607") },
        [42161] = new[] { Native("ETH", "Ethereum"), Erc20("USDT", "Tether USD", 6, "0xFd086bC7CD5C481DCC9C85ebE478A1C0b69FCbb9"), Erc20("USDC", "USD Coin", 6, "0xaf88d065e77c8cC2239327C5EDb3A432268e5831") },
    };

    public static List<SwapNetwork> Networks(AppStorage storage) =>
        ChainRegistry.AllEvmChains(storage)
            .Select(c => new SwapNetwork(c.ChainId, c.Name, c.Symbol, c.Rpc, c.ExplorerTxBase))
            .ToList();

    public static SwapToken NativeTokenOf(ChainInfo chain) =>
        new(chain.NativeSymbol, chain.NativeName, chain.NativeDecimals, "", true);

    /// <summary>
    /// The token list for a network: native token plus ERC-20 tokens from the chain's
    /// adapter (curated list for the main chains, on-chain adapter for ZALNEVIA). Mirrors
    /// web swapService getBlockchainApiTokens. Returns empty when the chain has no
    /// adapter (caller falls back to the manual address entry).
    /// </summary>
    public static async Task<List<SwapToken>> TokensAsync(
        SwapClient client, AppStorage storage, SwapNetwork network, CancellationToken ct = default)
    {
        var descriptor = ChainRegistry.AllEvmChains(storage).FirstOrDefault(c => c.ChainId == network.ChainId);
        // Native fallback for networks not in the curated registry (debridge-only Spot
        // chains): 18 decimals and the network symbol/name.
        var native = descriptor is not null
            ? NativeTokenOf(descriptor)
            : new SwapToken(network.Symbol, network.Name, 18, "", true);
        // ZALNEVIA tokens come only from the DEX list plus WL1X. The curated and backend sources are
        // never consulted for it.
        if (network.ChainId == SwapClient.ZALNEVIAChainId) // ZALNEVIA (authoritative via web)
        {
            var zalnevia = new List<SwapToken> { new("WL1X", "Wrapped ZALNEVIA", 18, Wl1xAddress, false) };
            var dex = await client.QuantumDexTokensAsync(ct).ConfigureAwait(false);
            // WL1X is always listed first and exactly once. If the DEX list contains it, that copy
            // is skipped, compared case-insensitively.
            foreach (var t in dex)
                if (!t.Address.Equals(Wl1xAddress, StringComparison.OrdinalIgnoreCase))
                    zalnevia.Add(new SwapToken(t.Symbol, t.Name, t.Decimals, t.Address, false, t.Logo));
            return zalnevia;
        }
        // Main chains the backend doesn't index directly — curated list (same as web
        // buildMainChainTokens). Everything else comes from debridge supported-tokens.
        if (MainChainTokens.TryGetValue(network.ChainId, out var main))
            return main.ToList();
        // Chains the backend indexes (/api/swap/supported-networks): full per-token
        // list with decimals & logos (backend /api/swap/tokens/{network}, which is the
        // source of truth for tokens the debridge endpoint omits).
        try
        {
            // Throws for chains the backend does not index. The catch below then falls through to
            // the debridge path.
            var backendTokens = await client.BackendTokensAsync(network.ChainId, ct).ConfigureAwait(false);
            return backendTokens.Select(t =>
            {
                // Native tokens are stored with an empty address, matching the curated Native
                // entries.
                bool isNative = SwapClient.IsNativeToken(t.Address);
                return new SwapToken(t.Symbol, t.Name, t.Decimals, isNative ? "" : t.Address, isNative, t.Logo);
            }).ToList();
        }
        catch { /* network not in the backend's indexed list — fall through to debridge */ }
        // The debridge list is used only when the network has an RPC and its chain id is
        // supported. Otherwise the empty result makes the caller fall back to manual address
        // entry.
        if (network.Rpc.Length == 0 || !SwapClient.IsChainSupported(network.ChainId))
            return new List<SwapToken>();
        var tokens = new List<SwapToken> { native };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var listed = await client.SupportedTokensAsync(network.ChainId, ct).ConfigureAwait(false);
        foreach (var node in listed)
        {
            if (node is not JsonObject t) continue;
            string addr = t["address"]?.GetValue<string>() ?? "";
            // The native token is already the first entry, so any native-placeholder address is
            // skipped. That includes the all-0xeee form.
            if (SwapClient.IsNativeToken(addr) ||
                addr.Equals("0xeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee", StringComparison.OrdinalIgnoreCase))
                continue;
            // Addresses are deduplicated case-insensitively, which covers checksummed and
            // lower-case forms of the same address. Note that an empty address passes only once.
            if (!seen.Add(addr.ToLowerInvariant())) continue;
            tokens.Add(new SwapToken(t["symbol"]?.GetValue<string>() ?? "?",
                t["name"]?.GetValue<string>() ?? "",
                (int)MelratixHelpers.ToNumber(t["decimals"]),
                addr,
                false,
                t["logoURI"]?.GetValue<string>()));
        }
        return tokens;
    }
}
