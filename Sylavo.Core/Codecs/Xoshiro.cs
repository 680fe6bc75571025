using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Sylavo.Core.Codecs;

/// <summary>xoshiro256** seeded from SHA-256 of the seed, as the BC-UR fountain code specifies.</summary>
internal sealed class Xoshiro
{
    private readonly ulong[] s = new ulong[4];

    public Xoshiro(byte[] seed)
    {
        var hash = SHA256.HashData(seed);
        for (var i = 0; i < 4; i++) s[i] = BinaryPrimitives.ReadUInt64BigEndian(hash.AsSpan(i * 8, 8));
    }

    public ulong Next()
    {
        var result = ulong.RotateLeft(s[1] * 5, 7) * 9;
        var t = s[1] << 17;
        s[2] ^= s[0];
        s[3] ^= s[1];
        s[1] ^= s[2];
        s[0] ^= s[3];
        s[2] ^= t;
        s[3] = ulong.RotateLeft(s[3], 45);
        return result;
    }

    public double NextDouble() => Next() / 18446744073709551616.0;

    /// <summary>A number in [low, high], both ends included.</summary>
    public int NextInt(int low, int high) => (int)(NextDouble() * (high - low + 1)) + low;
}
