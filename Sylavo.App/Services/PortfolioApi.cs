/*
 * Fetches a wallet's token holdings from the portfolio endpoint and turns each asset into a Token,
 * keeping only assets on chains listed in ChainMap. FetchAsync decides, while holding Gate,
 * whether to answer from the cache, join the request already running, return stale data because of
 * the rate limit, or start RunAsync. RunAsync parses the reply, stores the list and passes its
 * prices to PriceCache. Gate guards the shared cache, the in-flight task and the per-wallet
 * timestamps.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>
/// Portfolio fetch and mapping. Hits <c>/portfolio</c> for native and ERC20
/// assets. 5-minute memory cache per wallet, 10-second same-wallet rate limit,
/// single in-flight request per wallet, 15-second timeout. On request failure,
/// returns the stale in-memory cache value for that wallet when present;
/// otherwise an empty list.
/// </summary>
public static class PortfolioApi
{
    private static readonly string Endpoint = MelratixEnv.ApiBaseUrl + "/portfolio";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RateLimit = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(15);

    // API chain slug -> (network symbol, chain id).
    private static readonly Dictionary<string, (string Symbol, int ChainId)> ChainMap =
        new(StringComparer.Ordinal)
        {
            ["eth"] = ("ETH", 1),
            ["bsc"] = ("BNB", 56),
            ["polygon"] = ("MATIC", 137),
            ["optimism"] = ("OP", 10),
            ["avalanche"] = ("AVAX", 43114),
            ["arbitrum"] = ("ARB", 42161),
            ["base"] = ("BASE", 8453)
        };

    private static readonly object Gate = new();
    /// <summary>
    /// Holds one wallet's result at a time, so fetching a second wallet replaces it and
    /// StaleOrEmpty then has nothing for the first.
    /// </summary>
    private static (string Wallet, List<Token> Tokens, DateTime Expiry)? cache;
    private static Task<List<Token>>? inflight;
    private static string? inflightWallet;
    private static readonly Dictionary<string, DateTime> lastRequestAt =
        new(StringComparer.Ordinal);

    public static Task<List<Token>> FetchAsync(
        string wallet, bool refresh = false, CancellationToken ct = default)
    {
        // Keys are lowercased so checksummed and lowercase forms of an address share cache,
        // rate-limit and in-flight state; the original string still goes into the URL.
        var key = wallet.ToLowerInvariant();
        lock (Gate)
        {
            if (!refresh &&
                cache is { } c && c.Wallet == key && DateTime.UtcNow < c.Expiry)
                return Task.FromResult(c.Tokens);
            // A refresh bypasses neither this check nor the rate limit below, so a refresh 4
            // seconds after the last request gets the stale list.
            if (inflight is not null && inflightWallet == key) return inflight;
            if (lastRequestAt.TryGetValue(key, out var last) &&
                DateTime.UtcNow - last < RateLimit)
                return Task.FromResult(StaleOrEmpty(key));

            // The timestamp is taken when the request starts, whether or not it later succeeds, so
            // a failed fetch still blocks retries for 10 seconds.
            lastRequestAt[key] = DateTime.UtcNow;
            inflightWallet = key;
            return inflight = RunAsync(wallet, key, refresh, ct);
        }
    }

    private static async Task<List<Token>> RunAsync(
        string wallet, string walletKey, bool refresh, CancellationToken ct)
    {
        try
        {
            var url = Endpoint + "?wallet=" + Uri.EscapeDataString(wallet) +
                      (refresh ? "&refresh=true" : "");
            // The 15-second limit is linked to the caller's token, so either one cancels the
            // download; the ZALNEVIA price call below uses only the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(FetchTimeout);

            string body;
            try
            {
                body = await Http.Client.GetStringAsync(url, timeout.Token).ConfigureAwait(false);
            }
            catch
            {
                return StaleOrEmpty(walletKey);
            }

            // A body without success true or without a data.assets array yields stale data; a
            // success field that is not a boolean throws and reaches the outer catch with the same
            // result.
            if (JsonNode.Parse(body) is not JsonObject root ||
                root["success"]?.GetValue<bool>() != true ||
                root["data"]?["assets"] is not JsonArray assets)
                return StaleOrEmpty(walletKey);

            var tokens = new List<Token>();
            foreach (var asset in assets.OfType<JsonObject>())
            {
                var mapped = MapAsset(asset);
                if (mapped is not null) tokens.Add(mapped);
            }

            // The cache is written before the price refresh, so if that call throws, the outer
            // catch's StaleOrEmpty returns these new tokens.
            lock (Gate) cache = (walletKey, tokens, DateTime.UtcNow + CacheTtl);

            PriceCache.SetFromTokens(tokens);
            // Best-effort ZALNEVIA price refresh.
            await PriceCache.FetchAndCacheZALNEVIAPriceAsync(ct).ConfigureAwait(false);
            return tokens;
        }
        catch
        {
            return StaleOrEmpty(walletKey);
        }
        finally
        {
            lock (Gate)
            {
                // Clears the slot only if it still belongs to this wallet, so a newer request for
                // another wallet keeps its in-flight entry.
                if (inflightWallet == walletKey)
                {
                    inflight = null;
                    inflightWallet = null;
                }
            }
        }
    }

    /// <summary>
    /// Returns the cached list instance itself, even when expired, but only if it belongs to this
    /// wallet.
    /// </summary>
    private static List<Token> StaleOrEmpty(string walletKey)
    {
        lock (Gate)
            return cache is { } c && c.Wallet == walletKey
                ? c.Tokens ?? new List<Token>()
                : new List<Token>();
    }

    /// <summary>
    /// Assets whose chain slug is missing or not in ChainMap map to null and are dropped; missing
    /// strings become empty and missing numbers become 0.
    /// </summary>
    internal static Token? MapAsset(JsonObject asset)
    {
        var slug = asset["chain"]?.GetValue<string>();
        if (slug is null || !ChainMap.TryGetValue(slug, out var cs)) return null;

        return new Token
        {
            Symbol = asset["symbol"]?.GetValue<string>() ?? "",
            Name = asset["name"]?.GetValue<string>() ?? "",
            Icon = asset["logo"]?.GetValue<string>() is { Length: > 0 } logo
                ? JsonValue.Create(logo)
                : null,
            TokenAddress = asset["contractAddress"]?.GetValue<string>() ?? "",
            Balance = ParseDouble(asset["balance"]),
            UsdRate = ParseDouble(asset["tokenPrice"]),
            Decimals = (int)ParseDouble(asset["decimals"]),
            TotalSupply = 0,
            IsNative = asset["type"]?.GetValue<string>() == "NATIVE",
            NetworkSymbol = cs.Symbol,
            Origin = "EVM"
        };
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed with the invariant culture and any number
    /// style, so "1,234.5" gives 1234.5; null, other kinds and unreadable values give 0.
    /// </summary>
    private static double ParseDouble(JsonNode? node)
    {
        if (node is null) return 0;
        try
        {
            return node.GetValueKind() switch
            {
                JsonValueKind.String =>
                    double.TryParse(node.GetValue<string>(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var d)
                        ? d : 0,
                JsonValueKind.Number => node.GetValue<double>(),
                _ => 0
            };
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Does not cancel a running RunAsync; when that request finishes it still writes its result
    /// into the cache.
    /// </summary>
    public static void ClearCache()
    {
        lock (Gate)
        {
            cache = null;
            inflight = null;
            inflightWallet = null;
            lastRequestAt.Clear();
        }
    }
}
