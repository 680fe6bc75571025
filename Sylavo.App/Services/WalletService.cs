using System.Text.Json;
using Sylavo.App.Models;
using Sylavo.Core.Crypto;
using Sylavo.Core.Keys;

namespace Sylavo.App.Services;

/// <summary>
/// Wallet creation / import service.
///
/// Storage layout:
///
///   secure:
///     - mnemonic:    recovery phrase, read on demand for key derivation
///     - login:       JSON { email, password } holding the password hash
///     - appPassword: master password
///     - wallets:     the account lists and the active account
///   app:
///     - lastWalletUnlocked: Unix timestamp in milliseconds
/// </summary>
public sealed class WalletService
{
    private readonly AppStorage _storage;

    public WalletService(AppStorage storage) => _storage = storage;

    private static double NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Persists the master password: its hash under the "login" key and the password
    /// itself under "appPassword".
    /// </summary>
    public void StorePassword(string password)
    {
        // The "login" entry is built by string concatenation; Serialize quotes and escapes the
        // hash so the result stays valid JSON. The email field is always written empty.
        var hashed = PasswordHash.Hash(password);
        _storage.Secure.SetJson(
            "login",
            """{"email":"","password":""" + JsonSerializer.Serialize(hashed) + "}"
        );
        _storage.Secure.Set("appPassword", password);
    }

    public static string GenerateMnemonic() => Mnemonic.Generate();

    public static bool IsValidMnemonic(string phrase) => Mnemonic.IsValid(phrase);

    public void CreateFromMnemonic(string mnemonic)
    {
        // The phrase is stored before the account list, so a failure after this line leaves a
        // phrase with no "wallets" entry.
        _storage.Secure.Set("mnemonic", mnemonic);

        // Creating from a phrase starts from an empty store and overwrites any existing account
        // lists.
        var store = WalletStore.Empty();
        var firstEvm = Accounts.Evm(mnemonic, 0);
        var firstAccount = new WalletAccount
        {
            PrivateKey = firstEvm.PrivateKey,
            PublicKey = firstEvm.Address,
            AccountName = "Account 1",
            Type = "EVM",
            CreatedFromSeed = true,
            CreatedAt = NowMs(),
        };
        store.Evm.Add(firstAccount);
        store.Active = firstAccount;

        _storage.Secure.SetJson("wallets", store.ToJson());
        // Each full write of the account list also refreshes lastWalletUnlocked, as Unix
        // milliseconds written with invariant culture.
        _storage.App.SetJson(
            "lastWalletUnlocked",
            ((long)NowMs()).ToString(System.Globalization.CultureInfo.InvariantCulture)
        );
    }

    /// <summary>
    /// Returns how many accounts were imported, the total attempted, and one message per failed
    /// account. A failed account is skipped and does not abort the import.
    /// </summary>
    public (int Imported, int Total, List<string> Errors) ImportSynced(MobileSyncPayload payload)
    {
        var store = WalletStore.Empty();
        // A null or empty phrase leaves any stored phrase untouched. Seed accounts are then
        // derived from "", which may fail and land in errors.
        if (!string.IsNullOrEmpty(payload.Mnemonic))
        {
            _storage.Secure.Set("mnemonic", payload.Mnemonic!);
        }

        var errors = new List<string>();
        // Counts before any failure is recorded, so with 5 accounts and 2 failures the result is
        // (3, 5, errors).
        var total = payload.HdAccounts.Count + payload.ImportedAccounts.Count;

        // The incoming Index is used only for ordering. The actual derivation index is recomputed
        // from how many seed accounts are already in the store, so gaps in the incoming indices
        // are closed up.
        foreach (var hd in payload.HdAccounts.OrderBy(a => a.Index))
        {
            try
            {
                store.ListFor(hd.Type).Add(
                    DeriveSeedAccount(store, payload.Mnemonic ?? "", hd.Type, hd.AccountName)
                );
            }
            catch
            {
                errors.Add(hd.AccountName + " (" + hd.Type + "): failed");
            }
        }
        foreach (var imp in payload.ImportedAccounts)
        {
            try
            {
                store.ListFor(imp.Type).Add(
                    ImportAccount(imp.Type, imp.PrivateKey, imp.AccountName)
                );
            }
            catch
            {
                errors.Add(imp.AccountName + " (" + imp.Type + "): failed");
            }
        }

        // The active account prefers EVM, then ZALNEVIA, then NON-EVM. It is null when every account
        // failed.
        store.Active =
            store.Evm.FirstOrDefault()
            ?? store.ZALNEVIA.FirstOrDefault()
            ?? store.NonEvm.FirstOrDefault();

        _storage.Secure.SetJson("wallets", store.ToJson());
        _storage.App.SetJson(
            "lastWalletUnlocked",
            ((long)NowMs()).ToString(System.Globalization.CultureInfo.InvariantCulture)
        );

        return (total - errors.Count, total, errors);
    }

