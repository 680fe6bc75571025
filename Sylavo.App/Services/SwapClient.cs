/*
 * Works out which swap route a pair of chain ids needs and fetches the chain, network and token
 * lists that back each route, from deBridge and from the ZALNEVIA swap backend. It also builds
 * deBridge quote, transaction and order-status requests. Chain, network and token lists are kept
 * in static caches shared by all instances and refreshed after ListTtl. The backend numbers some
 * chains differently, so ids are translated both ways through two maps. Every request goes through
 * GetAsync, which throws on a non-success status. The backend list methods and the quote and
 * transaction methods let that exception propagate, while the other lookups catch it and return an
 * empty list or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>
/// Swap routing and lookups against the deBridge DLN API and the ZALNEVIA swap backend.
/// </summary>
public sealed class SwapClient
{
    /// <summary>
    /// Every deBridge request path below is appended to this base.
    /// </summary>
    public const string DebridgeBase = "https://dln.debridge.finance/v1.0";
    /// <summary>
    /// Used as the canonical native-coin address: IsNativeToken compares lowercased input against
    /// it, and BackendTokensAsync substitutes it for missing token addresses.
    /// </summary>
    public const string NativeTokenAddress = "0x0000000000000000000000000000000000000000";
    /// <summary>
    /// Detect sends any pair with this id on either side to the ZALNEVIA swap types.
    /// </summary>
    public const int ZALNEVIAChainId = 1066;
    public const double DefaultSlippage = 1d;
    public const string ZALNEVIAApiBase = "https://v2-api.l1xapp.com";

    /// <summary>
    /// IsChainSupported uses this set only until a deBridge chain list has been cached; after that
    /// the cached list replaces it entirely.
    /// </summary>
    public static readonly IReadOnlySet<int> SupportedChains = new HashSet<int> { 1, 56, 137, 43114, 42161, 10, 8453 };

    /// <summary>
    /// Shared lifetime for all three caches; an entry older than this is fetched again on the next
    /// call.
    /// </summary>
    private static readonly TimeSpan ListTtl = TimeSpan.FromMinutes(10L);

    // The backend and deBridge disagree on some chain ids.
    private static readonly Dictionary<int, int> DebridgeIdByBackendId = new() { [25] = 100000019 };
    /// <summary>
    /// The inverse of the map above, applied by ToBackendChainId before querying backend tokens; a
    /// pair added to one map must also be added to the other.
    /// </summary>
    private static readonly Dictionary<int, int> BackendIdByDebridgeId = new() { [100000019] = 25 };

    /// <summary>
    /// Null until the first fetch that yields at least one chain; the timestamp drives the ListTtl
    /// check.
    /// </summary>
    private static (List<DebridgeChain> Chains, DateTime Fetched)? debridgeChains;
    private static (List<BackendNetwork> Networks, DateTime Fetched)? backendNetworks;
    /// <summary>
    /// Keyed by the chain id the caller passed in, not the translated backend id, and guarded by
    /// locking the dictionary itself.
    /// </summary>
    private static readonly Dictionary<int, (List<BackendToken> Tokens, DateTime Fetched)> backendTokens = new();

    public sealed record DebridgeChain(int ChainId, int? OriginalChainId, string Name, string NativeSymbol, string? LogoUri);

    public sealed record BackendNetwork(int ChainId, string? Logo, string Name, string NativeToken, string Symbol);

    public sealed record BackendToken(string Address, int Decimals, string? Logo, string Name, string Symbol);

    // ---------- Chains ----------
    public static bool IsChainSupported(int chainId)
    {
        // Example: before any fetch, 56 is in SupportedChains, so the result is true; once a list
        // is cached, a chain missing from it is reported unsupported, however old the cache is.
        if (debridgeChains is not { } cached) return SupportedChains.Contains(chainId);
        return cached.Chains.Any(c => c.ChainId == chainId);
    }

    public async Task<List<DebridgeChain>> DebridgeChainsAsync(CancellationToken ct = default)
    {
        if (debridgeChains is { } cached && DateTime.UtcNow - cached.Fetched < ListTtl)
            return cached.Chains;

        try
        {
            var root = await GetAsync(DebridgeBase + "/supported-chains-info", ct).ConfigureAwait(false);
            var chainsNode = root?["chains"];
            // The chains field may be an array or an object of chain objects; both are flattened,
            // and any other shape gives an empty list.
            IEnumerable<JsonObject> items = chainsNode switch
            {
                JsonArray arr => arr.OfType<JsonObject>(),
                JsonObject obj => obj.Select(p => p.Value).OfType<JsonObject>(),
                _ => Array.Empty<JsonObject>()
            };

            var chains = items.Select(c =>
            {
                // Entries whose chainId reads as zero or less are dropped by the filter after the
                // projection.
                int chainId = (int)MelratixHelpers.ToNumber(c["chainId"]);
                int? originalChainId = c["originalChainId"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
                    ? (int)MelratixHelpers.ToNumber(v)
                    : null;
                string name = c["chainName"]?.ToString() ?? "";
                string nativeSymbol = c["nativeToken"]?["symbol"]?.ToString() ?? "";
                string? logo = c["logoURI"]?.ToString();
                return new DebridgeChain(chainId, originalChainId, name, nativeSymbol,
                                         string.IsNullOrEmpty(logo) ? null : logo);
            }).Where(c => c.ChainId > 0).ToList();

            // An empty result is returned but not cached, so the next call tries the request
            // again.
            if (chains.Count > 0)
                debridgeChains = (chains, DateTime.UtcNow);
            return chains;
        }
        catch
        {
            // Any failure, cancellation included, falls back to the last cached list even if it is
            // stale, or to an empty list.
            return debridgeChains?.Chains ?? new List<DebridgeChain>();
        }
    }

    /// <summary>
    /// Example: 100000019 becomes 25; an unmapped id such as 1 is returned as is.
    /// </summary>
    public static int ToBackendChainId(int chainId) =>
        BackendIdByDebridgeId.GetValueOrDefault(chainId, chainId);

    // ---------- ZALNEVIA swap backend ----------
    public async Task<List<BackendNetwork>> BackendNetworksAsync(CancellationToken ct = default)
    {
        if (backendNetworks is { } cached && DateTime.UtcNow - cached.Fetched < ListTtl)
            return cached.Networks;

        var root = await GetAsync(ZALNEVIAApiBase + "/api/v2/wl1x-swap/zalnevia_getSupportedNetworks", ct).ConfigureAwait(false);
        // Unlike the deBridge chain list, there is no stale fallback here: a failed request or a
        // payload that is not a success with a data array throws.
        if (root?["status"]?.ToString() != "success" || root["data"] is not JsonArray data)
            throw new InvalidOperationException("WL1XApi supported networks unavailable");

        var networks = data.OfType<JsonObject>().Select(n =>
        {
            int backendId = (int)MelratixHelpers.ToNumber(n["chainId"]);
            // Example: backend id 25 is stored as 100000019.
            int chainId = DebridgeIdByBackendId.GetValueOrDefault(backendId, backendId);
            string? logo = n["logo"]?.ToString();
            string? name = n["name"]?.ToString();
            // The name falls back to the symbol, and only when the symbol is absent to the backend
            // id as invariant text.
            string displayName = string.IsNullOrEmpty(name)
                ? n["symbol"]?.ToString() ?? backendId.ToString(CultureInfo.InvariantCulture)
                : name;
            return new BackendNetwork(chainId, string.IsNullOrEmpty(logo) ? null : logo, displayName,
                                      n["nativeToken"]?.ToString() ?? "", n["symbol"]?.ToString() ?? "");
        }).Where(n => n.ChainId > 0).ToList();

        // An empty list is cached too, unlike in DebridgeChainsAsync.
        backendNetworks = (networks, DateTime.UtcNow);
        return networks;
    }

    public async Task<List<BackendToken>> BackendTokensAsync(int chainId, CancellationToken ct = default)
    {
        // The lock covers only dictionary access, because an await cannot sit inside a lock; two
        // concurrent misses for one chain both fetch, and the later write wins.
        lock (backendTokens)
            if (backendTokens.TryGetValue(chainId, out var cached) && DateTime.UtcNow - cached.Fetched < ListTtl)
                return cached.Tokens;

        var root = await GetAsync(
            $"{ZALNEVIAApiBase}/api/v2/wl1x-swap/zalnevia_getSupportedTokens?chainId={ToBackendChainId(chainId)}", ct).ConfigureAwait(false);
        if (root?["status"]?.ToString() != "success" || root["data"]?["tokens"] is not JsonArray data)
            throw new InvalidOperationException("WL1XApi supported tokens unavailable");

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var tokens = new List<BackendToken>();
        foreach (var t in data.OfType<JsonObject>())
        {
            string? rawAddress = t["address"]?.ToString();
            // A missing or empty address becomes NativeTokenAddress. Lowercasing makes duplicates
            // that differ only in case collapse to the first occurrence.
            string address = (string.IsNullOrEmpty(rawAddress) ? NativeTokenAddress : rawAddress).ToLowerInvariant();
            if (!seen.Add(address)) continue;

            // There is no default for missing decimals here, unlike QuantumDexTokensAsync.
            int decimals = (int)MelratixHelpers.ToNumber(t["decimals"]);
            string? logo = t["logo"]?.ToString();
            string? name = t["name"]?.ToString();
            tokens.Add(new BackendToken(address, decimals, string.IsNullOrEmpty(logo) ? null : logo,
                                        string.IsNullOrEmpty(name) ? t["symbol"]?.ToString() ?? "" : name,
                                        t["symbol"]?.ToString() ?? ""));
        }

        lock (backendTokens)
            backendTokens[chainId] = (tokens, DateTime.UtcNow);
        return tokens;
    }

    // ---------- Token helpers ----------
    public static bool IsNativeToken(string address)
    {
        // A null or empty address counts as native.
        if (string.IsNullOrEmpty(address)) return true;
        return address.ToLowerInvariant() is NativeTokenAddress or "" or "0x";
    }

    /// <summary>
    /// Every address that is not native needs approval.
    /// </summary>
    public static bool RequiresApproval(string tokenAddress) => !IsNativeToken(tokenAddress);

    public static string ToDebridgeTokenAddress(Token token)
    {
        // Returns the address unchanged, case kept, unless the token is flagged native or its
        // address reads as native.
        if (!token.IsNative && !IsNativeToken(token.TokenAddress)) return token.TokenAddress;
        return NativeTokenAddress;
    }

    /// <summary>
    /// Examples: (1066, 1) gives Wl1xSwap; (1066, 1066) gives ZALNEVIAQuantumDex; (1, 56) gives
    /// DebridgeCrossChain; (1, 1) gives DebridgeSameChain; an id unknown to the support check gives
    /// Unsupported.
    /// </summary>
    public static SwapType Detect(int fromChainId, int toChainId)
    {
        bool fromZALNEVIA = fromChainId == ZALNEVIAChainId;
        bool toZALNEVIA = toChainId == ZALNEVIAChainId;
        // ZALNEVIA legs are routed before the deBridge support check, so ZALNEVIA never needs to appear in
        // SupportedChains or the deBridge list.
        if (fromZALNEVIA || toZALNEVIA)
            return fromZALNEVIA && toZALNEVIA ? SwapType.ZALNEVIAQuantumDex : SwapType.Wl1xSwap;
        if (!IsChainSupported(fromChainId) || !IsChainSupported(toChainId))
            return SwapType.Unsupported;
        return fromChainId != toChainId ? SwapType.DebridgeCrossChain : SwapType.DebridgeSameChain;
    }

    // ---------- ZALNEVIA quantum dex ----------
    public async Task<List<(string Symbol, string Name, int Decimals, string Address, string? Logo)>> QuantumDexTokensAsync(
        CancellationToken ct = default)
    {
        // Any failure, including a non-string status that makes GetValue throw, leaves this list
        // empty.
        var result = new List<(string Symbol, string Name, int Decimals, string Address, string? Logo)>();
        try
        {
            var root = await GetAsync(
                ZALNEVIAApiBase + "/api/v2/quantum-pools/zalnevia_fetchMultiSwapTokens?page=1&limit=100&version=2&search=&categoryId=0",
                ct).ConfigureAwait(false);
            if (root?["status"]?.GetValue<string>() != "success" || root["data"] is not JsonObject data)
                return result;

            // Duplicates are compared case-insensitively, and the first occurrence wins, so
            // popularTokens take precedence over activeTokens and tokens.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in ObjectsOf(data["popularTokens"]).Concat(ObjectsOf(data["activeTokens"])).Concat(ObjectsOf(data["tokens"])))
            {
                string address = t["tokenAddress"]?.ToString() ?? "";
                if (address.Length == 0 || !seen.Add(address)) continue;

                string symbol = t["symbol"]?.ToString() ?? "";
                int decimals = (int)MelratixHelpers.ToNumber(t["decimals"]);
                string? name = t["name"]?.ToString();
                // The logo is taken from image, then logo, then logoURI.
                string? logo = t["image"]?.ToString() ?? t["logo"]?.ToString() ?? t["logoURI"]?.ToString();
                // Decimals of zero or missing default to 18, and an empty name falls back to the
                // symbol.
                result.Add((symbol, string.IsNullOrEmpty(name) ? symbol : name, decimals > 0 ? decimals : 18, address, logo));
            }
        }
        catch { }
        return result;
    }

    internal static IEnumerable<JsonObject> ObjectsOf(JsonNode? value)
    {
        // Accepts either a bare array or an object that wraps its array in a data field.
        if (value is JsonArray arr) return arr.OfType<JsonObject>();
        if (value is JsonObject obj && obj["data"] is JsonArray inner) return inner.OfType<JsonObject>();
        return Array.Empty<JsonObject>();
    }

    // ---------- HTTP ----------
    private static async Task<JsonNode?> GetAsync(string url, CancellationToken ct)
    {
        // On a non-success status it throws with the status code and body. JsonNode.Parse throws
        // on a malformed body and returns null for a literal null body.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", "application/json");
        using var response = await Http.Client.SendAsync(request, ct).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"deBridge API {(int)response.StatusCode}: {body}");
        return JsonNode.Parse(body);
    }

    // ---------- deBridge quotes / transactions ----------
    public Task<JsonNode?> SameChainQuoteAsync(int chainId, string tokenIn, string tokenOut, string amountWei,
                                               double slippage, CancellationToken ct = default) =>
        GetAsync($"{DebridgeBase}/chain/estimation?chainId={chainId}&tokenIn={tokenIn}&tokenOut={tokenOut}&tokenInAmount={amountWei}&slippage={slippage.ToString(CultureInfo.InvariantCulture)}", ct);

    /// <summary>
    /// Slippage is formatted with the invariant culture so the decimal separator stays a dot in
    /// every locale; request errors propagate to the caller.
    /// </summary>
    public Task<JsonNode?> SameChainTxAsync(int chainId, string tokenIn, string tokenOut, string amountWei,
                                            double slippage, string sender, string recipient,
                                            CancellationToken ct = default) =>
        GetAsync($"{DebridgeBase}/chain/transaction?chainId={chainId}&tokenIn={tokenIn}&tokenOut={tokenOut}&tokenInAmount={amountWei}&slippage={slippage.ToString(CultureInfo.InvariantCulture)}&tokenInSender={sender}&tokenOutRecipient={recipient}", ct);

    /// <summary>
    /// Uses the same create-tx endpoint as CrossChainTxAsync but without authority or recipient
    /// addresses, and lets the output amount be computed automatically.
    /// </summary>
    public Task<JsonNode?> CrossChainQuoteAsync(int srcChainId, string srcToken, int dstChainId, string dstToken,
                                                string amountWei, CancellationToken ct = default) =>
        GetAsync($"{DebridgeBase}/dln/order/create-tx?srcChainId={srcChainId}&srcChainTokenIn={srcToken}&srcChainTokenInAmount={amountWei}&dstChainId={dstChainId}&dstChainTokenOut={dstToken}&dstChainTokenOutAmount=auto&prependOperatingExpense=true", ct);

    /// <summary>
    /// When recipient is null, the wallet serves as both the destination recipient and the
    /// destination order authority.
    /// </summary>
    public Task<JsonNode?> CrossChainTxAsync(int srcChainId, string srcToken, int dstChainId, string dstToken,
                                             string amountWei, string wallet, string? recipient = null,
                                             CancellationToken ct = default) =>
        GetAsync($"{DebridgeBase}/dln/order/create-tx?srcChainId={srcChainId}&srcChainTokenIn={srcToken}&srcChainTokenInAmount={amountWei}&dstChainId={dstChainId}&dstChainTokenOut={dstToken}&dstChainTokenOutAmount=auto&srcChainOrderAuthorityAddress={wallet}&dstChainTokenOutRecipient={recipient ?? wallet}&dstChainOrderAuthorityAddress={recipient ?? wallet}&prependOperatingExpense=true", ct);

    /// <summary>
    /// Returns the first order id, or null when the array is empty or missing or when anything
    /// fails.
    /// </summary>
    public async Task<string?> OrderIdFromTxAsync(string txHash, CancellationToken ct = default)
    {
        try
        {
            var root = await GetAsync(DebridgeBase + "/dln/tx/" + txHash + "/order-ids", ct).ConfigureAwait(false);
            return (root?["orderIds"] as JsonArray)?.FirstOrDefault()?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any failure, cancellation included, gives null rather than an exception.
    /// </summary>
    public async Task<JsonNode?> OrderStatusAsync(string orderId, CancellationToken ct = default)
    {
        try
        {
            return await GetAsync(DebridgeBase + "/dln/order/" + orderId + "/status", ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The tokens object is flattened into an array. DeepClone is needed because a JsonNode can
    /// have only one parent, so adding the original node would throw. Failure or any other shape
    /// gives an empty array.
    /// </summary>
    public async Task<JsonArray> SupportedTokensAsync(int chainId, CancellationToken ct = default)
    {
        try
        {
            var root = await GetAsync($"{DebridgeBase}/token-list?chainId={chainId}", ct).ConfigureAwait(false);
            if (root?["tokens"] is JsonObject tokens)
            {
                var list = new JsonArray();
                foreach (var (_, token) in tokens)
                    list.Add(token?.DeepClone());
                return list;
            }
        }
        catch { }
        return new JsonArray();
    }
}
