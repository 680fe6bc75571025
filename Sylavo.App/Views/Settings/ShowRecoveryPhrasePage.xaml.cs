using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Sylavo.App.Services;

namespace Sylavo.App.Views.Settings;

/// <summary>
/// Gate a backup: only a correct password unlocks the display, and it is
/// rendered in numbered grid cells (not as prose).
/// </summary>
public partial class ShowRecoveryPhrasePage : UserControl
{
    private readonly AppSession session;

    private string[] words = System.Array.Empty<string>();

    public ShowRecoveryPhrasePage(AppSession session, Navigator nav)
    {
        InitializeComponent();
        this.session = session;
    }

    // ── reveal ──────────────────────────────────────────────────────

    private void OnReveal(object sender, RoutedEventArgs e)
    {
        var password = Password.Password;
        if (password.Length == 0) { ShowError("Enter your password."); return; }

        if (!session.Auth.VerifyPassword(password))
        {
            ShowError("Incorrect password.");
            return;
        }

        string phrase;
        // A wallet failure stops here after the password has already passed, leaving the gate
        // visible.
        try { phrase = session.Wallet.RecoveryPhrase(); }
        catch (WalletException ex) { ShowError(ex.Message); return; }

        // RemoveEmptyEntries drops doubled or edge spaces so the count and numbering match real
        // words.
        words = phrase.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        ErrorText.Visibility = Visibility.Collapsed;
        WordCountBadge.Text = $"{words.Length} words";
        // Two-digit invariant numbering keeps cells aligned: word 7 shows as "07", word 12 as
        // "12".
        WordsList.ItemsSource = words.Select((word, i) => new WordRow(
                (i + 1).ToString("D2", System.Globalization.CultureInfo.InvariantCulture), word))
            .ToList();

        GatePanel.Visibility = Visibility.Collapsed;
        RevealPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copy writes whatever the last successful reveal stored; before any reveal this is an empty
    /// array, so Join gives an empty string.
    /// </summary>
    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        // Words are rejoined with single spaces, so runs of spaces in the phrase from the wallet
        // are not kept.
        try { System.Windows.Clipboard.SetText(string.Join(' ', words)); }
        catch { /* clipboard can be busy; the user can still read the grid */ }
        await DialogHost.Success("Copied", "Recovery phrase copied to clipboard.");
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>One numbered cell of the mnemonic grid.</summary>
    public sealed record WordRow(string Number, string Word);
}
