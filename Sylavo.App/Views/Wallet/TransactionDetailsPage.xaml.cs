/*
 * Shows the details of one stored transaction and supplies shared context menus for copying values
 * and opening explorer links. The page parses the record's chain ID, matches it against the EVM
 * chains from ChainRegistry, and keeps that chain's explorer transaction base. That base drives
 * both the Explorer button and the menu links, which ExplorerMenu builds. The recipient row, hash
 * row and action buttons collapse when their values are empty. ExplorerMenu derives address and
 * transaction links from the transaction base and opens only absolute http or https URLs through
 * the shell.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Sylavo.App.Views.Wallet;

public partial class TransactionDetailsPage : UserControl
{
    private readonly AppSession session;
    private readonly TxRecord tx;
    /// <summary>
    /// Holds the resolved chain's explorer transaction base. It is empty when the chain ID does not
    /// parse or matches no chain, and empty hides the Explorer button and the menu links.
    /// </summary>
    private readonly string explorerUri;

    public TransactionDetailsPage(AppSession session, TxRecord tx)
    {
        InitializeComponent();
        this.session = session;
        this.tx = tx;

        int chainId;
        // A non-numeric chain ID, or one that no EVM chain matches, leaves chain null. The network
        // then shows as unknown and explorerUri is empty.
        ChainInfo? chain = int.TryParse(tx.ChainId, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out chainId)
            ? ChainRegistry.AllEvmChains(session.Storage).FirstOrDefault(c => c.ChainId == chainId)
            : null;
        explorerUri = chain?.ExplorerTxBase ?? "";

        StatusText.Text = tx.TxStatus ?? "confirmed";
        NetworkText.Text = chain?.Name ?? "Unknown Network";
        FromText.Text = Format.Truncate(tx.From, 10, 8);
        FromText.ContextMenu = ExplorerMenu.Address(tx.From, ExplorerMenu.AddressUrl(explorerUri, tx.From));
        if (!string.IsNullOrEmpty(tx.To))
        {
            ToText.Text = Format.Truncate(tx.To, 10, 8);
            ToText.ContextMenu = ExplorerMenu.Address(tx.To, ExplorerMenu.AddressUrl(explorerUri, tx.To));
        }
        else
        {
            ToRow.Visibility = Visibility.Collapsed;
        }
        if (!string.IsNullOrEmpty(tx.Hash))
        {
            HashText.Text = Format.Truncate(tx.Hash, 12, 10);
            HashText.ContextMenu = ExplorerMenu.Hash(tx.Hash, ExplorerMenu.TxUrl(explorerUri, tx.Hash));
        }
        else
        {
            HashRow.Visibility = Visibility.Collapsed;
            CopyButton.Visibility = Visibility.Collapsed;
        }

        // The stored time is converted to the user's local zone and shown as the current culture's
        // short date followed by its long time.
        var when = tx.When.LocalDateTime;
        DateText.Text = when.ToString("d", CultureInfo.CurrentCulture) + ", " +
                        when.ToString("T", CultureInfo.CurrentCulture);

        bool noExplorer = string.IsNullOrEmpty(explorerUri) || string.IsNullOrEmpty(tx.Hash);
        ExplorerButton.Visibility = noExplorer ? Visibility.Collapsed : Visibility.Visible;
        // Once the Explorer button is hidden, the Copy button drops its margin so no spacing is
        // kept beside a hidden button.
        if (ExplorerButton.Visibility == Visibility.Collapsed)
            CopyButton.Margin = new Thickness(0);

        // With no transaction hash neither action button has anything to
        // act on, so drop the button row rather than show a pair of dead buttons.
        if (CopyButton.Visibility == Visibility.Collapsed &&
            ExplorerButton.Visibility == Visibility.Collapsed)
            ActionStack.Visibility = Visibility.Collapsed;
    }

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are ignored, and the success dialog is still awaited afterwards.
        try { Clipboard.SetText(tx.Hash ?? ""); } catch { }
        await DialogHost.Success("Copied", "Value copied to clipboard.");
    }

    private void OnExplorer(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(explorerUri) || string.IsNullOrEmpty(tx.Hash)) return;
        // Concatenates the base and the hash directly, and Open discards the result unless it is
        // an absolute http or https URL.
        ExplorerMenu.Open(explorerUri + tx.Hash);
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}

internal static class ExplorerMenu
{
    /// <summary>
    /// Removes a trailing "/tx" or "/tx/" and then any trailing slashes. A base ending in "/tx/"
    /// therefore becomes the site root, and the callers append "/address/" or "/tx/" to it.
    /// </summary>
    private static string Strip(string explorerTxUrl) =>
        Regex.Replace(explorerTxUrl, "/tx/?$", "").TrimEnd('/');

    /// <summary>
    /// An empty base or an empty address yields an empty string, which Build treats as having no
    /// explorer entry.
    /// </summary>
    public static string AddressUrl(string explorerTxUrl, string address) =>
        string.IsNullOrEmpty(explorerTxUrl) || string.IsNullOrEmpty(address)
            ? "" : Strip(explorerTxUrl) + "/address/" + address;

    public static string TxUrl(string explorerTxUrl, string hash) =>
        string.IsNullOrEmpty(explorerTxUrl) || string.IsNullOrEmpty(hash)
            ? "" : Strip(explorerTxUrl) + "/tx/" + hash;

    public static ContextMenu Address(string value, string explorerUrl) =>
        Build("Copy Address", value, explorerUrl);

    public static ContextMenu Hash(string value, string explorerUrl) =>
        Build("Copy Hash", value, explorerUrl);

    /// <summary>
    /// The copy item is always added, while "View in Explorer" is added only when a URL is given.
    /// </summary>
    private static ContextMenu Build(string copyLabel, string value, string explorerUrl)
    {
        var menu = new ContextMenu();
        var copy = new MenuItem { Header = copyLabel };
        copy.Click += (_, _) => { try { Clipboard.SetText(value); } catch { } };
        menu.Items.Add(copy);
        if (!string.IsNullOrEmpty(explorerUrl))
        {
            var view = new MenuItem { Header = "View in Explorer" };
            view.Click += (_, _) => Open(explorerUrl);
            menu.Items.Add(view);
        }
        return menu;
    }

    public static void Open(string url)
    {
        // Input that does not parse as an absolute http or https URI is ignored. UseShellExecute
        // hands the URL to the system's default handler, and launch failures are swallowed.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }
}
