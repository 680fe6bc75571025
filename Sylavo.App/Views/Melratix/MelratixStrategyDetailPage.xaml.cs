/*
 * Shows one strategy's portfolio detail: its active pools grouped into collapsible APR tiers,
 * totals and an average APR, plus a list of closed positions that open their own detail page.
 * LoadAsync fetches active positions and the portfolio summary in parallel, then fetches each
 * position's detail in parallel. The pool rows are rebuilt through MapPoolEntry,
 * BuildReconciledPoolBreakdown and MergePendingIntoBreakdown and filtered to this strategy's key.
 * ShowPage then renders them, and LoadClosedAsync fills closedPositions afterwards. Every fetch
 * swallows errors except MelratixWhitelistException, which always propagates, so a failed request
 * degrades to empty data instead of breaking the page.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using static Sylavo.App.Services.MelratixHelpers;

namespace Sylavo.App.Views.Melratix;

public partial class MelratixStrategyDetailPage : UserControl
{
    /// <summary>
    /// Fixed culture for percentages and the id in detail URLs, so output does not depend on the
    /// user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Used only for the fee figure's currency format, so it always renders with a dollar sign.
    /// </summary>
    private static readonly System.Globalization.CultureInfo EnUs = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Order here is the order tiers are stacked on screen. The keys must match those in
    /// expandedTiers and the switch in RenderTiers.
    /// </summary>
    private static readonly (string Key, string Label)[] AprTiers =
    [
        ("high", "HIGH APR (>10%)"),
        ("medium", "MEDIUM APR (5-10%)"),
        ("low", "LOW APR (<5%)"),
    ];

    private readonly AppSession session;
    private readonly string strategyName;
    private readonly string strategyKey;
    private readonly DispatcherTimer dotsTimer;
    /// <summary>
    /// Per-tier collapsed/expanded state, all open at start. It lives outside RenderTiers so it
    /// survives each full re-render triggered by a header click.
    /// </summary>
    private readonly Dictionary<string, bool> expandedTiers = new() { ["high"] = true, ["medium"] = true, ["low"] = true };
    /// <summary>
    /// Reconciled, strategy-filtered pool rows that drive the tiers and the header totals; empty
    /// until LoadAsync succeeds.
    /// </summary>
    private List<PoolRecord> pools = [];
    private List<PositionRecord> activePositions = [];
    /// <summary>
    /// Null means closed positions are not fetched yet, and RenderClosed shows a loading message;
    /// an empty list means the fetch finished with none.
    /// </summary>
    private List<PositionRecord>? closedPositions;
    /// <summary>
    /// Cycles 1, 2, 3, 1… on each tick, giving the loading text ".", "..", "...".
    /// </summary>
    private int dotCount = 1;

    public MelratixStrategyDetailPage(AppSession session, string strategyName)
    {
        InitializeComponent();
        this.session = session;
        this.strategyName = strategyName;
        // Filtering throughout compares against this normalised key, not the display name passed
        // in.
        strategyKey = NormalizeStrategy(strategyName);
        TopNav.Init(session, "portfolio");
        dotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
        dotsTimer.Tick += (_, _) => { dotCount = dotCount >= 3 ? 1 : dotCount + 1; LoadingDots.Text = new string('.', dotCount); };
        dotsTimer.Start();
        // Stops the animation if the page leaves before loading finishes; ShowPage also stops it
        // once data is shown.
        Unloaded += (_, _) => dotsTimer.Stop();
        Loaded += OnFirstLoaded;
    }

    private async void OnFirstLoaded(object sender, RoutedEventArgs e) { await LoadAsync(); }

    /// <summary>
    /// A failure in this block leaves pools and activePositions at their previous values, but
    /// ShowPage and the closed-list load still run.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var activeTask = SafePositionsRaw("active");
            var summaryTask = SafeSummary();
            await Task.WhenAll(activeTask, summaryTask);
            // Both tasks have completed after WhenAll, so reading Result here does not block.
            var raw = activeTask.Result;
            JsonObject? summary = summaryTask.Result;
            var activeItems = raw.Select(MapPositionRecord).ToList();
            // activeItems is kept unfiltered because the detail lookups below index into it by the
            // same position as in raw.
            activePositions = activeItems.Where(p => p.StrategyName == strategyKey).ToList();

            // enrich every active position's pool breakdown in parallel
            var details = await Task.WhenAll(raw.Select(async (node, index) =>
            {
                // Select's index lines up with activeItems because both come from raw in the same
                // order.
                var position = activeItems[index];
                var rawObj = node as JsonObject ?? [];
                // The id may arrive under any of three keys; a missing or non-positive id skips
                // the network call and uses the list payload's own pools.
                var id = ToNumber(rawObj["id"] ?? rawObj["position_id"] ?? rawObj["positionId"]);
                // fallback is a local function declared below; it carries the raw pools and this
                // position's strategy name.
                if (id <= 0) return fallback();
                try
                {
                    if (await session.Melratix.PortalGetAsync(
                            "/positions/" + Uri.EscapeDataString(NumberText(id)) + "?live_fee_source=cache") is not JsonObject detail)
                        return fallback();
                    // Edits go to a copy, so the node returned by PortalGetAsync is left
                    // unchanged.
                    var clone = (JsonObject)detail.DeepClone();
                    // Filling a missing or null strategy_name lets MapPoolEntry use this detail as
                    // the parent. Pools without their own strategy field then inherit the
                    // position's strategy and survive the strategy filter below.
                    if (clone["strategy_name"] == null || clone["strategy_name"]!.GetValueKind() == System.Text.Json.JsonValueKind.Null)
                        clone["strategy_name"] = position.StrategyName;
                    return clone;
                }
                catch (MelratixWhitelistException) { throw; }
                catch { return fallback(); }

                // Runs when there is no usable id, the response is not an object, or the request
                // throws. The pools array is deep-cloned and an empty array is used when absent.
                JsonObject fallback() => new() { ["pools"] = (rawObj["pools"] as JsonArray)?.DeepClone() ?? new JsonArray(), ["strategy_name"] = position.StrategyName };
            }));

            // Both inputs are narrowed to this strategy before merging. With canonical false,
            // networks are compared only by lowercase. With walletFoldedFees true, the buffered
            // balance joins the fee denominator.
            pools = MergePendingIntoBreakdown(
                BuildReconciledPoolBreakdown(details, summary).Where(p => p.StrategyName == strategyKey).ToList(),
                BuildPendingPoolRows(summary).Where(p => p.StrategyName == strategyKey).ToList(), summary, canonical: false, walletFoldedFees: true);
        }
        catch (MelratixWhitelistException) { throw; }
        catch { }
        // Runs even after a swallowed failure, so the page leaves the loading state with whatever
        // data exists.
        ShowPage();
        // Starts only after the active view is rendered, so the closed list shows its loading
        // message first.
        await LoadClosedAsync();
    }


    private async Task LoadClosedAsync()
    {
        try
        {
            var raw = await SafePositionsRaw("exited");
            // Kept only when the mapped record's strategy equals this page's key.
            closedPositions = raw.Select(MapPositionRecord).Where(p => p.StrategyName == strategyKey).ToList();
        }
        catch (MelratixWhitelistException) { throw; }
        catch { closedPositions = []; }
        RenderClosed();
    }

    /// <summary>
    /// status is passed straight to FetchPositionsAsync; this page uses "active" and "exited".
    /// Errors other than the whitelist one yield an empty array.
    /// </summary>
    private async Task<JsonArray> SafePositionsRaw(string status)
    {
        try { return await session.Melratix.FetchPositionsAsync(status); }
        catch (MelratixWhitelistException) { throw; }
        catch { return []; }
    }

    private async Task<JsonObject?> SafeSummary()
    {
        // A non-object response becomes null through the as cast, the same as a failed request.
        try { return await session.Melratix.PortalGetAsync("/portfolio/summary?live_fee_source=cache") as JsonObject; }
        catch (MelratixWhitelistException) { throw; }
        catch { return null; }
    }

    private void ShowPage()
    {
        dotsTimer.Stop();
        LoadingPanel.Visibility = Visibility.Collapsed;
        Page.Visibility = Visibility.Visible;

        // An empty name falls back to the first active, then first closed, position's strategy,
        // then "Strategy". TitleCase turns "balance-yield" into "Balance Yield".
        var title = strategyName.Length > 0 ? strategyName
            : (activePositions.FirstOrDefault()?.StrategyName ?? closedPositions?.FirstOrDefault()?.StrategyName ?? "Strategy");
        TitleText.Text = TitleCase(title);

        // The headline adds fees to current value. For example, pools worth 1,000 with 12.5 in
        // fees show 1,012.50 in TotalText.
        double deployed = pools.Sum(p => p.DeployedUsd), total = pools.Sum(p => p.CurrentValueUsd), fees = pools.Sum(p => p.FeesCollectedUsd);
        double avgApr = CalculateAverageApr(pools);
        TotalText.Text = Usd(total + fees);
        DeployedText.Text = Usd(deployed);
        // Four decimals, so 1.23456 shows as "$1.2346".
        FeesText.Text = fees.ToString("C4", EnUs);
        // Hidden when the weighted average is zero, which also covers the case of no deployed
        // capital.
        AvgAprText.Text = avgApr > 0 ? avgApr.ToString("0.00", Inv) + "% AVG APR" : "";
        AvgAprText.Visibility = avgApr > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Unknown keys fall back to the green accent.
        var accent = (Color)ColorConverter.ConvertFromString(strategyKey switch
        {
            "capital-safe" => "#F26B1F", "balance-yield" => "#4F86FF", "alpha-seeker" => "#A56BFF", _ => "#22C55E"
        });
        // Alpha 31 of 255 (about 12%) tints the icon background, and 89 (about 35%) tints its
        // border, with the strategy's accent colour.
        IconShell.Background = new SolidColorBrush(Color.FromArgb(31, accent.R, accent.G, accent.B));
        IconShell.BorderBrush = new SolidColorBrush(Color.FromArgb(89, accent.R, accent.G, accent.B));
        ShieldIcon.Stroke = new SolidColorBrush(accent);
        RenderTiers();
        RenderClosed();
    }

    /// <summary>
    /// Rebuilds every tier from scratch each time. It is called from ShowPage and again from each
    /// header click after flipping that tier's flag.
    /// </summary>
    private void RenderTiers()
    {
        TierStack.Children.Clear();
        var dict = Application.Current.Resources;
        foreach (var (key, label) in AprTiers)
        {
            // Boundaries are inclusive for medium: an APR of exactly 10 or exactly 5 lands in
            // MEDIUM, 10.01 in HIGH, 4.99 in LOW.
            var list = pools.Where(p => key switch { "high" => p.Apr > 10, "medium" => p.Apr >= 5 && p.Apr <= 10, _ => p.Apr < 5 }).ToList();
            var expanded = expandedTiers[key];
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = label, FontSize = 14.4, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            var countBg = new Border
            {
                Background = Hex("#0FFFFFFF"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = $"{list.Count} {(list.Count == 1 ? "POOL" : "POOLS")}", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)dict["TextSecondaryBrush"] }
            };
            // Binds the pill's corner radius to its own rendered height through the PillRadius
            // converter from application resources, so the shape follows the height whatever the
            // font size.
            countBg.SetBinding(Border.CornerRadiusProperty, new System.Windows.Data.Binding("ActualHeight")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self),
                Converter = (System.Windows.Data.IValueConverter)dict["PillRadius"],
            });
            header.Children.Add(countBg);
            var headerGrid = new Grid { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(16, 14, 16, 14) };
            headerGrid.Children.Add(header);
            // The chevron is flipped 180° when the tier is expanded, rotating about its centre.
            headerGrid.Children.Add(new LucideIcon { Kind = "chevron-down", Width = 14, Height = 14, Stroke = (Brush)dict["TextPrimaryBrush"], HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(expanded ? 180 : 0) });
            var headerButton = new Border { Background = Brushes.Transparent, Child = headerGrid };
            // Captures this iteration's key, so each header toggles only its own tier.
            headerButton.MouseLeftButtonUp += (_, _) => { expandedTiers[key] = !expandedTiers[key]; RenderTiers(); };

            var content = new StackPanel();
            content.Children.Add(headerButton);
            if (expanded)
            {
                // An expanded tier with no pools shows a placeholder row rather than collapsing to
                // just its header.
                if (list.Count > 0) foreach (var pool in list) content.Children.Add(TierRow(pool));
                else content.Children.Add(new Border
                {
                    BorderBrush = Hex("#0FFFFFFF"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 18, 16, 18),
                    Child = new TextBlock { Text = "No pools in this APR tier.", FontSize = 16, Foreground = (Brush)dict["TextSecondaryBrush"] }
                });
            }
            var accent = key switch { "high" => (Brush)dict["GreenBrush"], "medium" => (Brush)dict["OrangeBrush"], _ => Hex("#42FFFFFF") };
            // Every tier after the first gets a 14-pixel top gap.
            var container = new Grid { Margin = new Thickness(0, TierStack.Children.Count == 0 ? 0 : 14, 0, 0) };
            var bg = new Border { CornerRadius = new CornerRadius(16), Background = Hex("#07FFFFFF"), BorderBrush = Hex("#1AFFFFFF"), BorderThickness = new Thickness(1) };
            container.Children.Add(bg);
            // The left strip gets rounded corners only on the left, so it sits flush inside the
            // rounded background.
            var accentStrip = new Border { Width = 4, HorizontalAlignment = HorizontalAlignment.Left, Background = accent, CornerRadius = new CornerRadius(16, 0, 0, 16) };
            container.Children.Add(accentStrip);
            // The 4-pixel left padding keeps the content clear of the accent strip.
            container.Children.Add(new Border { Padding = new Thickness(4, 1, 1, 1), Child = content });
            TierStack.Children.Add(container);
        }
    }

    /// <summary>
    /// Three columns: pair and venue on the left taking the spare width, then APR and current value
    /// sized to content.
    /// </summary>
    private FrameworkElement TierRow(PoolRecord pool)
    {
        var dict = Application.Current.Resources;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = pool.Pair, FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // Empty dex or network fields each print as "unknown".
        left.Children.Add(new TextBlock { Text = (pool.Dex.Length > 0 ? pool.Dex : "unknown") + " / " + (pool.Network.Length > 0 ? pool.Network : "unknown"), FontSize = 13.1, Foreground = (Brush)dict["TextSecondaryBrush"] });
        grid.Children.Add(left);
        // When IsDynamicApr is true the number is replaced with "Dynamic" in a smaller font.
        var dyn = IsDynamicApr(pool.Pair, pool.Apr);
        var apr = new TextBlock { Text = dyn ? "Dynamic" : "APR " + pool.Apr.ToString("0.00", Inv) + "%", FontSize = dyn ? 13.6 : 16, FontWeight = FontWeights.Bold, Foreground = (Brush)dict["GreenBrush"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(apr, 1);
        grid.Children.Add(apr);
        var val = new TextBlock { Text = Usd(pool.CurrentValueUsd), FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(val, 2);
        grid.Children.Add(val);
        return new Border { BorderBrush = Hex("#0FFFFFFF"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 14, 16, 14), Child = grid };
    }

    /// <summary>
    /// Three states, chosen from closedPositions: null shows a loading card, empty shows a "none"
    /// card, otherwise one clickable card per position.
    /// </summary>
    private void RenderClosed()
    {
        ClosedList.Children.Clear();
        var dict = Application.Current.Resources;
        if (closedPositions is null) { ClosedList.Children.Add(EmptyGlass("Loading closed positions...")); return; }
        if (closedPositions.Count == 0) { ClosedList.Children.Add(EmptyGlass("No closed positions.")); return; }
        foreach (var position in closedPositions)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(10), Background = Hex("#242DD47B"), Child = new LucideIcon { Kind = "shield", Width = 16, Height = 16, Stroke = Hex("#FFD8F7E7"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            label.Inlines.Add(new System.Windows.Documents.Run("Position #" + position.DetailId) { FontSize = 15.7, FontWeight = FontWeights.Bold });
            label.Inlines.Add(new System.Windows.Documents.Run("  Closed") { FontSize = 12.5, Foreground = (Brush)dict["TextMutedBrush"] });
            header.Children.Add(label);
            var right = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            right.Children.Add(new TextBlock { Text = "CURRENT VALUE", FontSize = 10.9, FontWeight = FontWeights.SemiBold, Foreground = (Brush)dict["TextMutedBrush"], VerticalAlignment = VerticalAlignment.Center });
            right.Children.Add(new TextBlock { Text = Usd(position.CurrentValueUsd), FontSize = 15.4, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
            var border = new Border { BorderBrush = Hex("#0FFFFFFF"), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 14, 0, 0), Child = right };
            var stack = new StackPanel();
            stack.Children.Add(header); stack.Children.Add(border);
            // The position travels in Tag, so OnPositionPress can read it back from the sender
            // without another lookup.
            var card = new Button { Content = stack, Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Template = CardTemplate(), Tag = position };
            card.Click += OnPositionPress;
            ClosedList.Children.Add(card);
        }
    }

    /// <summary>
    /// Parses the XAML on each call, so every card gets its own template: a rounded border whose
    /// edge and fill brighten while the mouse is over it.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CardTemplate()
    {
        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
            "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\r\n" +
            "  <Border x:Name=\"Bd\" Background=\"#04FFFFFF\" BorderBrush=\"#0FFFFFFF\" BorderThickness=\"1\" CornerRadius=\"16\" Padding=\"18,14,18,12\">\r\n" +
            "    <ContentPresenter />\r\n" +
            "  </Border>\r\n" +
            "  <ControlTemplate.Triggers>\r\n" +
            "    <Trigger Property=\"IsMouseOver\" Value=\"True\">\r\n" +
            "      <Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"#1FFFFFFF\" />\r\n" +
            "      <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"#06FFFFFF\" />\r\n" +
            "    </Trigger>\r\n" +
            "  </ControlTemplate.Triggers>\r\n" +
            "</ControlTemplate>");
    }

    private static FrameworkElement EmptyGlass(string text)
    {
        var border = new Border { Style = (Style)Application.Current.Resources["GlassCard"], Padding = new Thickness(14) };
        border.Child = new TextBlock { Text = text, FontSize = 16, LineHeight = 25.6, Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"], TextWrapping = TextWrapping.Wrap };
        return border;
    }

    /// <summary>
    /// TierStack can still be null if this handler fires before the named elements are assigned;
    /// the early return avoids a null reference then.
    /// </summary>
    private void OnTab(object sender, RoutedEventArgs e)
    {
        if (TierStack is null) return;
        bool active = ActiveTab.IsChecked == true;
        TierStack.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        ClosedList.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnPositionPress(object sender, RoutedEventArgs e)
    {
        // Positions without a DetailId are shown but do nothing when clicked.
        if (sender is Button { Tag: PositionRecord p } && p.DetailId is { } detailId)
            session.Content.Navigate(new MelratixPositionDetailPage(session, detailId));
    }

    private void OnBack(object sender, RoutedEventArgs e) { session.Content.Reset(new MelratixPortfolioPage(session)); }

    /// <summary>
    /// Returns the value of the first listed key that is present and not JSON null. An empty string
    /// counts as present.
    /// </summary>
    private static JsonNode? First(JsonObject o, params string[] keys)
        => keys.Select(k => o[k]).FirstOrDefault(v => v is not null && v.GetValueKind() != System.Text.Json.JsonValueKind.Null);

    /// <summary>
    /// Strings are returned unquoted, and other kinds as their JSON text, so the number 3 becomes
    /// "3". Null or a missing node gives "".
    /// </summary>
    private static string Text(JsonNode? node) => node is null || node.GetValueKind() == System.Text.Json.JsonValueKind.Null ? "" :
        node.GetValueKind() == System.Text.Json.JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

    /// <summary>
    /// A null array is treated as empty. Entries that are not objects are skipped, and entries
    /// MapPoolEntry rejects are dropped before pools with the same pair, network and dex are
    /// merged.
    /// </summary>
    internal static List<PoolRecord> NormalizePools(JsonArray? pools, JsonObject? parent)
        => AggregatePoolRecords((pools ?? new JsonArray()).OfType<JsonObject>().Select(p => MapPoolEntry(p, parent)!).Where(r => r is not null));

    /// <summary>
    /// Turns one pool object into a record, or null for rows with an empty pair or a "Vault Idle
    /// Cash" pair.
    /// </summary>
    private static PoolRecord? MapPoolEntry(JsonObject pool, JsonObject? parent)
    {
        var pairNode = First(pool, "pair");
        string pair;
        if (pairNode is null)
        {
            var token0 = First(pool, "token0_symbol");
            var token1 = First(pool, "token1_symbol");
            // Without a pair field the name is built from the token symbols, with "?" for a
            // missing side, such as "ETH/?".
            pair = (token0 is null ? "?" : Text(token0)) + "/" + (token1 is null ? "?" : Text(token1));
        }
        else pair = Text(pairNode);
        // Strips one trailing parenthesised suffix, so "ETH/USDC (0.05%)" becomes "ETH/USDC" and
        // merges with rows that lack the suffix.
        var cleanPair = System.Text.RegularExpressions.Regex.Replace(pair, @"\s*\([^)]*\)\s*$", "").Trim();
        if (cleanPair.Length == 0 || cleanPair.Contains("Vault Idle Cash", StringComparison.Ordinal)) return null;
        // The first present value among these keys fills both CurrentValueUsd and DeployedUsd
        // below.
        var deployed = ToNumber(First(pool, "current_value", "current_value_usdt", "current_value_usd", "value",
            "exposure_usd", "deployed", "invested", "deposit_amount_usd", "deposit_amount_usdt"));
        // Unlike First, this skips empty strings and any text that does not parse as an invariant
        // float, so a "fees" value of "n/a" falls through to the next key.
        var feeNode = new[] { "fees_collected_usd", "fees", "fees_earned_usd", "fees_usd", "displayed_fees_usd", "total_fees_usd", "estimated_fees_usd" }
            .Select(k => pool[k])
            .FirstOrDefault(v => v is not null && v.GetValueKind() != System.Text.Json.JsonValueKind.Null
                && (v.GetValueKind() != System.Text.Json.JsonValueKind.String || v.GetValue<string>() != "")
                && double.TryParse(Text(v), System.Globalization.NumberStyles.Float, Inv, out _));
        // When no listed fee key is usable, fees are the sum of harvested and unclaimed amounts.
        var fees = feeNode is not null
            ? ToNumber(feeNode)
            : ToNumber(pool["cumulative_harvested_fees_usd"]) + ToNumber(pool["latest_unclaimed_fees_usd"]);
        var apr = ToNumber(First(pool, "current_apr", "apr", "apy", "fee_apr"));
        // The pool's own strategy wins; the parent object (a position detail) is used only when
        // the pool has none.
        var strategyNode = First(pool, "strategy_mode", "strategy", "strategy_name", "strategyName")
            ?? (parent is null ? null : First(parent, "strategy_mode", "strategy", "strategy_name", "strategyName"));
        return new()
        {
            Apr = apr,
            CurrentValueUsd = deployed,
            DeployedUsd = deployed,
            Dex = Text(First(pool, "dex", "protocol")),
            FeesCollectedUsd = fees,
            Network = Text(First(pool, "network", "chain")),
            Pair = cleanPair,
            PositionCount = 1,
            Source = Text(First(pool, "source", "fees_source")).ToLowerInvariant(),
            StrategyName = NormalizeStrategy(Text(strategyNode)),
        };
    }

    /// <summary>
    /// Merges records whose pair, network and dex match case-insensitively. The first record of
    /// each group is copied, so the caller's records are never mutated.
    /// </summary>
    private static List<PoolRecord> AggregatePoolRecords(IEnumerable<PoolRecord> records)
    {
        var byKey = new Dictionary<string, PoolRecord>();
        var order = new List<string>();
        foreach (var record in records)
        {
            var key = $"{record.Pair.ToLowerInvariant()}::{record.Network.ToLowerInvariant()}::{record.Dex.ToLowerInvariant()}";
            if (byKey.TryGetValue(key, out var existing))
            {
                var deployed = existing.DeployedUsd + record.DeployedUsd;
                // APR is weighted by deployed capital: 100 at 8% merged with 300 at 12% gives 400
                // at 11%. If both are zero, the higher APR is kept.
                existing.Apr = deployed > 0 ? ((existing.Apr * existing.DeployedUsd) + (record.Apr * record.DeployedUsd)) / deployed : Math.Max(existing.Apr, record.Apr);
                existing.CurrentValueUsd += record.CurrentValueUsd;
                existing.DeployedUsd = deployed;
                existing.FeesCollectedUsd += record.FeesCollectedUsd;
                existing.PositionCount += record.PositionCount;
            }
            else { byKey[key] = record.Copy(); order.Add(key); }
        }
        // The sort is stable, so records with equal capital keep their first-seen order.
        return order.Select(k => byKey[k]).OrderByDescending(r => r.DeployedUsd).ToList();
    }

    /// <summary>
    /// Takes the first present of three summary totals; gives 0 without a summary.
    /// </summary>
    private static double CapitalDeployed(JsonObject? summary)
        => summary is null ? 0 : ToNumber(First(summary, "total_deployed_live_usdt", "total_lp_current_value_usdt", "total_deployed_usdt"));

    /// <summary>
    /// Scales non-ledger rows so that, with the ledger rows, they match the summary's capital and
    /// fee totals. Ledger rows pass through unchanged.
    /// </summary>
    private static List<PoolRecord> BuildReconciledPoolBreakdown(IEnumerable<JsonObject?> details, JsonObject? summary)
    {
        // Detail payloads act as parents here, so pools inherit the position's strategy. Rows with
        // effectively zero capital and zero fees are discarded.
        var poolRows = details.SelectMany(detail => ((detail?["pools"]) as JsonArray ?? new()).OfType<JsonObject>()
                .Select(p => MapPoolEntry(p, detail)).Where(r => r is not null))
            .Where(r => r!.DeployedUsd > 0.00001 || r.FeesCollectedUsd > 0.00001).Cast<PoolRecord>().ToList();
        var ledgerRows = poolRows.Where(IsLedgerSource).ToList();
        var otherRows = poolRows.Where(r => !IsLedgerSource(r)).ToList();
        var all = poolRows;
        // With only ledger rows there is nothing to scale, and poolRows is aggregated as is.
        if (otherRows.Count > 0)
        {
            var capitalDeployed = CapitalDeployed(summary);
            var displayedFees = summary is null ? 0.0 : ToNumber(First(summary, "displayed_fees_usdt", "total_fees_usdt"));
            var allocationSum = otherRows.Sum(r => r.DeployedUsd);
            var feesSum = otherRows.Sum(r => r.FeesCollectedUsd);
            var remainingCapital = capitalDeployed - ledgerRows.Sum(r => r.DeployedUsd);
            var remainingFees = displayedFees - ledgerRows.Sum(r => r.FeesCollectedUsd);
            // For example, summary capital of 1,000 with 200 in ledger rows leaves 800. Non-ledger
            // rows summing to 400 are then doubled. A non-positive remainder or allocation leaves
            // the scale at 1.
            var deployedScale = allocationSum > 0 && remainingCapital > 0 ? remainingCapital / allocationSum : 1;
            var feesScale = feesSum > 0 && remainingFees > 0 ? remainingFees / feesSum : 1;
            // Scaling works on copies, and current value is scaled with the deployed factor, not
            // the fee factor.
            all = otherRows.Select(r => { var c = r.Copy(); c.CurrentValueUsd *= deployedScale; c.DeployedUsd *= deployedScale; c.FeesCollectedUsd *= feesScale; return c; })
                .Concat(ledgerRows).ToList();
        }
        return AggregatePoolRecords(all).OrderByDescending(r => r.DeployedUsd).ThenByDescending(r => r.Apr).ToList();
    }

    /// <summary>
    /// Pending rows are mapped with no parent, so they must carry their own strategy field to pass
    /// the page's strategy filter.
    /// </summary>
    private static List<PoolRecord> BuildPendingPoolRows(JsonObject? summary)
    {
        return ((summary?["pending_positions"]) as JsonArray ?? new()).OfType<JsonObject>()
            .Select(p => MapPoolEntry(p, null)).Where(r => r is not null && r.DeployedUsd > 0.00001).Cast<PoolRecord>().ToList();
    }

    /// <summary>
    /// With no pending rows the reconciled list comes back untouched, so fee redistribution only
    /// happens when pending rows exist.
    /// </summary>
    private static List<PoolRecord> MergePendingIntoBreakdown(
        List<PoolRecord> reconciled, List<PoolRecord> pending, JsonObject? summary,
        bool canonical, bool walletFoldedFees)
    {
        if (pending.Count == 0) return reconciled;
        var deployedCapital = CapitalDeployed(summary);
        // When the summary reports under one cent deployed, only pending rows are kept and the
        // reconciled rows are dropped.
        var rows = (deployedCapital < 0.01 ? new List<PoolRecord>() : reconciled).Concat(pending);
        var groups = new Dictionary<string, (PoolRecord Row, double AprNotional)>();
        var keyOrder = new List<string>();
        foreach (var row in rows)
        {
            var network = canonical ? CanonicalNetwork(row.Network) : row.Network.ToLowerInvariant();
            var key = $"{row.Pair.ToLowerInvariant()}::{network}::{row.Dex.ToLowerInvariant()}";
            if (groups.TryGetValue(key, out var group))
            {
                group.Row.DeployedUsd += row.DeployedUsd;
                group.Row.CurrentValueUsd += row.CurrentValueUsd;
                group.Row.FeesCollectedUsd += row.FeesCollectedUsd;
                group.Row.PositionCount += row.PositionCount;
                // The row is a reference, so the sums above already landed in the dictionary's
                // copy. Re-storing the tuple is needed only to update the APR notional (APR ×
                // capital).
                groups[key] = (group.Row, group.AprNotional + (row.Apr * row.DeployedUsd));
            }
            else { groups[key] = (row.Copy(), row.Apr * row.DeployedUsd); keyOrder.Add(key); }
        }
        // APR becomes capital-weighted across the group. A group with no deployed capital keeps
        // its first row's APR.
        var all = keyOrder.Select(k => { var g = groups[k]; var r = g.Row; if (r.DeployedUsd > 0) r.Apr = g.AprNotional / r.DeployedUsd; return r; }).ToList();
        var displayedFees = summary is null ? 0.0 : ToNumber(First(summary, "displayed_fees_usdt", "total_fees_usdt"));
        // With walletFoldedFees the denominator is summary capital plus the buffered balance, not
        // the rows' own total.
        var totalAlloc = walletFoldedFees
            ? deployedCapital + ToNumber(summary?["total_buffered_usdt"])
            : all.Sum(r => r.DeployedUsd);
        // Overwrites each row's fees with a share of the summary's displayed fees. With 50 in
        // fees, 900 deployed and 100 buffered, a 300 row gets 15. Because of the buffer, the
        // shares can add up to less than the displayed total.
        if (totalAlloc > 0 && displayedFees > 0)
            foreach (var row in all) row.FeesCollectedUsd = displayedFees * (row.DeployedUsd / totalAlloc);
        return all.OrderByDescending(r => r.DeployedUsd).ThenByDescending(r => r.Apr).ToList();
    }

    /// <summary>
    /// Trims and lowercases, then maps a few aliases ("Ethereum" becomes "eth"). Any other value
    /// passes through as-is.
    /// </summary>
    private static string CanonicalNetwork(string value) => value.Trim().ToLowerInvariant() switch
    {
        "ethereum" or "mainnet" => "eth", "matic" => "polygon", "arb" => "arbitrum", "op" => "optimism", var v => v,
    };

    /// <summary>
    /// Capital-weighted mean APR; 0 when total deployed is zero or negative.
    /// </summary>
    private static double CalculateAverageApr(List<PoolRecord> list)
    {
        var totalDeployed = list.Sum(p => p.DeployedUsd);
        return totalDeployed <= 0 ? 0 : list.Sum(p => p.DeployedUsd * p.Apr) / totalDeployed;
    }

    /// <summary>
    /// Underscores and hyphens become spaces, then the first letter of each word is uppercased;
    /// other letters keep their case.
    /// </summary>
    private static string TitleCase(string value) => System.Text.RegularExpressions.Regex.Replace(
        System.Text.RegularExpressions.Regex.Replace(value, @"[_-]", " "), @"\b\w", m => m.Value.ToUpperInvariant());
    /// <summary>
    /// Up to ten decimals, with no grouping or trailing zeros: 42 gives "42", 1.5 gives "1.5".
    /// </summary>
    private static string NumberText(double value) => value.ToString("0.##########", Inv);
    private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Ledger-sourced rows skip the scaling in BuildReconciledPoolBreakdown.
    /// </summary>
    internal static bool IsLedgerSource(PoolRecord r)
        => r.Source == "capital_safe" || r.Source.StartsWith("ledger_", StringComparison.Ordinal);

    /// <summary>
    /// Mutable on purpose: the aggregation and merge steps add into copies in place.
    /// </summary>
    internal sealed class PoolRecord
    {
        public double Apr { get; set; }
        public double CurrentValueUsd { get; set; }
        public double DeployedUsd { get; set; }
        public double FeesCollectedUsd { get; set; }
        public string Dex { get; set; } = "";
        public string Network { get; set; } = "";
        public string Pair { get; set; } = "";
        public int PositionCount { get; set; } = 1;
        public string Source { get; set; } = "";
        public string StrategyName { get; set; } = "";

        /// <summary>
        /// A shallow copy is enough, because every member is a value type or an immutable string.
        /// </summary>
        public PoolRecord Copy() => (PoolRecord)MemberwiseClone();
    }
}
