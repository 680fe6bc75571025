using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Sylavo.Core.Migration;
using Sylavo.Core.Storage;
using Xunit;

namespace Sylavo.Tests.Core;

public sealed class StorageTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("sylavo-storage-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>A Credential Manager that fails every call, as it does off Windows.</summary>
    private sealed class FailingCredentials : ISecretStore
    {
        public byte[]? Read(string service, string account) => throw new DllNotFoundException("advapi32.dll");
        public void Write(string service, string account, byte[] value) => throw new DllNotFoundException("advapi32.dll");
        public bool Delete(string service, string account) => throw new DllNotFoundException("advapi32.dll");
        public bool Exists(string service, string account) => throw new DllNotFoundException("advapi32.dll");
    }

    /// <summary>A Credential Manager that keeps its values but fails reads while Locked is set.</summary>
    private sealed class LockedCredentials : ISecretStore
    {
        private readonly MemorySecretStore values = new();
        public bool Locked;
        public byte[]? Read(string service, string account) => Locked ? throw new IOException("locked") : values.Read(service, account);
        public void Write(string service, string account, byte[] value) => values.Write(service, account, value);
        public bool Delete(string service, string account) => values.Delete(service, account);
        public bool Exists(string service, string account) => values.Exists(service, account);
    }

    private SecureStore OpenSecure() =>
        new(SecretStoreWithFallback.Open(folder, new FailingCredentials(), SafeStorage.OpenOrCreate(folder)));

    private AppStore OpenApp() => AppStore.Open(folder, SafeStorage.OpenOrCreate(folder));

    [Fact]
    public void ValuesSurviveReopeningTheFolder()
    {
        OpenSecure().SetJson("mnemonic", "\"test phrase\"");
        OpenApp().SetJson("activeNetwork", "{\"chainId\":8453}");

        var secure = OpenSecure();
        Assert.Equal("\"test phrase\"", secure.Json("mnemonic"));
        Assert.True(secure.Exists("mnemonic"));
        Assert.Equal(8453, OpenApp().GetNode("activeNetwork")?["chainId"]?.GetValue<int>());
        Assert.DoesNotContain("test phrase", File.ReadAllText(Path.Combine(folder, LegacyStorage.KeychainFallbackFileName)));
    }

    [Fact]
    public void AMasterSecretThatCannotBeReadNowIsNotReplaced()
    {
        var credentials = new LockedCredentials();
        var store = new SecureStore(SecretStoreWithFallback.Open(folder, credentials, SafeStorage.OpenOrCreate(folder)));
        store.SetJson("mnemonic", "\"test phrase\"");

        credentials.Locked = true;
        Assert.Throws<CryptographicException>(() => store.SetJson("login", "{}"));
        credentials.Locked = false;
        Assert.Equal("\"test phrase\"", store.Json("mnemonic"));
    }

    [Fact]
    public void TamperedAndForeignValuesReadAsUnreadable()
    {
        OpenApp().SetJson("contacts", "[]");
        OpenApp().SetJson("transactions", "[]");
        var path = Path.Combine(folder, LegacyStorage.SettingsFileName);
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var blob = Convert.FromBase64String(json["contacts"]!.GetValue<string>());
        blob[^1] ^= 1;
        json["contacts"] = Convert.ToBase64String(blob);
        json["broken"] = "not base64!";
        File.WriteAllText(path, json.ToJsonString());

        var store = OpenApp();
        Assert.Equal(AppStore.ValueStatus.OtherKey, store.Read("contacts").Status);
        Assert.Null(store.Json("contacts"));
        Assert.Equal(AppStore.ValueStatus.Corrupt, store.Read("broken").Status);
        Assert.Equal("[]", store.Json("transactions"));
    }

    [Fact]
    public void MigrationReportReadsAFolderTheStoresWrote()
    {
        var secure = OpenSecure();
        secure.SetJson("wallets", """{"EVM":[{"publicKey":"0xabc","accountName":"Main","type":"EVM"}],"ACTIVE":{"publicKey":"0xabc"}}""");
        secure.SetJson("mnemonic", "\"words\"");
        secure.SetJson("login", "{}");
        secure.SetJson("appPassword", "\"pw\"");
        var app = OpenApp();
        app.SetJson("lastWalletUnlocked", "1700000000000");
        app.SetJson("token-0xabc-8453-rpc", """[{"symbol":"USDC"}]""");

        var report = MigrationReport.Load(folder, new FailingCredentials());

        Assert.Equal(0, report.Failed);
        Assert.Equal(new MigrationReport.Wallet("0xabc", "Main", "EVM", true), Assert.Single(report.Wallets));
        Assert.Equal(["USDC"], Assert.Single(report.TokenLists).Symbols);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), report.LastUnlocked);
        Assert.Contains(report.Checks, c => c.Label == "Wallet master key" && c.Detail == "fallback file");
    }

    [Fact]
    public void MigrationReportFailsWithoutTheSettingsKey()
    {
        var report = MigrationReport.Load(folder, new FailingCredentials());
        Assert.Contains(report.Checks, c => c.Label == "Settings key (Local State, DPAPI)" && !c.Ok);
        Assert.Empty(report.Wallets);
    }
}
