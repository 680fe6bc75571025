/*
 * Bundles the two stores the services read and write: a plaintext AppStore for infrastructure and
 * UX keys, and a SecureStore for secret keys, both rooted in one data folder and sharing one
 * SafeStorage instance. Open builds the normal pair with a SecretStoreWithFallback as the secret
 * backend, while InMemory keeps the AppStore over the given folder but gives the SecureStore a
 * MemorySecretStore. Because the constructor is private, instances only come from these two
 * factories.
 */
using System.IO;
using Sylavo.Core.Crypto;
using Sylavo.Core.Storage;

namespace Sylavo.App.Services;

/// <summary>
/// Plaintext keys use <see cref="App"/>; encrypted keys route through <see cref="Secure"/>.
/// </summary>
public sealed class AppStorage
{
    /// <summary>Keys that hold secret material.</summary>
    public const string WalletsKey = "wallets";
    public const string MnemonicKey = "mnemonic";
    public const string LoginKey = "login";
    public const string AppPasswordKey = "appPassword";

    // Plaintext infrastructure + UX keys on AppStore
    public const string RateLimitKey = "__authRateLimit";
    public const string LastUnlockedKey = "lastWalletUnlocked";
    public const string ActiveNetworkKey = "activeNetwork";
    public const string ActiveEnvironmentKey = "activeEnvironment";
    public const string TransactionsKey = "transactions";
    public const string ContactsKey = "contacts";
    public const string CustomNetworksKey = "customNetworks";
    public const string NetworkOverridesKey = "networkRpcOverrides";
    public const string HiddenWalletsKey = "hiddenWallets";
    public const string ConnectedSitesKey = "connectedSites";

    // One-shot migration markers.
    public const string ZalneviaToEvmMigrationDoneKey = "zalneviaToEvmMigrationDone";
    public const string TxChainIdMigrationDoneKey = "txChainIdMigrationDone";

    public AppStore App { get; }
    public SecureStore Secure { get; }

    private AppStorage(AppStore app, SecureStore secure)
    {
        App = app;
        Secure = secure;
    }

    public static AppStorage Open()
    {
        string folder = LegacyStorage.DataFolder;
        // CreateDirectory does nothing when the folder already exists; it runs first so that
        // SafeStorage and both stores are opened over a folder that is there.
        Directory.CreateDirectory(folder);
        SafeStorage safe = SafeStorage.OpenOrCreate(folder);
        AppStore app = AppStore.Open(folder, safe);
        // The same SafeStorage instance is handed to the plaintext store and to the secret
        // backend, so both share one folder and one SafeStorage.
        SecureStore secure = new(SecretStoreWithFallback.Open(folder, null, safe), "sylavo-desktop", false);
        return new AppStorage(app, secure);
    }

    /// <summary>An isolated store over an explicit folder — the test seam for session-level flows.</summary>
    public static AppStorage InMemory(string folder)
    {
        Directory.CreateDirectory(folder);
        SafeStorage safe = SafeStorage.OpenOrCreate(folder);
        AppStore app = AppStore.Open(folder, safe);
        // Only the secret backend differs from Open; the name string and flag given to SecureStore
        // are the same in both factories.
        SecureStore secure = new(new MemorySecretStore(), "sylavo-desktop", false);
        return new AppStorage(app, secure);
    }
}