    private static WalletAccount DeriveSeedAccount(
        WalletStore store,
        string mnemonic,
        string type,
        string name
    )
    {
        switch (type)
        {
            case "EVM":
            {
                // The EVM and ZALNEVIA lists each count their own seed accounts. Because both derive
                // through Accounts.Evm, the first ZALNEVIA seed account uses the same key as the first
                // EVM one, differing only in the address form.
                var index = store.Evm.Count(a => a.CreatedFromSeed == true);
                var derived = Accounts.Evm(mnemonic, index);
                return Seed(derived.PrivateKey, derived.Address, name, "EVM");
            }
            case "ZALNEVIA":
            {
                var index = store.ZALNEVIA.Count(a => a.CreatedFromSeed == true);
                var derived = Accounts.Evm(mnemonic, index);
                return Seed(derived.PrivateKey, derived.ZalneviaAddress, name, "ZALNEVIA");
            }
            case "NON-EVM":
            {
                // Here the whole NON-EVM list is counted, not only seed accounts, so imported
                // Solana accounts already present shift the derivation index.
                var index = store.NonEvm.Count;
                var derived = Accounts.Solana(mnemonic, index);
                return Seed(derived.PrivateKey, derived.PublicKey, name, "NON-EVM");
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "unknown account type");
        }
    }

