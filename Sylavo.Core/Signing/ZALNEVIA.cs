/*
 * Builds and signs a native token transfer as hand-assembled JSON. The recipient hex and decimal
 * amount are parsed, and the unsigned body is hashed with SHA-256 and signed with secp256k1. The
 * signature and public key are then appended, and the JSON is returned both raw and
 * Base64-encoded.
 */
using System.Text;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;
using Sylavo.Core.Keys;

namespace Sylavo.Core.Signing;

public static class ZALNEVIA
{
    public const string StakeFeeLimit = "100000";

    public static SignedTransfer SignNativeTransfer(ReadOnlySpan<byte> privateKey, string recipient, string amount, ulong currentNonce, string feeLimit = "100000")
    {
        // The recipient is trimmed, lowercased and stripped of any 0x prefix; non-hex or empty
        // input is rejected.
        if (!Hex.TryDecode(Hex.Strip0x(recipient.Trim().ToLowerInvariant()), out var recipientBytes) || recipientBytes.Length == 0) throw new FormatException("invalid recipient");
        var value = Units.ParseUnits(amount, 18) ?? throw new FormatException("invalid amount");
        // The transfer uses the nonce after the caller's current one, so 7 becomes 8.
        var nonce = currentNonce + 1;
        var valueText = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var unsigned = $"{{\"nonce\":\"{nonce}\",\"transaction_type\":{{\"NativeTokenTransfer\":[{ByteArray(recipientBytes)},\"{valueText}\"]}},\"fee_limit\":\"{feeLimit}\"";
        // The hash covers the body closed with "}", which is the final JSON without the signature
        // and key fields, so field order and formatting must stay exactly as built.
        var signature = Secp256k1.Sign(Hashes.Sha256(Encoding.UTF8.GetBytes(unsigned + "}")), privateKey);
        var publicKey = Secp256k1.PublicKey(privateKey, true);
        var json = unsigned + $",\"signature\":{ByteArray(signature)},\"verifying_key\":{ByteArray(publicKey)}}}";
        return new(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), json, nonce, Hex.Encode0x(recipientBytes), valueText);
    }

    /// <summary>
    /// Writes bytes as a JSON array of decimal numbers, so bytes 1 and 255 become [1,255].
    /// </summary>
    private static string ByteArray(byte[] data) => "[" + string.Join(',', data.Select(b => b.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]";

    public sealed record SignedTransfer(string Base64, string Json, ulong Nonce, string Recipient, string Amount);
}
