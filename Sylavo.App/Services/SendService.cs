using System.Numerics;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;
using Sylavo.Core.Network;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// Native and ERC20 transfers over the chain's EVM RPC; SOL and SPL transfers over the Solana RPC
/// for NON-EVM accounts.
/// </summary>
public sealed class SendService
{
    private readonly ChainInfo chain;
    private readonly string publicKey;
    private readonly EvmClient client;
    private readonly SolanaClient? solana;
    private readonly TransactionStore transactions;

    public SendService(AppStorage storage, ChainInfo chain, string publicKey)
    {
        this.chain = chain;
        this.publicKey = publicKey;
        this.client = new EvmClient(new Uri(chain.Rpc), (ulong)chain.ChainId, Http.Client);
        this.solana = chain.IsEvm ? null : new SolanaClient(new Uri(chain.Rpc), http: Http.Client);
        this.transactions = new TransactionStore(storage);
    }

    public sealed record FeeEstimate(string GasUnits, string? GasPriceWei);

    /// <summary>
    /// Gas estimate with fallbacks (native: actual amount, retry with zero;
    /// ERC20: transfer of the actual amount, retry with an amount of 1), then
    /// the gas buffer. On failure returns "Unable to estimate". Gas price is
    /// best effort (failures leave it null without affecting the estimate).
    /// </summary>
    public async Task<FeeEstimate> EstimateAsync(
        Token token, string to, string amount, CancellationToken ct = default)
    {
        // An unparsable amount is estimated as zero rather than failing the estimate.
        var wei = Units.ParseUnits(amount, token.Decimals) ?? BigInteger.Zero;
        if (solana is not null)
        {
            return await EstimateSolanaAsync(to, wei, ct).ConfigureAwait(false);
        }

        // Estimate
        string gasUnits;
        try
        {
            BigInteger gas;
            if (token.IsNative)
            {
                try
                {
                    gas = await client.EstimateGasAsync(publicKey, to, wei, null, ct)
                        .ConfigureAwait(false);
                }
                catch (RpcException)
                {
                    // The retry uses zero value, so an estimate is still produced when the real
                    // amount makes the call fail.
                    gas = await client.EstimateGasAsync(
                        publicKey, to, BigInteger.Zero, null, ct).ConfigureAwait(false);
                }
            }
            else
            {
                try
                {
                    // The call targets the token contract with zero native value. The recipient
                    // and amount travel in the transfer calldata.
                    gas = await client.EstimateGasAsync(publicKey, token.TokenAddress,
                        BigInteger.Zero, Ethereum.Erc20TransferData(to, wei), ct)
                        .ConfigureAwait(false);
                }
                catch (RpcException)
                {
                    // The retry transfers one base unit of the token.
                    gas = await client.EstimateGasAsync(publicKey, token.TokenAddress,
                        BigInteger.Zero, Ethereum.Erc20TransferData(to, BigInteger.One), ct)
                        .ConfigureAwait(false);
                }
            }

            // The buffer is applied after the fallbacks, so fallback estimates are buffered as
            // well.
            gasUnits = EvmClient.WithBuffer(gas).ToString();
        }
        catch
        {
            // CATCH-OK: failure mode -- surfaces as "Unable to estimate".
            return new FeeEstimate("Unable to estimate", null);
        }

        // Gas price (best effort, never fails the estimate)
        string? gasPrice = null;
        try
        {
            var fee = await client.FeeDataAsync(ct).ConfigureAwait(false);
            // The legacy gas price is preferred. The EIP-1559 max fee is used only when the gas
            // price is absent.
            gasPrice = (fee.GasPrice ?? fee.MaxFeePerGas)?.ToString();
        }
        catch
        {
            // CATCH-OK: price is optional display info.
        }

        return new FeeEstimate(gasUnits, gasPrice);
    }