    private static WalletAccount ImportAccount(string type, string privateKey, string name)
    {
        return type switch
        {
            "EVM"
                => Imported(
                    privateKey,
                    Accounts.EvmFromHex(privateKey).Address,
                    name,
                    "EVM"
                ),
            "ZALNEVIA"
                => Imported(
                    privateKey,
                    Accounts.EvmFromHex(privateKey).ZalneviaAddress,
                    name,
                    "ZALNEVIA"
                ),
            "NON-EVM" => ImportSolana(privateKey, name),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "unknown account type"),
        };
    }

    private static WalletAccount ImportSolana(string privateKey, string name)
    {
        var derived = Accounts.SolanaFromPrivateKey(privateKey);
        return Imported(derived.PrivateKey, derived.PublicKey, name, "NON-EVM");
    }

    private static WalletAccount Seed(string privateKey, string publicKey, string name, string type)
        => new()
        {
            PrivateKey = privateKey,
            PublicKey = publicKey,
            AccountName = name,
            Type = type,
            CreatedFromSeed = true,
            CreatedAt = NowMs(),
        };

    private static WalletAccount Imported(string privateKey, string publicKey, string name, string type)
        => new()
        {
            PrivateKey = privateKey,
            PublicKey = publicKey,
            AccountName = name,
            Type = type,
            CreatedFromSeed = false,
            CreatedAt = NowMs(),
        };

    // ───────────────────────── full account ops ─────────────────────────

    private WalletStore ReadStore()
    {
        var json = _storage.Secure.Json("wallets");
        return json == null ? WalletStore.Empty() : WalletStore.Parse(json);
    }

    private void WriteStore(WalletStore store)
    {
        _storage.Secure.SetJson("wallets", store.ToJson());
        _storage.App.SetJson(
            "lastWalletUnlocked",
            ((long)NowMs()).ToString(System.Globalization.CultureInfo.InvariantCulture)
        );
    }

    private string ReadMnemonic()
    {
        var json = _storage.Secure.Json("mnemonic")
            ?? throw new WalletException("No recovery phrase was found.");
        // The phrase is stored as a JSON string value and unwrapped here; a JSON null counts as
        // missing.
        return JsonSerializer.Deserialize<string>(json)
            ?? throw new WalletException("No recovery phrase was found.");
    }

    public string RecoveryPhrase() => ReadMnemonic();

    /// <summary>
    /// Derives a new EVM account from the seed (next index among seed-created accounts whose
    /// address is not already stored), validates the name is unique, stores it and makes it active.
    /// </summary>
    public WalletAccount CreateEvmAccount(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            throw new WalletException("Account name cannot be empty.");
        }

        var store = ReadStore();
        // Names are compared trimmed and case-insensitively, so "Main" and " main " collide.
        if (store.All().Any(a => a.AccountName.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new WalletException(
                "Account name already exist. Please try with different account name."
            );
        }

        // The next index starts at the count of seed-created EVM accounts and moves past every
        // index whose address is already stored, so deleting a seed account leaves no index in use.
        var mnemonic = ReadMnemonic();
        var index = store.Evm.Count(a => a.CreatedFromSeed == true);
        var derived = Accounts.Evm(mnemonic, index);
        while (store.All().Any(a => a.PublicKey == derived.Address))
        {
            derived = Accounts.Evm(mnemonic, ++index);
        }

        var account = Seed(derived.PrivateKey, derived.Address, trimmed, "EVM");
        store.Evm.Add(account);
        store.Active = account;
        WriteStore(store);
        return account;
    }

    /// <summary>
    /// Imports an account from a raw privkey, auto-detecting the network (64 hex = EVM,
    /// else base58 = Solana, otherwise EVM), and rejects duplicate names and keys.
    /// </summary>
    public WalletAccount ImportPrivateKey(string name, string privateKey)
    {
        var trimmedName = name.Trim();
        var trimmedKey = privateKey.Trim();
        if (trimmedName.Length == 0 || trimmedKey.Length == 0)
        {
            throw new WalletException("Account name and private key are required.");
        }

        // A key of exactly 64 hex characters, with or without 0x, is an EVM key; otherwise a trimmed
        // key of 43–88 base58 characters is treated as a Solana key, and anything else goes down the
        // EVM path. Import through this method never yields an ZALNEVIA account.
        bool isSolana = !System.Text.RegularExpressions.Regex.IsMatch(trimmedKey, "^(0x)?[0-9a-fA-F]{64}$")
            && System.Text.RegularExpressions.Regex.IsMatch(
                trimmedKey,
                "^[1-9A-HJ-NP-Za-km-z]{43,88}$"
            );
        // Parsing happens before the store is read, so an unparsable key throws here, ahead of the
        // name check.
        var account = isSolana
            ? ImportAccount("NON-EVM", trimmedKey, trimmedName)
            : ImportAccount("EVM", trimmedKey, trimmedName);

        var store = ReadStore();
        if (store.All().Any(a => a.AccountName.Trim().Equals(trimmedName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new WalletException(
                "Account name already exist. Please try with different account name."
            );
        }
        // Unlike CreateEvmAccount, duplicate keys are checked only within the same account type.
        if (store.ListFor(account.Type).Any(a => a.PublicKey == account.PublicKey))
        {
            throw new WalletException(
                "Account already exist. Please try with different private key."
            );
        }

        store.ListFor(account.Type).Add(account);
        store.Active = account;
        WriteStore(store);
        return account;
    }

    public void SetActive(string publicKey)
    {
        var store = ReadStore();
        var target = store.FindByPublicKey(publicKey);
        if (target == null)
        {
            // An unknown key is silently ignored.
            return;
        }
        store.Active = target;
        // Unlike WriteStore, this does not refresh lastWalletUnlocked.
        _storage.Secure.SetJson("wallets", store.ToJson());
    }

    public void Rename(string publicKey, string newName)
    {
        var trimmed = newName.Trim();
        if (trimmed.Length == 0)
        {
            throw new WalletException("Account name cannot be empty.");
        }

        var store = ReadStore();
        if (store.All().Any(a => a.PublicKey != publicKey && a.AccountName.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new WalletException("Another account already uses that name.");
        }

        var account = store.FindByPublicKey(publicKey)
            ?? throw new WalletException("Account not found.");
        account.AccountName = trimmed;
        // Active may be a separate copy of the account after parsing, so its name is updated as
        // well.
        if (store.Active?.PublicKey == publicKey)
        {
            store.Active.AccountName = trimmed;
        }
        _storage.Secure.SetJson("wallets", store.ToJson());
    }

    public void Delete(string publicKey)
    {
        var store = ReadStore();
        var target = store.FindByPublicKey(publicKey);
        if (target == null)
        {
            return;
        }
        // Only the list for the target's own type is searched, so a matching key under another
        // type is kept.
        store.ListFor(target.Type).RemoveAll(a => a.PublicKey == publicKey);
        if (store.Active?.PublicKey == publicKey)
        {
            // When the deleted account was active, ACTIVE is cleared first so DefaultActive picks a
            // replacement from the buckets.
            store.Active = null;
            store.Active = store.DefaultActive();
        }
        _storage.Secure.SetJson("wallets", store.ToJson());
    }
}
