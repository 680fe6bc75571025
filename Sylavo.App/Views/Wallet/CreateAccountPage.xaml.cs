/*
 * Creates a named EVM account through the session's wallet on a background thread, then reloads
 * the session and resets navigation to the home page; a busy flag blocks repeat submits meanwhile.
 */
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>New account: one name field.</summary>
public partial class CreateAccountPage : UserControl
{
    private readonly AppSession session;
    /// <summary>
    /// While true, OnCreate returns early and CreateButton stays disabled, so repeated clicks start
    /// only one creation.
    /// </summary>
    private bool busy;

    public CreateAccountPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        Loaded += (_, _) => NameBox.Focus();
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        NamePlaceholder.Visibility = NameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        CreateButton.IsEnabled = !busy && NameBox.Text.Trim().Length > 0;
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        if (busy || NameBox.Text.Trim().Length == 0) return;
        SetBusy(true);
        // Passed untrimmed; trimming only rejects blank names, so "  a " keeps its spaces.
        var name = NameBox.Text;
        try
        {
            await Task.Run(() => session.Wallet.CreateEvmAccount(name));
            session.Reload();
            session.Content.Reset(new HomePage(session));
        }
        catch (Exception ex)
        {
            Log.Error("create account failed: " + ex.Message);
            // Busy is cleared only on failure, because success replaces this page instead.
            SetBusy(false);
            await DialogHost.Error("Error", "Failed to create account.");
        }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        CreateButton.IsEnabled = !value && NameBox.Text.Trim().Length > 0;
        CreateButton.Content = value ? "Creating Account..." : "Create Account";
    }
}
