namespace Sylavo.App.Models;

/// <summary>
/// In-memory model of the extension's sync payload, one-way extension to
/// app. Account fields carry the key material in clear: HD accounts ship only
/// the mnemonic seed + derivation index (the app re-derives the keypair
/// locally), imported accounts ship their raw private key.
/// </summary>
public sealed record MobileSyncPayload(
    string Mnemonic,
    IReadOnlyList<SyncHdAccount> HdAccounts,
    IReadOnlyList<SyncImportedAccount> ImportedAccounts)
{
    public static MobileSyncPayload From(ExtensionSyncPayload ext)
    {
        // Each account lands in exactly one list because the two filters are exact complements, so
        // a seed-created account with a negative index ships as imported, with its private key.
        var hd = ext.Accounts
                    .Where(a => a.CreatedFromSeed && a.HdIndex >= 0)
                    .Select(a => new SyncHdAccount(a.HdIndex, a.AccountName, a.Type))
                    .ToList();
        var imported = ext.Accounts
                          .Where(a => !a.CreatedFromSeed || a.HdIndex < 0)
                          .Select(a => new SyncImportedAccount(a.PrivateKey, a.AccountName, a.Type))
                          .ToList();
        return new MobileSyncPayload(ext.Mnemonic, hd, imported);
    }
}
