/*
 * Loads chart data for the selected time range through the client and draws one line per DEX key,
 * with radio tabs for range and DEX. Init stores the client and optional address and starts the
 * first Load. A range tab triggers a new fetch, while a DEX tab only re-filters the series already
 * held. Load fills dates and allSeries through Parse, then Render passes the filtered set to
 * Chart. CenterNote shows the loading, empty and error states in place of the chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylavo.App.Services;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Sylavo.App.Views.ReleasePool;

/// <summary>Sold chart with time-range and DEX tabs.</summary>
public partial class SoldChartCard : UserControl
{
    const string DefaultRange = "1Y";
    private static readonly string[] Ranges = { "7D", "1M", "3M", "6M", "1Y", "MAX" };
    private static readonly string[] DexTabKeys = { "ALL", "PANCAKESWAP", "RAYDIUM", "UNISWAP", "BITMART", "LBANK", "SWAPFEE" };

    private string range = DefaultRange;
    private string activeDex = "ALL";
    private DlrlClient? client;
    private string? address;

    private string[] dates = [];
    private List<(string DexKey, double[] Values)> allSeries = [];
    /// <summary>
    /// Each Load takes the next number, and a reply is applied only if its number is still the
    /// latest. For example, picking 1M (id 1) and then 3M (id 2) means a late 1M reply fails 1 != 2
    /// and is dropped.
    /// </summary>
    private int requestId;
    /// <summary>
    /// Render returns early while either flag is set, so a DEX click during a fetch or after an
    /// error leaves the note in place.
    /// </summary>
    private bool loading, failed;

    public SoldChartCard() { InitializeComponent(); BuildTabs(); }

    public string Heading { get => HeadingText.Text; set => HeadingText.Text = value; }

    /// <summary>Attach a client and load. Call after construction (fire-and-forget).</summary>
    public void Init(DlrlClient dlrl, string? userAddress = null)
    {
        client = dlrl;
        address = userAddress;
        Load();
    }

    void BuildTabs()
    {
        for (int i = 0; i < Ranges.Length; i++)
        {
            var r = Ranges[i];
            // The group name carries this instance's hash code, so two cards on one window keep
            // separate radio groups.
            var rb = new RadioButton
            {
                Content = r, GroupName = $"rp-range-{GetHashCode()}",
                Style = (Style)FindResource("RpRangeTab"), IsChecked = r == range,
                Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0)
            };
            // A new range clears the cached data through Load; re-checking the current range does
            // nothing.
            rb.Checked += (_, _) => { if (range != r) { range = r; Load(); } };
            RangeTabs.Children.Add(rb);
        }
        foreach (var key in DexTabKeys)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(DlrlFormat.Dot(key == "ALL" ? Colors.White : DlrlFormat.DexColor(key), 9));
            content.Children.Add(new TextBlock
            {
                Text = key == "ALL" ? "All" : DlrlFormat.DexLabel(key),
                Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            });
            var rb = new RadioButton
            {
                Content = content, GroupName = $"rp-dex-{GetHashCode()}",
                Style = (Style)FindResource("RpDexTab"), IsChecked = key == activeDex
            };
            // Switching DEX only re-filters the cached series, without fetching.
            rb.Checked += (_, _) => { activeDex = key; Render(); };
            DexTabs.Children.Add(rb);
        }
    }

    async void Load()
    {
        if (client == null) return;
        int id = ++requestId;
        loading = true; failed = false; ShowNote("Loading chart…"); Chart.Visibility = Visibility.Hidden;
        try
        {
            // A null or empty address loads the general chart; otherwise the chart for that
            // address is loaded.
            var data = string.IsNullOrEmpty(address)
                ? await client.ChartDataAsync(range)
                : await client.UserChartDataAsync(address, range);
            if (id != requestId) return; // newer request superseded
            // A reply that is not a JSON object leaves dates empty, which Render reports as "No
            // data for this range."
            Parse(data as JsonObject);
            loading = false; Render();
        }
        catch (Exception e)
        {
            if (id != requestId) return;
            dates = [];
            allSeries = [];
            loading = false; failed = true;
            ShowNote(e.Message.Length > 0 ? e.Message : "Failed to load chart.", error: true);
        }
    }

    void Parse(JsonObject? data)
    {
        // Every key other than "date" becomes a series. A value that is not an array becomes an
        // empty series, and a null date entry becomes "".
        dates = (data?["date"] as JsonArray)?.Select(d => (d?.ToString() ?? "")).ToArray() ?? [];
        allSeries = data == null
            ? new List<(string, double[])>()
            : data.Where(kv => kv.Key != "date")
                     .Select(kv => (
                         kv.Key,
                         (kv.Value as JsonArray)?.Select(DlrlFormat.Num).ToArray() ?? Array.Empty<double>()
                     ))
                     .ToList();
    }

    void Render()
    {
        if (loading || failed) return;
        if (dates.Length == 0) { Chart.Visibility = Visibility.Hidden; ShowNote("No data for this range."); return; }

        // The comparison ignores case, so a reply key of "uniswap" still matches the UNISWAP tab.
        var set = activeDex == "ALL" ? allSeries : allSeries.Where(s => s.DexKey.Equals(activeDex, StringComparison.OrdinalIgnoreCase)).ToList();
        Chart.SetData(dates, set.Select(s => new LineChartView.Series(
            DlrlFormat.DexLabel(s.DexKey), DlrlFormat.DexColor(s.DexKey), s.Values)).ToList());
        Chart.Visibility = Visibility.Visible;
        CenterNote.Visibility = Visibility.Collapsed;
    }

    void ShowNote(string text, bool error = false)
    {
        CenterNote.Text = text;
        CenterNote.Foreground = FindResource(error ? "RedBrush" : "RpMuted") as Brush;
        CenterNote.Visibility = Visibility.Visible;
    }
}
