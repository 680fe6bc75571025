/*
 * Wraps an Ethereum-style JSON-RPC endpoint behind one JsonRpcClient and decodes its hex
 * quantities into BigInteger or ulong. Read helpers cover balances, nonces, fees, receipts, raw
 * eth_call and ERC-20 queries, building call data by hand from a four-byte selector followed by
 * zero-padded 32-byte address words. The send methods share one path. They derive the sender from
 * the private key, gather fee data, the pending nonce and a gas limit (often concurrently), and
 * fill an Ethereum.Transaction stamped with the configured ChainId. They then pass it to
 * BroadcastAsync, which signs and submits it. Fees turns the FeeData snapshot into either EIP-1559
 * or legacy pricing.
 */
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;
using Sylavo.Core.Keys;
using Sylavo.Core.Signing;

namespace Sylavo.Core.Network;

/// <summary>
/// EVM JSON-RPC client wrapper with EIP-1559 transaction construction and
/// ERC-20 helpers.
/// </summary>
public sealed class EvmClient
{
    public JsonRpcClient Rpc { get; }
    /// <summary>
    /// Chain id used when signing; it is taken from the constructor and is not compared with what
    /// ChainIdAsync reports.
    /// </summary>
    public ulong ChainId { get; }

    public EvmClient(Uri rpcUrl, ulong chainId, HttpClient? http = null)
    {
        Rpc = new JsonRpcClient(rpcUrl, http);
        ChainId = chainId;
    }

    public async Task<BigInteger> BalanceAsync(string address, CancellationToken ct = default) =>
        Quantity.Decode(await Rpc.CallAsync("eth_getBalance", [address.ToLowerInvariant(), "latest"], ct).ConfigureAwait(false));

    public async Task<ulong> ChainIdAsync(CancellationToken ct = default) =>
        Quantity.DecodeUInt64(await Rpc.CallAsync("eth_chainId", null, ct).ConfigureAwait(false));

    public async Task<ulong> NonceAsync(string address, string tag = "latest", CancellationToken ct = default) =>
        Quantity.DecodeUInt64(await Rpc.CallAsync("eth_getTransactionCount", [address.ToLowerInvariant(), tag], ct).ConfigureAwait(false));

    public sealed record FeeData(BigInteger? GasPrice, BigInteger? MaxFeePerGas, BigInteger? MaxPriorityFeePerGas)
    {
        public bool SupportsEip1559 => MaxFeePerGas is not null;
    }

