/*
 * Runs a multi-step sign-up wizard inside StepHost, where a password step always comes first and
 * the mode decides what follows. In Create mode a mnemonic is generated, shown for backup,
 * confirmed, then turned into a wallet. In Import mode the user enters a phrase, and any other
 * mode imports the sync payload passed in. The mnemonic field is shared by the backup, confirm and
 * finish steps, so it must be set before ShowBackup runs. Each successful path ends in
 * auth.OnAccountCreated, and failures are logged and shown as error dialogs.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Auth;

public partial class SignUpView : UserControl
{
    private readonly AuthService auth;
    private readonly Navigator flow;
    private readonly SignUpMode mode;
    private readonly WalletService wallet;
    /// <summary>
    /// Only read on the sync path; a null value makes FinishSync show an error instead of
    /// importing.
    /// </summary>
    private readonly MobileSyncPayload? sync;
    private CreatePasswordStep? passwordStep;
    /// <summary>
    /// Set when the password step continues in Create mode, and read afterwards by the backup,
    /// confirm and create steps.
    /// </summary>
    private string mnemonic = "";

    /// <summary>
    /// Create has password, backup and confirm steps; every other mode has two, so the Import
    /// phrase screen shows STEP 2 OF 2.
    /// </summary>
    private int Total => mode == SignUpMode.Create ? 3 : 2;

    public SignUpView(AuthService auth, AppStorage storage, Navigator flow, SignUpMode mode, MobileSyncPayload? sync = null) : base()
    {
        InitializeComponent();
        this.auth = auth;
        this.flow = flow;
        this.mode = mode;
        this.sync = sync;
        wallet = new WalletService(storage);
        ShowPassword();
    }

    private void SetPill(int step) => StepPill.Text = $"STEP {step} OF {Total}";

    private void ShowPassword()
    {
        // Built once and reused, so coming back to it keeps the same step, with its handlers
        // attached only once.
        passwordStep ??= CreatePasswordStep();
        StepHost.Content = passwordStep;
        SetPill(1);
    }

    private CreatePasswordStep CreatePasswordStep()
    {
        var step = new CreatePasswordStep();
        step.BackRequested += () => flow.Back();
        step.Continued += async (pw) =>
        {
            step.SetBusy(true);
            try
            {
                if (mode == SignUpMode.Create)
                {
                    // Going back to the password step and continuing again generates a new phrase,
                    // so the backup step then shows a different one.
                    mnemonic = WalletService.GenerateMnemonic();
                    // The password is stored off the UI thread, and the next step appears only
                    // after the store completes without throwing.
                    await Task.Run(() => wallet.StorePassword(pw));
                    ShowBackup();
                }
                else if (mode == SignUpMode.Import)
                {
                    await Task.Run(() => wallet.StorePassword(pw));
                    ShowImport();
                }
                else
                {
                    await Task.Run(() => wallet.StorePassword(pw));
                    await FinishSync();
                }
            }
            catch (Exception ex)
            {
                Log.Error("store password failed: " + ex.Message);
                await DialogHost.Error("Error", "Failed to create password.");
            }
            finally
            {
                // Runs after the next step has already replaced this one, so the cached password
                // step is not left busy if the user returns to it.
                step.SetBusy(false);
            }
        };
        return step;
    }

    private void ShowBackup()
    {
        var step = new BackupSeedStep(mnemonic);
        step.BackRequested += ShowPassword;
        step.Confirmed += ShowConfirm;
        StepHost.Content = step;
        SetPill(2);
    }

    private void ShowConfirm()
    {
        var step = new ConfirmSeedStep(mnemonic);
        step.BackRequested += ShowBackup;
        step.Confirmed += () => FinishCreate();
        StepHost.Content = step;
        SetPill(3);
    }

    private void ShowImport()
    {
        var step = new ImportWalletStep();
        step.BackRequested += ShowPassword;
        step.Imported += async (phrase) =>
        {
            step.SetBusy(true);
            try
            {
                await Task.Run(() => wallet.CreateFromMnemonic(phrase));
                auth.OnAccountCreated();
            }
            catch (Exception ex)
            {
                Log.Error("import wallet failed: " + ex.Message);
                step.SetBusy(false);
                await DialogHost.Error("Error", "Failed to import wallet.");
            }
        };
        StepHost.Content = step;
        SetPill(2);
    }

    /// <summary>
    /// Called from a Confirmed handler with nothing awaiting it, so every error has to be caught
    /// here.
    /// </summary>
    private async void FinishCreate()
    {
        try
        {
            await Task.Run(() => wallet.CreateFromMnemonic(mnemonic));
            auth.OnAccountCreated();
        }
        catch (Exception ex)
        {
            Log.Error("create wallet failed: " + ex.Message);
            await DialogHost.Error("Error", "Failed to create wallet.");
        }
    }

    private async Task FinishSync()
    {
        if (sync == null)
        {
            await DialogHost.Error("Error", "Sync payload is missing. Return to sync and import again.");
            return;
        }
        try
        {
            var (imported, total, failed) = await Task.Run(() => wallet.ImportSynced(sync));
            // A partial import is reported as a warning, for example "3 of 5 accounts imported."
            // followed by each failure on its own line, and the account is still treated as
            // created.
            if (failed.Count > 0)
            {
                await DialogHost.Alert("Sync Partially Complete",
                    $"{imported} of {total} accounts imported.\n\nFailed:\n{string.Join("\n", failed)}",
                    AlertType.Warning, null);
            }
            auth.OnAccountCreated();
        }
        catch (Exception ex)
        {
            Log.Error("import synced accounts failed: " + ex.Message);
            await DialogHost.Error("Error", "Failed to import synced accounts.");
        }
    }
}
