using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Sylavo.Core.Storage;

/// <summary>
/// The Electron/Chromium safeStorage scheme: an AES-256-GCM key kept DPAPI-protected in
/// <c>Local State</c> (os_crypt.encrypted_key), values as "v10" ‖ nonce 12 ‖ ciphertext ‖ tag 16.
/// </summary>
public sealed class SafeStorage
{
    private const string LocalStateFileName = "Local State";
    private static readonly byte[] DpapiPrefix = "DPAPI"u8.ToArray();
    private static readonly byte[] ValuePrefix = "v10"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] key;

    private SafeStorage(byte[] key)
    {
        this.key = key;
    }

    /// <summary>Reads the key from Local State; throws when it is missing or can't be unprotected.</summary>
    public static SafeStorage FromLocalState(string folder)
    {
        var file = Path.Combine(folder, LocalStateFileName);
        if (!File.Exists(file)) throw new FileNotFoundException("Local State not found", file);
        var encoded = JsonNode.Parse(File.ReadAllText(file))?["os_crypt"]?["encrypted_key"]?.GetValue<string>()
            ?? throw new CryptographicException("os_crypt.encrypted_key missing");
        var protectedKey = Convert.FromBase64String(encoded);
        if (!protectedKey.AsSpan().StartsWith(DpapiPrefix)) throw new CryptographicException("encrypted_key lacks the DPAPI prefix");
        var key = ProtectedData.Unprotect(protectedKey[DpapiPrefix.Length..], null, DataProtectionScope.CurrentUser);
        return key.Length == 32 ? new SafeStorage(key) : throw new CryptographicException("settings key has the wrong length");
    }

    /// <summary>Opens the key in Local State, creating and saving one when there is none.</summary>
    public static SafeStorage OpenOrCreate(string folder)
    {
        var file = Path.Combine(folder, LocalStateFileName);
        var state = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? [] : [];
        if (state["os_crypt"]?["encrypted_key"] is not null) return FromLocalState(folder);

        var key = RandomNumberGenerator.GetBytes(32);
        var protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
        if (state["os_crypt"] is not JsonObject osCrypt)
        {
            osCrypt = [];
            state["os_crypt"] = osCrypt;
        }
        osCrypt["encrypted_key"] = Convert.ToBase64String([.. DpapiPrefix, .. protectedKey]);
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, state.ToJsonString());
        return new SafeStorage(key);
    }

    /// <summary>The stored text form: base64 of "v10" ‖ nonce ‖ ciphertext ‖ tag.</summary>
    public string EncodeValue(byte[] value)
    {
        var output = new byte[ValuePrefix.Length + NonceSize + value.Length + TagSize];
        ValuePrefix.CopyTo(output, 0);
        var nonce = output.AsSpan(ValuePrefix.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, value, output.AsSpan(ValuePrefix.Length + NonceSize, value.Length), output.AsSpan(output.Length - TagSize));
        return Convert.ToBase64String(output);
    }

    /// <summary>Throws <see cref="FormatException"/> for malformed text and
    /// <see cref="CryptographicException"/> for a value written with another key or tampered with.</summary>
    public byte[] DecodeValue(string text)
    {
        var data = Convert.FromBase64String(text);
        if (data.Length < ValuePrefix.Length + NonceSize + TagSize || !data.AsSpan().StartsWith(ValuePrefix))
        {
            throw new FormatException("not a v10 value");
        }
        var plain = new byte[data.Length - ValuePrefix.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(data.AsSpan(ValuePrefix.Length, NonceSize), data.AsSpan(ValuePrefix.Length + NonceSize, plain.Length),
            data.AsSpan(data.Length - TagSize), plain);
        return plain;
    }
}
