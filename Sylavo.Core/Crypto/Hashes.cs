using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;

namespace Sylavo.Core.Crypto;

public static class Hashes
{
    /// <summary>Ethereum's Keccak-256 (the original padding, not SHA3-256).</summary>
    public static byte[] Keccak256(byte[] data)
    {
        var digest = new KeccakDigest(256);
        digest.BlockUpdate(data, 0, data.Length);
        var hash = new byte[32];
        digest.DoFinal(hash, 0);
        return hash;
    }

    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);
}
