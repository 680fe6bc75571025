/*
 * Builds a WPF page that shows protocol and wallet data from an explorer API, reached through the
 * session's Melratix client, across overview, portfolio and pools tabs plus a search box. Startup
 * picks an EVM wallet and opens the API session, then marks the page ready so each tab switch runs
 * that tab's load method. A load method requests its endpoints, keeps the JSON in fields and calls
 * a render method that rebuilds the tab's visual tree in code from small builder helpers.
 * Generation counters make the overview, portfolio, pools, vault and pool-history loads drop any
 * result that lands after a newer request of the same kind began. Search sends a transaction hash
 * to a modal, and a 40-hex address to the pools tab on an exact pool match or else to the
 * portfolio tab.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

public partial class ExplorerPage : UserControl
{
    /// <summary>
    /// Static, so it is shared by every instance of the page: the last wallet found by search seeds
    /// the search box and the portfolio wallet of any page built later. SearchAsync is the only
    /// place that writes it.
    /// </summary>
    private static string storedWallet = "";

    private readonly AppSession session;
    /// <summary>
    /// Holds "overview", "pools" or "portfolio"; it decides which panel ApplyTab shows and which
    /// loader it starts.
    /// </summary>
    private string activeTab;
    /// <summary>
    /// Wallet the portfolio tab queries. While it is empty, LoadPortfolioAsync shows the
    /// enter-a-wallet prompt and sends no request.
    /// </summary>
    private string portfolioWallet = storedWallet;
    /// <summary>
    /// "all" adds no strategy parameter; any other value is escaped and sent as strategy_name on
    /// the transactions request.
    /// </summary>
    private string strategyFilter = "all";
    /// <summary>
    /// Vault whose detail section is drawn. Empty means none, and an id that is not among the
    /// active vaults also hides the detail.
    /// </summary>
    private string selectedVaultId = "";
    /// <summary>
    /// NAV points for the selected vault; the vault detail chart reads total_value_usd from each
    /// one.
    /// </summary>
    private JsonArray selectedVaultHistory = new();
    /// <summary>
    /// Positions of the selected vault for the current wallet, drawn as clickable cards in the
    /// vault detail.
    /// </summary>
    private JsonArray vaultPositions = new();
    private string poolMode = "all";
    /// <summary>
    /// Column key sent as sort_by. A header only shows the sort arrow when this matches its
    /// PoolColumns key.
    /// </summary>
    private string poolSortBy = "reported_apr_pct";
    /// <summary>
    /// Either "asc" or "desc"; a header click flips it or resets it for a new column.
    /// </summary>
    private string poolSortDir = "desc";
    /// <summary>
    /// One-based page sent to pool discovery; a mode change, a search hit and the pager all set it.
    /// </summary>
    private int poolPage = 1;
    /// <summary>
    /// Lower-cased address of the pool row whose detail panel is open; empty means every row is
    /// collapsed.
    /// </summary>
    private string expandedPoolAddress = "";
    /// <summary>
    /// Lower-cased address of the tinted row. Row clicks and search hits set it, and nothing clears
    /// it, so the last touched row stays tinted.
    /// </summary>
    private string highlightedPoolAddress = "";
    /// <summary>
    /// History points for the expanded pool, filled by LoadPoolHistoryAsync and read by PoolRow
    /// when it draws the open row.
    /// </summary>
    private JsonArray expandedPoolHistory = new();
    /// <summary>
    /// Stays false until InitAsync has a session, so tab toggles before then only record the tab
    /// and start no request.
    /// </summary>
    private bool ready;

    /// <summary>
    /// Raw /vaults response, read for its vaults array and its wallet_summary object.
    /// </summary>
    private JsonObject? portfolioData;
    /// <summary>
    /// Raw transactions response for the portfolio wallet, passed whole to TransactionsTable and
    /// RangeLabel.
    /// </summary>
    private JsonObject? portfolioTransactions;
    /// <summary>
    /// Detail of the last clicked position; while set, VaultDetail adds a value card and snapshot
    /// chart below the positions.
    /// </summary>
    private JsonObject? selectedPosition;
    /// <summary>
    /// Last pool-discovery response. Row clicks and history loads redraw the table from it without
    /// fetching the page again.
    /// </summary>
    private JsonObject? poolData;
    private JsonObject? protocolTransactions;

    // Generation guards so a slow response can't overwrite a newer one.
    private int overviewGen;
    private int portfolioGen;
    private int poolsGen;
    private int vaultGen;
    /// <summary>
    /// historyGen guards LoadPoolHistoryAsync and vaultGen guards LoadVaultAsync; a position click
    /// fetches without any counter.
    /// </summary>
    private int historyGen;

    public ExplorerPage(AppSession session, string tab = "overview")
    {
        InitializeComponent();
        this.session = session;
        // Any tab name other than the three known ones falls back to the overview.
        activeTab = tab is "overview" or "pools" or "portfolio" ? tab : "overview";
        // The top nav marks "pools" for the pools tab and "explorer" for the other two; the same
        // mapping is repeated wherever the nav is refreshed.
        TopNav.Init(session, activeTab == "pools" ? "pools" : "explorer");
        // Restores the last searched wallet into the box so the portfolio tab and the search
        // agree.
        SearchBox.Text = storedWallet;
        // API work waits for Loaded, because InitAsync needs the page's named elements and the
        // session's wallets.
        Loaded += OnFirstLoaded;
    }

    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first means a later Loaded, such as when the page is shown again, does not
        // run startup a second time.
        Loaded -= OnFirstLoaded;
        // Not awaited: InitAsync reports its API failures through ShowStatus instead of throwing
        // to this handler.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        ShowLoading();
        var w = session.Wallets;
        // Uses the active wallet when it is EVM and both keys are non-empty; otherwise falls back
        // to the first EVM wallet with both keys.
        var wallet = w.Active is { Type: "EVM", PrivateKey.Length: > 0, PublicKey.Length: > 0 } a ? a
            : w.Evm.FirstOrDefault(x => x.PrivateKey.Length > 0 && x.PublicKey.Length > 0);
        // With no usable wallet the page stays on the status card and ready stays false, so the
        // tabs never load.
        if (wallet is null)
        {
            ShowStatus("Connect a wallet first", "Connect an EVM wallet in the desktop app to use Explorer.");
            return;
        }
        try
        {
            // The session must exist before any explorer call, including the config request below.
            await session.Melratix.EnsureSessionAsync(wallet.PublicKey, wallet.PrivateKey);
            // The nav is initialised again now that the session is in place.
            TopNav.Init(session, activeTab == "pools" ? "pools" : "explorer");
            var config = await session.Melratix.ExplorerGetAsync("/config", null, true);
            var placeholder = Str(config?["search_placeholder"]);
            // The server placeholder only replaces the built-in text when it is non-empty.
            if (placeholder.Length > 0) SearchPlaceholder.Text = placeholder;
            // Reaching this point is the only way ready becomes true.
            EnterReady();
        }
        catch (MelratixWhitelistException)
        {
            // A whitelist exception and a 403 from the API both mean the wallet is not invited, so
            // both show the same invite-only message.
            ShowStatus("Whitelist is private", "Explorer is currently invite-only for this wallet.");
        }
        catch (MelratixApiException ex) when (ex.Status == 403)
        {
            ShowStatus("Whitelist is private", "Explorer is currently invite-only for this wallet.");
        }
        catch (Exception ex)
        {
            // Any other failure shows its own message, or a generic line when that message is
            // empty.
            ShowStatus("Couldn't load Explorer", ex.Message.Length > 0 ? ex.Message : "Unable to load Explorer.");
        }
    }

    private void ShowLoading()
    {
        // All three state panels are collapsed before the loading card is shown, so exactly one
        // state is visible.
        LoadingCard.Visibility = StatusCard.Visibility = ReadyPanel.Visibility = Visibility.Collapsed;
        LoadingCard.Visibility = Visibility.Visible;
    }

    private void ShowStatus(string title, string copy)
    {
        // Hides the loading card and the ready panel; the title and copy come from the caller.
        LoadingCard.Visibility = ReadyPanel.Visibility = Visibility.Collapsed;
        StatusCard.Visibility = Visibility.Visible;
        StatusTitle.Text = title;
        StatusCopy.Text = copy;
    }

    private void EnterReady()
    {
        LoadingCard.Visibility = StatusCard.Visibility = Visibility.Collapsed;
        ReadyPanel.Visibility = Visibility.Visible;
        // Set before the tab is chosen, so the OnTab call that checking a radio may raise is
        // allowed to load.
        ready = true;
        var current = activeTab switch { "pools" => PoolsTab, "portfolio" => PortfolioTab, _ => OverviewTab };
        // WPF raises no change when IsChecked is set to the value it already has, so an already
        // checked radio needs ApplyTab called directly.
        if (current.IsChecked == true) ApplyTab();
        else current.IsChecked = true;
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        // Reads the radios in order pools, portfolio, then overview as the default.
        activeTab = PoolsTab.IsChecked == true ? "pools" : PortfolioTab.IsChecked == true ? "portfolio" : "overview";
        // Before startup finishes only the choice is remembered; EnterReady applies it later.
        if (ready) ApplyTab();
    }

    private void ApplyTab()
    {
        OverviewPanel.Visibility = activeTab == "overview" ? Visibility.Visible : Visibility.Collapsed;
        PortfolioPanel.Visibility = activeTab == "portfolio" ? Visibility.Visible : Visibility.Collapsed;
        PoolsPanel.Visibility = activeTab == "pools" ? Visibility.Visible : Visibility.Collapsed;
        // The pools tab has no breadcrumb text.
        Breadcrumb.Text = activeTab switch { "overview" => "Overview", "portfolio" => "Portfolio", _ => "" };
        TopNav.Init(session, activeTab == "pools" ? "pools" : "explorer");

        // Every tab switch reloads from the API; the portfolio goes back to page one but keeps the
        // current wallet and strategy filter.
        switch (activeTab)
        {
            case "overview": _ = LoadOverviewAsync(); break;
            case "portfolio": _ = LoadPortfolioAsync(portfolioWallet, 1, strategyFilter); break;
            default: _ = LoadPoolsAsync(); break;
        }
    }

    /// <summary>
    /// Lets code such as search switch tabs through the radios, so the radio state, activeTab and
    /// the loaded panel stay in step.
    /// </summary>
    private void SelectTab(string tab)
    {
        activeTab = tab;
        var current = tab switch { "pools" => PoolsTab, "portfolio" => PortfolioTab, _ => OverviewTab };
        if (current.IsChecked == true) ApplyTab();
        else current.IsChecked = true;
    }

    // ----------------------------------------------------------- Overview

    private async Task LoadOverviewAsync(int page = 1)
    {
        // Captures this request's number; any later call raises overviewGen and makes this one
        // stale.
        int gen = ++overviewGen;
        // The activity table is swapped for a loading block until the data arrives or fails.
        ActivityBody.Content = LoadingBlock("Loading protocol activity…");
        try
        {
            // Both requests start before either is awaited, so they run side by side; the
            // transactions ask for 50 rows of the given page.
            var overviewTask = session.Melratix.ExplorerGetAsync("/overview");
            var txTask = session.Melratix.ExplorerGetAsync($"/protocol-transactions?page={page}&per_page=50");
            await Task.WhenAll(overviewTask, txTask);
            // A newer overview load has started, so this result is dropped rather than drawn over
            // it.
            if (gen != overviewGen) return;
            // Both tasks have finished once WhenAll returns, so reading Result does not block
            // here.
            RenderOverview(overviewTask.Result, txTask.Result);
        }
        catch (Exception ex)
        {
            // Failures of a stale request are dropped too, so they cannot replace a newer table
            // with an error.
            if (gen != overviewGen) return;
            ActivityBody.Content = EmptyText(Message(ex, "Failed to load overview."));
        }
    }

    private void RenderOverview(JsonNode? overview, JsonNode? transactions)
    {
        var hero = overview?["hero"];
        TvlText.Text = MelratixHelpers.Usd(MelratixHelpers.ToNumber(hero?["total_tvl_usd"]));
        // N0 with en-US groups thousands with commas whatever the user's culture, e.g. 12345
        // becomes "12,345".
        PoolsMonitoredText.Text = MelratixHelpers.ToNumber(hero?["pools_universe_total"]).ToString("N0", EnUs);
        // Invariant "0.00" keeps a dot decimal, e.g. 7.5 is shown as "7.50%".
        OverviewAprText.Text = MelratixHelpers.ToNumber(hero?["weighted_apr_pct"]).ToString("0.00", Inv) + "%";

        // A response that is not a JSON object becomes an empty one, which makes the table show
        // its no-history message.
        protocolTransactions = transactions as JsonObject ?? new JsonObject();
        ActivityTrailing.Text = "Showing " + RangeLabel(protocolTransactions);
        // The pager callback reloads the whole overview, hero figures included, at the chosen
        // page.
        ActivityBody.Content = TransactionsTable(protocolTransactions, page => _ = LoadOverviewAsync(page));
    }

    // ---------------------------------------------------------- Portfolio

    private async Task LoadPortfolioAsync(string wallet, int page, string filter)
    {
        // Raised even when the wallet is empty, so any portfolio request still in flight is made
        // stale.
        int gen = ++portfolioGen;

        // An empty wallet clears all per-wallet state, so nothing from a previous wallet survives
        // into a later render.
        if (wallet.Length == 0)
        {
            portfolioData = null;
            portfolioTransactions = null;
            selectedVaultId = "";
            selectedVaultHistory = new JsonArray();
            vaultPositions = new JsonArray();
            selectedPosition = null;
            SetPortfolio(EmptyState("Enter your wallet address to view your portfolio",
                "Use the universal search bar above to connect a wallet. Once a wallet is set, we’ll show your live portfolio totals and on-chain transaction history."));
            return;
        }

        // Placeholder shown while both requests are out; it replaces whatever the portfolio showed
        // before.
        SetPortfolio(EmptyState("Portfolio", "Loading wallet portfolio…"));
        try
        {
            // Example: filter "Stable Yield" adds "&strategy_name=Stable%20Yield"; "all" adds
            // nothing.
            var strat = filter != "all" ? "&strategy_name=" + Uri.EscapeDataString(filter) : "";
            // Both portfolio requests pass the wallet as a second argument, unlike the
            // protocol-wide calls.
            var vaultsTask = session.Melratix.ExplorerGetAsync("/vaults", wallet);
            var txTask = session.Melratix.ExplorerGetAsync($"/transactions?page={page}&per_page=50{strat}", wallet);
            await Task.WhenAll(vaultsTask, txTask);
            // Drops the result when a newer portfolio load, such as a page or filter change, has
            // started.
            if (gen != portfolioGen) return;

            // Non-object responses become empty objects so RenderPortfolio can read them without
            // null checks.
            portfolioData = vaultsTask.Result as JsonObject ?? new JsonObject();
            portfolioTransactions = txTask.Result as JsonObject ?? new JsonObject();
            RenderPortfolio();
        }
        catch (Exception ex)
        {
            if (gen != portfolioGen) return;
            SetPortfolio(EmptyState("Portfolio unavailable", Message(ex, "Failed to load portfolio.")));
        }
    }

    /// <summary>
    /// Keeps only vaults where the wallet has a position count or a value above zero; a missing
    /// vaults array yields an empty list.
    /// </summary>
    private List<JsonObject> ActiveVaults()
    {
        var vaults = portfolioData?["vaults"] as JsonArray ?? new JsonArray();
        return vaults.OfType<JsonObject>()
            .Where(v => MelratixHelpers.ToNumber(v["user_position_count"]) > 0 || MelratixHelpers.ToNumber(v["user_value_usd"]) > 0)
            .ToList();
    }

    private void RenderPortfolio()
    {
        // The active list drives both the vault cards and the check for whether the selected vault
        // still exists.
        var active = ActiveVaults();
        var transactions = portfolioTransactions?["transactions"] as JsonArray ?? new JsonArray();
        // With no active vault and no transactions the wallet gets a single message instead of
        // empty sections.
        if (active.Count == 0 && transactions.Count == 0)
        {
            SetPortfolio(EmptyState("No portfolio activity yet",
                "We found the wallet, but there is no Explorer portfolio or transaction history attached to it yet."));
            return;
        }

        var summary = portfolioData?["wallet_summary"];
        var panel = new StackPanel();
        // total_holdings_usdt wins when present and not JSON null; otherwise
        // total_current_value_usdt is used.
        var currentValue = summary?["total_holdings_usdt"] is { } holdings && holdings.GetValueKind() != System.Text.Json.JsonValueKind.Null
            ? MelratixHelpers.ToNumber(holdings)
            : MelratixHelpers.ToNumber(summary?["total_current_value_usdt"]);

        // Three stat cards in one row; the subtitle pluralises, e.g. one active vault reads
        // "Across 1 vault" and three read "Across 3 vaults".
        panel.Children.Add(HeroRow(
            StatCard("Active Pools", MelratixHelpers.ToNumber(summary?["pool_count"]).ToString(Inv), $"Across {active.Count} vault{(active.Count == 1 ? "" : "s")}", false),
            StatCard("Current Value", MelratixHelpers.Usd(currentValue), "Deployed capital, buffer, fees, and execution savings", false),
            StatCard("AVG APR", MelratixHelpers.ToNumber(summary?["weighted_apr_pct"]).ToString("0.00", Inv) + "%", "Weighted average across deployed pools", true)));

        if (active.Count > 0)
        {
            // The negative margin cancels the 7 px margin around each card so outer cards line up
            // with the section edge. On resize FitColumns picks the column count from a 240 px
            // minimum card width and a 14 px gap, which is two card margins.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Margin = new Thickness(-7) };
            grid.SizeChanged += (_, _) => FitColumns(grid, 240, 14);
            foreach (var vault in active) grid.Children.Add(VaultCard(vault));
            panel.Children.Add(Section("Vaults", "", null, grid, new Thickness(0, 18, 0, 0)));
        }

        // The detail section appears only when the selected id is still among the active vaults.
        var selected = active.FirstOrDefault(v => Str(v["vault_id"]) == selectedVaultId);
        if (selected is not null)
            panel.Children.Add(Section($"{Or(Str(selected["strategy_name"]), "Vault")} Detail", Str(selected["chain"]).ToUpperInvariant(), null, VaultDetail(), new Thickness(0, 18, 0, 0)));

        var history = new StackPanel();
        var filterRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var allChip = Chip("All Strategies", strategyFilter == "all");
        // The only chip resets the strategy filter and reloads the portfolio from page one.
        allChip.Click += (_, _) => { strategyFilter = "all"; _ = LoadPortfolioAsync(portfolioWallet, 1, strategyFilter); };
        filterRow.Children.Add(allChip);
        history.Children.Add(filterRow);
        // Pager clicks keep the current wallet and filter and change only the page.
        history.Children.Add(TransactionsTable(portfolioTransactions, page => _ = LoadPortfolioAsync(portfolioWallet, page, strategyFilter)));
        panel.Children.Add(Section("Transaction History", "", "Showing " + RangeLabel(portfolioTransactions), history, new Thickness(0, 18, 0, 0)));

        SetPortfolio(panel);
    }

    /// <summary>
    /// Builds a clickable vault summary; the card for the selected vault gets the "active" tag that
    /// its style can react to.
    /// </summary>
    private Button VaultCard(JsonObject vault)
    {
        var id = Str(vault["vault_id"]);
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var names = new StackPanel();
        names.Children.Add(Text(Or(Str(vault["strategy_name"]), "Vault"), 14, (Brush)Res("ExTitle"), FontWeights.Bold));
        // The chain is upper-cased with a "Chain" fallback and followed by the position count,
        // e.g. "BASE · 2 positions".
        names.Children.Add(WithMargin(Text(Or(Str(vault["chain"]).ToUpperInvariant(), "Chain") + " · " +
            MelratixHelpers.ToNumber(vault["user_position_count"]).ToString(Inv) + " positions", 16, (Brush)Res("Dim54")), 0, 0, 0, 0));
        header.Children.Add(names);

        // Shows the deposit token, or "USDC" when the vault gives none.
        var value = Text(Or(Str(vault["deposit_token"]), "USDC"), 16, (Brush)Res("Dim54"));
        value.VerticalAlignment = VerticalAlignment.Center;
        value.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(value, 1);
        header.Children.Add(value);

        // Three columns whose negative margin offsets the 5 px margin inside each VaultMetric.
        var metrics = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(-5, 11, -5, -5) };
        metrics.Children.Add(VaultMetric("Your Value", MelratixHelpers.Usd(MelratixHelpers.ToNumber(vault["user_value_usd"]))));
        metrics.Children.Add(VaultMetric("Deposited", MelratixHelpers.Usd(MelratixHelpers.ToNumber(vault["user_deposited_usd"]))));
        metrics.Children.Add(VaultMetric("Shares", CompactNumber(MelratixHelpers.ToNumber(vault["user_shares"]))));

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(metrics);

        var card = new Button
        {
            Style = St("ExCardButton"),
            Content = content,
            Margin = new Thickness(7),
            Tag = id == selectedVaultId ? "active" : null,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // A click forgets any position from the previous vault, redraws at once so the new card is
        // marked active, then loads that vault's positions and history.
        card.Click += (_, _) =>
        {
            selectedPosition = null;
            selectedVaultId = id;
            RenderPortfolio();
            _ = LoadVaultAsync(id);
        };
        return card;
    }

    /// <summary>
    /// Small label-over-value pair used for the three figures on a vault card.
    /// </summary>
    private FrameworkElement VaultMetric(string label, string value)
    {
        var stack = new StackPanel { Margin = new Thickness(5) };
        stack.Children.Add(Text(label, 16, (Brush)Res("Dim54")));
        stack.Children.Add(Text(value, 14, (Brush)Res("ExTitle"), FontWeights.Bold));
        return stack;
    }

    private async Task LoadVaultAsync(string vaultId)
    {
        // Raised before the empty checks, so even an empty call makes any earlier vault load
        // stale.
        int gen = ++vaultGen;
        // The wallet is read once, so both requests use the same wallet even if search changes it
        // meanwhile.
        var wallet = portfolioWallet;
        if (vaultId.Length == 0 || wallet.Length == 0) return;
        try
        {
            // Positions and 30 days of NAV history are fetched together; the vault id is escaped
            // in both paths.
            var positionsTask = session.Melratix.ExplorerGetAsync("/positions?vault_id=" + Uri.EscapeDataString(vaultId), wallet);
            var historyTask = session.Melratix.ExplorerGetAsync("/vaults/" + Uri.EscapeDataString(vaultId) + "/nav-history?days=30", wallet);
            await Task.WhenAll(positionsTask, historyTask);
            // A click on another vault while this was loading wins; this result is discarded.
            if (gen != vaultGen) return;
            // Anything other than a JSON array counts as empty, for both positions and history.
            vaultPositions = positionsTask.Result as JsonArray ?? new JsonArray();
            selectedVaultHistory = historyTask.Result as JsonArray ?? new JsonArray();
        }
        catch
        {
            // On failure, if still current, both lists are cleared so the detail shows empty
            // states instead of data from an earlier vault.
            if (gen != vaultGen) return;
            vaultPositions = new JsonArray();
            selectedVaultHistory = new JsonArray();
        }

        // Redraws only when the portfolio tab is visible and the user has not moved to another
        // vault.
        if (activeTab == "portfolio" && selectedVaultId == vaultId) RenderPortfolio();
    }

    /// <summary>
    /// Lays out the NAV chart and the positions list side by side, then adds the selected
    /// position's card below them when one is set.
    /// </summary>
    private FrameworkElement VaultDetail()
    {
        var panel = new StackPanel();
        var grid = TwoColumns(14);

        // The chart trailer reads "30 days" only when history exists; fewer than two points give
        // Sparkline's empty message.
        var chart = DetailCard("NAV History", selectedVaultHistory.Count > 0 ? "30 days" : "No history",
            Sparkline(selectedVaultHistory.OfType<JsonObject>().Select(p => MelratixHelpers.ToNumber(p["total_value_usd"])).ToList()));
        grid.Children.Add(chart);

        FrameworkElement positionsBody;
        if (vaultPositions.Count > 0)
        {
            var list = new StackPanel();
            foreach (var position in vaultPositions.OfType<JsonObject>())
                list.Children.Add(PositionCard(position, list.Children.Count == 0));
            positionsBody = list;
        }
        else
        {
            positionsBody = EmptyText("No positions were found in this vault for the connected wallet.");
        }
        // The trailer counts every item in the positions array, e.g. "3 found".
        var positions = DetailCard("Positions", $"{vaultPositions.Count} found", positionsBody);
        // Column 2 is the right-hand content column of TwoColumns; column 1 is the gap.
        Grid.SetColumn(positions, 2);
        grid.Children.Add(positions);
        panel.Children.Add(grid);

        // Read into a local so the block draws one consistent position.
        var selected = selectedPosition;
        if (selected is not null)
        {
            var curve = new StackPanel();
            // Four figures in one row, each drawn as a dollar amount.
            curve.Children.Add(MetricRow(16,
                ("Entry Value", MelratixHelpers.Usd(MelratixHelpers.ToNumber(selected["deposit_amount_usd"]))),
                ("Current Value", MelratixHelpers.Usd(MelratixHelpers.ToNumber(selected["current_value_usd"]))),
                ("PnL", MelratixHelpers.Usd(MelratixHelpers.ToNumber(selected["pnl_usd"]))),
                ("Fees Earned", MelratixHelpers.Usd(MelratixHelpers.ToNumber(selected["fees_earned_usd"])))));
            // The snapshot chart uses value_usd of each snapshot; a missing snapshots array gives
            // an empty chart.
            curve.Children.Add(Sparkline((selected["snapshots"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().Select(s => MelratixHelpers.ToNumber(s["value_usd"])).ToList()));
            // The title prefers position_name, then strategy_name, then "Position"; the status
            // defaults to "ACTIVE".
            var title = Or(Str(selected["position_name"]), Or(Str(selected["strategy_name"]), "Position"));
            var status = Or(Str(selected["status"]), "active").ToUpperInvariant();
            panel.Children.Add(DetailCard(title, status, curve));
        }

        return panel;
    }

    /// <summary>
    /// Builds one position card; first controls only whether the card gets a top margin.
    /// </summary>
    private Button PositionCard(JsonObject position, bool first)
    {
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(Text(Or(Str(position["position_name"]), Or(Str(position["strategy_name"]), "Position")), 14, (Brush)Res("ExTitle"), FontWeights.Bold));
        // The subtitle combines duration and status, e.g. "12 days · active".
        left.Children.Add(WithMargin(Text(MelratixHelpers.ToNumber(position["duration_days"]).ToString(Inv) + " days · " +
            Or(Str(position["status"]), "active"), 16, (Brush)Res("TextPrimaryBrush")), 0, 0, 0, 0));
        header.Children.Add(left);

        var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        right.Children.Add(Right(Text(MelratixHelpers.Usd(MelratixHelpers.ToNumber(position["current_value_usd"])), 14, (Brush)Res("ExTitle"), FontWeights.Bold)));
        right.Children.Add(Right(WithMargin(Text(MelratixHelpers.Usd(MelratixHelpers.ToNumber(position["pnl_usd"])), 12, (Brush)Res("Dim54")), 0, 4, 0, 0)));
        Grid.SetColumn(right, 1);
        header.Children.Add(right);

        // The public id is captured now and later used in the detail request path.
        var publicId = Str(position["public_id"]);
        var card = new Button
        {
            Style = St("ExCardButton"),
            Content = header,
            Margin = new Thickness(0, first ? 0 : 10, 0, 0)
        };
        // The click fetches the position detail for the current wallet and redraws the portfolio
        // with it.
        card.Click += async (_, _) =>
        {
            // Without a wallet there is nothing to fetch, so the click does nothing.
            if (portfolioWallet.Length == 0) return;
            try
            {
                // A non-object response leaves no position selected, and so does a failed request
                // below.
                selectedPosition = await session.Melratix.ExplorerGetAsync("/positions/" + Uri.EscapeDataString(publicId), portfolioWallet) as JsonObject;
            }
            catch
            {
                selectedPosition = null;
            }
            // Redraws only if the portfolio tab is still the visible one.
            if (activeTab == "portfolio") RenderPortfolio();
        };
        return card;
    }

    /// <summary>
    /// The portfolio panel always holds a single child: the latest state, placeholder or content.
    /// </summary>
    private void SetPortfolio(UIElement content)
    {
        PortfolioPanel.Children.Clear();
        PortfolioPanel.Children.Add(content);
    }

    // ----------------------------------------------------------- Pools

    private async Task LoadPoolsAsync()
    {
        // Each pool load takes a new number; sort, mode, page and row clicks all route through
        // here.
        int gen = ++poolsGen;
        // Chips are redrawn before the request so the new mode shows as active at once, still
        // using counts from the previous response.
        RenderModeChips();
        PoolsBody.Content = EmptyState("Pools", "Loading pool universe…");
        try
        {
            // Every query value comes from the page's own fields, which hold only PoolModes
            // values, PoolColumns keys and sort directions.
            var data = await session.Melratix.ExplorerGetAsync(
                $"/pool-discovery?mode={poolMode}&page={poolPage}&per_page=50&sort_by={poolSortBy}&sort_dir={poolSortDir}");
            // A newer pool request wins; this response is discarded.
            if (gen != poolsGen) return;
            RenderPools(data);
        }
        catch (Exception ex)
        {
            if (gen != poolsGen) return;
            // The error view replaces the table only if this request is still current.
            PoolsBody.Content = EmptyState("Pools unavailable", Message(ex, "Failed to load pools."));
        }
    }

    private void RenderPools(JsonNode? data)
    {
        // Non-object data becomes an empty object, which gives zero pool rows and no pager.
        poolData = data as JsonObject ?? new JsonObject();
        RenderModeChips();
        RenderPoolTable();
    }

    private void RenderModeChips()
    {
        ModeChips.Children.Clear();
        // One chip per mode, in PoolModes order.
        foreach (var (value, label, disabled) in PoolModes)
        {
            // Enabled modes show their count from the response's counts object, e.g. "Ultra Safe
            // (12)"; disabled ones read "Balanced (Coming Soon)".
            var text = disabled
                ? label + " (Coming Soon)"
                : label + " (" + MelratixHelpers.ToNumber(poolData?["counts"]?[value]).ToString(Inv) + ")";
            var chip = Chip(text, poolMode == value, disabled);
            // Choosing a mode returns to page one before reloading.
            chip.Click += (_, _) => { poolMode = value; poolPage = 1; _ = LoadPoolsAsync(); };
            ModeChips.Children.Add(chip);
        }
    }

    /// <summary>
    /// Header and rows share these star widths, which keeps their columns aligned.
    /// </summary>
    private Grid PoolGrid()
    {
        var grid = new Grid();
        foreach (var (_, _, weight) in PoolColumns)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
        return grid;
    }

    private void RenderPoolTable()
    {
        var header = PoolGrid();
        for (var i = 0; i < PoolColumns.Length; i++)
        {
            var (key, label, _) = PoolColumns[i];
            // The sorted column gets an up arrow for asc and a down arrow for desc.
            var sort = poolSortBy == key ? (poolSortDir == "asc" ? " ▲" : " ▼") : "";
            var caption = Text((label + sort).ToUpperInvariant(), 11, (Brush)Res("ExCell"), FontWeights.SemiBold);
            var cell = new Button { Style = St("ExBare"), Content = caption, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(14, 0, 14, 12) };
            cell.Click += (_, _) =>
            {
                // Clicking the sorted column flips its direction. Another column starts ascending
                // for pair, dex and network and descending for numeric ones, e.g. the TVL header
                // sorts largest first.
                if (poolSortBy == key) poolSortDir = poolSortDir == "desc" ? "asc" : "desc";
                else { poolSortBy = key; poolSortDir = key is "pair" or "dex" or "network" ? "asc" : "desc"; }
                // Sorting happens on the server, so each header click fetches the current page
                // again.
                _ = LoadPoolsAsync();
            };
            Grid.SetColumn(cell, i);
            header.Children.Add(cell);
        }

        var rows = new StackPanel();
        // A missing pools array draws an empty body under the header.
        var pools = poolData?["pools"] as JsonArray ?? new JsonArray();
        foreach (var pool in pools.OfType<JsonObject>())
            rows.Children.Add(PoolRow(pool));

        var body = new StackPanel();
        body.Children.Add(TableShell(header, rows));

        var meta = poolData?["meta"];
        // The page and total come from meta; a zero or missing value is treated as 1, and a single
        // page draws no pager.
        var pageNumber = (int)MelratixHelpers.ToNumber(meta?["page"]);
        var pages = (int)MelratixHelpers.ToNumber(meta?["total_pages"]);
        var pagination = Pagination(pageNumber > 0 ? pageNumber : 1, pages > 0 ? pages : 1,
            p => { poolPage = p; _ = LoadPoolsAsync(); });
        if (pagination is not null) body.Children.Add(pagination);

        PoolsBody.Content = body;
    }

    private FrameworkElement PoolRow(JsonObject pool)
    {
        // Lower-cased so it matches the lower-cased addresses stored by search and by row clicks.
        var address = Str(pool["pool_address"]).ToLowerInvariant();
        // Only the expanded field decides whether the row is open; the highlight just tints it,
        // so a click on the expanded row can collapse it.
        bool expanded = expandedPoolAddress == address;

        var row = PoolGrid();
        var namesCell = new StackPanel { Margin = new Thickness(14) };
        namesCell.Children.Add(Text(Or(Str(pool["pair"]), "Pool"), 13, (Brush)Res("ExTitle"), FontWeights.SemiBold));
        // The full address is shortened for the row by FormatAddress.
        namesCell.Children.Add(WithMargin(Text(FormatAddress(address), 12, (Brush)Res("Dim46")), 0, 4, 0, 0));
        row.Children.Add(namesCell);

        // Cell columns 1 to 5 follow the PoolColumns order; column 0 holds the pair and address
        // stack.
        AddCell(row, 1, Or(Str(pool["dex"]), "--"));
        AddCell(row, 2, StrOr(pool["network"], "--"));
        AddCell(row, 3, MelratixHelpers.Usd(MelratixHelpers.ToNumber(pool["tvl_usd"])));
        AddCell(row, 4, MelratixHelpers.Usd(MelratixHelpers.ToNumber(pool["volume_24h_usd"])));
        // APR with one decimal and a dot separator, e.g. 12.34 becomes "12.3%".
        AddCell(row, 5, MelratixHelpers.ToNumber(pool["reported_apr_pct"]).ToString("0.0", Inv) + "%");

        // Only the highlighted row gets the faint tint; the others stay transparent.
        var summary = new Border
        {
            BorderBrush = (Brush)Res("ExLine"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = highlightedPoolAddress == address ? Hex("#0DFF6723") : Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = row
        };
        // A click highlights this row and toggles its expansion, so a second click on an open row
        // closes it.
        summary.MouseLeftButtonUp += (_, _) =>
        {
            highlightedPoolAddress = address;
            var next = expandedPoolAddress == address ? "" : address;
            // This is false only when the row has an empty address and no row is open, since both
            // values are then empty.
            bool expansionChanged = next != expandedPoolAddress;
            expandedPoolAddress = next;
            // The table is redrawn from the cached poolData, so no pool request is sent.
            RenderPoolTable();
            // History loads for the newly opened row; after a close the load only clears the
            // history.
            if (expansionChanged) _ = LoadPoolHistoryAsync();
        };

        // Collapsed rows are just the summary; the detail below is built only for the open row.
        if (!expanded) return summary;

        var metricsPanel = new StackPanel();
        // Token addresses and fee tier are shown as raw text; trades use en-US grouping.
        metricsPanel.Children.Add(MetricRow(13,
            ("Token 0", StrOr(pool["token0_address"], "--")),
            ("Token 1", StrOr(pool["token1_address"], "--")),
            ("Fee Tier", StrOr(pool["fee_tier"], "--")),
            ("Trades 24h", MelratixHelpers.ToNumber(pool["trades_24h"]).ToString("N0", EnUs))));
        // The external page link is added only when the pool has a URL; OpenExternal then accepts
        // only absolute http or https.
        var geckoUrl = Str(pool["gecko_terminal_url"]);
        if (geckoUrl.Length > 0) metricsPanel.Children.Add(InlineLink("Open pool page", "external-link", 13, geckoUrl));

        var grid = TwoColumns(14);
        grid.Children.Add(DetailCard("Pool Detail", address.Length > 0 ? FormatAddress(address) : "--", metricsPanel));

        // For each point the chart uses apr_pct, falls back to tvl_usd when that is zero, then to
        // volume_24h_usd, so one chart can mix different measures.
        var history = DetailCard("Pool History", expandedPoolHistory.Count > 0 ? "30 days" : "No history",
            Sparkline(expandedPoolHistory.OfType<JsonObject>()
                .Select(p =>
                {
                    var apr = MelratixHelpers.ToNumber(p["apr_pct"]);
                    if (apr == 0) apr = MelratixHelpers.ToNumber(p["tvl_usd"]);
                    if (apr == 0) apr = MelratixHelpers.ToNumber(p["volume_24h_usd"]);
                    return apr;
                }).ToList(), 13));
        Grid.SetColumn(history, 2);
        grid.Children.Add(history);

        var detail = new Border
        {
            BorderBrush = (Brush)Res("ExLine"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 0, 14, 14),
            Child = grid
        };

        var container = new StackPanel();
        container.Children.Add(summary);
        container.Children.Add(detail);
        return container;
    }

    /// <summary>
    /// Loads 30 days of history for whichever pool is open when it runs.
    /// </summary>
    private async Task LoadPoolHistoryAsync()
    {
        int gen = ++historyGen;
        // The address is read once, so a later row click cannot change which pool this request is
        // for.
        var address = expandedPoolAddress;
        // With nothing open the history is cleared; the counter was already raised, so any earlier
        // history response is discarded.
        if (address.Length == 0) { expandedPoolHistory = new JsonArray(); return; }
        try
        {
            var data = await session.Melratix.ExplorerGetAsync("/pool/" + Uri.EscapeDataString(address) + "/history?days=30");
            if (gen != historyGen) return;
            expandedPoolHistory = data as JsonArray ?? new JsonArray();
        }
        catch
        {
            if (gen != historyGen) return;
            expandedPoolHistory = new JsonArray();
        }
        // Redraws only on the pools tab and only once pool data exists, since the table is built
        // from that cache.
        if (activeTab == "pools" && poolData is not null) RenderPoolTable();
    }

    // ------------------------------------------------------------ Search

    private void AddCell(Grid grid, int column, string text)
    {
        // Plain text cell that trims with an ellipsis when the column is narrower than the text.
        var cell = Text(text, 13, (Brush)Res("ExCell"));
        cell.Margin = new Thickness(14);
        cell.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is a separate element shown only while the box is empty.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        // Enter starts a search with the raw text; SearchAsync trims it.
        if (e.Key == Key.Enter) _ = SearchAsync(SearchBox.Text);
    }

    private void SetFeedback(string message, string tone)
    {
        SearchFeedback.Text = message;
        // "error" uses a fixed red, "success" the positive brush, and any other tone the dim
        // brush.
        SearchFeedback.Foreground = tone switch
        {
            "error" => Hex("#FFF87171"),
            "success" => (Brush)Res("ExPositive"),
            _ => (Brush)Res("Dim54")
        };
    }

    private async Task SearchAsync(string raw)
    {
        var query = raw.Trim();
        // Blank input is rejected before any request is made.
        if (query.Length == 0) { SetFeedback("Enter a wallet, transaction hash, or pool address.", "error"); return; }
        SetFeedback("Searching…", "neutral");

        // 0x followed by 64 hex digits is treated as a transaction hash.
        if (Regex.IsMatch(query, "^0x[a-fA-F0-9]{64}$"))
        {
            try
            {
                // A non-object response opens the modal with every field on its fallback.
                var tx = await session.Melratix.ExplorerGetAsync("/tx/" + Uri.EscapeDataString(query)) as JsonObject ?? new JsonObject();
                ShowTxModal(tx);
                SetFeedback("Transaction found.", "success");
            }
            catch
            {
                // Any failure closes an open modal so it cannot show an older transaction beside
                // the error.
                TxModal.Visibility = Visibility.Collapsed;
                SetFeedback("Transaction not found in the Explorer queue.", "error");
            }
            return;
        }

        // 0x followed by 40 hex digits may be either a pool or a wallet; pools are tried first.
        if (Regex.IsMatch(query, "^0x[a-fA-F0-9]{40}$"))
        {
            var lower = query.ToLowerInvariant();
            try
            {
                // Only five rows are requested, and a pool counts as found only when its address
                // equals the query exactly.
                var data = await session.Melratix.ExplorerGetAsync("/pool-discovery?page=1&per_page=5&query=" + lower);
                var pools = data?["pools"] as JsonArray ?? new JsonArray();
                if (pools.OfType<JsonObject>().Any(p => Str(p["pool_address"]).ToLowerInvariant() == lower))
                {
                    // The match is tinted and opened, the mode is reset to all and the page to one
                    // so the pool can appear in the table.
                    highlightedPoolAddress = lower;
                    expandedPoolAddress = lower;
                    poolMode = "all";
                    poolPage = 1;
                    SetFeedback("Opening matching pool in Pools.", "success");
                    // Switching to pools loads the pool page; the history load runs alongside it
                    // and redraws the table once it lands.
                    SelectTab("pools");
                    _ = LoadPoolHistoryAsync();
                    return;
                }
            }
            catch
            {
                // Fall back to portfolio when pool discovery isn't reachable.
            }
            // A miss or an unreachable pool search treats the address as a wallet, kept
            // lower-cased for every page instance.
            storedWallet = lower;
            portfolioWallet = lower;
            // The box is rewritten with the normalised address so it shows what the portfolio will
            // query.
            SearchBox.Text = lower;
            SetFeedback("", "neutral");
            // Selecting the portfolio tab loads the new wallet from page one with the current
            // strategy filter.
            SelectTab("portfolio");
            return;
        }

        // Anything that is neither 64 nor 40 hex digits after 0x gets this error and no request.
        SetFeedback("Search expects a wallet address, pool address, or transaction hash.", "error");
    }

    private void ShowTxModal(JsonObject tx)
    {
        TxModalStack.Children.Clear();
        // The submitted time falls back to created_at, and the hash prefers on_chain_tx_hash over
        // tx_hash.
        var submitted = Str(tx["submitted_at"]).Length > 0 ? Str(tx["submitted_at"]) : Str(tx["created_at"]);
        var hash = Str(tx["on_chain_tx_hash"]).Length > 0 ? Str(tx["on_chain_tx_hash"]) : Str(tx["tx_hash"]);

        // Confirmed shows a relative time only when confirmed_at is set, otherwise "Pending".
        var rows = new (string Label, string Value)[]
        {
            ("Status", StrOr(tx["status"], "unknown")),
            ("Chain", StrOr(tx["chain"], "--")),
            ("Action", StrOr(tx["action_type"], "--")),
            ("Submitted", RelativeTime(submitted)),
            ("Confirmed", Str(tx["confirmed_at"]).Length > 0 ? RelativeTime(Str(tx["confirmed_at"])) : "Pending"),
            ("Transaction Hash", hash.Length > 0 ? hash : "--")
        };
        foreach (var (label, value) in rows)
        {
            var metric = Metric(label, value, 16);
            // Every metric but the first gets a 10 px top gap.
            metric.Margin = new Thickness(0, TxModalStack.Children.Count == 0 ? 0 : 10, 0, 0);
            TxModalStack.Children.Add(metric);
        }

        var url = Str(tx["block_explorer_url"]);
        // The URL is kept in Tag for OnOpenLink, and the link is hidden when there is none.
        TxModalLink.Tag = url;
        TxModalLink.Visibility = url.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxModal.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clicking the backdrop closes the modal.
    /// </summary>
    private void OnModalBackdrop(object sender, MouseButtonEventArgs e) => TxModal.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Marking clicks inside the body as handled stops them from bubbling to the backdrop and
    /// closing the modal.
    /// </summary>
    private void OnModalBody(object sender, MouseButtonEventArgs e) => e.Handled = true;
    private void OnCloseModal(object sender, RoutedEventArgs e) => TxModal.Visibility = Visibility.Collapsed;

    private void OnOpenLink(object sender, RoutedEventArgs e)
    {
        // Inline links and the modal link both carry their URL in Tag; an empty or missing one
        // does nothing.
        if ((sender as FrameworkElement)?.Tag is string url && url.Length > 0) OpenExternal(url);
    }

    private static void OpenExternal(string url)
    {
        // Only absolute http or https URLs are opened; other schemes and relative strings are
        // ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        // The shell opens the default browser; a failure to launch is swallowed.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    private void OnIlScan(object sender, RoutedEventArgs e)
    {
        // Replaces this page with the IL scan page in the session's content frame.
        session.Content.Navigate(new MelratixIlScanPage(session));
    }

    // ------------------------------------------------------ Transactions

    public sealed class TxRow
    {
        /// <summary>
        /// Strings for one transactions table row, already formatted by TxRowOf and rendered
        /// through the TxRowTemplate resource.
        /// </summary>
        public required string Action { get; init; }
        public required string Pool { get; init; }
        public required string Network { get; init; }
        public required string Dex { get; init; }
        public required string Status { get; init; }
        public required Brush StatusBrush { get; init; }
        public required string Date { get; init; }
        public required string Hash { get; init; }
        public required string Link { get; init; }

        /// <summary>
        /// These two are complementary: a row shows either the hash link or the placeholder, never
        /// both.
        /// </summary>
        public Visibility LinkVisibility => Hash.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoLinkVisibility => Hash.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static TxRow TxRowOf(JsonObject tx)
    {
        // Status is trimmed and lower-cased before matching, so " Confirmed " still counts as
        // confirmed.
        var status = Str(tx["status"]).Trim().ToLowerInvariant();
        var hash = Str(tx["tx_hash"]);
        // Pool uses pair unless it is missing or JSON null, then token_symbol, then a dash. An
        // empty status reads "Pending" and any other is capitalised, e.g. "queued" becomes
        // "Queued"; anything not confirmed or failed gets the amber brush.
        return new TxRow
        {
            Action = ActionLabel(Or(Str(tx["action_type"]), "transaction")),
            Pool = StrOr(tx["pair"] is { } pair && pair.GetValueKind() != System.Text.Json.JsonValueKind.Null ? pair : tx["token_symbol"], "—"),
            Network = StrOr(tx["chain"], "—"),
            Dex = StrOr(tx["dex"], "—"),
            Status = status switch
            {
                "confirmed" => "Confirmed",
                "failed" => "Failed",
                "" => "Pending",
                var s => char.ToUpperInvariant(s[0]) + s[1..]
            },
            StatusBrush = Hex(status switch { "confirmed" => "#FF22C55E", "failed" => "#FFEF4444", _ => "#FFF59E0B" }),
            Date = FormatTimestampUtc(Str(tx["created_at"])),
            Hash = hash.Length > 0 ? ShortHash(hash) : "",
            Link = hash.Length > 0 ? TxLink(Str(tx["chain"]), hash) : ""
        };
    }

    /// <summary>
    /// Builds the shared transactions table for the overview and the portfolio; onPage receives the
    /// page number the pager asks for.
    /// </summary>
    private FrameworkElement TransactionsTable(JsonObject? payload, Action<int> onPage)
    {
        var list = payload?["transactions"] as JsonArray ?? new JsonArray();
        // An empty list shows the payload's error_message when it has one, else a generic line,
        // and no pager.
        if (list.Count == 0)
        {
            var message = Str(payload?["error_message"]);
            return EmptyText(message.Length > 0 ? message : "No transaction history available.");
        }

        // The widths and headers arrays must both keep seven entries in the same order, since the
        // loop indexes them together.
        const int columns = 7;
        var widths = new[] { 1.25, 1.2, 0.9, 0.95, 1.0, 1.75, 1.4 };
        var headers = new[] { "ACTION", "POOL", "NETWORK", "DEX", "STATUS", "DATE", "TX LINK" };

        var header = new Grid();
        for (var i = 0; i < columns; i++)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i], GridUnitType.Star) });
            var label = Text(headers[i], 11, (Brush)Res("Dim44"), FontWeights.SemiBold);
            label.Margin = new Thickness(14, 0, 14, 12);
            Grid.SetColumn(label, i);
            header.Children.Add(label);
        }

        // Rows are data items rendered by the template rather than built element by element.
        var itemsControl = new ItemsControl
        {
            ItemTemplate = (DataTemplate)Resources["TxRowTemplate"],
            ItemsSource = list.OfType<JsonObject>().Select(TxRowOf).ToList()
        };

        var body = new StackPanel();
        body.Children.Add(TableShell(header, itemsControl));

        var page = (int)MelratixHelpers.ToNumber(payload?["page"]);
        var totalPages = (int)MelratixHelpers.ToNumber(payload?["total_pages"]);
        // Without total_pages the count is derived from total and per_page, e.g. total 120 with no
        // per_page uses 50 and gives 3 pages.
        if (totalPages <= 0)
        {
            var perPage = MelratixHelpers.ToNumber(payload?["per_page"]);
            totalPages = Math.Max(1, (int)Math.Ceiling(MelratixHelpers.ToNumber(payload?["total"]) / (perPage > 0 ? perPage : 50)));
        }
        // A missing page is treated as page one.
        var pagination = Pagination(page > 0 ? page : 1, totalPages, onPage);
        if (pagination is not null) body.Children.Add(pagination);
        return body;
    }

    /// <summary>
    /// The header is docked above a scroll viewer capped at 394 px, so the column titles stay in
    /// view while rows scroll.
    /// </summary>
    private static FrameworkElement TableShell(FrameworkElement header, FrameworkElement body)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 4, 0) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 394,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = body
        });
        return panel;
    }

    private FrameworkElement? Pagination(int page, int totalPages, Action<int> onChange)
    {
        // Returns null for one page or fewer, so callers add a pager only when there is somewhere
        // to move.
        if (totalPages <= 1) return null;
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var prevContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        prevContent.Children.Add(new Sylavo.App.Controls.LucideIcon { Kind = "chevron-left", Width = 14, Height = 14, Stroke = Res("ExCell"), VerticalAlignment = VerticalAlignment.Center });
        prevContent.Children.Add(WithMargin(Text("Previous", 12, (Brush)Res("ExCell"), FontWeights.SemiBold), 6, 0, 0, 0));
        // Previous is disabled on the first page and Next on the last, so onChange never gets a
        // page outside 1 to totalPages.
        var previous = new Button { Style = St("ExPageButton"), Content = prevContent, IsEnabled = page > 1 };
        // Each handler captures the page it was drawn for; the table is rebuilt after each load,
        // so the buttons are rebuilt with it.
        previous.Click += (_, _) => onChange(page - 1);
        grid.Children.Add(previous);

        var pageLabel = Text($"Page {page} of {totalPages}", 12, (Brush)Res("Dim58"));
        pageLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        pageLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(pageLabel, 1);
        grid.Children.Add(pageLabel);

        var nextContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        nextContent.Children.Add(Text("Next", 12, (Brush)Res("ExCell"), FontWeights.SemiBold));
        nextContent.Children.Add(new Sylavo.App.Controls.LucideIcon { Kind = "chevron-right", Width = 14, Height = 14, Stroke = Res("ExCell"), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var next = new Button { Style = St("ExPageButton"), Content = nextContent, IsEnabled = page < totalPages };
        next.Click += (_, _) => onChange(page + 1);
        Grid.SetColumn(next, 2);
        grid.Children.Add(next);
        return grid;
    }

    // --------------------------------------------------------- Pieces

    private Button Chip(string label, bool active, bool disabled = false) => new()
    {
        Style = St("ExChip"),
        Content = label,
        Tag = active ? "active" : null,
        IsEnabled = !disabled,
        Margin = new Thickness(0, 0, 8, 8)
    };

    /// <summary>
    /// Bordered panel with a title, an optional subtitle and optional right-hand text above the
    /// body.
    /// </summary>
    private Border Section(string title, string copy, string? trailing, FrameworkElement body, Thickness margin)
    {
        var header = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var heading = new StackPanel();
        heading.Children.Add(Text(title, 18, (Brush)Res("ExTitle"), FontWeights.SemiBold));
        if (copy.Length > 0)
        {
            var sub = Text(copy, 13, (Brush)Res("Dim54"));
            sub.Margin = new Thickness(0, 8, 0, 0);
            heading.Children.Add(sub);
        }
        header.Children.Add(heading);

        // Trailing text is added only when it is neither null nor empty.
        if (!string.IsNullOrEmpty(trailing))
        {
            var trail = Text(trailing, 12, (Brush)Res("Dim48"));
            trail.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(trail, 1);
            header.Children.Add(trail);
        }

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        return new Border { Style = St("ExPanel"), Padding = new Thickness(18), Child = stack, Margin = margin };
    }

    /// <summary>
    /// positive tints the value with the positive brush; empty copy adds no third line.
    /// </summary>
    private Border StatCard(string label, string value, string copy, bool positive)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), Style = St("ExLabel"), Margin = new Thickness(0, 0, 0, 8) });
        var valueText = new TextBlock { Text = value, Style = St("ExStatValue") };
        if (positive) valueText.Foreground = (Brush)Res("ExPositive");
        stack.Children.Add(valueText);
        if (!string.IsNullOrEmpty(copy))
            stack.Children.Add(new TextBlock { Text = copy, Style = St("ExStatCopy") });

        return new Border { Style = St("ExStatCard"), Child = stack };
    }

    /// <summary>
    /// Cards go in even columns with 14 px gap columns between them, e.g. three cards use five
    /// columns and sit in 0, 2 and 4.
    /// </summary>
    private static Grid HeroRow(params Border[] cards)
    {
        var grid = new Grid();
        for (var i = 0; i < cards.Length; i++)
        {
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(cards[i], i * 2);
            grid.Children.Add(cards[i]);
        }
        return grid;
    }

    /// <summary>
    /// Columns 0 and 2 hold content and column 1 is the gap; callers place the second card with
    /// SetColumn 2.
    /// </summary>
    private static Grid TwoColumns(double gap)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        return grid;
    }

    /// <summary>
    /// Title and trailer share one grid cell, the trailer right-aligned on the same line as the
    /// title.
    /// </summary>
    private Border DetailCard(string title, string trailing, UIElement body)
    {
        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(Text(title, 18, (Brush)Res("ExTitle"), FontWeights.SemiBold));
        var trail = Text(trailing, 12, (Brush)Res("Dim48"));
        trail.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        trail.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(trail);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        return new Border { Style = St("ExDetailCard"), Child = stack };
    }

    /// <summary>
    /// The value trims with an ellipsis and carries its full text in a tooltip, so long hashes stay
    /// readable.
    /// </summary>
    private FrameworkElement Metric(string label, string value, double labelSize)
    {
        var stack = new StackPanel();
        stack.Children.Add(Text(label, labelSize, (Brush)Res("Dim54")));
        var valueText = Text(value, 14, (Brush)Res("ExTitle"), FontWeights.Bold);
        valueText.Margin = new Thickness(0, 4, 0, 0);
        valueText.TextTrimming = TextTrimming.CharacterEllipsis;
        valueText.ToolTip = value;
        stack.Children.Add(valueText);
        return stack;
    }

    /// <summary>
    /// Same gap layout as HeroRow with 10 px gaps; metric i lands in column 2i.
    /// </summary>
    private FrameworkElement MetricRow(double labelSize, params (string Label, string Value)[] metrics)
    {
        var grid = new Grid();
        for (var i = 0; i < metrics.Length; i++)
        {
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var metric = Metric(metrics[i].Label, metrics[i].Value, labelSize);
            Grid.SetColumn(metric, i * 2);
            grid.Children.Add(metric);
        }
        return grid;
    }

    /// <summary>
    /// Inline text link with an icon; the URL travels in Tag to OnOpenLink.
    /// </summary>
    private Button InlineLink(string text, string icon, double iconSize, string url)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = text });
        content.Children.Add(new Sylavo.App.Controls.LucideIcon { Kind = icon, Width = iconSize, Height = iconSize, Margin = new Thickness(12, 0, 0, 0), Stroke = Res("ExLink"), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Style = St("ExInlineLink"), Content = content, Tag = url };
        button.Click += OnOpenLink;
        return button;
    }

    /// <summary>
    /// Centred title and wrapped copy used for loading and empty messages, with a 180 px minimum
    /// height so the panel does not collapse.
    /// </summary>
    private FrameworkElement EmptyState(string title, string copy)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var head = Text(title, 18, (Brush)Res("ExTitle"), FontWeights.SemiBold);
        head.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        head.TextAlignment = TextAlignment.Center;
        head.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(head);

        var body = Text(copy, 13, (Brush)Res("Dim54"));
        body.TextWrapping = TextWrapping.Wrap;
        body.TextAlignment = TextAlignment.Center;
        body.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        body.LineHeight = 19.5;
        body.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(body);

        return new Border { MinHeight = 180, Padding = new Thickness(28), Child = stack };
    }

    /// <summary>
    /// A single centred line with the same minimum height; size lets charts use a smaller font.
    /// </summary>
    private static FrameworkElement EmptyText(string text, double size = 16) => new Border
    {
        MinHeight = 180,
        Padding = new Thickness(28),
        Child = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>
    /// The logo sits over a radial halo that fades to fully transparent at its edge.
    /// </summary>
    private static FrameworkElement LoadingBlock(string text)
    {
        var rings = new Grid { Width = 104, Height = 104, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

        var halo = new System.Windows.Media.RadialGradientBrush();
        halo.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x14, 0xFF, 0x67, 0x23), 0.0));
        halo.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x05, 0xFF, 0x67, 0x23), 0.68));
        halo.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x00, 0xFF, 0x67, 0x23), 1.0));
        rings.Children.Add(new System.Windows.Shapes.Ellipse { Fill = halo });

        rings.Children.Add(new Controls.BrandLogo { Width = 72, Height = 72 });

        var stack = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(rings);
        stack.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        return new Border { MinHeight = 180, Padding = new Thickness(28), Child = stack };
    }

    // ---------------------------------------------------------- Sparkline

    private static FrameworkElement Sparkline(IReadOnlyList<double> values, double emptySize = 16)
    {
        // A chart needs at least two points; fewer show the empty message at the caller's font
        // size.
        if (values.Count < 2) return EmptyText("No chart data available.", emptySize);
        // The scale never drops below 1, so all-zero data still draws minimum-height bars rather
        // than dividing by zero.
        var max = Math.Max(values.Max(), 1);

        var grid = new Grid { Height = 102, Margin = new Thickness(0, 18, 0, 0) };
        var barBrush = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1) };
        barBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0xF2, 0xFF, 0x7E, 0x3C), 0));
        barBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0x3D, 0xFF, 0x67, 0x23), 1));
        // Frozen because every bar shares this one brush.
        barBrush.Freeze();

        for (var i = 0; i < values.Count; i++)
        {
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Each bar is at least 8 percent of the 102 px height, e.g. values 0, 50 and 200 give
            // 8, 25 and 100 percent, or 8.16, 25.5 and 102 px.
            var height = Math.Max(8, Math.Max(values[i] / max * 100.0, 8.0));
            var bar = new System.Windows.Shapes.Rectangle
            {
                Fill = barBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = height / 100.0 * 102
            };
            // The corner radius is half the smaller side, recomputed on every resize, which rounds
            // each bar into a pill.
            bar.SizeChanged += (s, _) => { var r = (System.Windows.Shapes.Rectangle)s; r.RadiusX = r.RadiusY = Math.Min(r.ActualWidth, r.ActualHeight) / 2; };
            Grid.SetColumn(bar, i * 2);
            grid.Children.Add(bar);
        }
        return grid;
    }

    // --------------------------------------------------------- Helpers

    private static void FitColumns(System.Windows.Controls.Primitives.UniformGrid grid, double min, double gap)
    {
        // Subtracting twice the negative left margin adds the overhang back, e.g. ActualWidth 500
        // gives 514, and floor((514 + 14) / (240 + 14)) gives 2 columns.
        var width = grid.ActualWidth - 2 * grid.Margin.Left;
        var ideal = Math.Max(1, (int)Math.Floor((width + gap) / (min + gap)));
        // Columns never exceed the number of cards and never drop below one.
        var columns = Math.Max(1, Math.Min(ideal, grid.Children.Count));
        if (grid.Columns != columns) grid.Columns = columns;
    }

    private static string ActionLabel(string value)
    {
        // The lookup key is trimmed and lower-cased, so "SWAP" maps to "Swap" and "mint" to "Add
        // Liquidity".
        var key = value.Trim().ToLowerInvariant();
        if (ActionLabels.TryGetValue(key, out var label)) return label;
        // Unknown actions are split on underscores and each part capitalised, e.g. "add_liquidity"
        // becomes "Add Liquidity"; empty parts are removed, so p[0] always exists.
        var joined = string.Join(" ", value.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        return joined.Length > 0 ? joined : "Transaction";
    }

    private static string FormatTimestampUtc(string value)
    {
        // Times with no offset are read as UTC; unparsable or empty input gives a dash.
        if (value.Length == 0 || !DateTimeOffset.TryParse(value, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return "—";
        var d = parsed.UtcDateTime;
        // Formats with fixed month names and zero padding, e.g. "Mar 05, 2024 09:07:03 UTC",
        // whatever the user's culture.
        return $"{Months[d.Month - 1]} {d.Day:00}, {d.Year} {d.Hour:00}:{d.Minute:00}:{d.Second:00} UTC";
    }

    /// <summary>
    /// Keeps the first 8 and last 6 characters, so a 66-character hash shows as 8 characters, "..."
    /// and 6 characters.
    /// </summary>
    private static string ShortHash(string value) =>
        value.Length == 0 ? "—" : value[..Math.Min(8, value.Length)] + "..." + value[^Math.Min(6, value.Length)..];

    /// <summary>
    /// The chain is matched case-insensitively; an unknown chain uses the default prefix, and the
    /// full hash is appended.
    /// </summary>
    private static string TxLink(string chain, string hash) =>
        (TxExplorers.TryGetValue(chain.ToLowerInvariant(), out var baseUrl) ? baseUrl : "https://etherscan.io/tx/") + hash;

    private static string RelativeTime(string value)
    {
        if (value.Length == 0 || !DateTimeOffset.TryParse(value, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return "—";
        // Future times count as zero, so they read "0s ago".
        var diff = Math.Max((DateTimeOffset.UtcNow - parsed).TotalMilliseconds, 0);
        var seconds = (long)Math.Floor(diff / 1000);
        var minutes = (long)Math.Floor(diff / 60000);
        var hours = (long)Math.Floor(diff / 3600000);
        var days = (long)Math.Floor(diff / 86400000);
        // Picks the largest unit still meaningful, e.g. 90 minutes is 5,400,000 ms, so minutes is
        // 90 and the result is "1h ago".
        if (seconds < 60) return $"{seconds}s ago";
        if (minutes < 60) return $"{minutes}m ago";
        if (hours < 24) return $"{hours}h ago";
        return $"{days}d ago";
    }

    private static string RangeLabel(JsonObject? payload)
    {
        // A page or per_page of zero falls back to 1 and 50, as in TransactionsTable.
        var page = MelratixHelpers.ToNumber(payload?["page"]);
        var perPage = MelratixHelpers.ToNumber(payload?["per_page"]);
        var total = MelratixHelpers.ToNumber(payload?["total"]);
        page = page > 0 ? page : 1;
        perPage = perPage > 0 ? perPage : 50;
        if (total == 0) return "0 recent";
        // Example: page 2, per_page 50, total 120 gives "51-100 of 120"; page 3 gives "101-120 of
        // 120".
        var start = (page - 1) * perPage + 1;
        var end = Math.Min(page * perPage, total);
        return $"{start.ToString(Inv)}-{end.ToString(Inv)} of {total.ToString(Inv)}";
    }

    private static string CompactNumber(double value)
    {
        if (value >= 1000)
        {
            string[] units = ["", "K", "M", "B", "T"];
            // The unit comes from the power of a thousand, capped at T, e.g. 1500 gives 1.5K and
            // 250000 gives 250K.
            var idx = Math.Min((int)Math.Floor(Math.Log10(value) / 3), units.Length - 1);
            var scaled = value / Math.Pow(1000, idx);
            // Scaled values of 100 or more drop the decimal, smaller ones keep one, e.g. 2.5M.
            return scaled.ToString(scaled >= 100 ? "0" : "0.#", Inv) + units[idx];
        }
        // Below 1000 it uses en-US formatting: 999 reads "999" and 12.345 reads "12.35".
        return value.ToString(value >= 100 ? "#,0" : "#,0.##", EnUs);
    }

    /// <summary>
    /// Prefers the exception's own message and uses the fallback only when it is empty.
    /// </summary>
    private static string Message(Exception error, string fallback) => error.Message.Length > 0 ? error.Message : fallback;
    /// <summary>
    /// Null or JSON null give "", strings come back unquoted, and any other kind comes back as its
    /// JSON text, e.g. a number 3000 becomes "3000".
    /// </summary>
    private static string? Str(JsonNode? node) => node is null || node.GetValueKind() == System.Text.Json.JsonValueKind.Null ? ""
        : node.GetValueKind() == System.Text.Json.JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
    /// <summary>
    /// Falls back only for a missing node or JSON null; an empty string stays empty.
    /// </summary>
    private static string StrOr(JsonNode? node, string fallback) => node is not null && node.GetValueKind() != System.Text.Json.JsonValueKind.Null ? Str(node)! : fallback;
    /// <summary>
    /// Falls back for null or empty text, unlike StrOr.
    /// </summary>
    private static string Or(string? value, string fallback) => value is { Length: > 0 } ? value : fallback;
    /// <summary>
    /// Addresses longer than 14 characters keep their first 6 and last 4 characters around "...";
    /// shorter ones are returned unchanged.
    /// </summary>
    private static string FormatAddress(string address) => address.Length > 14 ? address[..6] + "..." + address[^4..] : address;

    /// <summary>
    /// Styles are looked up in this control's own resources only, and the cast expects the key to
    /// exist.
    /// </summary>
    private Style St(string key) => (Style)Resources[key];
    /// <summary>
    /// Brushes are searched up the resource tree, and a missing key falls back to white instead of
    /// throwing.
    /// </summary>
    private Brush Res(string key) => (Brush)(TryFindResource(key) ?? Brushes.White);
    /// <summary>
    /// Parses hex colour strings with the alpha first, as used by the status and feedback colours.
    /// </summary>
    private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Every text element built in code goes through here; weight defaults to normal.
    /// </summary>
    private static TextBlock Text(string text, double size, Brush foreground, FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = foreground,
        FontWeight = weight ?? FontWeights.Normal
    };

    /// <summary>
    /// Returns the same element so margins can be set inline while building children.
    /// </summary>
    private static T WithMargin<T>(T element, double l, double t, double r, double b) where T : FrameworkElement
    {
        element.Margin = new Thickness(l, t, r, b);
        return element;
    }

    /// <summary>
    /// Right-aligns the element and returns it for inline use.
    /// </summary>
    private static T Right<T>(T element) where T : FrameworkElement
    {
        element.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        return element;
    }

    // ---------------------------------------------------------- Statics

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Used where en-US grouping must hold regardless of the user's culture, as in the N0 counts.
    /// </summary>
    private static readonly System.Globalization.CultureInfo EnUs = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Value is both the mode query parameter and the key into the response counts; the disabled
    /// modes become disabled chips.
    /// </summary>
    private static readonly (string Value, string Label, bool Disabled)[] PoolModes =
    [
        ("all", "Eligible", false), ("ultra_safe", "Ultra Safe", false), ("capital_safe", "Capital Safe", false),
        ("balanced", "Balanced", true), ("performance", "Performance", true)
    ];

    /// <summary>
    /// Key is sent as sort_by and Weight sets each column's star width; the order must match the
    /// cell columns in PoolRow.
    /// </summary>
    private static readonly (string Key, string Label, double Weight)[] PoolColumns =
    [
        ("pair", "Pair", 1.6), ("dex", "DEX", 1.3), ("network", "Network", 1.1),
        ("tvl_usd", "TVL", 1.65), ("volume_24h_usd", "Volume 24h", 1.65), ("reported_apr_pct", "APR %", 1.0)
    ];

    /// <summary>
    /// Keys are lower-case, matching the lower-cased lookup in ActionLabel.
    /// </summary>
    private static readonly Dictionary<string, string> ActionLabels = new()
    {
        ["swap"] = "Swap", ["mint"] = "Add Liquidity", ["burn"] = "Remove Liquidity"
    };

    /// <summary>
    /// Indexed by month minus one, keeping the formatted dates independent of culture.
    /// </summary>
    private static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Transaction page prefixes per chain, matched case-insensitively; TxLink appends the hash to
    /// the prefix.
    /// </summary>
    private static readonly Dictionary<string, string> TxExplorers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["arbitrum"] = "https://arbiscan.io/tx/",
        ["avalanche"] = "https://snowscan.xyz/tx/",
        ["base"] = "https://basescan.org/tx/",
        ["bsc"] = "https://bscscan.com/tx/",
        ["eth"] = "https://etherscan.io/tx/",
        ["linea"] = "https://lineascan.build/tx/",
        ["monad"] = "https://explorer.monad.xyz/tx/",
        ["optimism"] = "https://optimistic.etherscan.io/tx/",
        ["polygon"] = "https://polygonscan.com/tx/"
    };
}
