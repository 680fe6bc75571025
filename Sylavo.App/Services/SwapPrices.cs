using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Sylavo.App.Services;

/// <summary>CoinGecko USD prices for the swap panel (60s cache; stablecoins pinned to 1).</summary>
public static class SwapPrices
{
    /// <summary>
    /// Several symbols share one id (ETH, WETH, BASE; ZALNEVIA, WL1X), so they get the same price but
    /// are cached separately under each symbol.
    /// </summary>
    private static readonly Dictionary<string, string> CoingeckoIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ARB"] = "arbitrum", ["AVAX"] = "avalanche-2", ["BASE"] = "ethereum", ["BNB"] = "binancecoin",
        ["ETH"] = "ethereum", ["ZALNEVIA"] = "layer-one-x-2", ["MATIC"] = "matic-network", ["OP"] = "optimism",
        ["USDC"] = "usd-coin", ["USDT"] = "tether", ["WETH"] = "ethereum", ["WL1X"] = "layer-one-x-2",
    };

    private static readonly ConcurrentDictionary<string, (double Value, DateTime When)> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<double> FetchUsdAsync(string symbol)
    {
        var upper = symbol.ToUpperInvariant();
        switch (upper)
        {
            // Stablecoins return 1 with no request and no cache entry.
            case "USDT" or "USDC": return 1.0;
            default:
                if (Cache.TryGetValue(upper, out var hit) && DateTime.UtcNow - hit.When < TimeSpan.FromSeconds(60))
                    return hit.Value;
                // An unknown symbol returns 0 and is not cached.
                if (!CoingeckoIds.TryGetValue(upper, out var id)) return 0;

                // Any failure returns 0 without caching, so the next call tries again. Callers
                // cannot tell this 0 from a real price of 0.
                try
                {
                    var json = await Http.Client.GetStringAsync(
                        $"https://api.coingecko.com/api/v3/simple/price?ids={id}&vs_currencies=usd");
                    var node = JsonNode.Parse(json);
                    var value = MelratixHelpers.ToNumber(node?[id]?["usd"]);
                    Cache[upper] = (value, DateTime.UtcNow);
                    return value;
                }
                catch { return 0; }
        }
    }
}
