/*
 * Builds a read-only health report for a legacy data folder and collects its findings as a list of
 * checks plus any wallets and token lists it could recover. Load runs the settings pass first
 * because that pass yields the settings key, and the wallet pass needs it. The wallet pass uses
 * that key to reach the master secret, then decrypts the wallets node and probes three further
 * secrets. Both passes append checks in order, so the list reads top to bottom like the steps
 * taken. Any exception other than OutOfMemoryException ends the run as one extra failed check, and
 * everything gathered before it is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Sylavo.Core.Crypto;
using Sylavo.Core.Storage;

namespace Sylavo.Core.Migration;

/// <summary>
/// Reads the on-disk data folder of the Electron build and reports which parts of the
/// migration would succeed, without writing anything back to the folder.
/// </summary>
public sealed class MigrationReport
{
    public enum Level
    {
        Ok,
        Note,
        Failed,
    }

    public sealed record Check(string Label, Level Level, string Detail)
    {
        /// <summary>
        /// Note still counts as ok, so only Failed entries make a check fail.
        /// </summary>
        public bool Ok => Level != Level.Failed;
    }

    public sealed record Wallet(string PublicKey, string AccountName, string Type, bool IsActive);

    public sealed record TokenList(
        string Wallet,
        string Chain,
        string Rpc,
        IReadOnlyList<string> Symbols);

    public string DataFolder { get; }
    /// <summary>
    /// Stays null when the settings have no numeric lastWalletUnlocked value.
    /// </summary>
    public DateTimeOffset? LastUnlocked { get; private set; }
    public List<Check> Checks { get; } = [];
    public List<Wallet> Wallets { get; } = [];
    public List<TokenList> TokenLists { get; } = [];

    private MigrationReport(string dataFolder)
    {
        DataFolder = dataFolder;
    }

    public static MigrationReport Load(string? folder = null, ISecretStore? credentials = null)
    {
        // A null folder falls back to the legacy default location, and null credentials to a new
        // CredentialStore.
        var report = new MigrationReport(folder ?? LegacyStorage.DataFolder);
        try
        {
            var safe = report.LoadSettings();
            // A null key makes LoadWallets return without adding any checks.
            report.LoadWallets(credentials ?? new CredentialStore(), safe);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            report.Checks.Add(new Check("Unexpected error", Level.Failed, $"{ex.GetType().Name}: {ex.Message}"));
        }

        return report;
    }

    public int Failed => Checks.Count(check => check.Level == Level.Failed);

    public string Summary()
    {
        var failed = Checks.Where(c => c.Level == Level.Failed).Select(c => c.Label).ToList();
        // With five checks where only "Wallet master key" failed, this gives "4/5 checks ok,
        // failed: Wallet master key; wallets 0, token lists 2".
        return $"{Checks.Count - failed.Count}/{Checks.Count} checks ok"
            + (failed.Count == 0 ? "" : ", failed: " + string.Join(", ", failed))
            + $"; wallets {Wallets.Count}, token lists {TokenLists.Count}";
    }

    /// <summary>checks the data folder and the settings; returns the settings key the
    /// wallet checks need, or null when it could not be obtained</summary>
    private SafeStorage? LoadSettings()
    {
        // A missing folder leaves a single check, and the wallet checks are skipped too.
        if (!Directory.Exists(DataFolder))
        {
            Checks.Add(new Check("Data folder", Level.Failed, $"{DataFolder} not found"));
            return null;
        }

        Checks.Add(new Check("Data folder", Level.Ok, DataFolder));

        SafeStorage safeStorage;
        try
        {
            safeStorage = SafeStorage.FromLocalState(DataFolder);
            Checks.Add(new Check("Settings key (Local State, DPAPI)", Level.Ok, "os_crypt.encrypted_key"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Checks.Add(new Check("Settings key (Local State, DPAPI)", Level.Failed, ex.Message));
            return null;
        }

        var store = new AppStore(
            new ElectronStoreFile(Path.Combine(DataFolder, LegacyStorage.SettingsFileName)),
            safeStorage);
        // Each key is read once. Only the Ok, OtherKey and Corrupt statuses are counted below;
        // parsing an Ok value that is not valid JSON throws, and Load catches it.
        var values = store.Keys.Select(key => (key, entry: store.Read(key))).ToList();
        var decrypted = values
            .Where(v => v.entry.Status == AppStore.ValueStatus.Ok)
            .ToDictionary(v => v.key, v => JsonNode.Parse(v.entry.Text!));
        var otherKey = values.Count(v => v.entry.Status == AppStore.ValueStatus.OtherKey);
        // Describe folds all token keys into "token list", and Distinct then lists it only once.
        var unreadable = values.Where(v => v.entry.Status == AppStore.ValueStatus.Corrupt)
            .Select(v => Describe(v.key))
            .Distinct()
            .ToList();
        var detail = $"{decrypted.Count} of {values.Count} values";
        if (otherKey > 0)
            detail += $"; {otherKey} written with another key (Electron can't read them either)";
        if (unreadable.Count > 0)
            detail += "; unreadable: " + string.Join(", ", unreadable);
        // An empty store fails because nothing was decrypted. For example, 10 values with 8 Ok and
        // 2 OtherKey gives "8 of 10 values; 2 written with another key…" at Note level.
        Checks.Add(new Check(
            "Settings decrypted",
            unreadable.Count > 0 || decrypted.Count == 0
                ? Level.Failed
                : otherKey > 0 ? Level.Note : Level.Ok,
            detail));

        if (decrypted.TryGetValue("lastWalletUnlocked", out var lastUnlocked)
            && lastUnlocked is JsonValue unlockedValue
            && unlockedValue.TryGetValue<double>(out var unlockedAt))
        {
            // The stored value is epoch milliseconds read as a double, and any fraction is
            // truncated.
            LastUnlocked = DateTimeOffset.FromUnixTimeMilliseconds((long)unlockedAt);
        }

        foreach (var (key, value) in decrypted
                     .Where(p => p.Key.StartsWith("token-", StringComparison.Ordinal))
                     .OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Splitting into at most 3 parts keeps dashes in the last part, so "token-W-C-R-x"
            // gives wallet "W", chain "C" and rpc "R-x". Keys with fewer than two dashes after the
            // prefix are skipped.
            var parts = key["token-".Length..].Split('-', 3);
            if (parts.Length != 3) continue;
            // A value that is not an array gives an empty symbol list, and tokens without a string
            // symbol are dropped.
            var symbols = (value as JsonArray)?
                .OfType<JsonObject>()
                .Select(token => token["symbol"] is JsonValue v && v.TryGetValue(out string? s) ? s : null)
                .OfType<string>()
                .ToList() ?? [];
            TokenLists.Add(new TokenList(parts[0], parts[1], parts[2], symbols));
        }

        return safeStorage;
    }

    private void LoadWallets(ISecretStore credentials, SafeStorage? safeStorage)
    {
        if (safeStorage is null) return;

        // Secrets are looked up through the given credentials together with the keychain fallback
        // file, which is read with the settings key.
        var secretStore = new SecretStoreWithFallback(
            credentials,
            new ElectronStoreFile(Path.Combine(DataFolder, LegacyStorage.KeychainFallbackFileName)),
            safeStorage);

        // Locate returns a location text that is shown in the details, or null when the secret is
        // absent.
        var masterKeyLocation = secretStore.Locate(LegacyStorage.SecureStoreService, LegacyStorage.MasterSecretAccount);
        if (masterKeyLocation is null)
        {
            Checks.Add(new Check("Wallet master key", Level.Failed, "not found"));
            return;
        }

        var masterKey = secretStore.Read(LegacyStorage.SecureStoreService, LegacyStorage.MasterSecretAccount);
        // A null or empty master secret both count as unreadable.
        var masterKeyOk = masterKey is { Length: > 0 };
        if (!masterKeyOk)
        {
            Checks.Add(new Check("Wallet master key", Level.Failed, $"in {masterKeyLocation}, but unreadable"));
            return;
        }

        Checks.Add(new Check("Wallet master key", Level.Ok, masterKeyLocation));

        var securedStore = new SecureStore(secretStore, LegacyStorage.SecureStoreService, readOnly: true);
        var wallets = securedStore.GetNode("wallets") as JsonObject;
        if (wallets is null)
        {
            Checks.Add(new Check(
                "Wallets decrypted",
                Level.Failed,
                "missing or could not be decrypted"));
        }
        else
        {
            // Field returns "" when ACTIVE or its publicKey is missing.
            var activeKey = Field(wallets["ACTIVE"], "publicKey");
            // Only these three arrays are scanned; other keys and entries that are not arrays are
            // ignored.
            foreach (var type in new[] { "ZALNEVIA", "EVM", "NON-EVM" })
            {
                if (wallets[type] is not JsonArray accounts) continue;
                foreach (var account in accounts.OfType<JsonObject>())
                {
                    var publicKey = Field(account, "publicKey");
                    Wallets.Add(new Wallet(
                        publicKey,
                        Field(account, "accountName"),
                        Field(account, "type"),
                        publicKey.Length > 0 && publicKey == activeKey));
                }
            }

            // A wallets object with no accounts in these arrays still fails.
            Checks.Add(new Check(
                "Wallets decrypted",
                Wallets.Count > 0 ? Level.Ok : Level.Failed,
                $"{Wallets.Count} {(Wallets.Count == 1 ? "account" : "accounts")} ({secretStore.Locate(LegacyStorage.SecureStoreService, "wallets")})"));
        }

        // These are decrypted on first use at the earliest (login/passcode on the unlock
        // page; the mnemonic when it is shown or signing starts), so only their presence
        // is asserted here.
        foreach (var account in new[] { "mnemonic", "login", "appPassword" })
        {
            var location = secretStore.Locate(LegacyStorage.SecureStoreService, account);
            Checks.Add(new Check(
                $"Secret \"{account}\"",
                location is null ? Level.Failed : Level.Ok,
                location is null ? "missing" : $"present in {location} (not decrypted)"));
        }
    }

    private static string Field(JsonNode? node, string name)
    {
        // Strings come back unchanged and other JSON values as their JSON text, such as 5 as "5"
        // or true as "true". Objects, arrays and missing fields give "".
        return node?[name] is JsonValue value
            ? value.TryGetValue(out string? text) ? text! : value.ToJsonString()
            : "";
    }

    private static string Describe(string key) => key.StartsWith("token-", StringComparison.Ordinal)
        ? "token list"
        : key;
}
