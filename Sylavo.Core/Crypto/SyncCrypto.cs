using System.Security.Cryptography;
using System.Text;

namespace Sylavo.Core.Crypto;

/// <summary>
/// Opens the extension's sync payload: salt 16 ‖ nonce 12 ‖ ciphertext ‖ tag 16, AES-256-GCM
/// under a PBKDF2-SHA256 key from the PIN.
/// </summary>
public static class SyncCrypto
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Throws on a wrong PIN or malformed data.</summary>
    public static string DecryptPayloadJson(byte[] envelope, string pin)
    {
        if (envelope.Length < SaltSize + NonceSize + TagSize)
        {
            throw new FormatException("sync payload is too short");
        }
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), envelope.AsSpan(0, SaltSize), Iterations, HashAlgorithmName.SHA256, 32);
        var cipherLength = envelope.Length - SaltSize - NonceSize - TagSize;
        var plain = new byte[cipherLength];
        using var aes = new AesGcm(key, TagSize);
        try
        {
            aes.Decrypt(envelope.AsSpan(SaltSize, NonceSize), envelope.AsSpan(SaltSize + NonceSize, cipherLength),
                envelope.AsSpan(envelope.Length - TagSize), plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new CryptographicException("wrong PIN or damaged sync data");
        }
        return Encoding.UTF8.GetString(plain);
    }
}
