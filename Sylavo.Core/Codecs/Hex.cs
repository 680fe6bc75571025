/*
 * Converts bytes to and from hex text, with or without a "0x" prefix. Output is lowercase.
 */
namespace Sylavo.Core.Codecs;

public static class Hex
{
    public static string Encode(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(bytes);

    public static string Encode0x(ReadOnlySpan<byte> bytes) => "0x" + Encode(bytes);

    public static byte[] Decode(string hex) => Convert.FromHexString(hex);

    public static bool TryDecode(string hex, out byte[] bytes)
    {
        bytes = [];
        // An odd length is refused up front, and non-hex characters are caught below; on any
        // failure bytes is empty.
        if (hex.Length % 2 != 0) return false;
        try
        {
            bytes = Convert.FromHexString(hex);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static byte[] Decode0x(string hex) => Decode(Strip0x(hex));

    /// <summary>
    /// Only one prefix is removed, in either letter case.
    /// </summary>
    public static string Strip0x(string hex) =>
        hex.StartsWith("0x", StringComparison.Ordinal) || hex.StartsWith("0X", StringComparison.Ordinal) ? hex[2..] : hex;
}
