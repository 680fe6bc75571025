/*
 * Wraps portal GET and POST calls on one shared MelratixClient for the deposit, bridge,
 * direct-deposit and collateral flows, and hands back the JSON replies. Most calls that need an
 * answer throw MelratixApiException with status 0 when the reply is not a JSON object. Optional
 * lookups swallow any exception and return null or an empty object instead. The record calls post
 * a transaction hash together with the chain, token and raw amount strings that the caller
 * supplies.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.Core.Network;

namespace Sylavo.App.Services;

/// <summary>
/// MELRATIX portal wrappers for deposit + collateral flows.
/// </summary>
public sealed class MelratixDepositApi
{
    private readonly MelratixClient melratix;
    public MelratixDepositApi(MelratixClient melratix) { this.melratix = melratix; }

    /// <summary>
    /// Arrays, primitive values and null all come back as null, and callers use that to tell an
    /// unusable reply apart from a JSON object.
    /// </summary>
    private static JsonObject? Obj(JsonNode? n) => n as JsonObject;

    public async Task<JsonObject> LoadIntakeConfigAsync() =>
        Obj(await melratix.PortalGetAsync("/wallet/intake-config")) ?? throw new MelratixApiException("Failed to load intake config.", 0);

    public async Task<JsonObject?> LoadAlphaZalneviaBalanceAsync()
    {
        try { return Obj(await melratix.PortalGetAsync("/wallet/alpha-zalnevia-balance")); }
        catch { return null; }
    }

    /// <summary>
    /// Collapses the portal's array into one object keyed by each entry's "chain" field. Entries
    /// with a missing or empty chain are skipped, and a later duplicate chain overwrites an earlier
    /// one.
    /// </summary>
    public async Task<JsonObject> LoadMultiChainBalancesAsync()
    {
        var result = new JsonObject();
        // Any failure, including one partway through the loop, returns whatever was collected
        // before it, which may be an empty object.
        try
        {
            if (await melratix.PortalGetAsync("/wallet/multi-chain-balances") is JsonArray arr)
                foreach (var entry in arr.OfType<JsonObject>())
                {
                    var chain = entry["chain"]?.ToString();
                    // DeepClone is required because a System.Text.Json node can have only one
                    // parent, and entry still belongs to arr.
                    if (!string.IsNullOrEmpty(chain)) result[chain] = entry.DeepClone();
                }
        }
        catch { }
        return result;
    }

    public async Task<JsonObject> QuoteDepositAsync(string sourceChain, string tokenAddress, double amount, string strategyMode) =>
        Obj(await melratix.PortalPostAsync("/deposit-route-quote", new JsonObject
        {
            ["amount"] = amount,
            ["input_token"] = tokenAddress,
            ["source_chain"] = sourceChain,
            ["strategy_name"] = strategyMode,
        })) ?? throw new MelratixApiException("Quote failed.", 0);

    public async Task<JsonObject> FetchSwapQuoteAsync(string sourceChain, string tokenAddress, double amount, string strategyMode) =>
        Obj(await melratix.PortalPostAsync("/deposit-swap-quote", new JsonObject
        {
            ["amount"] = amount,
            ["input_token"] = tokenAddress,
            ["source_chain"] = sourceChain,
            ["strategy_name"] = strategyMode,
        })) ?? throw new MelratixApiException("Swap quote failed.", 0);

    /// <summary>
    /// Unlike the quote calls, a reply that is not an object returns null rather than throwing.
    /// </summary>
    public async Task<JsonObject?> FetchBridgeEstimateAsync(string sourceChain, double amount, string srcToken, int? srcDecimals)
    {
        var body = new JsonObject
        {
            ["amount"] = amount,
            ["source_chain"] = sourceChain,
        };
        // Optional fields are left out of the body entirely: src_decimals is sent only when it has
        // a value, and src_token only when it is non-empty.
        if (srcDecimals is { } d) body["src_decimals"] = d;
        if (srcToken.Length > 0) body["src_token"] = srcToken;
        return Obj(await melratix.PortalPostAsync("/alpha/bridge-estimate", body));
    }

    /// <summary>
    /// depositId is cloned because it may already sit inside another JSON tree, such as an earlier
    /// quote response.
    /// </summary>
    public Task<JsonNode?> RecordAlphaDepositAsync(string sourceChain, JsonNode depositId, string txHash, string amountRaw) =>
        melratix.PortalPostAsync("/alpha/record-deposit", new JsonObject
        {
            ["amount_raw"] = amountRaw,
            ["deposit_id"] = depositId.DeepClone(),
            ["source_chain"] = sourceChain,
            ["tx_hash"] = txHash,
        });

    public async Task RecordDepositWithRetryAsync(JsonObject body)
    {
        Exception? last = null;
        // Makes up to four attempts, waiting 3 seconds after each 400 "pending confirmation"
        // reply, so the wait before giving up is about 12 seconds. Any other error propagates at
        // once, and after the fourth pending reply the last such exception is rethrown.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // Each attempt posts a fresh deep copy of body.
                await melratix.PortalPostAsync("/deposits", (JsonObject)body.DeepClone());
                return;
            }
            catch (MelratixApiException e) when (e.Status == 400 && e.Message.Contains("pending confirmation", StringComparison.OrdinalIgnoreCase))
            {
                last = e;
                await Task.Delay(3000);
            }
        }
        throw last ?? new MelratixApiException("Deposit sent but still pending confirmation. Retry in a few seconds.", 0);
    }

    public async Task<JsonObject> FetchBridgeOrderAsync(string sourceChain, string srcToken, string amountRaw) =>
        Obj(await melratix.PortalPostAsync("/alpha/bridge-order", new JsonObject
        {
            ["amount_raw"] = amountRaw,
            ["source_chain"] = sourceChain,
            ["src_token"] = srcToken,
        })) ?? throw new MelratixApiException("Could not build the bridge order.", 0);

    public Task<JsonNode?> RecordBridgeOrderAsync(string orderId, string sourceChain, string srcToken, string amountRaw, string orderTxHash) =>
        melratix.PortalPostAsync("/alpha/record-bridge-order", new JsonObject
        {
            ["amount_raw"] = amountRaw,
            ["order_id"] = orderId,
            ["order_tx_hash"] = orderTxHash,
            ["source_chain"] = sourceChain,
            ["src_token"] = srcToken,
        });

    /// <summary>
    /// The chain name is escaped because it is placed in the query string.
    /// </summary>
    public async Task<JsonObject> FetchDirectTargetAsync(string sourceChain) =>
        Obj(await melratix.PortalGetAsync("/alpha/direct-target?source_chain=" + Uri.EscapeDataString(sourceChain)))
        ?? throw new MelratixApiException("Could not resolve the deposit target.", 0);

    public Task<JsonNode?> RecordDirectDepositAsync(string txHash, string sourceChain, string srcToken, string amountRaw) =>
        melratix.PortalPostAsync("/alpha/record-direct-deposit", new JsonObject
        {
            ["amount_raw"] = amountRaw,
            ["source_chain"] = sourceChain,
            ["src_token"] = srcToken,
            ["tx_hash"] = txHash,
        });

    public async Task<JsonObject?> RecordCollateralDepositAsync(string txHash, string chain)
    {
        try
        {
            return Obj(await melratix.PortalPostAsync("/wallet/collateral/record-deposit", new JsonObject
            {
                ["chain"] = chain,
                ["tx_hash"] = txHash,
            }));
        }
        catch { return null; }
    }

    public async Task<JsonObject> FetchCollateralQuoteAsync(double? amount, double? amountUsd, string chain, string symbol)
    {
        // amount wins whenever it is set, and amountUsd is used only when it is null. Invariant
        // culture keeps a dot as the decimal separator, so 1.5 becomes "amount=1.5". If both
        // values are null the query carries "amount_usd=" with nothing after it.
        var qs = (amount is { } a ? "amount=" + a.ToString(CultureInfo.InvariantCulture) : "amount_usd=" + amountUsd?.ToString(CultureInfo.InvariantCulture))
                 + "&chain=" + chain
                 + (string.IsNullOrEmpty(symbol) ? "" : "&symbol=" + Uri.EscapeDataString(symbol));
        return Obj(await melratix.PortalGetAsync("/wallet/collateral/quote?" + qs)) ?? default!;
    }

    public async Task<double?> FetchTopPoolAprAsync()
    {
        try
        {
            var j = Obj(await melratix.PortalGetAsync("/strategy-top-apr?strategy=ultra_safe"));
            // Only a JSON number is accepted for top_apr_pct; a string, a missing field or a reply
            // that is not an object all give null.
            return j?["top_apr_pct"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : null;
        }
        catch { return null; }
    }
}
