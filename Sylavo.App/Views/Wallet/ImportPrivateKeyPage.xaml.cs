/*
 * Collects an account name and a private key and enables Import only when both contain non-blank
 * text. The import runs on a background task: success reloads the session and restarts navigation
 * at a new HomePage, while failure logs the error and shows a dialog.
 */
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>Import a wallet from a private key.</summary>
public partial class ImportPrivateKeyPage : UserControl
{
    private readonly AppSession session;
    /// <summary>
    /// Set for the duration of an import; it disables the button and makes repeated clicks return
    /// early.
    /// </summary>
    private bool busy;

    public ImportPrivateKeyPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        Loaded += (_, _) => NameBox.Focus();
    }

    private void OnBack(object sender, System.Windows.RoutedEventArgs e) => session.Content.Back();

    private void OnChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        NamePlaceholder.Visibility = NameBox.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UpdateEnabled();
    }

    private void OnKeyChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        KeyPlaceholder.Visibility = KeyBox.Password.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UpdateEnabled();
    }

    private void UpdateEnabled()
    {
        ImportButton.IsEnabled = !busy && NameBox.Text.Trim().Length > 0 && KeyBox.Password.Trim().Length > 0;
    }

    private async void OnImport(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checks the same conditions as UpdateEnabled again at click time.
        if (busy || NameBox.Text.Trim().Length == 0 || KeyBox.Password.Trim().Length == 0)
        {
            return;
        }
        SetBusy(true);
        // Values are read on the UI thread because WPF controls cannot be accessed from the
        // Task.Run worker; they are passed on untrimmed.
        var name = NameBox.Text;
        var key = KeyBox.Password;
        try
        {
            await Task.Run(() => session.Wallet.ImportPrivateKey(name, key));
            session.Reload();
            // On success busy stays set, since the page is replaced.
            session.Content.Reset(new HomePage(session));
        }
        catch (Exception ex)
        {
            // Only the exception message goes to the log; the user sees a generic error after the
            // form is re-enabled.
            Log.Error("import private key failed: " + ex.Message);
            SetBusy(false);
            await DialogHost.Error("Error", "Failed to import private key.");
        }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        UpdateEnabled();
        ImportButton.Content = value ? "Importing..." : "Import Wallet";
    }
}
