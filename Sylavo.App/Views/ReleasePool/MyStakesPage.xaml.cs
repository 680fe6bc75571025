/*
 * Shows the unlocked wallet's staking summary, per-category stake limits, ZALNEVIA sold per DEX
 * and claim controls, and lays out its two columns for wide or narrow windows. On the first Loaded
 * event, Load reads the wallet address and requests the summary and eligibility together. Render
 * then fills the progress bar, stat cards, DEX chips, category rows and daily table from those two
 * objects. Staking and a successful claim both call Load again to refresh the page. The history
 * buttons open paged modals using the address Load stored, and canClaim and claiming together
 * decide whether the claim button is enabled.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.App.Views.P2P;

namespace Sylavo.App.Views.ReleasePool;

public partial class MyStakesPage : UserControl
{
    /// <summary>One staking category with its limit and whether staking is open.</summary>
    public sealed class CategoryRow
    {
        /// <summary>
        /// Taken from the entry's categoryId when that is positive, otherwise the 1-based position
        /// in A, B, C; it is passed to the stake modal.
        /// </summary>
        public required int CategoryId { get; init; }
        public required string Letter { get; init; }
        /// <summary>
        /// The stakeEligibility value of the matching entry, shown as the category's available
        /// amount and passed to the stake modal.
        /// </summary>
        public required double Max { get; init; }
        /// <summary>
        /// Controls whether the Stake Now button is enabled and whether it shows the lock icon.
        /// </summary>
        public required bool IsActive { get; init; }
    }

    /// <summary>
    /// Rows of the daily table, in this order; they are looked up in the case-insensitive
    /// sold-by-DEX totals.
    /// </summary>
    private static readonly string[] DailyDexes = { "PANCAKESWAP", "RAYDIUM", "UNISWAP", "BITMART", "LBANK", "SWAPFEE" };
    /// <summary>
    /// DEXes that get a clickable chip on the ZALNEVIA Sold card, in this order.
    /// </summary>
    private static readonly string[] ChipDexes = { "UNISWAP", "PANCAKESWAP", "RAYDIUM" };
    /// <summary>Bubble background / letter color per category.</summary>
    private static readonly (string Bg, string Fg)[] CategoryIcons =
    {
        ("#242DD47B", "#FF2DD47B"), ("#265C8CFF", "#FF5C8CFF"), ("#1CFF6723", "#FFFF6723"),
    };

    /// <summary>
    /// Supplies the data client, used for every request, and the content navigator used by the back
    /// and P2P handlers.
    /// </summary>
    private readonly AppSession session;
    /// <summary>
    /// Set by Load only once a wallet address is found; the stake and release history handlers do
    /// nothing while it is null.
    /// </summary>
    private string? address;
    /// <summary>
    /// True while a claim request is running; together with canClaim it keeps the claim button
    /// disabled.
    /// </summary>
    private bool claiming;
    private bool canClaim;
    /// <summary>
    /// Last breakpoint result, so ApplyResponsive only rearranges the layout when the result
    /// changes.
    /// </summary>
    private bool narrow;
    /// <summary>
    /// Keeps the sold chart from being initialised again when Load runs after a retry, stake or
    /// claim.
    /// </summary>
    private bool chartStarted;
    /// <summary>
    /// Loaded can fire more than once for the same control, so only the first firing starts Load.
    /// </summary>
    private bool started;

    public MyStakesPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;

        // Every resize re-checks the breakpoint, but the layout is only rearranged when the narrow
        // result flips.
        SizeChanged += (_, _) => ApplyResponsive();
        Loaded += (_, _) =>
        {
            ApplyResponsive();
            if (!started) { started = true; Load(); }
        };
    }

    /// <summary>Tolerant boolean read for the eligibility flags (drivers may emit 0/1 numbers).</summary>
    private static bool Truthy(JsonNode? node) =>
        node is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : DlrlFormat.Num(node) != 0);

    /// <summary>
    /// Being async void, it catches its own errors and shows them in ErrorCard instead of letting
    /// them escape an event handler.
    /// </summary>
    private async void Load()
    {
        LoadingText.Visibility = Visibility.Visible;
        ErrorCard.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Collapsed;
        try
        {
            // An empty or missing address throws, so the catch below shows the wallet message and
            // the body stays hidden.
            var addr = session.Dlrl.UserAddress();
            if (string.IsNullOrEmpty(addr))
                throw new DlrlException("No wallet found. Unlock a wallet and try again.");

            address = addr;
            TitleText.Text = DlrlFormat.ShortAddress(addr);

            // Both requests start before either await, so they run at the same time, and each
            // resolves to null if it fails.
            var summaryTask = Safe(session.Dlrl.UserSummaryAsync(addr));
            var eligibilityTask = Safe(session.Dlrl.EligibilityAsync(addr));

            // A failed request or a reply that is not a JSON object becomes null, and Render works
            // from whatever is present.
            var summary = await summaryTask as JsonObject;
            var eligibility = await eligibilityTask as JsonObject;

            Render(summary, eligibility);
            // The body is shown only after Render has filled it, so partly built content is never
            // visible.
            Body.Visibility = Visibility.Visible;

            // Cumulative stakes-sold chart, defaulted to this user
            if (!chartStarted)
            {
                chartStarted = true;
                SoldChart.Heading = "Total ZALNEVIA Sold";
                // Run only on the first successful load, with the chart scoped to this wallet
                // address.
                SoldChart.Init(session.Dlrl, addr);
                SoldChart.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // An exception with an empty message falls back to the generic text.
            ErrorText.Text = ex.Message.Length > 0
                ? ex.Message
                : "Couldn't load your stakes.";
            ErrorCard.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and on error, so the loading text never stays up.
            LoadingText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Resolves to null on failure so one failing endpoint doesn't blank the whole page.</summary>
    private static async Task<JsonNode?> Safe(Task<JsonNode?> task)
    {
        // The bare catch turns any exception from the request, cancellation included, into null.
        try { return await task; }
        catch { return null; }
    }

    private void Render(JsonObject? summary, JsonObject? eligibility)
    {
        var staked = DlrlFormat.Num(summary?["totalStaked"]);
        var limit = DlrlFormat.Num(summary?["stakeLimit"]);
        // A zero limit becomes 100, so the percentage below never divides by zero.
        if (limit == 0) limit = 100;
        // For example staked 25 of limit 200 gives 12.5; staked 300 of 200 gives 150, which is
        // clamped to 100.
        var percent = Math.Clamp(staked / limit * 100, 0, 100);

        StakedRun.Text = DlrlFormat.Amount(staked);
        LimitRun.Text = $" / {DlrlFormat.Amount(limit)} Category A User Staked";
        // The two star columns always add up to 100, so the filled share equals the percentage:
        // 12.5* filled and 87.5* left.
        FillColumn.Width = new GridLength(percent, GridUnitType.Star);
        RestColumn.Width = new GridLength(100 - percent, GridUnitType.Star);

        // Per-DEX reward values, summed from the rewards array
        var soldByDex = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (summary?["rewards"] is JsonArray rewards)
        {
            foreach (var row in rewards.OfType<JsonObject>())
            {
                // A row with no DexName is added under an empty key, which no chip or table row
                // reads.
                var dex = (row["DexName"]?.ToString() ?? "").ToUpperInvariant();
                // Values for the same DEX add up; e.g. two UNISWAP rows of 12 and 8 show as 20
                // ZALNEVIA.
                soldByDex[dex] = soldByDex.GetValueOrDefault(dex) + DlrlFormat.Num(row["Value"]);
            }
        }

        // These three cards read the summary's totals directly, not the per-DEX sums.
        StakesValue.Text = $"{DlrlFormat.Amount(summary?["totalTokenStaked"], 2)} ZALNEVIA";
        SoldValue.Text = $"{DlrlFormat.Amount(summary?["totalTokenSold"], 2)} ZALNEVIA";
        UsdValue.Text = DlrlFormat.Usd(summary?["totalSoldInUSD"], 2);

        // Colored chip per DEX on the stat card — each opens the ZALNEVIA Sold history
        SoldChips.Children.Clear();
        // A DEX with no rewards rows shows 0, because GetValueOrDefault gives 0 for a missing
        // double.
        foreach (var name in ChipDexes)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(DlrlFormat.Dot(DlrlFormat.DexColor(name)));
            content.Children.Add(new TextBlock
            {
                Text = $"{DlrlFormat.Amount(soldByDex.GetValueOrDefault(name), 2)} ZALNEVIA",
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            // The chip style is looked up from Container's resources, not the page's own.
            var chip = new Button { Content = content, Style = (Style)Container.FindResource("RpSoldChip") };
            // Each chip opens the same full release history; it is not filtered to the chip's DEX.
            chip.Click += OnReleases;
            SoldChips.Children.Add(chip);
        }

        var totalSoldUsd = DlrlFormat.Num(summary?["totalSoldInUSD"]);
        var minClaim = DlrlFormat.Num(summary?["minimumClaimAmt"]);
        // Claiming needs a positive USD total at least the minimum: total 12 with minimum 10
        // allows it, while a total of 0 never does, even with a minimum of 0.
        canClaim = totalSoldUsd >= minClaim && totalSoldUsd > 0;
        // A claim still in progress keeps the button disabled even when a refresh makes canClaim
        // true.
        ClaimButton.IsEnabled = canClaim && !claiming;

        RenderBalances(BuildCategories(eligibility));
        RenderDaily(soldByDex);
    }

    /// <summary>
    /// Always returns three rows, A, B and C in that order, however many entries the reply holds;
    /// each takes the first entry whose category letter matches regardless of case.
    /// </summary>
    private static List<CategoryRow> BuildCategories(JsonObject? eligibility)
    {
        // A missing or non-array result becomes empty, so every row falls back to its
        // position-based id and is inactive.
        var result = eligibility?["result"] as JsonArray ?? new JsonArray();
        // The global isStakeAllowed flag is combined with each entry's own isActive below.
        var stakeAllowed = Truthy(eligibility?["isStakeAllowed"]);

        var rows = new List<CategoryRow>();
        var letters = new[] { "A", "B", "C" };
        for (int i = 0; i < letters.Length; i++)
        {
            var cat = result.OfType<JsonObject>().FirstOrDefault(r =>
                (r["category"]?.ToString() ?? "").Equals(letters[i], StringComparison.OrdinalIgnoreCase));
            rows.Add(new CategoryRow
            {
                CategoryId = cat is not null && DlrlFormat.Num(cat["categoryId"]) > 0
                    ? (int)DlrlFormat.Num(cat["categoryId"]) : i + 1,
                Letter = letters[i],
                Max = DlrlFormat.Num(cat?["stakeEligibility"]),
                IsActive = cat is not null && DlrlFormat.Num(cat["isActive"]) == 1 && stakeAllowed,
            });
        }
        return rows;
    }

    /// <summary>
    /// Rebuilds the list from scratch each render, one bordered row per category, with the label on
    /// the left and the stake button on the right.
    /// </summary>
    private void RenderBalances(List<CategoryRow> categories)
    {
        BalanceRows.Children.Clear();
        for (int i = 0; i < categories.Count; i++)
        {
            var item = categories[i];
            // Icon colours cycle with the row index, so a fourth row would reuse the first pair.
            var (bg, fg) = CategoryIcons[i % CategoryIcons.Length];

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Bubble + category letter
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            var bubble = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19), VerticalAlignment = VerticalAlignment.Center,
                Background = DlrlFormat.Brush(bg),
            };
            bubble.Child = new TextBlock
            {
                Text = item.Letter, FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = DlrlFormat.Brush(fg), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Children.Add(bubble);
            var caption = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            caption.Children.Add(new TextBlock { Text = $"Available category {item.Letter}", Style = (Style)FindResource("RpTotalLabel") });
            caption.Children.Add(new TextBlock { Text = $"{DlrlFormat.Amount(item.Max, 2)} ZALNEVIA", Style = (Style)FindResource("RpTotalValue") });
            label.Children.Add(caption);
            grid.Children.Add(label);

            var stake = new StackPanel { Orientation = Orientation.Horizontal };
            // Only inactive categories get the lock icon before the label.
            if (!item.IsActive)
                stake.Children.Add(new LucideIcon
                {
                    Kind = "lock", Width = 12, Height = 12, Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            // Every category reads "Stake Now"; locked ones are simply disabled
            stake.Children.Add(new TextBlock { Text = "Stake Now", VerticalAlignment = VerticalAlignment.Center });
            // Tag carries the whole CategoryRow so OnStake can read its id, letter and limit.
            var button = new Button
            {
                Content = stake, Style = (Style)Container.FindResource("RpStakeNowBtn"),
                IsEnabled = item.IsActive, Tag = item, Margin = new Thickness(10, 0, 0, 0),
            };
            button.Click += OnStake;
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);

            // Full-width hairline under each row
            BalanceRows.Children.Add(new Border
            {
                Padding = new Thickness(0, 12, 0, 12),
                BorderBrush = (System.Windows.Media.Brush)FindResource("RpGlassBorder"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid,
            });
        }
    }

    /// <summary>
    /// Rebuilds the daily grid each render: row 0 is the header and rows 1 to 6 hold one DEX each.
    /// </summary>
    private void RenderDaily(Dictionary<string, double> soldByDex)
    {
        DailyTable.Children.Clear();
        DailyTable.RowDefinitions.Clear();
        // Columns are proportional to the widest text in each; the platform tag adds its 9px dot and 8px gap.
        var dexRows = DailyDexes
            .Select(d => (SoldText: $"{DlrlFormat.Amount(soldByDex.GetValueOrDefault(d), 2)} ZALNEVIA", Dex: d))
            .ToList();
        // Each column's size is the widest of its header and all its cell texts, measured at the
        // sizes and weights the cells use.
        DlrlFormat.ProportionalColumns(DailyTable,
            Math.Max(
                DlrlFormat.TextWidth("Total Sold", 13, FontWeights.SemiBold),
                dexRows.Max(r => DlrlFormat.TextWidth(r.SoldText, 13, FontWeights.Normal))),
            Math.Max(
                DlrlFormat.TextWidth("Platform", 13, FontWeights.SemiBold),
                dexRows.Max(r => 17 + DlrlFormat.TextWidth(DlrlFormat.DexLabel(r.Dex), 13, FontWeights.Normal))));

        DailyTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var headerDivider = new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("RpGlassBorder"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetColumnSpan(headerDivider, 2);
        // The header divider is added before the header text, so the text is drawn above it in the
        // same cell.
        Cell(headerDivider, 0, 0);
        var headers = new[] { "Total Sold", "Platform" };
        for (int c = 0; c < 2; c++)
            Cell(new TextBlock
            {
                Text = headers[c], FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("RpMuted"),
                Padding = new Thickness(0, 8, 0, 8),
            }, 0, c);

        for (int i = 0; i < dexRows.Count; i++)
        {
            int r = i + 1;
            DailyTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The last row gets no divider, so the table has no line at its bottom.
            if (i < dexRows.Count - 1)
            {
                var divider = new Border
                {
                    BorderBrush = (System.Windows.Media.Brush)FindResource("RpGlassBorder"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                };
                Grid.SetColumnSpan(divider, 2);
                Cell(divider, r, 0);
            }

            Cell(new TextBlock
            {
                Text = dexRows[i].SoldText, FontSize = 13, Padding = new Thickness(0, 10, 0, 10),
                VerticalAlignment = VerticalAlignment.Center,
            }, r, 0);

            var tag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 0, 10) };
            tag.Children.Add(DlrlFormat.Dot(DlrlFormat.DexColor(dexRows[i].Dex)));
            tag.Children.Add(new TextBlock
            {
                Text = DlrlFormat.DexLabel(dexRows[i].Dex), FontSize = 13,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            Cell(tag, r, 1);
        }

        // Places an element at the given row and column and adds it to the daily grid.
        void Cell(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            DailyTable.Children.Add(element);
        }
    }

    private async void OnStake(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a CategoryRow are handled; anything else is ignored.
        if (sender is not Button { Tag: CategoryRow cat })
            return;
        var modal = new Controls.StakeModal(session, cat.CategoryId, cat.Letter, cat.Max);
        // The using block closes the dialog even when the modal reports no stake and the method
        // returns early.
        using (DialogHost.Open(modal))
        {
            if (!await modal.Result)
                return;
            await DialogHost.Success("Stake Submitted", "Your stake has been submitted.");
            // Reloads the page so the new stake appears; the chart is not initialised again.
            Load();
        }
    }

    /// <summary>
    /// Also starts or stops the spinner; passing null to BeginAnimation removes the running
    /// rotation.
    /// </summary>
    private void SetClaiming(bool value)
    {
        claiming = value;
        ClaimButton.IsEnabled = canClaim && !claiming;
        ClaimSpinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        ClaimSpin.BeginAnimation(RotateTransform.AngleProperty,
            value ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
    }

    /// <summary>
    /// Hides any earlier notice, disables the button while the claim runs, and reloads the page
    /// only if the claim succeeds.
    /// </summary>
    private async void OnClaim(object sender, RoutedEventArgs e)
    {
        NoticeBox.Visibility = Visibility.Collapsed;
        SetClaiming(true);
        try
        {
            var result = await session.Dlrl.ClaimAsync() as JsonObject;
            // The count is truncated to an int; zero or a missing count shows "Nothing to claim."
            var count = (int)DlrlFormat.Num(result?["count"]);
            ShowNotice(count > 0 ? $"Claim submitted ({count})." : "Nothing to claim.");
            Load();
        }
        catch (Exception ex)
        {
            ShowNotice(ex.Message.Length > 0 ? ex.Message : "Claim failed.");
        }
        finally
        {
            // Runs after success or failure, so the button and spinner always return to their idle
            // state.
            SetClaiming(false);
        }
    }

    private void ShowNotice(string text)
    {
        NoticeText.Text = text;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void OnStakeHistory(object sender, RoutedEventArgs e)
    {
        // Without a loaded address there is nothing to query, so the button does nothing.
        if (address is not string addr) return;
        RpModal.ShowViewAll("My Stake History",
            [new ViewAllColumn("Category", r => r["category"]?.ToString() ?? ""),
            new ViewAllColumn("Phase", r => r["phase"]?.ToString() ?? ""),
            new ViewAllColumn("Amount", r => $"{DlrlFormat.Amount(r["value"], 2)} ZALNEVIA"),
            new ViewAllColumn("Tx", r => DlrlFormat.ShortAddress(r["txHash"]?.ToString()))],
            (page, limit) => session.Dlrl.UserStakeHistoryAsync(addr, page, limit));
    }

    private void OnReleases(object sender, RoutedEventArgs e)
    {
        // Opens the same paged release history that every DEX chip opens.
        if (address is string addr)
            RpModal.ShowViewAll("ZALNEVIA Sold",
                [new ViewAllColumn("DEX", r => r["dexName"]?.ToString() ?? ""),
                new ViewAllColumn("ZALNEVIA Sold", r => $"{DlrlFormat.Amount(r["value"], 2)} ZALNEVIA"),
                new ViewAllColumn("USD", r => DlrlFormat.Usd(r["usdRewardValue"], 2))],
                (page, limit) => session.Dlrl.UserReleaseHistoryAsync(addr, page, limit));
    }

    /// <summary>
    /// Claim history is requested without the address, so it works even before Load has found one.
    /// </summary>
    private void OnClaimHistory(object sender, RoutedEventArgs e) =>
        RpModal.ShowViewAll("Claim History",
            [new ViewAllColumn("Status", r => Truthy(r["isDistributed"]) ? "Distributed" : "Pending"),
            new ViewAllColumn("Reward", r => DlrlFormat.Usd(r["rewardInUSD"], 2)),
            new ViewAllColumn("Tx", r => DlrlFormat.ShortAddress(r["txHash"]?.ToString()))],
            (page, limit) => session.Dlrl.ClaimHistoryAsync(page, limit));

    private void OnRetry(object sender, RoutedEventArgs e) => Load();
    /// <summary>
    /// When there is no earlier page to go back to, the release pool page replaces this one.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Back to wherever the user came from
        if (session.Content.CanGoBack)
            session.Content.Back();
        else
            session.Content.Replace(new ReleasePoolPage(session));
    }
    /// <summary>
    /// Pushes a new P2P home page onto the navigation history.
    /// </summary>
    private void OnP2P(object sender, RoutedEventArgs e) => session.Content.Navigate(new P2PHomePage(session));

    /// <summary>Below the breakpoint the two columns stack, the header wraps
    /// and the summary cards go one per row.</summary>
    private void ApplyResponsive()
    {
        // Breakpoint on the window's content width, falling back to this page's width plus a sidebar allowance.
        var width = ((Window.GetWindow(this)?.Content) as FrameworkElement)?.ActualWidth ?? ActualWidth + 240;
        // A width of 0, as before the window has laid out, counts as wide; for example 980 is
        // narrow and 981 is wide.
        var narrow = width > 0 && width <= 980;
        // Returns when the breakpoint result has not changed, so repeated resizes do not rearrange
        // anything.
        if (narrow == this.narrow) return;
        this.narrow = narrow;
        Container.Margin = narrow
            ? new Thickness(54, 28, 54, 24)
            : new Thickness(38, 28, 38, 24);
        // In narrow mode the gap and right columns collapse to zero and the right panel moves
        // under the left one in row 1.
        GapColumn.Width = narrow ? new GridLength(0) : new GridLength(20);
        RightColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(RightCol, narrow ? 0 : 2);
        Grid.SetRow(RightCol, narrow ? 1 : 0);
        RightCol.Margin = narrow ? new Thickness(0, 20, 0, 0) : new Thickness(0);

        // The header's right part moves to a second row spanning both columns and stretches across
        // the width.
        Grid.SetRow(HeaderRight, narrow ? 1 : 0);
        Grid.SetColumn(HeaderRight, narrow ? 0 : 1);
        Grid.SetColumnSpan(HeaderRight, narrow ? 2 : 1);
        HeaderRight.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        HeaderRight.Margin = narrow ? new Thickness(0, 16, 0, 0) : new Thickness(16, 0, 0, 0);
        ProgressColumn.Width = narrow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        FrameworkElement[] cards = { CardStakes, CardSold, CardUsd };
        for (int i = 0; i < cards.Length; i++)
        {
            // Wide cards sit in columns 0, 2 and 4 of row 0; narrow ones span five columns and
            // stack in rows 0 to 2.
            Grid.SetColumn(cards[i], narrow ? 0 : i * 2);
            Grid.SetColumnSpan(cards[i], narrow ? 5 : 1);
            Grid.SetRow(cards[i], narrow ? i : 0);
            // Only the second and third cards in narrow mode get a 16px top gap.
            cards[i].Margin = new Thickness(0, narrow && i > 0 ? 16 : 0, 0, 0);
        }
    }
}
