using NBitcoin.DataEncoders;

namespace Sylavo.Core.Codecs;

/// <summary>Base58 with the Bitcoin alphabet (Solana keys, signatures and addresses).</summary>
public static class Base58
{
    public static string Encode(ReadOnlySpan<byte> data) => Encoders.Base58.EncodeData(data.ToArray());

    /// <summary>Returns no bytes for input that is not Base58, so callers can test the length.</summary>
    public static byte[] Decode(string text)
    {
        try
        {
            return Encoders.Base58.DecodeData(text);
        }
        catch (FormatException)
        {
            return [];
        }
    }
}