    /// <summary>The node's fee for a transfer message, in lamports; shown as units times a price of
    /// 10^9, so the page's 18-decimal scaling gives SOL.</summary>
    private async Task<FeeEstimate> EstimateSolanaAsync(string to, BigInteger amount, CancellationToken ct)
    {
        try
        {
            var from = Base58.Decode(publicKey);
            var blockhash = await solana!.LatestBlockhashAsync(ct).ConfigureAwait(false);
            var message = Solana.CompileMessage(from, blockhash.Hash,
                [Solana.Transfer(from, Base58.Decode(to.Trim()), (ulong)amount)]);
            var lamports = await solana.FeeForMessageAsync(message, ct).ConfigureAwait(false);
            return lamports is { } fee
                ? new FeeEstimate(fee.ToString(), "1000000000")
                : new FeeEstimate("Unable to estimate", null);
        }
        catch
        {
            // CATCH-OK: failure mode -- surfaces as "Unable to estimate".
            return new FeeEstimate("Unable to estimate", null);
        }
    }

    public async Task<string> SendAsync(
        Token token, string to, string amount, string privateKey,
        CancellationToken ct = default)
    {
        // Unlike EstimateAsync, an invalid amount throws here before anything is signed.
        var wei = Units.ParseUnits(amount, token.Decimals)
                  ?? throw new InvalidOperationException("Invalid amount.");
        // The Solana client waits for confirmation itself.
        var sent = solana is null
            ? await SendEvmAsync(token, to, wei, privateKey, ct).ConfigureAwait(false)
            : token.IsNative
                ? await solana.SendSolAsync(privateKey, to, (ulong)wei, ct).ConfigureAwait(false)
                : await solana.SendTokenAsync(privateKey, token.TokenAddress, to, (ulong)wei, ct).ConfigureAwait(false);
        return Record(token, to, wei, sent);
    }

    private async Task<string> SendEvmAsync(Token token, string to, BigInteger wei, string privateKey, CancellationToken ct)
    {
        // An optional "0x" prefix in any case is stripped before hex decoding.
        var keyBytes = Core.Codecs.Hex.Decode(
            privateKey.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? privateKey[2..]
                : privateKey);

        var hash = token.IsNative
            ? await client.SendNativeAsync(keyBytes, to, wei, ct).ConfigureAwait(false)
            : await client.SendTokenAsync(keyBytes, token.TokenAddress, to, wei,
                null, null, ct).ConfigureAwait(false);

        // The record is stored as 'confirmed'; waiting for the receipt is best effort.
        try
        {
            // A failed wait, including cancellation, is swallowed. The record is still added as
            // confirmed.
            await client.WaitForReceiptAsync(hash, ct: ct).ConfigureAwait(false);
        }
        catch
        {
            // CATCH-OK: dashboard status is not gated on confirmation.
        }
        return hash;
    }

    private string Record(Token token, string to, BigInteger wei, string hash)
    {

        // Native transfers take their symbol and decimals from the chain, not the token. The
        // record and the USD price use them.
        var symbol = token.IsNative ? chain.NativeSymbol : token.Symbol;
        var decimals = token.IsNative ? chain.NativeDecimals : token.Decimals;
        // The value is 0 when the price is unknown. For example, 1.5 units at 2000 USD gives 3000.
        var usd = Units.FormatUnitsToDouble(wei, decimals) * PriceCache.GetRate(symbol);
        // The transaction hash serves as both the record Id and Hash.
        transactions.Add(new TxRecord
        {
            Id = hash,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Source = "app",
            Type = token.IsNative ? "transfer-native-token" : "transfer-token",
            Hash = hash,
            NetworkType = chain.IsEvm ? "EVM" : "NON-EVM",
            From = publicKey,
            To = to,
            Amount = Units.FormatUnits(wei, decimals),
            TokenAddress = token.IsNative ? null : token.TokenAddress,
            Symbol = symbol,
            Decimals = decimals,
            ChainId = chain.ChainId.ToString(),
            Rpc = chain.Rpc,
            TxStatus = "confirmed",
            UsdValue = usd
        });
        return hash;
    }
}
