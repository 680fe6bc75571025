/*
 * Shows a finished swap: the amounts, token icons and source transaction hash, plus, when a
 * destination hash is given, the fulfilled transaction with an explorer menu for the destination
 * network. The explorer button opens a source-chain URL built once in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.App.Views.Wallet;

namespace Sylavo.App.Views.Swap;

/// <summary>Swap complete.</summary>
public partial class SwapSuccessPage : UserControl
{
    private readonly AppSession session;
    /// <summary>
    /// Empty when the network has no explorer base or the result has no hash; the button is then
    /// hidden.
    /// </summary>
    private readonly string explorerUrl;

    public SwapSuccessPage(
        AppSession session,
        SwapExecution result,
        SwapNetwork fromNetwork, SwapToken fromToken,
        SwapNetwork toNetwork, SwapToken toToken,
        string amount, SwapQuote quote, string? fulfilledTxHash = null)
    {
        this.session = session;
        InitializeComponent();

        FromAmountRun.Text = amount;
        FromSymbolRun.Text = fromToken.Symbol;
        ToAmountRun.Text = quote.OutputFormatted;
        ToSymbolRun.Text = toToken.Symbol;
        SetIcon(FromIcon, fromToken, fromNetwork);
        SetIcon(ToIcon, toToken, toNetwork);

        HashText.Text = result.Hash;
        HashText.ContextMenu = ExplorerMenu.Hash(result.Hash, ExplorerMenu.TxUrl(fromNetwork.ExplorerTxBase, result.Hash));
        // The processing page passes null rather than "" when the order was fulfilled with no
        // destination hash, so this box stays hidden in that case.
        if (!string.IsNullOrEmpty(fulfilledTxHash))
        {
            FulfilledText.Text = fulfilledTxHash;
            FulfilledText.ContextMenu = ExplorerMenu.Hash(fulfilledTxHash, ExplorerMenu.TxUrl(toNetwork.ExplorerTxBase, fulfilledTxHash));
            FulfilledBox.Visibility = Visibility.Visible;
        }

        explorerUrl = string.IsNullOrEmpty(fromNetwork.ExplorerTxBase) || string.IsNullOrEmpty(result.Hash)
            ? "" : fromNetwork.ExplorerTxBase + result.Hash;
        ExplorerButton.Visibility = explorerUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetIcon(System.Windows.Shapes.Ellipse target, SwapToken token, SwapNetwork network)
    {
        // A missing token icon falls back to the chain icon; with neither, the ellipse is
        // collapsed.
        System.Windows.Media.ImageSource? image = ChainIcons.Token(token.Symbol, token.TokenAddress, token.IsNative, token.LogoUri, network.Symbol)
            ?? ChainIcons.Chain(network.Symbol);
        target.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
        if (image != null) target.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
    }

    /// <summary>
    /// Opens a new SwapPage for the same session.
    /// </summary>
    private void OnSwapAgain(object sender, RoutedEventArgs e) => session.Content.Reset(new SwapPage(session));

    private void OnExplorer(object sender, RoutedEventArgs e)
    {
        if (explorerUrl.Length > 0) ExplorerMenu.Open(explorerUrl);
    }
}
