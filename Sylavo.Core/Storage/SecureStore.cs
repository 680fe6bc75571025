/*
 * Keeps secrets addressed by service and account. SecretStoreWithFallback uses an OS credential
 * store, but values over MaxCredentialBytes, and writes that store rejects, go to a JSON fallback
 * file encoded through SafeStorage. Read tries the credential store before the file, and Write
 * clears a stale copy in the other location where it can. SecureStore sits on any ISecretStore and
 * encrypts each JSON value with WalletCrypto under a random master secret kept in the same
 * service, which it creates on first use unless read-only.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;

namespace Sylavo.Core.Storage;

public static class LegacyStorage
{
    /// <summary>
    /// Stored files and credentials are found by these exact names, so changing one leaves earlier
    /// data unreachable.
    /// </summary>
    public const string SettingsFileName = "sylavo-desktop-store.json";
    public const string KeychainFallbackFileName = "sylavo-desktop-keychain-fallback.json";
    public const string LaunchAtLoginFileName = "sylavo-launch-at-login.json";
    public const string WindowStateFileName = "sylavo-window-state.json";
    public const string SecureStoreService = "sylavo-desktop";
    public const string MasterSecretAccount = "melratix-storage-secret";
    public const string ScheduledTaskName = "SYLAVO Background Sync";
    public const string BackgroundRunArg = "--background-run";

    /// <summary>
    /// A non-empty SYLAVO_USER_DATA_DIR wins; when it is unset or empty, the folder is
    /// sylavo-desktop under the user's application-data folder.
    /// </summary>
    public static string DataFolder =>
        Environment.GetEnvironmentVariable("SYLAVO_USER_DATA_DIR") is { Length: > 0 } fromEnv
            ? fromEnv
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SecureStoreService);

    public static string LogsFolder => Path.Combine(DataFolder, "logs");

    /// <summary>Keys treated as sensitive.</summary>
    public static readonly IReadOnlySet<string> SensitiveKeys = new HashSet<string>
    {
        "wallets",
        "mnemonic",
        "login",
    };
}

/// <summary>
/// Credential Manager first, then a fallback file (sylavo-desktop-keychain-fallback.json).
/// Values larger than <see cref="MaxCredentialBytes"/> always go to the file.
/// </summary>
public sealed class SecretStoreWithFallback : ISecretStore
{
    /// <summary>
    /// The check is strictly greater-than, so a 2000-byte value still goes to the credential store
    /// and a 2001-byte value goes to the file.
    /// </summary>
    public const int MaxCredentialBytes = 2000;

    private readonly ISecretStore credentials;
    private readonly ElectronStoreFile fallback;
    private readonly SafeStorage safeStorage;

    public SecretStoreWithFallback(ISecretStore credentials, ElectronStoreFile fallback, SafeStorage safeStorage)
    {
        this.credentials = credentials;
        this.fallback = fallback;
        this.safeStorage = safeStorage;
    }

    public static SecretStoreWithFallback Open(string? folder = null,
        ISecretStore? credentials = null, SafeStorage? safeStorage = null)
    {
        folder ??= LegacyStorage.DataFolder;
        return new SecretStoreWithFallback(
            credentials ?? new CredentialStore(),
            new ElectronStoreFile(Path.Combine(folder, LegacyStorage.KeychainFallbackFileName)),
            safeStorage ?? SafeStorage.OpenOrCreate(folder));
    }

    private static string FallbackKey(string service, string account) => $"{service}:{account}";

    /// <summary>
    /// An empty credential counts as absent, and any credential-store exception except
    /// OutOfMemoryException falls through to the file. A non-string file entry, or a blob
    /// SafeStorage cannot decode, gives null rather than an exception.
    /// </summary>
    public byte[]? Read(string service, string account)
    {
        // Try the credential manager first, then the fallback file
        try
        {
            var credential = credentials.Read(service, account);
            if (credential is { Length: > 0 })
            {
                return credential;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // ignored, moving to fallback
        }

        if (fallback.Value(FallbackKey(service, account)) is not JsonValue scalar ||
            !scalar.TryGetValue<string>(out var blob))
        {
            return null;
        }

        try
        {
            return safeStorage.DecodeValue(blob);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public void Write(string service, string account, byte[] value)
    {
        var key = FallbackKey(service, account);
        if (value.Length > MaxCredentialBytes)
        {
            // The stale credential must go: Read prefers the credential store and would otherwise
            // return the old value instead of the new file entry.
            try
            {
                credentials.Delete(service, account);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // ignored
            }

            WriteFallback(key, value);
            return;
        }

        try
        {
            credentials.Write(service, account, value);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            WriteFallback(key, value);
            return;
        }

        // After a successful credential write any leftover file copy is removed, and the file is
        // saved only when it changed.
        if (fallback.Contains(key))
        {
            fallback.Remove(key);
            fallback.Save();
        }
    }

    public bool Delete(string service, string account)
    {
        var key = FallbackKey(service, account);
        var hadFallback = fallback.Contains(key);
        if (hadFallback)
        {
            fallback.Remove(key);
            fallback.Save();
        }

        try
        {
            // Returns true when either location held the secret. The file entry is already gone
            // before the credential store is asked, and a throwing credential store reports only
            // the file result.
            return credentials.Delete(service, account) | hadFallback;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return hadFallback;
        }
    }

    public bool Exists(string service, string account) =>
        InCredentials(service, account) || fallback.Contains(FallbackKey(service, account));

    /// <summary>A credential store that fails counts as not holding the secret, as on Read.</summary>
    private bool InCredentials(string service, string account)
    {
        try
        {
            return credentials.Exists(service, account);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Where a secret currently lives, by its label. null if stored nowhere.
    /// </summary>
    public string? Locate(string service, string account)
    {
        // Both locations are checked independently. Both can hold a copy, e.g. when a credential
        // write failed and the file took the value while an older credential remained.
        var inCredentials = InCredentials(service, account);
        var inFallback = fallback.Contains(FallbackKey(service, account));
        return (inCredentials, inFallback) switch
        {
            (true, true) => "Credential Manager + fallback file",
            (true, false) => "Credential Manager",
            (false, true) => "fallback file",
            _ => null,
        };
    }

    private void WriteFallback(string key, byte[] value)
    {
        // SafeStorage turns the bytes into the string Read later decodes, and the file is saved
        // immediately.
        fallback.Set(key, safeStorage.EncodeValue(value));
        fallback.Save();
    }
}

/// <summary>
/// Encrypts every stored value with a random master secret that is itself
/// kept in the secret store.
/// </summary>
public sealed class SecureStore
{
    private readonly ISecretStore secrets;
    private readonly string service;
    /// <summary>
    /// When readOnly is set, MasterSecret never creates a secret, so reads end as null and writes
    /// throw instead of rekeying.
    /// </summary>
    private readonly bool readOnly;

    public SecureStore(ISecretStore secrets, string service = LegacyStorage.SecureStoreService, bool readOnly = false)
    {
        this.secrets = secrets;
        this.service = service;
        this.readOnly = readOnly;
    }

    public string MasterSecret()
    {
        // The secret is re-read from the store on every call and not cached; the stored bytes are
        // UTF-8 text, and that text itself is the key given to WalletCrypto.
        var existing = secrets.Read(service, LegacyStorage.MasterSecretAccount);
        if (existing is { Length: > 0 })
        {
            return Encoding.UTF8.GetString(existing);
        }

        if (readOnly)
        {
            throw new CryptographicException("master secret missing or unreadable");
        }

        // A secret that is stored but cannot be read now, for example while the credential manager
        // fails, is never replaced: a new one would make every existing value undecryptable.
        if (secrets.Exists(service, LegacyStorage.MasterSecretAccount))
        {
            throw new CryptographicException("master secret missing or unreadable");
        }

        // 32 random bytes become a 64-character hex string, stored as its UTF-8 text.
        var secret = Hex.Encode(RandomNumberGenerator.GetBytes(32));
        secrets.Write(service, LegacyStorage.MasterSecretAccount, Encoding.UTF8.GetBytes(secret));
        return secret;
    }

    /// <summary>
    /// A missing entry, a failed decryption, or a master secret MasterSecret refuses to provide all
    /// give null. With no master secret yet and readOnly false, this call creates one first, so an
    /// older value then fails to decrypt and gives null.
    /// </summary>
    public string? Json(string key)
    {
        var raw = secrets.Read(service, key);
        if (raw is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            return WalletCrypto.Decrypt(Encoding.UTF8.GetString(raw), MasterSecret());
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public JsonNode? GetNode(string key)
    {
        var json = Json(key);
        if (json is null)
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// On any failure this returns default(T), which for value types cannot be told apart from a
    /// stored 0 or false.
    /// </summary>
    public T? Get<T>(string key)
    {
        var json = Json(key);
        if (json is null)
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// The first write may create the master secret; with readOnly set and no secret, it throws
    /// CryptographicException and stores nothing.
    /// </summary>
    public void SetJson(string key, string json) =>
        secrets.Write(service, key, Encoding.UTF8.GetBytes(WalletCrypto.Encrypt(json, MasterSecret())));

    public void Set<T>(string key, T value) => SetJson(key, JsonSerializer.Serialize(value));

    /// <summary>
    /// Deletes only this entry; the master secret stays so other values remain readable.
    /// </summary>
    public bool Remove(string key) => secrets.Delete(service, key);

    public bool Exists(string key) => secrets.Exists(service, key);

    public void Clear(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            secrets.Delete(service, key);
        }

        // The master secret goes last, so an exception on an earlier key leaves it in place. Once
        // it is gone, the next MasterSecret call writes a new one.
        secrets.Delete(service, LegacyStorage.MasterSecretAccount);
    }
}
