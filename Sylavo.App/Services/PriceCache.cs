using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>
/// Token USD price cache keyed by uppercase symbol, populated from portfolio
/// data; lookups return 0 for unknown symbols. Also holds the ZALNEVIA oracle
/// price.
/// </summary>
public static class PriceCache
{
    // Keys are normalized to upper case before every lookup.
    private static readonly ConcurrentDictionary<string, double> Rates =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Zero or negative rates and empty symbols are skipped, so they never overwrite a known price.
    /// When several tokens share a symbol across chains, the last one wins.
    /// </summary>
    public static void SetFromTokens(IEnumerable<Token> tokens)
    {
        foreach (var token in tokens)
        {
            if (token.UsdRate > 0 && !string.IsNullOrEmpty(token.Symbol))
                Rates[token.Symbol.ToUpperInvariant()] = token.UsdRate;
        }
    }

    /// <summary>Cached USD rate for <paramref name="symbol"/> (0 = unknown).</summary>
    public static double GetRate(string symbol) =>
        Rates.TryGetValue(symbol.ToUpperInvariant(), out var rate) ? rate : 0;

    /// <summary>
    /// Result keys are upper-cased, so inputs that differ only in case collapse into one entry.
    /// Unknown symbols map to 0.
    /// </summary>
    public static Dictionary<string, double> GetRatesBatch(IEnumerable<string> symbols)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var symbol in symbols)
        {
            var key = symbol.ToUpperInvariant();
            result[key] = Rates.TryGetValue(key, out var rate) ? rate : 0;
        }
        return result;
    }

    /// <summary>
    /// ZALNEVIA USD price: GET on the ZALNEVIA oracle; success requires a parseable
    /// positive price.
    /// </summary>
    private const string ZALNEVIAPriceApi =
        "https://dev-api.l1xapp.com/api/v2/price/zalnevia_getZALNEVIACoinMarketPrice";

    public static async Task FetchAndCacheZALNEVIAPriceAsync(CancellationToken ct = default)
    {
        try
        {
            var body = await Http.Client.GetStringAsync(ZALNEVIAPriceApi, ct).ConfigureAwait(false);
            // "data" must be a JSON value. Its text form must parse to a price above 0, otherwise
            // the cached value is left unchanged.
            if (JsonNode.Parse(body) is JsonObject root &&
                root["data"] is JsonValue value &&
                double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var price) && price > 0)
            {
                // The same price is stored under both ZALNEVIA and WL1X.
                Rates["ZALNEVIA"] = price;
                Rates["WL1X"] = price;
            }
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or FormatException)
        {
            // CATCH-OK: price stays unknown; callers fall back.
        }
    }

    internal static void Clear() => Rates.Clear();
}
