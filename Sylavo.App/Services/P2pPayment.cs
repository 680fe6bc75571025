using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sylavo.Core.Codecs;
using Sylavo.Core.Keys;
using Sylavo.Core.Network;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>A payment refused by the pre-flight guard - no funds moved.</summary>
public sealed class PaymentGuardException : System.Exception
{
    public PaymentGuardException(string message, string code) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// The P2P payment rail: an on-chain xUSD transfer.
/// Crash-safe - the hash is recorded before it is waited on.
/// </summary>
public sealed class P2pPayment
{
    /// <summary>The pinned xUSD contract. NEVER read from server config.</summary>
    public const string PinnedXusd = "0xccd313e2c962bcea8501a6691598ef9a98975ba7";

    /// <summary>The pinned chain id.</summary>
    public const int PinnedChainId = 1066;

    private const string PendingKey = "p2p.pendingPayments";

    private readonly AppStorage storage;

    public P2pPayment(AppStorage storage)
    {
        this.storage = storage;
    }

    /// <summary>
    /// Refuse to pay off a rewritten contract, foreign chain, wrong recipient, foreign signer,
    /// zero/negative amount or amount above the signed bound. No state is touched either way.
    /// </summary>
    public static void AssertPayable(string token, int chainId, string payTo, string configPayTo,
        string buyer, string signer, BigInteger grossWei, BigInteger maxGrossWei)
    {
        if (!string.Equals(token, PinnedXusd, System.StringComparison.OrdinalIgnoreCase))
            throw new PaymentGuardException("Unexpected payment token.", "WRONG_TOKEN");
        if (chainId != PinnedChainId)
            throw new PaymentGuardException("Unexpected payment chain.", "WRONG_CHAIN");
        if (!Regex.IsMatch(payTo, "^0x[0-9a-fA-F]{40}$")
            || !string.Equals(payTo, configPayTo, System.StringComparison.OrdinalIgnoreCase))
            throw new PaymentGuardException("Unexpected recipient.", "WRONG_RECIPIENT");
        if (!string.Equals(buyer, signer, System.StringComparison.OrdinalIgnoreCase))
            throw new PaymentGuardException("Signer is not the buyer.", "WRONG_BUYER");
        if (grossWei <= 0) throw new PaymentGuardException("Invalid amount.", "BAD_AMOUNT");
        if (grossWei > maxGrossWei)
            throw new PaymentGuardException("Amount exceeds the signed maximum.", "OVER_MAX_GROSS");
    }

    /// <summary>
    /// Pay. Guard first; then send the ERC-20 transfer and record the hash before waiting for the
    /// receipt, so a reload can still find a payment that never settled.
    /// </summary>
    public async Task<string> PayAsync(string paymentUuid, string buyer, string privateKeyHex,
        string payTo, string token, int chainId, BigInteger grossWei, BigInteger maxGrossWei,
        string configPayTo, string rpcUrl, CancellationToken ct = default)
    {
        var signer = Accounts.EvmFromHex(privateKeyHex).Address;
        AssertPayable(token, chainId, payTo, configPayTo, buyer, signer, grossWei, maxGrossWei);

        var pending = ReadPending(paymentUuid);
        if (pending is not null && pending["grossWei"]?.GetValue<string>() == grossWei.ToString())
        {
            var txHash = pending["txHash"]?.GetValue<string>();
            if (txHash is { Length: > 0 })
                return txHash; // the same payment - idempotent on the uuid
        }

        var evm = new EvmClient(new System.Uri(rpcUrl), (ulong)chainId, Http.Client);
        var privateKey = Hex.Decode0x(privateKeyHex);
        var data = Ethereum.Erc20TransferData(payTo, grossWei);
        var hash = await evm.SendDataAsync(privateKey, token, data, BigInteger.Zero, new BigInteger(164_000), ct).ConfigureAwait(false);
        WritePending(paymentUuid, buyer, token, payTo, chainId, grossWei, hash);

        try
        {
            await evm.WaitForReceiptAsync(hash, ct: ct).ConfigureAwait(false);
        }
        catch
        {
            // Still un-mined or the receipt lookup failed: the recorded hash is returned regardless.
        }

        return hash;
    }

    private JsonObject Pending()
    {
        return storage.App.GetNode(PendingKey) as JsonObject ?? new JsonObject();
    }

    private JsonObject? ReadPending(string uuid)
    {
        return Pending()[uuid] as JsonObject;
    }

    private void WritePending(string uuid, string buyer, string token, string payTo, int chainId, BigInteger grossWei,
        string txHash)
    {
        var map = Pending();
        map[uuid] = new JsonObject
        {
            ["paymentUuid"] = uuid,
            ["buyer"] = buyer,
            ["token"] = token,
            ["payTo"] = payTo,
            ["chainId"] = chainId,
            ["grossWei"] = grossWei.ToString(),
            ["txHash"] = txHash
        };
        storage.App.SetJson(PendingKey, map.ToJsonString());
    }
}
