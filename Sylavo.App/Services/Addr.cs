using System.Text.RegularExpressions;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;

namespace Sylavo.App.Services;

public static partial class Addr
{
    /// <summary>
    /// The pattern fixes the length at 40 hex digits, which HasValidChecksum relies on when it
    /// indexes characters 0 to 39.
    /// </summary>
    [GeneratedRegex("^0x[0-9a-fA-F]{40}$")]
    private static partial Regex HexAddress();

    [GeneratedRegex("^[1-9A-HJ-NP-Za-km-z]{32,44}$")]
    private static partial Regex SolanaAddress();

    public static bool IsEvmAddress(string address)
    {
        if (!HexAddress().IsMatch(address)) return false;
        string body = address[2..];
        // A fully uniform hex body carries no checksum, so it is accepted as-is.
        // Only a mixed-case body must satisfy EIP-55.
        if (body == body.ToLowerInvariant() || body == body.ToUpperInvariant()) return true;
        // A mixed-case body must satisfy EIP-55, so a single wrong-case letter rejects the
        // address.
        return HasValidChecksum(body);
    }

    public static bool IsSolanaAddress(string address) => SolanaAddress().IsMatch(address);

    /// <summary>'EVM' for EIP-55 0x addresses, 'NON-EVM' for base58 Solana ones, else null.</summary>
    public static string? DetectChainType(string address)
    {
        // EVM is tested first; a 0x string can never match the base58 pattern anyway, since 0 is
        // outside that alphabet.
        if (IsEvmAddress(address)) return "EVM";
        if (IsSolanaAddress(address)) return "NON-EVM";
        return null;
    }

    private static bool HasValidChecksum(string body)
    {
        string lower = body.ToLowerInvariant();
        // The hash is taken over the lowercase ASCII body without the 0x prefix, so case never
        // changes the digest being checked.
        string hash = Hex.Encode(Hashes.Keccak256(System.Text.Encoding.ASCII.GetBytes(lower)));
        for (int i = 0; i < 40; i++)
        {
            char c = body[i];
            if (!char.IsLetter(c)) continue;
            // Each letter is checked against the hash nibble at the same position: 8 or above
            // requires uppercase, below 8 requires lowercase. Digits carry no case and are
            // skipped.
            int nibble = Convert.ToInt32(hash[i].ToString(), 16);
            if (nibble >= 8 ? !char.IsUpper(c) : !char.IsLower(c)) return false;
        }
        return true;
    }
}