    /// <summary>Fee snapshot: gas price when available, EIP-1559 fields when supported.</summary>
    public async Task<FeeData> FeeDataAsync(CancellationToken ct = default)
    {
        // The block, gas price and priority fee requests start together; only the two optional
        // quantities go through TryQuantity, so a failing block request still propagates.
        var blockTask = Rpc.CallAsync("eth_getBlockByNumber", ["latest", false], ct);
        var gasPriceTask = TryQuantity("eth_gasPrice", ct);
        var priorityTask = TryQuantity("eth_maxPriorityFeePerGas", ct);
        var block = (await blockTask.ConfigureAwait(false)) as JsonObject;

        BigInteger? gasPrice = await gasPriceTask.ConfigureAwait(false);
        BigInteger? priority = await priorityTask.ConfigureAwait(false);
        try
        {
            // A block without baseFeePerGas is treated as a pre-London chain and yields
            // legacy-only data, leaving both EIP-1559 fields null together.
            if (block is null || !block.TryGetPropertyValue("baseFeePerGas", out var baseNode))
                return new FeeData(gasPrice, null, null);
            var baseFee = Quantity.Decode(baseNode);
            var pri = priority ?? 1_000_000_000; // 1 gwei fallback
            // Max fee is twice the base fee plus the tip, leaving room for base-fee rises over the
            // next blocks: base 30 gwei and tip 2 gwei give 62 gwei, and base 10 gwei with the
            // fallback tip gives 21 gwei.
            return new FeeData(gasPrice, baseFee * 2 + pri, pri);
        }
        catch (RpcException)
        {
            return new FeeData(gasPrice, null, null);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the node rejects the method or the HTTP request fails,
    /// so nodes lacking eth_maxPriorityFeePerGas or eth_gasPrice still produce partial FeeData;
    /// other exceptions still escape.
    /// </summary>
    private async Task<BigInteger?> TryQuantity(string method, CancellationToken ct)
    {
        try
        {
            var node = await Rpc.CallAsync(method, null, ct).ConfigureAwait(false);
            return Quantity.Decode(node);
        }
        catch (Exception ex) when (ex is RpcException or HttpRequestException)
        {
            return null;
        }
    }

    public async Task<BigInteger> EstimateGasAsync(string from, string to, BigInteger value = default, byte[]? data = null,
        CancellationToken ct = default)
    {
        // Zero value and empty data are left out of the call object so the estimate request
        // carries only the fields that matter.
        var call = new JsonObject { ["from"] = from.ToLowerInvariant(), ["to"] = to.ToLowerInvariant() };
        if (!value.IsZero) call["value"] = Quantity.Encode(value);
        if (data is not null && data.Length > 0) call["data"] = Hex.Encode0x(data);
        return Quantity.Decode(await Rpc.CallAsync("eth_estimateGas", [call], ct).ConfigureAwait(false));
    }

    public async Task<byte[]> CallAsync(string to, byte[] data, CancellationToken ct = default)
    {
        var call = new JsonObject { ["to"] = to.ToLowerInvariant(), ["data"] = Hex.Encode0x(data) };
        var encoded = JsonRead.String(await Rpc.CallAsync("eth_call", [call, "latest"], ct).ConfigureAwait(false));
        // The result must be a 0x-prefixed hex string that decodes; anything else is reported as a
        // bad response, not returned as empty bytes.
        if (encoded is null || !encoded.StartsWith("0x", StringComparison.Ordinal) || !Hex.TryDecode(encoded[2..], out var bytes))
            throw RpcException.BadResponse("eth_call result");
        return bytes;
    }

    public sealed record Receipt(string TransactionHash, ulong BlockNumber, bool Succeeded, BigInteger GasUsed,
        BigInteger? EffectiveGasPrice);

    /// <summary>Fetch receipt. Returns null if not yet mined.</summary>
    public async Task<Receipt?> ReceiptAsync(string hash, CancellationToken ct = default)
    {
        var node = await Rpc.CallAsync("eth_getTransactionReceipt", new JsonArray(hash), ct).ConfigureAwait(false);
        // A JSON null (not yet mined) or any non-object result maps to null, which
        // WaitForReceiptAsync treats as "keep polling".
        if (node is not JsonObject obj) return null;
        BigInteger? effective = null;
        // A malformed effectiveGasPrice is tolerated and left null, while errors decoding the
        // other receipt fields still throw.
        try
        {
            if (obj.TryGetPropertyValue("effectiveGasPrice", out var eff))
                effective = Quantity.Decode(eff);
        }
        catch (RpcException) { }
        return new Receipt(
            TransactionHash: JsonRead.String(obj["transactionHash"]) ?? hash,
            BlockNumber: Quantity.DecodeUInt64(obj["blockNumber"]),
            Succeeded: JsonRead.String(obj["status"]) == "0x1",
            GasUsed: Quantity.Decode(obj["gasUsed"]),
            EffectiveGasPrice: effective);
    }

    /// <summary>Poll until the transaction is mined or the timeout passes.</summary>
    public async Task<Receipt> WaitForReceiptAsync(string hash, TimeSpan? timeout = null, TimeSpan? interval = null,
        CancellationToken ct = default)
    {
        // Defaults are a 120 s deadline and a 2 s poll interval; with a zero timeout the loop
        // never runs and the method throws at once.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(120));
        while (DateTime.UtcNow < deadline)
        {
            var r = await ReceiptAsync(hash, ct).ConfigureAwait(false);
            if (r is not null) return r;
            // Cancellation through ct interrupts the delay as well as the receipt request.
            await Task.Delay(interval ?? TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
        throw RpcException.BadResponse($"transaction {hash} not mined after {(timeout ?? TimeSpan.FromSeconds(120)).TotalSeconds:0}s");
    }

    public sealed record TokenInfo(string Name, string Symbol, int Decimals, BigInteger TotalSupply);

    public async Task<TokenInfo> TokenInfoAsync(string token, CancellationToken ct = default)
    {
        // The four eth_call requests run concurrently and are awaited afterwards.
        var name = CallAsync(token, [0x06, 0xfd, 0xde, 0x03], ct);      // name()
        var symbol = CallAsync(token, [0x95, 0xd8, 0x9b, 0x41], ct);    // symbol()
        var dec = CallAsync(token, [0x31, 0x3c, 0xe5, 0x67], ct);       // decimals()
        var supply = CallAsync(token, [0x18, 0x16, 0x0d, 0xdd], ct);    // totalSupply()
        var decimalsWord = Abi.Uint(await dec.ConfigureAwait(false));
        // Decimals outside 0..255 are rejected before the word is narrowed to int.
        if (decimalsWord > 255) throw RpcException.BadResponse("decimals out of range");
        return new TokenInfo(
            Abi.String(await name.ConfigureAwait(false)),
            Abi.String(await symbol.ConfigureAwait(false)),
            (int)decimalsWord,
            Abi.Uint(await supply.ConfigureAwait(false)));
    }

    /// <summary>
    /// The 12 zero bytes left-pad a 20-byte address to a full 32-byte ABI word after the 4-byte
    /// selector.
    /// </summary>
    public static byte[] Erc20BalanceOfData(string owner) =>
        [0x70, 0xa0, 0x82, 0x31, .. new byte[12], .. Ethereum.AddressBytes(owner)];

    public async Task<BigInteger> TokenBalanceAsync(string token, string owner, CancellationToken ct = default) =>
        Abi.Uint(await CallAsync(token, Erc20BalanceOfData(owner), ct).ConfigureAwait(false));

    public async Task<BigInteger> AllowanceAsync(string token, string owner, string spender, CancellationToken ct = default)
    {
        // Owner and spender each fill one 32-byte word, in that order, after the selector.
        byte[] data = [0xdd, 0x62, 0xed, 0x3e, .. new byte[12], .. Ethereum.AddressBytes(owner),
            .. new byte[12], .. Ethereum.AddressBytes(spender)];
        return Abi.Uint(await CallAsync(token, data, ct).ConfigureAwait(false));
    }

    /// <summary>Build, sign and broadcast an arbitrary call.</summary>
    public async Task<string> SendDataAsync(byte[] privateKey, string to, byte[] data, BigInteger value = default,
        BigInteger? gasLimit = null, CancellationToken ct = default)
    {
        var from = Accounts.Evm(privateKey).Address;
        var feesTask = FeeDataAsync(ct);
        var nonceTask = NonceAsync(from, "pending", ct);
        // A caller-supplied gas limit skips estimation; otherwise the estimate runs alongside the
        // fee and nonce lookups.
        var gasTask = gasLimit is null ? EstimateGasAsync(from, to, value, data, ct) : Task.FromResult(gasLimit.Value);
        var tx = new Ethereum.Transaction
        {
            ChainId = ChainId,
            Nonce = await nonceTask.ConfigureAwait(false),
            GasLimit = await gasTask.ConfigureAwait(false),
            To = to,
            Value = value,
            Data = data,
            Fees = Fees(await feesTask.ConfigureAwait(false)),
        };
        return await BroadcastAsync(tx, privateKey, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// EIP-1559 pricing wins whenever both max fee and tip are present, and legacy gas price is the
    /// fallback; with neither, no transaction can be priced and this throws.
    /// </summary>
    internal static Ethereum.Fees Fees(FeeData data)
    {
        if (data.MaxFeePerGas is { } max && data.MaxPriorityFeePerGas is { } pri)
            return new Ethereum.Eip1559Fees(max, pri);
        if (data.GasPrice is { } price)
            return new Ethereum.LegacyFees(price);
        throw RpcException.BadResponse("no fee data from the network");
    }

    /// <summary>Selector of getEthBalance(address).</summary>
    private static readonly byte[] GetEthBalanceSelector =
        Hashes.Keccak256(Encoding.ASCII.GetBytes("getEthBalance(address)"))[..4];

    public static byte[] GetEthBalanceData(string address)
    {
        return [.. GetEthBalanceSelector, .. new byte[12], .. Ethereum.AddressBytes(address)];
    }

    // Canonical Multicall3 — same address on every chain.
    private static readonly byte[] Aggregate3Selector = Hashes.Keccak256(Encoding.ASCII.GetBytes("aggregate3((address,bool,bytes)[])"))[..4];
    public const string Multicall3Address = "0xcA11bde05977b3631167028862bE2a173976CA11";

    public sealed record Call3(string Target, bool AllowFailure, byte[] CallData);
    public sealed record Call3Result(bool Success, byte[] ReturnData);

    /// <summary>
    /// All calls go out as one aggregate3 eth_call against Multicall3Address; AllowFailure on each
    /// Call3 decides whether that call's revert fails the whole batch or only sets Success to
    /// false.
    /// </summary>
    public async Task<IReadOnlyList<Call3Result>> Aggregate3Async(IReadOnlyList<Call3> calls, CancellationToken ct = default) =>
        Abi.DecodeAggregate3(await CallAsync(Multicall3Address, Abi.EncodeAggregate3(Aggregate3Selector, calls), ct).ConfigureAwait(false));

    public async Task<string> SendNativeAsync(byte[] privateKey, string to, BigInteger value, CancellationToken ct = default)
    {
        var from = Accounts.Evm(privateKey).Address;
        var fees = FeeDataAsync(ct);
        // Takes the "pending" nonce, like the other sends, so a send issued while an earlier one
        // is still in the pool does not reuse its nonce.
        var nonce = NonceAsync(from, "pending", ct);
        // Native transfers always estimate gas with no call data; there is no gas-limit override
        // here.
        var gas = EstimateGasAsync(from, to, value, null, ct);
        var tx = new Ethereum.Transaction
        {
            ChainId = ChainId,
            Nonce = await nonce.ConfigureAwait(false),
            GasLimit = await gas.ConfigureAwait(false),
            To = to,
            Value = value,
            Fees = Fees(await fees.ConfigureAwait(false)),
        };
        return await BroadcastAsync(tx, privateKey, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The optional nonce lets a caller queue several token sends without each reading the same
    /// pending nonce.
    /// </summary>
    public async Task<string> SendTokenAsync(byte[] privateKey, string token, string to, BigInteger amount,
        BigInteger? gasLimit = null, ulong? nonce = null, CancellationToken ct = default)
    {
        var from = Accounts.Evm(privateKey).Address;
        var data = Ethereum.Erc20TransferData(to, amount);
        var fees = FeeDataAsync(ct);
        // Nonce and gas are awaited one after the other, while the fee request started above runs
        // alongside them.
        var n = nonce ?? await NonceAsync(from, "pending", ct).ConfigureAwait(false);
        var gas = gasLimit ?? await EstimateGasAsync(from, token, BigInteger.Zero, data, ct).ConfigureAwait(false);
        var tx = new Ethereum.Transaction
        {
            ChainId = ChainId,
            Nonce = n,
            GasLimit = gas,
            To = token,
            Value = BigInteger.Zero,
            Data = data,
            Fees = Fees(await fees.ConfigureAwait(false)),
        };
        return await BroadcastAsync(tx, privateKey, ct).ConfigureAwait(false);
    }

    public async Task<string> BroadcastAsync(Ethereum.Transaction tx, byte[] privateKey, CancellationToken ct = default)
    {
        var signed = Ethereum.Sign(tx, privateKey);
        var node = await Rpc.CallAsync("eth_sendRawTransaction", new JsonArray(signed.Raw), ct).ConfigureAwait(false);
        // If the node returns no hash string, the hash computed locally during signing is
        // returned.
        return JsonRead.String(node) ?? signed.Hash;
    }

    /// <summary>
    /// Adds 20% with integer division that truncates: 21000 becomes 25200, 21001 becomes 25201.
    /// </summary>
    public static BigInteger WithBuffer(BigInteger gas) => gas * 120 / 100;
}
