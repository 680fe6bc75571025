/*
 * Shows the active account's private key only after the entered password passes
 * session.Auth.VerifyPassword, swapping GatePanel for RevealPanel. Hiding clears the shown key and
 * the password box and restores the gate, so a new reveal needs the password again.
 */
using System.Windows.Controls;

namespace Sylavo.App.Views.Settings;

/// <summary>The active account's private key, gated by account password (view only, never signs).</summary>
public partial class ShowPrivateKeyPage : UserControl
{
    private readonly Sylavo.App.Services.AppSession session;

    public ShowPrivateKeyPage(Sylavo.App.Services.AppSession session, Sylavo.App.Services.Navigator nav)
    {
        InitializeComponent();
        this.session = session;
    }

    private void OnReveal(object sender, System.Windows.RoutedEventArgs e)
    {
        var password = Password.Password;
        // Checks run in this order: empty password, wrong password, then no key. Each failure
        // shows its message and leaves the gate up.
        if (password.Length == 0) { ShowError("Enter your password."); return; }
        if (!session.Auth.VerifyPassword(password)) { ShowError("Incorrect password."); return; }
        var account = session.Active;
        if (account is null || string.IsNullOrEmpty(account.PrivateKey))
        { ShowError("No active account to reveal."); return; }

        // Clears any error left from an earlier failed attempt.
        ErrorText.Visibility = System.Windows.Visibility.Collapsed;
        SecretText.Text = account.PrivateKey;
        GatePanel.Visibility = System.Windows.Visibility.Collapsed;
        RevealPanel.Visibility = System.Windows.Visibility.Visible;
    }

    private async void OnCopy(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clipboard exceptions are caught and ignored, and the success dialog is shown either way.
        try { System.Windows.Clipboard.SetText(SecretText.Text); } catch { }
        await Sylavo.App.Services.DialogHost.Success("Copied", "Private key copied to clipboard.");
    }
    private void OnHide(object sender, System.Windows.RoutedEventArgs e)
    {
        SecretText.Text = "";
        Password.Clear();
        RevealPanel.Visibility = System.Windows.Visibility.Collapsed;
        GatePanel.Visibility = System.Windows.Visibility.Visible;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = System.Windows.Visibility.Visible;
    }
}
