/*
 * Encodes values in RLP and parses, converts and formats big unsigned integers. RlpItem.Encode is
 * recursive: a list concatenates its items' encodings under a list header. Units supplies the
 * minimal big-endian bytes for RLP lengths and integers, along with text parsing and decimal
 * formatting of token amounts.
 */
using System.Numerics;

namespace Sylavo.Core.Codecs;

public abstract class RlpItem
{
    public abstract byte[] Encode();

    private protected static byte[] Header(int length, byte offset)
    {
        // Short payloads pack their length into the prefix byte; longer ones follow it with the
        // big-endian length, for example 60 bytes under 0x80 gives 0xb8 0x3c.
        if (length < 56)
        {
            return [(byte)(offset + length)];
        }

        var lengthBytes = Units.ToBytes(length);
        var header = (byte)(offset + 55 + lengthBytes.Length);
        return [header, .. lengthBytes];
    }
}

public sealed class RlpBytes(byte[] value) : RlpItem
{
    public byte[] Value { get; } = value;

    public override byte[] Encode()
    {
        // A single byte below 0x80 is its own encoding; an empty value encodes as 0x80.
        if (Value.Length == 1 && Value[0] < 0x80) return Value;
        return [.. Header(Value.Length, 0x80), .. Value];
    }
}

public sealed class RlpList(IReadOnlyList<RlpItem> items) : RlpItem
{
    public IReadOnlyList<RlpItem> Items { get; } = items;

    public override byte[] Encode()
    {
        var payload = Items.SelectMany(item => item.Encode()).ToArray();
        return [.. Header(payload.Length, 0xc0), .. payload];
    }
}

public static class Rlp
{
    public static RlpItem Bytes(byte[] value) => new RlpBytes(value);

    /// <summary>
    /// Zero becomes an empty byte string, so it encodes as 0x80.
    /// </summary>
    public static RlpItem Uint(BigInteger value) => new RlpBytes(Units.ToBytes(value));

    public static RlpItem List(params RlpItem[] items) => new RlpList(items);
}

public static class Units
{
    public static readonly BigInteger MaxUInt256 = (BigInteger.One << 256) - 1;

    public static BigInteger? ParseInteger(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.StartsWith("0x", StringComparison.Ordinal) || trimmed.StartsWith("0X", StringComparison.Ordinal))
        {
            var normalized = trimmed[2..];
            if (normalized.Length == 0) return null;
            // An odd digit count gets a leading zero, for example "0xabc" becomes "0abc".
            if (normalized.Length % 2 == 1) normalized = "0" + normalized;
            if (!Hex.TryDecode(normalized, out var bytes)) return null;
            return FromBytes(bytes);
        }
        // Decimal text must be plain ASCII digits, with no sign, separators or spaces inside.
        if (trimmed.Length == 0 || !trimmed.All(char.IsAsciiDigit)) return null;
        return BigInteger.Parse(trimmed, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static BigInteger? ParseUnits(string amount, int decimals)
    {
        var parts = amount.Trim().Split('.');
        if (parts.Length > 2) return null;
        var whole = parts[0];
        var fraction = parts.Length == 2 ? parts[1] : "";
        if (fraction.Length > decimals || (whole.Length == 0 && fraction.Length == 0)) return null;
        // For example, "1.5" with 18 decimals becomes "15" plus 17 zeros, which is 1.5e18; "5." is
        // allowed, while "." and extra fraction digits give null.
        var combined = (whole.Length == 0 ? "0" : whole) + fraction + new string('0', decimals - fraction.Length);
        return ParseInteger(combined);
    }

    public static BigInteger FromBytes(ReadOnlySpan<byte> bigEndian)
    {
        return new BigInteger(bigEndian, isUnsigned: true, isBigEndian: true);
    }

    public static byte[] ToBytes(BigInteger value)
    {
        if (value.Sign < 0) throw new ArgumentOutOfRangeException(nameof(value), "negative");
        if (value.IsZero) return [];
        return value.ToByteArray(isUnsigned: true, isBigEndian: true);
    }

    public static byte[]? ToWord(BigInteger value)
    {
        if (value.Sign < 0 || value > MaxUInt256) return null;
        var bytes = ToBytes(value);
        var word = new byte[32];
        // The minimal bytes are right-aligned, which left-pads them with zeros to a 32-byte word.
        bytes.CopyTo(word, 32 - bytes.Length);
        return word;
    }

    public static string FormatUnits(BigInteger value, int decimals)
    {
        if (decimals <= 0) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var negative = value.Sign < 0;
        var abs = BigInteger.Abs(value);
        // Padding ensures at least one whole digit, so 5 with 3 decimals gives "0005", which
        // splits to "0" and "005" and prints as "0.005".
        var raw = abs.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');
        var whole = raw[..^decimals];
        // Trailing zeros are dropped, so 1500 with 3 decimals prints as "1.5" and 1000 as "1".
        var fraction = raw[^decimals..].TrimEnd('0');
        var formatted = fraction.Length == 0 ? whole : whole + "." + fraction;
        return negative ? "-" + formatted : formatted;
    }

    public static double FormatUnitsToDouble(BigInteger value, int decimals) =>
        double.Parse(FormatUnits(value, decimals), System.Globalization.CultureInfo.InvariantCulture);
}
