/*
 * Tracks whether the app is loading, has no account, is locked or is unlocked, and throttles wrong
 * passwords with a growing lockout. Initialize must run first: it restores the failed-attempt
 * counter and lockout deadline from the plaintext store and picks Locked or NoAccount by whether
 * an encrypted wallet document exists. Unlock checks the password against the stored hash; on
 * success CompleteUnlock clears the counter, re-reads the wallets and picks the active account,
 * while Lock and ResetWallet move back. The counter and deadline are written back after every
 * change, so restarting the app does not clear a lockout.
 */
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Crypto;

namespace Sylavo.App.Services;

public enum AuthState
{
    Loading,
    NoAccount,
    Locked,
    Unlocked,
}

/// <summary>Local login/lock state machine.</summary>
public sealed class AuthService
{
    private const int MaxAttemptsBeforeLockout = 5;
    private const long LockoutBaseMs = 5_000;
    /// <summary>
    /// Five minutes in milliseconds; it is public for callers and nothing in this class reads it.
    /// </summary>
    public const long AutoLockMs = 5 * 60 * 1000;

    private readonly AppStorage storage;
    private int failedAttempts;
    /// <summary>
    /// Unix milliseconds; it only matters once failedAttempts has reached the threshold.
    /// </summary>
    private long lockoutUntil;

    /// <summary>The decrypted wallet document, held in memory.</summary>
    public WalletStore Wallets { get; private set; } = WalletStore.Empty();

    public AuthState State { get; private set; }

    /// <summary>The account in use.</summary>
    public WalletAccount? ActiveAccount { get; private set; }

    public event Action<AuthState>? StateChanged;

