namespace Sylavo.Core.Codecs;

/// <summary>The few CBOR reads the BC-UR fountain parts need.</summary>
internal static class Cbor
{
    public static int ReadArrayHeader(byte[] data, ref int offset) => (int)ReadHead(data, ref offset, 4);

    public static ulong ReadUInt(byte[] data, ref int offset) => ReadHead(data, ref offset, 0);

    public static byte[] ReadByteString(byte[] data, ref int offset)
    {
        var length = ReadHead(data, ref offset, 2);
        if (length > (ulong)(data.Length - offset)) throw new FormatException("CBOR byte string runs past the end");
        var bytes = data[offset..(offset + (int)length)];
        offset += (int)length;
        return bytes;
    }

    private static ulong ReadHead(byte[] data, ref int offset, int majorType)
    {
        if (offset >= data.Length) throw new FormatException("CBOR data ends early");
        var initial = data[offset++];
        if (initial >> 5 != majorType) throw new FormatException($"expected CBOR major type {majorType}, got {initial >> 5}");
        var info = initial & 0x1F;
        if (info < 24) return (ulong)info;
        var size = info switch
        {
            24 => 1,
            25 => 2,
            26 => 4,
            27 => 8,
            _ => throw new FormatException($"unsupported CBOR additional info {info}"),
        };
        if (offset + size > data.Length) throw new FormatException("CBOR data ends early");
        ulong value = 0;
        for (var i = 0; i < size; i++) value = (value << 8) | data[offset++];
        return value;
    }
}
