using System.Net.Http;
using System.Numerics;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Keys;
using Sylavo.Core.Network;
using static Sylavo.Core.Signing.Ethereum;

namespace Sylavo.App.Services;

/// <summary>
/// Identity + on-chain controller for deposits; the wallet may hop chains, with one RPC client and
/// nonce cursor per chain. ZALNEVIA (chain 1066) is fixed to a legacy gas price of 5,000,000 wei; all other
/// chains use the fee data reported by the network.
/// </summary>
public sealed class DepositWallet
{
    public string Address { get; }
    public int CurrentChainId { get; private set; }

    private readonly byte[] privateKey;
    private readonly Dictionary<int, string> rpcs;
    private readonly Dictionary<int, EvmClient> clients = new();
    private readonly Dictionary<int, ulong> nextNonce = new();

    public DepositWallet(string privateKeyHex, int initialChainId, Dictionary<int, string> rpcByChainId)
    {
        // Raw key bytes are kept for signing every transaction; the address is derived once here.
        privateKey = Hex.Decode0x(privateKeyHex);
        Address = Accounts.Evm(privateKey).Address;
        CurrentChainId = initialChainId;
        // Copied so later changes to the caller's map do not affect this wallet.
        rpcs = new(rpcByChainId);
    }

    /// <summary>Map of chain_id → RPC URL. EVM registry baked in, intake config overrides when valid.</summary>
    public static Dictionary<int, string> BuildRpcMap(JsonArray? intakeChains)
    {
        var map = Sylavo.App.Models.ChainRegistry.EvmChains.ToDictionary(c => c.ChainId, c => c.Rpc);
        // Intake entries override the built-in registry only with a positive chain id and an
        // http(s) URL; others are skipped.
        foreach (var j in intakeChains?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
        {
            int chainId = (int)MelratixHelpers.ToNumber(j["chain_id"]);
            string rpc = (j["rpc_url"]?.ToString() ?? "").Trim();
            if (chainId > 0 && (rpc.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rpc.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                map[chainId] = rpc;
        }
        // ZALNEVIA is added only when neither the registry nor the intake config supplied it.
        map.TryAdd(1066, "https://v2-mainnet-rpc.zalnevia.foundation/");
        return map;
    }

    private EvmClient Client(int chainId)
    {
        if (!rpcs.TryGetValue(chainId, out var url))
            throw new InvalidOperationException($"No network endpoint is configured for chain {chainId}. Please try again later.");
        // One client per chain is created lazily and reused.
        if (!clients.TryGetValue(chainId, out var c)) { c = new EvmClient(new Uri(url), (ulong)chainId, Http.Client); clients[chainId] = c; }
        return c;
    }

    public EvmClient Current => Client(CurrentChainId);

    /// <summary>Switch RPC + nonce cursor for the chain a raw quote/record-deposit response resolves to.</summary>
    public void EnsureChain(JsonNode? chainId)
    {
        int target = (int)MelratixHelpers.ToNumber(chainId);
        // Non-positive or unparsable ids and the current chain leave state unchanged.
        if (target <= 0 || target == CurrentChainId) return;
        // Resolved before switching so an unconfigured chain throws and CurrentChainId stays put.
        Client(target);
        CurrentChainId = target;
    }

    /// <summary>ZALNEVIA uses legacy gas with a fixed price of 5,000,000 wei.</summary>
    public static BigInteger? ChainGasPrice(int chainId) => chainId == 1066 ? new BigInteger(5_000_000) : null;

    /// <summary>Broadcast a call tx, filling the nonce cursor from <c>eth_getTransactionCount(pending)</c>.</summary>
    public async Task<string> SendAsync(string to, byte[] data, BigInteger value, BigInteger? gas = null)
    {
        // Captured once so a concurrent chain switch cannot mix the nonce of one chain with the
        // client of another.
        int chainId = CurrentChainId;
        var client = Client(chainId);
        ulong onChain = await client.NonceAsync(Address, "pending");
        // The local cursor covers transactions sent here that the node does not yet count as
        // pending; the larger value wins.
        ulong nonce = Math.Max(onChain, nextNonce.GetValueOrDefault(chainId));

        BigInteger gasLimit = gas ?? await client.EstimateGasAsync(Address, to, value, data);
        // ZALNEVIA always gets a fixed legacy price; other chains use EIP-1559 fees when both values
        // are reported, else legacy gas price.
        Fees fees = ChainGasPrice(chainId) is { } legacy
            ? new LegacyFees(legacy)
            : ToFees(await client.FeeDataAsync());

        var tx = new Transaction
        {
            ChainId = (ulong)chainId,
            Nonce = nonce,
            GasLimit = gasLimit,
            To = to,
            Value = value,
            Data = data,
            Fees = fees,
        };
        try
        {
            string hash = await client.BroadcastAsync(tx, privateKey);
            // The cursor advances only after a successful broadcast.
            nextNonce[chainId] = nonce + 1;
            return hash;
        }
        catch { nextNonce.Remove(chainId); throw; }
    }

    private static Fees ToFees(EvmClient.FeeData data)
    {
        // EIP-1559 needs both the max fee and the priority fee; with only one, the legacy gas
        // price is used.
        if (data.MaxFeePerGas is { } maxFee && data.MaxPriorityFeePerGas is { } prio) return new Eip1559Fees(maxFee, prio);
        if (data.GasPrice is { } gp) return new LegacyFees(gp);
        throw new InvalidOperationException("No fee data from the network.");
    }

    /// <summary>Like <see cref="SendAsync"/>, but estimates gas first and adds a 20% + 50k safety buffer.</summary>
    public async Task<string> SendWithEstimatedGasAsync(string to, byte[] data, BigInteger value)
    {
        BigInteger? gas = null;
        try
        {
            var est = await Current.EstimateGasAsync(Address, to, value, data);
            gas = AddGasBuffer(est);
        }
        catch { /* estimation failed — fall back to SendAsync's own estimate */ }
        return await SendAsync(to, data, value, gas);
    }

    /// <summary>
    /// For example, 100,000 becomes 100,000 + 20,000 + 50,000 = 170,000; integer division rounds
    /// the 20% down.
    /// </summary>
    public static BigInteger AddGasBuffer(BigInteger gas) => gas + (gas / 5) + 50_000;

    public Task<BigInteger> TokenBalanceAsync(string token) => Current.TokenBalanceAsync(token, Address);
    public Task<BigInteger> AllowanceAsync(string token, string spender) => Current.AllowanceAsync(token, Address, spender);

    /// <summary>Receipt status of a txid (null if not yet mined).</summary>
    public async Task<bool?> ReceiptStatusAsync(string hash) => (await Current.ReceiptAsync(hash))?.Succeeded;

    /// <summary>True once the txid is known to the connected RPC (pending/mempool or mined).</summary>
    public async Task<bool> TxKnownAsync(string hash)
    {
        // A transaction object means the node knows the hash, whether pending or mined; null or an
        // error falls through.
        try { if (await Current.Rpc.CallAsync("eth_getTransactionByHash", new JsonArray(hash)) is JsonObject) return true; }
        catch { /* fall through to receipt probe */ }
        // A receipt also counts as known; any error here reports false.
        try { return await Current.ReceiptAsync(hash) != null; }
        catch { return false; }
    }
}