    public AuthService(AppStorage storage)
    {
        this.storage = storage;
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void SetState(AuthState state)
    {
        // Keeps StateChanged from firing when nothing changes, such as a second Initialize that
        // lands on the current state.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    public void Initialize()
    {
        try
        {
            LoadRateLimit();
            // Any stored wallet document leads to Locked, whatever it contains; a parse failure
            // falls through to the catch below.
            if (storage.Secure.Json(AppStorage.WalletsKey) is { } raw)
            {
                Wallets = WalletStore.Parse(raw);
                SetState(AuthState.Locked);
            }
            else
            {
                SetState(AuthState.NoAccount);
            }
        }
        catch (Exception ex)
        {
            // Any failure here, including a rate-limit node whose fields are not numbers or a
            // wallet document that cannot be parsed, sends the user to NoAccount.
            Log.Error("auth initialize failed: " + ex.Message);
            SetState(AuthState.NoAccount);
        }
    }

    public long LockoutRemainingMs()
    {
        // Below five failures there is no lockout, even if an old lockoutUntil is still in the
        // future.
        if (failedAttempts < MaxAttemptsBeforeLockout) return 0;
        long remaining = lockoutUntil - NowMs();
        return remaining > 0 ? remaining : 0;
    }

    public enum UnlockResult { Success, WrongPassword, LockedOut, NoPassword }

    public UnlockResult Unlock(string password)
    {
        // Checked before the hash is read, so during a lockout even the right password is refused
        // and does not count as a failure.
        if (LockoutRemainingMs() > 0) return UnlockResult.LockedOut;
        string? hash = (storage.Secure.GetNode(AppStorage.LoginKey) as JsonObject)?["password"] is JsonValue hv
            ? hv.GetValue<string>() : null;
        if (string.IsNullOrEmpty(hash)) return UnlockResult.NoPassword;
        if (!PasswordHash.Verify(password, hash))
        {
            failedAttempts++;
            if (failedAttempts >= MaxAttemptsBeforeLockout)
            {
                // The lockout doubles with each failure past the threshold: the 5th wrong try
                // gives 5000 ms, the 6th 10000 ms, the 7th 20000 ms; the counter only drops back
                // to zero on success or reset.
                lockoutUntil = NowMs() + LockoutBaseMs * (long)Math.Pow(2, failedAttempts - MaxAttemptsBeforeLockout);
            }
            SaveRateLimit();
            // Because the lockout was just set, the fifth and later wrong tries return LockedOut,
            // not WrongPassword.
            return LockoutRemainingMs() > 0 ? UnlockResult.LockedOut : UnlockResult.WrongPassword;
        }
        storage.Secure.Set(AppStorage.AppPasswordKey, password);
        CompleteUnlock();
        return UnlockResult.Success;
    }

    /// <summary>Re-check the app password without changing session/lockout state — gates in-app credential resets.</summary>
    public bool VerifyPassword(string password)
    {
        string? hash = (storage.Secure.GetNode(AppStorage.LoginKey) as JsonObject)?["password"] as JsonValue is { } v
            ? v.GetValue<string>() : null;
        return !string.IsNullOrEmpty(hash) && PasswordHash.Verify(password, hash);
    }

    public void CompleteUnlock()
    {
        failedAttempts = 0;
        lockoutUntil = 0;
        SaveRateLimit();
        storage.App.SetJson(AppStorage.LastUnlockedKey, NowMs().ToString());
        // Re-read here instead of reusing the copy from Initialize, so wallets written by account
        // creation before OnAccountCreated are picked up.
        Wallets = storage.Secure.Json(AppStorage.WalletsKey) is { } raw ? WalletStore.Parse(raw) : WalletStore.Empty();
        // After an unlock the default account is used, whereas ReloadWallets keeps the stored
        // active one.
        ActiveAccount = Wallets.DefaultActive();
        SetState(AuthState.Unlocked);
    }

    /// <summary>Re-read the wallet document from storage (after add/switch/delete),
    /// keeping the stored active account.</summary>
    public void ReloadWallets()
    {
        Wallets = storage.Secure.Json(AppStorage.WalletsKey) is { } raw ? WalletStore.Parse(raw) : WalletStore.Empty();
        ActiveAccount = Wallets.Active ?? Wallets.DefaultActive();
    }

    public void Lock()
    {
        // Locking from any other state does nothing; the wallet document stays in memory and only
        // the active account is dropped.
        if (State != AuthState.Unlocked) return;
        ActiveAccount = null;
        SetState(AuthState.Locked);
    }

    public void ResetWallet()
    {
        // Removes the secret entries plus the plaintext network and transaction keys; other
        // plaintext keys such as contacts, custom networks, connected sites and the active
        // environment are left in place.
        storage.Secure.Remove(AppStorage.WalletsKey);
        storage.Secure.Remove(AppStorage.MnemonicKey);
        storage.Secure.Remove(AppStorage.LoginKey);
        storage.Secure.Remove(AppStorage.AppPasswordKey);
        storage.App.Remove(AppStorage.ActiveNetworkKey);
        storage.App.Remove(AppStorage.TransactionsKey);
        failedAttempts = 0;
        lockoutUntil = 0;
        SaveRateLimit();
        Wallets = WalletStore.Empty();
        ActiveAccount = null;
        SetState(AuthState.NoAccount);
    }

    public void OnAccountCreated() => CompleteUnlock();

    private void LoadRateLimit()
    {
        JsonObject? node = storage.App.GetNode(AppStorage.RateLimitKey) as JsonObject;
        // Stored numbers are read as double and cast back; a missing node or field gives zero.
        failedAttempts = (int?)((node?["failedAttempts"] as JsonValue)?.GetValue<double>()) ?? 0;
        lockoutUntil = (long?)((node?["lockoutUntil"] as JsonValue)?.GetValue<double>()) ?? 0;
    }

    private void SaveRateLimit()
    {
        // The JSON is built by hand; both fields are plain integers, so nothing needs escaping.
        storage.App.SetJson(
            AppStorage.RateLimitKey,
            $"{{\"failedAttempts\":{failedAttempts},\"lockoutUntil\":{lockoutUntil}}}");
    }
}
