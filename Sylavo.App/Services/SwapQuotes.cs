/*
 * Builds a swap preview without sending anything. GetAsync applies the same pair checks, amount
 * conversion and native-to-zero-address mapping as SwapExecutor. It then requests a same-chain or
 * cross-chain quote from SwapClient and reads the output amount, USD values, fee and fill delay
 * from the quote's estimation JSON.
 */
using System.Numerics;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;

namespace Sylavo.App.Services;

public static class SwapQuotes
{
    public static async Task<SwapQuote> GetAsync(SwapClient client, SwapNetwork fromChain, SwapToken fromToken,
        SwapNetwork toChain, SwapToken toToken, string amountHuman, double slippage,
        CancellationToken ct = default)
    {
        var type = SwapClient.Detect(fromChain.ChainId, toChain.ChainId);
        if (type is SwapType.ZalneviaSameChain or SwapType.ZalneviaCrossChain)
            throw new SwapUnsupportedException("ZALNEVIA and WL1X swaps arrive in a later build of the native app.");
        if (type == SwapType.Unsupported)
            throw new SwapUnsupportedException("This token pair isn't supported for swap.");

        // An amount that fails to parse becomes "0" rather than an error.
        var amountWei = (Units.ParseUnits(amountHuman, fromToken.Decimals) ?? BigInteger.Zero).ToString();
        var srcAddr = (fromToken.IsNative || SwapClient.IsNativeToken(fromToken.TokenAddress)) ? "0x0000000000000000000000000000000000000000" : fromToken.TokenAddress;
        var dstAddr = (toToken.IsNative || SwapClient.IsNativeToken(toToken.TokenAddress)) ? "0x0000000000000000000000000000000000000000" : toToken.TokenAddress;

        switch (type)
        {
            case SwapType.DebridgeSameChain:
            {
                var json = await client.SameChainQuoteAsync(fromChain.ChainId, srcAddr, dstAddr, amountWei, slippage, ct).ConfigureAwait(false);
                // A response that isn't an object, or has no estimation, leaves est null, so the
                // output becomes "0" and the USD figures come from ToNumber(null).
                var est = (json as System.Text.Json.Nodes.JsonObject)?["estimation"];
                var outWei = est?["tokenOut"]?["amount"]?.GetValue<string>() ?? "0";
                // Same-chain quotes report the protocol fee directly and carry no fill delay, so
                // eta is 0.
                return new SwapQuote(type, Format6(outWei, toToken.Decimals),
                    MelratixHelpers.ToNumber(est?["tokenOut"]?["approximateUsdValue"]),
                    MelratixHelpers.ToNumber(est?["protocolFeeApproximateUsdValue"]), 0, outWei);
            }
            default:
            {
                var json = await client.CrossChainQuoteAsync(fromChain.ChainId, srcAddr, toChain.ChainId, dstAddr, amountWei, ct).ConfigureAwait(false);
                var obj = json as System.Text.Json.Nodes.JsonObject;
                var est = obj?["estimation"];
                var outWei = est?["dstChainTokenOut"]?["amount"]?.GetValue<string>() ?? "0";
                var usdOut = MelratixHelpers.ToNumber(est?["dstChainTokenOut"]?["approximateUsdValue"]);
                var usdIn = MelratixHelpers.ToNumber(est?["srcChainTokenIn"]?["approximateUsdValue"]);
                // The fee is the USD lost between input and output, floored at zero. For example,
                // 100 in and 98.5 out gives 1.5.
                var fee = Math.Max(0, usdIn - usdOut);
                // Read from order.approximateFulfillmentDelay, outside the estimation object.
                var eta = MelratixHelpers.ToNumber(obj?["order"]?["approximateFulfillmentDelay"]);
                return new SwapQuote(type, Format6(outWei, toToken.Decimals), usdOut, fee, eta, outWei);
            }
        }
    }

    /// <summary>Up to six decimals.</summary>
    private static string Format6(string wei, int decimals)
    {
        // Text that isn't an integer shows as "0".
        if (!BigInteger.TryParse(wei, out var value)) return "0";
        var human = Units.FormatUnitsToDouble(value, decimals);
        // Keeps up to six decimals and drops trailing zeros. For example, "1500000000000000000"
        // with 18 decimals becomes "1.5", and "1234567" with 6 decimals becomes "1.234567".
        return human.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    }
}
