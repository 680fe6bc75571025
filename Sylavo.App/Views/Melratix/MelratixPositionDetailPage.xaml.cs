/*
 * Shows one position's value, profit and loss, open and closed pools, activity and a bar chart of
 * value snapshots. On first load it fetches the full position list, the snapshots, the active
 * positions and the position detail. It then picks the record whose DetailId matches, and Render
 * fills the header and cards from that record. Render hands the detail JSON to the pool and
 * activity renderers and the snapshot array to the chart builder. The chart's column count is
 * recalculated whenever the chart is resized.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Services;
using static Sylavo.App.Services.MelratixHelpers;

namespace Sylavo.App.Views.Melratix;

/// <summary>MELRATIX position-detail page.</summary>
public partial class MelratixPositionDetailPage : UserControl
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    private readonly AppSession session;
    private readonly string positionId;
    private MelratixHelpers.PositionRecord? position;
    // (currentValueUsdt, timestamp) per snapshot, for the chart
    private List<(double Value, string Timestamp)> snapshots = new();

    public MelratixPositionDetailPage(AppSession session, string positionId)
    {
        InitializeComponent();
        this.session = session;
        this.positionId = positionId;
        Loaded += OnFirstLoaded;
    }

    /// <summary>
    /// The four requests are awaited one after another, not in parallel. Any failure except a
    /// whitelist exception from the position list becomes an empty result, so the page can still
    /// render.
    /// </summary>
    private async void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        List<MelratixHelpers.PositionRecord> positions = await SafePositions(null);
        JsonArray snapshotData = await SafeSnapshots();
        List<MelratixHelpers.PositionRecord> active = await SafePositions("active");
        JsonObject detail;
        try
        {
            // A thrown error and a response that is not an object both give an empty detail, which
            // leaves the pool and activity lists empty.
            detail = (await session.Melratix.FetchPositionAsync(positionId)) as JsonObject ?? new JsonObject();
        }
        catch
        {
            detail = new JsonObject();
        }
        // The full list is searched first; the active-only list is the fallback when the full
        // fetch came back empty or lacked the id.
        position = positions.FirstOrDefault(p => p.DetailId == positionId)
            ?? active.FirstOrDefault(p => p.DetailId == positionId);
        Render(detail, snapshotData);
    }

    private async Task<List<MelratixHelpers.PositionRecord>> SafePositions(string? status)
    {
        // A whitelist exception is rethrown so it reaches the caller. Every other error gives an
        // empty list.
        try { return (await session.Melratix.FetchPositionsAsync(status)).Select(MelratixHelpers.MapPositionRecord).ToList(); }
        catch (MelratixWhitelistException) { throw; }
        catch { return new List<MelratixHelpers.PositionRecord>(); }
    }

    private async Task<JsonArray> SafeSnapshots()
    {
        try { return (await session.Melratix.FetchPositionSnapshotsAsync(positionId)) as JsonArray ?? new JsonArray(); }
        catch { return new JsonArray(); }
    }

    private void Render(JsonObject detail, JsonArray snapshotData)
    {
        // No matching record means the loading card stays up and the body stays hidden.
        if (position is not MelratixHelpers.PositionRecord p)
        {
            return;
        }
        LoadingCard.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;

        var res = Application.Current.Resources;
        TitleText.Text = p.StrategyName;
        SubtitleText.Text = "Current value, pools, and activity for position #" + p.DetailId + ".";
        ValueRun.Text = Usd(p.CurrentValueUsd);

        bool active = p.Status == "active";
        StatusText.Text = p.Status;
        StatusBadge.Background = active ? (Brush)res["GreenSoftBrush"]
            : new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
        StatusText.Foreground = (Brush)res[active ? "GreenBrush" : "TextPrimaryBrush"];

        InvestedRun.Text = Usd(p.DepositAmountUsd);
        PnlRun.Text = Usd(p.PnlUsd);
        PnlRun.Foreground = (Brush)res[p.PnlUsd >= 0 ? "GreenBrush" : "RedBrush"];
        ExitButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

        // Example: deposit 200 and P&L -10 give -5, shown as "-5.00%". A zero deposit yields 0 to
        // avoid dividing by zero, shown as "+0.00%".
        double pct = p.DepositAmountUsd > 0 ? p.PnlUsd / p.DepositAmountUsd * 100 : 0;
        PnlCardText.Text = Usd(p.PnlUsd);
        PnlCardText.Foreground = (Brush)res[p.PnlUsd >= 0 ? "GreenBrush" : "RedBrush"];
        // Only non-negative values get a "+", because negative numbers already format with a minus
        // sign.
        PnlPctText.Text = (pct >= 0 ? "+" : "") + pct.ToString("0.00", Inv) + "%";
        PnlPctText.Foreground = (Brush)res[pct >= 0 ? "GreenBrush" : "RedBrush"];

        RenderPools(detail);
        RenderActivity(detail);
        RenderSnapshots(snapshotData);
    }

    private void RenderPools(JsonObject detail)
    {
        Brush green = (Brush)Application.Current.Resources["GreenBrush"];
        Brush text = (Brush)Application.Current.Resources["TextPrimaryBrush"];
        // Shows the network when it is non-empty, otherwise the DEX. The APR is green for open
        // pools and plain text colour for closed ones. NormalizePools also receives the whole
        // detail object.
        List<PoolRow> ToPoolRows(JsonArray? pools, bool open) =>
            MelratixStrategyDetailPage.NormalizePools(pools, detail).Select(pool => new PoolRow(
                pool.Pair,
                pool.Network.Length > 0 ? pool.Network : pool.Dex,
                Usd(pool.DeployedUsd),
                pool.Apr.ToString("0.00", Inv) + "% APR",
                open ? green : text)).ToList();
        List<PoolRow> openRows = ToPoolRows(detail?["pools"] as JsonArray, true);
        List<PoolRow> closedRows = ToPoolRows(detail?["closed_pools"] as JsonArray, false);
        OpenPools.ItemsSource = openRows;
        ClosedPools.ItemsSource = closedRows;
        OpenPoolsEmpty.Visibility = openRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClosedPoolsEmpty.Visibility = closedRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderActivity(JsonObject detail)
    {
        // Prefers activity_log.activities, then a top-level activity array, else an empty list.
        JsonArray? rows = detail?["activity_log"]?["activities"] as JsonArray
            ?? detail?["activity"] as JsonArray ?? new JsonArray();
        List<ActivityItem> items = rows.OfType<JsonObject>().Select((row, i) =>
        {
            JsonObject data = row["event_data"] as JsonObject ?? new JsonObject();
            // Title falls back from strategy_name to type to a 1-based label. The index counts
            // only object rows, so the third object row with neither field becomes "Activity 3".
            string title = Str(data["strategy_name"]) is { Length: > 0 } n ? n
                : Str(row["type"]) is var ty && ty.Length > 0 ? ty : $"Activity {i + 1}";
            string ts = Str(row["timestamp"]);
            // Detail falls back from tx_hash to deposit_tx_hash to "Recorded".
            string detailStr = Str(data["tx_hash"]) is { Length: > 0 } tx ? tx
                : Str(data["deposit_tx_hash"]) is var dh && dh.Length > 0 ? dh : "Recorded";
            // A missing timestamp shows "Pending". An unparsable one shows an empty string from
            // TimeAgo.
            return new ActivityItem(title, ts.Length > 0 ? TimeAgo(ts) : "Pending", detailStr);
        }).ToList();
        ActivityItems.ItemsSource = items;
        ActivityEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderSnapshots(JsonArray snapshotData)
    {
        // Items that are not objects are skipped, so the chart's bars match only object snapshots.
        snapshots = snapshotData.OfType<JsonObject>().Select(s =>
            (ToNumber(s["current_value_usdt"]), Str(s["timestamp"]))).ToList();

        NoSnapshots.Visibility = snapshots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SnapshotChart.Visibility = snapshots.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SnapshotChart.Children.Clear();
        LinearGradientBrush barBrush = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        barBrush.GradientStops.Add(new GradientStop(Color.FromArgb(230, 255, 103, 35), 0));
        barBrush.GradientStops.Add(new GradientStop(Color.FromArgb(64, 255, 103, 35), 1));
        // Freezing makes the brush immutable so the one instance can be shared by every bar.
        barBrush.Freeze();
        double maxValue = snapshots.Count == 0 ? 0 : snapshots.Max(s => s.Value);
        foreach ((double value, string timestamp) in snapshots)
        {
            StackPanel column = new()
            {
                Margin = new Thickness(5, 0, 5, 0),
                MinHeight = 180,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // Bars scale to 140 px at the maximum, with a 12 px floor. With a max of 500, a value
            // of 250 gives 70 and a value of 25 gives 7, raised to 12. If the max is not positive,
            // every bar is 12.
            column.Children.Add(new Border
            {
                Height = maxValue > 0 ? Math.Max(12, value / maxValue * 140) : 12,
                Background = barBrush,
                CornerRadius = new CornerRadius(6, 6, 4, 4),
            });
            // Timestamps without an offset are read as UTC and shown in local 12-hour time.
            // Unparsable ones leave the label blank.
            column.Children.Add(new TextBlock
            {
                Text = DateTimeOffset.TryParse(timestamp, Inv, DateTimeStyles.AssumeUniversal, out DateTimeOffset dt)
                    ? dt.ToLocalTime().ToString("hh:mm tt", EnUs) : "",
                FontSize = 13.1,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
            });
            SnapshotChart.Children.Add(column);
        }
        UpdateChartColumns();
    }

    private void OnChartSize(object sender, SizeChangedEventArgs e) => UpdateChartColumns();

    private void UpdateChartColumns()
    {
        int count = SnapshotChart.Children.Count;
        if (count == 0)
        {
            return;
        }
        // Each column needs about 38 px including its 5 px side margins. The +10 credits the outer
        // margins of the edge columns. Example: width 370 gives floor(380 / 38) = 10 columns, and
        // the result is never below 1.
        double width = SnapshotChart.ActualWidth - 2 * SnapshotChart.Margin.Left;
        int fit = Math.Max(1, (int)Math.Floor((width + 10) / 38));
        // Never more columns than bars, and the property is assigned only when the value actually
        // changes.
        int columns = Math.Min(count, fit);
        if (SnapshotChart.Columns != columns)
        {
            SnapshotChart.Columns = columns;
        }
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        // Tab handlers can fire while the XAML is still being built, before the panels exist.
        if (PerfPanel is null)
        {
            return;
        }
        PerfPanel.Visibility = PerfTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PoolsPanel.Visibility = PoolsTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ActivityPanel.Visibility = ActivityTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        // Exit is possible only once a record has been matched.
        string? detailId = position?.DetailId;
        if (detailId is null)
        {
            return;
        }
        session.Content.Navigate(new MelratixExitPositionPage(session, detailId));
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    private static string TimeAgo(string timestamp)
    {
        if (!DateTimeOffset.TryParse(timestamp, Inv, DateTimeStyles.AssumeUniversal, out DateTimeOffset dt))
        {
            return "";
        }
        // Minutes are floored, and future timestamps clamp to 0. For example, 59 minutes gives
        // "59m ago", 150 gives "2h ago", and 1500 (25 hours) gives "1d ago".
        long minutes = (long)Math.Max(0, Math.Floor((DateTimeOffset.UtcNow - dt).TotalMinutes));
        if (minutes < 60)
        {
            return minutes + "m ago";
        }
        long hours = minutes / 60;
        return hours >= 24 ? (hours / 24) + "d ago" : hours + "h ago";
    }

    /// <summary>
    /// JSON null and a missing node both give "". Strings return their unquoted value. Other kinds,
    /// such as the number 42, return their raw JSON text, "42".
    /// </summary>
    private static string Str(JsonNode? node) => node?.GetValueKind() == JsonValueKind.Null ? "" :
        node?.GetValueKind() != JsonValueKind.String ? node?.ToJsonString() ?? "" : node.GetValue<string>();

    /// <summary>
    /// Row shapes bound by the pool and activity item lists.
    /// </summary>
    public sealed record PoolRow(string Pair, string Sub, string Value, string Apr, Brush AprBrush);
    public sealed record ActivityItem(string Title, string When, string Detail);
}
