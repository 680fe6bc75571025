/*
 * Converts chain quantities between BigInteger and 0x-hex text, reads JSON scalars leniently, and
 * wraps JsonRpcClient for native-chain account reads. SignStakeTransferAsync reads the signer's
 * nonce through AccountStateAsync and then signs a transfer with it, falling back to zero when
 * that read fails with an RPC or HTTP error.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Keys;
using Sylavo.Core.Signing;

namespace Sylavo.Core.Network;

internal static class Quantity
{
    public static string Encode(System.Numerics.BigInteger value)
    {
        // BigInteger's "x" format can emit a leading zero, for example 255 gives "0ff", so zeros
        // are trimmed. Zero trims to an empty string and is written as "0x0".
        string stripped = value.ToString("x", System.Globalization.CultureInfo.InvariantCulture).TrimStart('0');
        return "0x" + (stripped == "" ? "0" : stripped);
    }

    public static System.Numerics.BigInteger Decode(System.Text.Json.Nodes.JsonNode? value)
    {
        // Only a JSON string with a lowercase "0x" prefix is accepted, and Units.ParseInteger must
        // return a number. Bare JSON numbers are rejected.
        if (value is System.Text.Json.Nodes.JsonValue jsonValue && jsonValue.TryGetValue(out string? text) && text.StartsWith("0x", StringComparison.Ordinal) &&
            Units.ParseInteger(text) is System.Numerics.BigInteger number)
            return number;
        throw RpcException.BadResponse("expected a hex quantity, got " + (value?.ToJsonString() ?? "null"));
    }

    public static ulong DecodeUInt64(System.Text.Json.Nodes.JsonNode? value)
    {
        System.Numerics.BigInteger number = Decode(value);
        if (number > ulong.MaxValue) throw RpcException.BadResponse("quantity too large");
        return (ulong)number;
    }
}

internal static class JsonRead
{
    public static string? String(System.Text.Json.Nodes.JsonNode? node) =>
        node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// Accepts a JSON number, or a string of decimal digits only, since NumberStyles.None allows no
    /// sign or whitespace. Anything else gives null.
    /// </summary>
    public static ulong? UInt64(System.Text.Json.Nodes.JsonNode? node) => node is System.Text.Json.Nodes.JsonValue value ?
        value.TryGetValue(out ulong number) ? number
            : value.TryGetValue(out string? text) && ulong.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong parsed) ? parsed : null
        : null;

    public static int? Int(System.Text.Json.Nodes.JsonNode? node) =>
        node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out int number) ? number : null;
}

/// <summary>ZALNEVIA native-chain operations.</summary>
public sealed class ZALNEVIAClient
{
    /// <summary>State of an ZALNEVIA account read by its native address.</summary>
    public sealed record AccountState(string Balance, string? BalanceFormatted, ulong Nonce);

    /// <summary>
    /// A null http falls back to JsonRpcClient's shared HttpClient.
    /// </summary>
    public ZALNEVIAClient(Uri rpcUrl, HttpClient? http = null)
    {
        Rpc = new(rpcUrl, http);
    }

    public JsonRpcClient Rpc { get; }

    /// <summary>
    /// Reads an ZALNEVIA account using its native address; a missing nonce reads as zero.
    /// </summary>
    public async Task<AccountState> AccountStateAsync(string address, CancellationToken ct = default)
    {
        // The params are a named object rather than an array, and the address is sent without its
        // 0x prefix.
        JsonObject request = new() { ["request"] = new JsonObject { ["address"] = Hex.Strip0x(address) } };
        JsonObject? state = (await Rpc.CallAsync("zalnevia_getAccountState", request, ct).ConfigureAwait(false))?["account_state"] as JsonObject;
        if (state is null) throw RpcException.BadResponse("zalnevia_getAccountState");
        // The balance is kept as text. A non-string value keeps its raw JSON, so the number 100
        // becomes "100", and a missing balance reads as "0".
        string balance = state["balance"] is JsonValue scalar && scalar.TryGetValue(out string? text) ? text : state["balance"]?.ToJsonString() ?? "0";
        // A missing or unparsable nonce reads as 0.
        return new(balance, JsonRead.String(state["balance_formatted"]), JsonRead.UInt64(state["nonce"]) ?? 0UL);
    }

    /// <summary>
    /// Signs a native ZALNEVIA transfer, using the sender's current nonce when it
    /// can be read and zero otherwise.
    /// </summary>
    public async Task<ZALNEVIA.SignedTransfer> SignStakeTransferAsync(byte[] privateKey, string recipient, string amount, CancellationToken ct = default)
    {
        // The nonce is looked up under the ZALNEVIA address derived from the signing key, not under the
        // recipient.
        string address = Accounts.Evm(privateKey).ZalneviaAddress;
        ulong nonce = 0;
        try { nonce = (await AccountStateAsync(address, ct).ConfigureAwait(false)).Nonce; }
        catch (Exception ex) when (ex is RpcException or HttpRequestException) { }
        return ZALNEVIA.SignNativeTransfer(privateKey, recipient, amount, nonce, ZALNEVIA.StakeFeeLimit);
    }
}
