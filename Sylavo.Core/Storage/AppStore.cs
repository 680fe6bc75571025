using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sylavo.Core.Storage;

/// <summary>The settings store (sylavo-desktop-store.json); every value is encrypted with <see cref="SafeStorage"/>.</summary>
public sealed class AppStore
{
    public enum ValueStatus
    {
        Ok,
        /// <summary>Written with another key: the authentication tag does not match.</summary>
        OtherKey,
        /// <summary>Not a readable value at all.</summary>
        Corrupt,
    }

    public sealed record Entry(ValueStatus Status, string? Text);

    private readonly ElectronStoreFile file;
    private readonly SafeStorage safe;

    public AppStore(ElectronStoreFile file, SafeStorage safe)
    {
        this.file = file;
        this.safe = safe;
    }

    public static AppStore Open(string folder, SafeStorage safe) =>
        new(new ElectronStoreFile(Path.Combine(folder, LegacyStorage.SettingsFileName)), safe);

    public IEnumerable<string> Keys => file.Keys;

    public Entry Read(string key)
    {
        if (file.Value(key) is not JsonValue scalar || !scalar.TryGetValue<string>(out var blob))
        {
            return new Entry(ValueStatus.Corrupt, null);
        }
        try
        {
            return new Entry(ValueStatus.Ok, Encoding.UTF8.GetString(safe.DecodeValue(blob)));
        }
        catch (FormatException)
        {
            return new Entry(ValueStatus.Corrupt, null);
        }
        catch (CryptographicException)
        {
            return new Entry(ValueStatus.OtherKey, null);
        }
    }

    /// <summary>The decrypted JSON text, or null when missing or unreadable.</summary>
    public string? Json(string key) => file.Contains(key) && Read(key) is { Status: ValueStatus.Ok } entry ? entry.Text : null;

    public JsonNode? GetNode(string key)
    {
        var json = Json(key);
        if (json is null) return null;
        try
        {
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SetJson(string key, string json)
    {
        file.Set(key, safe.EncodeValue(Encoding.UTF8.GetBytes(json)));
        file.Save();
    }

    public void Remove(string key)
    {
        file.Remove(key);
        file.Save();
    }
}
