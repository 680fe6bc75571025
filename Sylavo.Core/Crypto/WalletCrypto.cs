using System.Security.Cryptography;
using System.Text;
using Sylavo.Core.Codecs;

namespace Sylavo.Core.Crypto;

/// <summary>
/// Encrypts stored values with the master secret (64 hex characters = the AES-256 key):
/// base64(nonce 12 ‖ ciphertext ‖ tag 16), a fresh nonce on every call.
/// </summary>
public static class WalletCrypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string Encrypt(string plaintextJson, string secret)
    {
        var plain = Encoding.UTF8.GetBytes(plaintextJson);
        var output = new byte[NonceSize + plain.Length + TagSize];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(secret), TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), plain, output.AsSpan(NonceSize, plain.Length), output.AsSpan(NonceSize + plain.Length));
        return Convert.ToBase64String(output);
    }

    /// <summary>Throws <see cref="CryptographicException"/> for a wrong secret or tampered data,
    /// <see cref="FormatException"/> for malformed text.</summary>
    public static string Decrypt(string ciphertext, string secret)
    {
        var data = Convert.FromBase64String(ciphertext);
        if (data.Length < NonceSize + TagSize) throw new FormatException("ciphertext is too short");
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(secret), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plain.Length), data.AsSpan(NonceSize + plain.Length), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] Key(string secret) =>
        Hex.Decode(secret) is { Length: 32 } key ? key : throw new FormatException("master secret must be 32 bytes of hex");
}
