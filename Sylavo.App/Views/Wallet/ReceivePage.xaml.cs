using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>Receive: the active account's address, with copy.</summary>
public partial class ReceivePage : UserControl
{
    private readonly AppSession session;

    public ReceivePage(AppSession session)
    {
        InitializeComponent();
        this.session = session;

        var active = session.Active;
        AccountText.Text = active?.AccountName ?? "Account";
        NetworkText.Text = session.ActiveNetwork().Name;
        AddressText.Text = active?.PublicKey ?? "No wallet selected";
        CopyButton.IsEnabled = active is not null;
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        if (session.Active is not { } active) return;
        // Clipboard access can throw when another process holds the clipboard; the failure is
        // ignored.
        try { Clipboard.SetText(active.PublicKey); } catch { }
        await DialogHost.Success("Copied", "Address copied to clipboard.");
    }
}
