/*
 * Shows the outcome of a finished transfer: the amount with the token symbol, its USD value, the
 * recipient and the transaction hash. It reuses ExplorerMenu for the copy and explorer context
 * menus, and uses ExplorerMenu.Open for the Explorer button.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

public partial class TransferCompletePage : UserControl
{
    private readonly AppSession session;
    private readonly string explorerUri;
    private readonly string? hash;

    public TransferCompletePage(AppSession session, Token token, ChainInfo chain,
        string recipient, string amount, string? hash)
    {
        InitializeComponent();
        this.session = session;
        this.hash = hash;
        this.explorerUri = chain.ExplorerTxBase;

        AmountText.Text = amount + " " + token.Symbol;
        double v;
        // Parses with invariant culture and any number style. For example, "1.5" at a rate of 2000
        // gives 3000, and an unparsable amount gives 0.
        double usd = double.TryParse(amount, NumberStyles.Any,
            CultureInfo.InvariantCulture, out v) ? v * token.UsdRate : 0;
        ValueText.Text = Format.Usd(usd, true);
        RecipientText.Text = Format.Truncate(recipient, 12, 8);
        HashText.Text = Format.Truncate(hash, 12, 10);
        // The button is hidden only when the chain has no explorer base.
        ExplorerButton.Visibility = string.IsNullOrEmpty(explorerUri)
            ? Visibility.Collapsed : Visibility.Visible;
        RecipientBox.ContextMenu = ExplorerMenu.Address(recipient, ExplorerMenu.AddressUrl(explorerUri, recipient));
        HashText.ContextMenu = ExplorerMenu.Hash(hash, ExplorerMenu.TxUrl(explorerUri, hash));
    }

    private void OnBackToWallet(object sender, RoutedEventArgs e) =>
        session.Content.Reset(new HomePage(session));

    private void OnExplorer(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(explorerUri)) return;
        ExplorerMenu.Open(explorerUri + hash);
    }
}
