/*
 * Runs a swap through SwapClient and an EvmClient. ExecuteAsync checks the pair, converts the
 * amount to base units, resolves the source chain's RPC, and then takes a same-chain or
 * cross-chain path. Each path asks SwapClient for a route and, for tokens that need it, approves
 * the spender only when the allowance is short. It then fetches a fresh route, signs and sends its
 * transaction with the wallet key, and waits for the receipt. Cross-chain runs also return an
 * order id, taken from the quote or looked up from the transaction hash.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;
using Sylavo.Core.Network;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// Thrown for pairs or networks the app cannot swap. Missing routes and expired quotes throw
/// InvalidOperationException instead, so callers can tell the two apart.
/// </summary>
public sealed class SwapUnsupportedException(string message) : Exception(message);

public sealed class SwapExecutor(AppStorage storage, SwapClient client)
{
    /// <summary>
    /// Returns the RPC URL that SwapRpc holds in storage for the chain, or throws
    /// SwapUnsupportedException when it has none.
    /// </summary>
    public string ResolveRpc(int chainId) =>
        SwapRpc.For(storage, chainId) ?? throw new SwapUnsupportedException(
            $"Swapping from this network isn't supported yet (no RPC for chain {chainId}).");

    /// <summary>Execute a swap end to end. Returns the source-chain tx hash (same-chain) or the deBridge order id (cross-chain).</summary>
    public async Task<SwapExecution> ExecuteAsync(SwapNetwork fromChain, SwapToken fromToken,
        SwapNetwork toChain, SwapToken toToken, string amountHuman, string wallet, string privateKeyHex,
        double slippage = SwapClient.DefaultSlippage, CancellationToken ct = default)
    {
        var type = SwapClient.Detect(fromChain.ChainId, toChain.ChainId);
        // ZALNEVIA pairs are rejected before any amount parsing or network call.
        if (type is SwapType.ZalneviaSameChain or SwapType.ZalneviaCrossChain)
            throw new SwapUnsupportedException("ZALNEVIA and WL1X swaps arrive in a later build of the native app.");
        if (type == SwapType.Unsupported)
            throw new SwapUnsupportedException("This token pair isn't supported for swap.");

        // Converts the typed amount to base units, so "1.5" with 6 decimals becomes "1500000". If
        // ParseUnits returns null, the amount becomes "0".
        var amountWei = (Units.ParseUnits(amountHuman, fromToken.Decimals) ?? BigInteger.Zero).ToString();
        var srcAddr = ToDebridge(fromToken);
        var dstAddr = ToDebridge(toToken);
        var rpc = ResolveRpc(fromChain.ChainId);
        // This first client only asks the node for its chain id. The second client, which sends
        // every transaction here, is built with the id the node reports rather than the one
        // requested.
        var actualChain = await new EvmClient(new Uri(rpc), (ulong)fromChain.ChainId, Http.Client).ChainIdAsync(ct).ConfigureAwait(false);
        var evm = new EvmClient(new Uri(rpc), actualChain, Http.Client);
        var key = Hex.Decode0x(privateKeyHex);

        // Any type other than DebridgeSameChain that gets past the checks above takes the
        // cross-chain path.
        return type switch
        {
            SwapType.DebridgeSameChain => await SameChainAsync(evm, key, fromChain.ChainId, fromToken, srcAddr, dstAddr, amountWei, wallet, slippage, ct).ConfigureAwait(false),
            _ => await CrossChainAsync(evm, key, fromChain.ChainId, toChain.ChainId, fromToken, srcAddr, dstAddr, amountWei, wallet, ct).ConfigureAwait(false),
        };
    }

    /// <summary>Same-chain: approve (once) and send the route. Returns the hash of the swap tx itself.</summary>
    private async Task<SwapExecution> SameChainAsync(EvmClient evm, byte[] key, int chainId,
        SwapToken fromToken, string srcAddr, string dstAddr, string amountWei,
        string wallet, double slippage, CancellationToken ct)
    {
        // 1. Same-chain swaps need an approval first, but it targets a per-route spender.
        if (SwapClient.RequiresApproval(fromToken.TokenAddress))
        {
            // This route is fetched only to read tx.to as the spender. Without a route there is
            // nothing to approve against, so the next line throws.
            var approvalRoute = await client.SameChainTxAsync(chainId, srcAddr, dstAddr, amountWei, slippage, wallet, wallet, ct).ConfigureAwait(false);
            var spender = TxTo(approvalRoute) ?? throw new InvalidOperationException("No swap route found for this token pair.");
            await ApproveIfNeededAsync(evm, key, fromToken.TokenAddress, spender,
                BigInteger.Parse(amountWei), wallet, ct).ConfigureAwait(false);
        }

        // 2. Fetch the actual transaction after any approval, so the spender stays consistent.
        var fresh = await client.SameChainTxAsync(chainId, srcAddr, dstAddr, amountWei, slippage, wallet, wallet, ct).ConfigureAwait(false) as JsonObject;
        // All three must be present and non-empty: tx as an object, and data and to as strings.
        // Otherwise no transaction can be sent.
        if (fresh?["tx"] is not JsonObject tx
            || tx["data"]?.GetValue<string>() is not { Length: > 0 } data
            || tx["to"]?.GetValue<string>() is not { Length: > 0 } to)
            throw new InvalidOperationException("No swap route found for this token pair.");

        // A missing value means no native coin is attached. An unparsable value falls back to
        // zero.
        var value = Units.ParseInteger(tx["value"]?.GetValue<string>() ?? "0") ?? BigInteger.Zero;
        var gasEstimate = fresh["estimatedTransactionFee"]?["details"]?["gasLimit"]?.GetValue<string>();
        BigInteger? gasLimit = null;
        // Doubles the route's gas estimate, so 150000 becomes 300000. A missing or unparsable
        // estimate leaves gasLimit null.
        if (gasEstimate != null && BigInteger.TryParse(gasEstimate, out var g)) gasLimit = g * 2;
        var hash = await evm.SendDataAsync(key, to, Hex.Decode0x(data), value, gasLimit, ct).ConfigureAwait(false);
        // Waits for the receipt so the returned hash refers to a mined transaction. Same-chain
        // swaps have no order id.
        await evm.WaitForReceiptAsync(hash, ct: ct).ConfigureAwait(false);
        return new SwapExecution(hash, SwapType.DebridgeSameChain, null);
    }

    /// <summary>Cross-chain: quote → approve (once) → fresh quote → send its tx → 3s → order id.</summary>
    private async Task<SwapExecution> CrossChainAsync(EvmClient evm, byte[] key,
        int fromChainId, int toChainId, SwapToken fromToken, string srcAddr, string dstAddr,
        string amountWei, string wallet, CancellationToken ct)
    {
        // Get the quote FIRST and approve the spender it names.
        var quote = await client.CrossChainTxAsync(fromChainId, srcAddr, toChainId, dstAddr, amountWei, wallet, null, ct).ConfigureAwait(false) as JsonObject;
        // The first quote's tx.to is the spender that gets approved, and the fresh quote is
        // requested only after that approval.
        var to = TxTo(quote) ?? throw new InvalidOperationException("No swap route found for this token pair.");

        if (SwapClient.RequiresApproval(fromToken.TokenAddress))
        {
            // Approve what this quote actually moves.
            var swapAmount = quote?["estimation"]?["srcChainTokenIn"]?["amount"]?.GetValue<string>() ?? amountWei;
            await ApproveIfNeededAsync(evm, key, fromToken.TokenAddress, to,
                BigInteger.Parse(swapAmount), wallet, ct).ConfigureAwait(false);
        }

        // Get a fresh quote after the approval, then send it right away.
        var fresh = await client.CrossChainTxAsync(fromChainId, srcAddr, toChainId, dstAddr, amountWei, wallet, null, ct).ConfigureAwait(false) as JsonObject;
        if (fresh?["tx"] is not JsonObject tx
            || tx["data"]?.GetValue<string>() is not { Length: > 0 } data
            || tx["to"]?.GetValue<string>() is not { Length: > 0 } freshTo)
            throw new InvalidOperationException("Quote expired — please try again.");

        var value = Units.ParseInteger(tx["value"]?.GetValue<string>() ?? "0") ?? BigInteger.Zero;
        // Unlike the same-chain path, no gas limit is passed here.
        var hash = await evm.SendDataAsync(key, freshTo, Hex.Decode0x(data), value, ct: ct).ConfigureAwait(false);
        await evm.WaitForReceiptAsync(hash, ct: ct).ConfigureAwait(false);

        // If the quote carries no order id, waits three seconds after the receipt and then asks
        // SwapClient to find the order by transaction hash.
        var orderId = fresh["orderId"]?.GetValue<string>();
        if (string.IsNullOrEmpty(orderId))
        {
            await Task.Delay(3_000, ct).ConfigureAwait(false);
            orderId = await client.OrderIdFromTxAsync(hash, ct).ConfigureAwait(false);
        }
        return new SwapExecution(hash, SwapType.DebridgeCrossChain, orderId);
    }

    /// <summary>
    /// Skips the approval when the current allowance already covers the amount. Otherwise it
    /// approves exactly that amount and waits for the receipt, so the swap sent afterwards sees the
    /// new allowance.
    /// </summary>
    private static async Task ApproveIfNeededAsync(EvmClient evm, byte[] key, string token,
        string spender, BigInteger amount, string owner, CancellationToken ct)
    {
        if (await evm.AllowanceAsync(token, owner, spender, ct).ConfigureAwait(false) >= amount) return;
        var hash = await evm.SendDataAsync(key, token, Ethereum.Erc20ApproveData(spender, amount), 0, ct: ct).ConfigureAwait(false);
        await evm.WaitForReceiptAsync(hash, ct: ct).ConfigureAwait(false);
    }

    /// <summary>deBridge APIs want the zero address rather than the "native" sentinel.</summary>
    private static string ToDebridge(SwapToken token) =>
        (token.IsNative || SwapClient.IsNativeToken(token.TokenAddress))
            ? "0x0000000000000000000000000000000000000000"
            : token.TokenAddress;

    /// <summary>
    /// Returns tx.to when the node is an object with a non-empty string there, and null in every
    /// other case.
    /// </summary>
    private static string? TxTo(JsonNode? node) => node is JsonObject o
        ? o["tx"]?["to"]?.GetValue<string>() is { Length: > 0 } to ? to : null
        : null;
}
