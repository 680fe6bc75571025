/*
 * Asks for the PIN that protects an encrypted sync envelope, then decrypts and parses it off the
 * UI thread. On success it moves to SignUpView in Sync mode with the converted payload. The busy
 * flag blocks repeat submits from both the button and the PIN box, and errors are shown inline in
 * ErrorText.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Crypto;

namespace Sylavo.App.Views.Auth;

public partial class SyncPasswordView : UserControl
{
    private readonly AuthService auth;
    private readonly AppStorage storage;
    private readonly Navigator flow;
    private readonly byte[] envelope;
    private bool busy;

    public SyncPasswordView(AuthService auth, AppStorage storage, Navigator flow, byte[] envelope) : base()
    {
        InitializeComponent();
        this.auth = auth;
        this.storage = storage;
        this.flow = flow;
        this.envelope = envelope;
        // Keeps the button disabled while a decryption is running or while the PIN is empty.
        Pin.Changed += (_, _) => SubmitButton.IsEnabled = !busy && Pin.Password.Length > 0;
        Pin.Submitted += (_, _) => TrySubmit();
        Loaded += (_, _) => Pin.Focus();
    }

    private void OnBack(object sender, RoutedEventArgs e) => flow.Back();

    private void OnSubmit(object sender, RoutedEventArgs e) => TrySubmit();

    private async void TrySubmit()
    {
        // Both the button and the PIN box's Submitted event lead here, so this guard stops a
        // second decryption while one is running.
        if (busy || Pin.Password.Length == 0) return;
        SetBusy(true);
        ErrorText.Visibility = Visibility.Collapsed;
        // The PIN is read on the UI thread before Task.Run, because the control must not be
        // touched from the worker.
        var pin = Pin.Password;
        try
        {
            var ext = await Task.Run(() =>
            {
                var payloadJson = SyncCrypto.DecryptPayloadJson(envelope, pin);
                return ExtensionSyncPayload.Parse(payloadJson);
            });
            // Only version 1 payloads are accepted; for example, a V of 2 shows "Unsupported
            // payload version: 2".
            if (ext.V != 1)
            {
                ShowError($"Unsupported payload version: {ext.V}");
                return;
            }
            if (ext.Accounts.Count == 0)
            {
                ShowError("No accounts found in sync data.");
                return;
            }
            // Passes the payload on to SignUpView in Sync mode, which collects the password next.
            flow.Navigate(new SignUpView(auth, storage, flow, SignUpMode.Sync, MobileSyncPayload.From(ext)));
        }
        catch (Exception ex)
        {
            ShowError("Error: " + ex.Message);
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        // Rechecks the PIN, so the button is enabled again only if text remains.
        SubmitButton.IsEnabled = !value && Pin.Password.Length > 0;
        SubmitSpinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        SubmitLabel.Text = value ? "Decrypting..." : "Decrypt & Continue";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
