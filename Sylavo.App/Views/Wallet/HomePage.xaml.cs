/*
 * Shows the active wallet's portfolio as a token list with a USD total and a date-grouped activity
 * list, switched by two tabs. Each time the page loads, and whenever the session reports wallet
 * changes while the page is shown, the header is refreshed. Tokens are then fetched from the
 * active network and from the portfolio service, merged, and kept in the tokens field. The network
 * menu sets selectedNetwork, which RenderTokens and LoadActivity use to filter; picking a single
 * network also switches the session's active network and refetches. The row and group classes at
 * the end wrap models for display binding.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>Portfolio: token balances per network, plus activity.</summary>
public partial class HomePage : UserControl
{
    /// <summary>
    /// Value of selectedNetwork that turns off network filtering in RenderTokens and makes
    /// LoadActivity list transactions from every chain.
    /// </summary>
    private const string AllNetworks = "__all__";
    private readonly AppSession session;
    private string selectedNetwork = AllNetworks;
    /// <summary>
    /// Last merged token list; RenderTokens filters this cached list, so switching to all networks
    /// does not refetch.
    /// </summary>
    private List<Token> tokens = [];

    public HomePage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // Attached while shown: the session, which outlives this page, does not keep it alive or
        // refresh a page no longer shown. The navigator shows this same instance again on Back, so
        // each load re-reads the account a page above (e.g. WalletListPage) may have switched.
        Loaded += (_, _) => { session.WalletsChanged += OnWalletsChanged; OnWalletsChanged(); };
        Unloaded += (_, _) => session.WalletsChanged -= OnWalletsChanged;
    }

    private void OnWalletsChanged()
    {
        Refresh();
        LoadTokens(false);
    }

    private void Refresh()
    {
        AccountTitle.Text = session.Active?.AccountName ?? "Account";
        AddressText.Text = session.Active is { } a ? Format.Shorten(a.PublicKey, 6, 4) : "No wallet selected";
    }

    /// <summary>
    /// Fetches both sources independently: a failure in either one is swallowed and leaves that
    /// list empty, so the other still renders. Without a wallet key the portfolio call is skipped,
    /// and refresh is passed through to PortfolioApi.FetchAsync.
    /// </summary>
    private async void LoadTokens(bool refresh = false)
    {
        TokensLoading.Visibility = System.Windows.Visibility.Visible;
        var active = session.ActiveNetwork();
        var publicKey = session.Active?.PublicKey ?? "";

        List<Token> onChain = [];
        List<Token> portfolio = [];
        // active is captured before the awaits, so RenderTokens filters against the network this
        // fetch used.
        try { onChain = await session.Tokens(active).ListTokenAsync(); } catch { }
        try
        {
            portfolio = publicKey.Length > 0 ? await PortfolioApi.FetchAsync(publicKey, refresh) : [];
        }
        catch { }

        tokens = TokenMerge.Merge(onChain, portfolio);
        RenderTokens(active);
        TokensLoading.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void RenderTokens(ChainInfo active)
    {
        // Tokens without a NetworkSymbol count as belonging to the active network, and the match
        // ignores case; with active symbol "ETH", a token with no symbol passes a selection of
        // "eth".
        var filtered = selectedNetwork == AllNetworks
            ? tokens
            : tokens.Where(t => string.Equals(t.NetworkSymbol ?? active.Symbol, selectedNetwork,
                StringComparison.OrdinalIgnoreCase)).ToList();

        // Sums balance times rate over the visible rows only; for example 1.5 at 2000 plus 10 at 1
        // gives 3010.
        var usdTotal = filtered.Sum(t => t.Balance * t.UsdRate);
        BalanceText.Text = Format.Usd(usdTotal);

        TokenList.ItemsSource = filtered.Select(t => new TokenRow { Token = t }).ToList();
        // The empty hint appears when the filter leaves no tokens.
        TokensEmpty.Visibility = filtered.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void OnTokenPress(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked element's Tag must carry a TokenRow that has a token; any other Tag is
        // ignored.
        if (((FrameworkElement)sender).Tag is TokenRow { Token: { } t })
        {
            session.Content.Navigate(new SendTokenPage(session, t));
        }
    }

    private void LoadActivity()
    {
        var publicKey = session.Active?.PublicKey ?? "";
        // With a single network selected, transactions are looked up by the session's active
        // ChainId rather than by selectedNetwork. ChangeNetwork keeps the two in step by switching
        // the active network.
        var source = selectedNetwork == AllNetworks
            ? session.Transactions.ListAll(publicKey)
            : session.Transactions.ListFor(publicKey, session.ActiveNetwork().ChainId);
        // Newest first; GroupByDate keeps groups in first-seen order, so this ordering also puts
        // the groups newest first.
        var records = source.OrderByDescending(t => t.Timestamp).ToList();

        ActivityList.ItemsSource = GroupByDate(records);
        ActivityEmpty.Visibility = records.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private static List<ActivityGroup> GroupByDate(IEnumerable<TxRecord> records)
    {
        var groups = new List<ActivityGroup>();
        // Records from today are labelled "Today" and others by their local date in the current
        // culture. Grouping matches on this label, so entries at 09:00 and 18:00 today form a
        // single "Today" group.
        var today = DateTime.Now.Date;
        foreach (var record in records)
        {
            var local = record.When.LocalDateTime;
            var label = local.Date == today ? "Today" : local.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
            var group = groups.FirstOrDefault(g => g.Date == label);
            if (group is null)
            {
                group = new ActivityGroup { Date = label, Items = [] };
                groups.Add(group);
            }
            group.Items.Add(new ActivityRow { Tx = record });
        }
        return groups;
    }

    private void OnActivityPress(object sender, System.Windows.RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is ActivityRow { Tx: { } tx })
        {
            session.Content.Navigate(new TransactionDetailsPage(session, tx));
        }
    }

    private void OnTabChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still loading, before the named panels are
        // assigned; this check skips that call.
        if (TokensPanel is null) return;
        var showTokens = TokensTab.IsChecked == true;
        TokensPanel.Visibility = showTokens ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ActivityPanel.Visibility = showTokens ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        TokensActions.Visibility = showTokens ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ActivityActions.Visibility = showTokens ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // Activity is read only when its tab is opened, so it is current each time the tab is
        // shown.
        if (!showTokens)
        {
            LoadActivity();
        }
    }

    private void OnNetworkMenu(object sender, System.Windows.RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = NetworkButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        var all = new MenuItem { Header = "All popular networks" };
        all.Click += (_, _) => ChangeNetwork(AllNetworks);
        menu.Items.Add(all);

        foreach (var c in session.Networks)
        {
            var item = new MenuItem { Header = c.Name, Tag = c.Symbol };
            // The network symbol stored in Tag is what ChangeNetwork receives.
            item.Click += (s, _) => ChangeNetwork((string)((MenuItem)s).Tag);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void ChangeNetwork(string networkSymbol)
    {
        selectedNetwork = networkSymbol;
        NetworkLabel.Text = networkSymbol == AllNetworks
            ? "All popular networks"
            : session.Networks.FirstOrDefault(c => c.Symbol == networkSymbol)?.Name ?? "Network";
        // A specific network becomes the session's active network, and tokens are refetched with
        // refresh. The all-networks choice, or a symbol missing from session.Networks, only
        // re-filters the cached tokens.
        if (networkSymbol != AllNetworks && session.Networks.FirstOrDefault(c => c.Symbol == networkSymbol) is { } chain)
        {
            session.ChangeActiveNetwork(chain);
            LoadTokens(true);
        }
        else
        {
            RenderTokens(session.ActiveNetwork());
        }
    }

    private void OnRefresh(object sender, System.Windows.RoutedEventArgs e)
    {
        // The portfolio cache is cleared before the refetch; activity is reloaded only when its
        // tab is showing.
        PortfolioApi.ClearCache();
        LoadTokens(true);
        if (ActivityTab.IsChecked == true)
        {
            LoadActivity();
        }
    }

    private void OnImportToken(object sender, System.Windows.RoutedEventArgs e)
    {
        session.Content.Navigate(new ImportTokenPage(session));
    }

    private async void OnExport(object sender, System.Windows.RoutedEventArgs e)
    {
        // Export uses ListAll for the active key, independent of the selected network filter.
        var records = session.Transactions.ListAll(session.Active?.PublicKey ?? "");
        if (records.Count == 0)
        {
            await DialogHost.Info("No Activity", "There are no transactions to export.");
            return;
        }

        var dialog = new SaveFileDialog { FileName = "transaction-history.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Header columns follow the order of the values joined below. Timestamps are written as
        // UTC round-trip ISO 8601 text in the invariant culture.
        var csv = new StringBuilder("id,hash,type,status,from,to,chainId,timestamp\n");
        foreach (var t in records)
        {
            csv.Append(string.Join(",", t.Id, t.Hash ?? "", t.Type, t.TxStatus ?? "", t.From, t.To ?? "",
                t.ChainId ?? "", t.When.UtcDateTime.ToString("o", CultureInfo.InvariantCulture))).Append('\n');
        }
        try
        {
            await File.WriteAllTextAsync(dialog.FileName, csv.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await DialogHost.Error("Export Failed", ex.Message);
            return;
        }
        await DialogHost.Success("Export Complete", "Transaction history CSV saved.");
    }

    private void OnAccounts(object sender, System.Windows.RoutedEventArgs e)
    {
        session.Content.Navigate(new WalletListPage(session));
    }

    private void OnReceive(object sender, System.Windows.RoutedEventArgs e)
    {
        session.Content.Navigate(new ReceivePage(session));
    }

    private void OnSend(object sender, System.Windows.RoutedEventArgs e)
    {
        session.Content.Navigate(new SelectTokenSendPage(session));
    }

    private void OnSwap(object sender, System.Windows.RoutedEventArgs e)
    {
        // NavigateArea is optional; when it is null the button does nothing.
        session.NavigateArea?.Invoke("Swap");
    }

    public sealed class TokenRow
    {
        public required Token Token { get; init; }
        /// <summary>
        /// Upper-cased first letter of the symbol, so "eth" gives "E"; an empty symbol gives "?".
        /// </summary>
        public string Avatar => (Token.Symbol.Length > 0 ? Token.Symbol[0] : '?').ToString().ToUpperInvariant();
        public string Symbol => Token.Symbol;
        /// <summary>
        /// Falls back to the symbol when the token has no name.
        /// </summary>
        public string Name => string.IsNullOrEmpty(Token.Name) ? Token.Symbol : Token.Name;
        public string NetworkTag => Token.NetworkSymbol ?? "";
        /// <summary>
        /// The network tag is hidden for tokens with no network symbol.
        /// </summary>
        public System.Windows.Visibility NetworkTagVisibility =>
            string.IsNullOrEmpty(Token.NetworkSymbol) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        public string BalanceText => Format.TokenBalance(Token.Balance) + " " + Token.Symbol;
        public string UsdText => Format.Usd(Token.Balance * Token.UsdRate, true);
    }

    public sealed class ActivityRow
    {
        public required TxRecord Tx { get; init; }
        /// <summary>
        /// Hyphens become spaces, so "contract-call" becomes "contract call".
        /// </summary>
        public string Title => Tx.Type.Replace('-', ' ');
        /// <summary>
        /// Shows the recipient, or the sender when there is no recipient.
        /// </summary>
        public string Counterparty => Format.Truncate(string.IsNullOrEmpty(Tx.To) ? Tx.From : Tx.To, 8, 6);
        /// <summary>
        /// Records without a status are shown as confirmed.
        /// </summary>
        public string Status => Tx.TxStatus ?? "confirmed";
        public string Time => Tx.When.LocalDateTime.ToString("t", CultureInfo.CurrentCulture);
    }

    public sealed class ActivityGroup
    {
        /// <summary>
        /// Label produced by GroupByDate, which also serves as the grouping key.
        /// </summary>
        public required string Date { get; init; }
        public required List<ActivityRow> Items { get; init; }
    }
}
