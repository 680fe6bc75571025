/*
 * Lists the tokens the active account can send and opens the send form for the one picked. When
 * the page loads it fetches on-chain tokens for the active network and, if the account has a
 * public key, portfolio assets. It merges both through TokenMerge.BuildTransferable with the
 * network's symbol and binds them as Row view models. Each Row derives its display text and icons
 * from its Token. Once bound, the skeleton list is hidden, and an empty card shows if no tokens
 * remain.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>Token picker for starting a transfer. Balances = on-chain tokens plus off-chain portfolio-only
/// assets.</summary>
public partial class SelectTokenSendPage : UserControl
{
    /// <summary>
    /// Read-only view model for one list entry; every property is computed from Token on each read.
    /// </summary>
    public sealed class Row
    {
        public required Token Token { get; init; }
        public Thickness RowMargin { get; init; }
        /// <summary>
        /// First character of the symbol, or "?" when the symbol is empty.
        /// </summary>
        public string Avatar => Token.Symbol.Length > 0 ? Token.Symbol[..1] : "?";
        public string Title => string.IsNullOrEmpty(Token.Name) ? Token.Symbol : Token.Name;
        public string Subtitle => string.IsNullOrEmpty(Token.NetworkSymbol) ? Token.Symbol : $"{Token.NetworkSymbol} · {Token.Symbol}";
        public string UsdText => Format.Usd(Token.Balance * Token.UsdRate, true);
        public string BalanceText => Format.TokenBalance(Token.Balance);
        /// <summary>
        /// The token's Icon JSON value is passed on only when it holds a string; any other kind
        /// passes null.
        /// </summary>
        public ImageSource? Icon  => ChainIcons.Token(Token.Symbol, Token.TokenAddress, Token.IsNative, Token.Icon?.GetValueKind() == System.Text.Json.JsonValueKind.String ? Token.Icon.GetValue<string>() : null, Token.NetworkSymbol);
        public Visibility IconVisibility => Icon != null ? Visibility.Visible : Visibility.Collapsed;
        public ImageSource? ChainIcon => !string.IsNullOrEmpty(Token.NetworkSymbol) ? ChainIcons.Chain(Token.NetworkSymbol) : null;
        public Visibility ChainVisibility => ChainIcon != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private readonly AppSession session;

    public SelectTokenSendPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Each fetch swallows its own failure, so a failed source simply contributes an empty list and
    /// the other still shows.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ChainInfo active = session.ActiveNetwork();
        string publicKey = session.Active?.PublicKey ?? "";

        List<Token> onChain = [];
        List<Token> portfolio = [];
        try { onChain = await session.Tokens(active).ListTokenAsync(); } catch { }
        try { portfolio = publicKey.Length == 0 ? [] : await PortfolioApi.FetchAsync(publicKey); } catch { }

        Show(TokenMerge.BuildTransferable(onChain, portfolio, active.Symbol));
    }

    private void Show(IReadOnlyList<Token> tokens)
    {
        // The first row gets no top margin and every later row gets 14, spacing entries without a
        // gap above the list.
        this.TokenList.ItemsSource = tokens
            .Select((t, i) => new Row { Token = t, RowMargin = new Thickness(0, i == 0 ? 0 : 14, 0, 0) })
            .ToList();
        this.SkeletonList.Visibility = Visibility.Collapsed;
        this.EmptyCard.Visibility = tokens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnTokenPress(object sender, RoutedEventArgs e)
    {
        // The pressed element's Tag carries its Row; presses from elements without one are
        // ignored.
        if ((sender as FrameworkElement)?.Tag is Row row)
        {
            session.Content.Navigate(new SendTokenPage(session, row.Token));
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
