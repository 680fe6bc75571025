// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
// Windows. Compiled into Sylavo.Core only when the build is not on Windows, so SafeStorage,
// AppStorage.InMemory and the self-test run elsewhere. It really encrypts: AES-256-GCM under a
// random per-user key kept in ~/.sylavo-dpapi-standin.key; tampered data throws
// CryptographicException. The Windows build uses the real package instead.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly object Gate = new();

    private static byte[] UserKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sylavo-dpapi-standin.key");
        lock (Gate)
        {
            if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } existing)
            {
                return existing;
            }
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            return key;
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var output = new byte[12 + userData.Length + 16];
        nonce.CopyTo(output, 0);
        using var aes = new AesGcm(UserKey(), 16);
        aes.Encrypt(nonce, userData, output.AsSpan(12, userData.Length), output.AsSpan(12 + userData.Length), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28)
        {
            throw new CryptographicException("The data is invalid.");
        }
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(12, plain.Length), encryptedData.AsSpan(12 + plain.Length), plain, optionalEntropy);
        return plain;
    }
}
