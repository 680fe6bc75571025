/*
 * Shows staking totals, release phases and a sold-token pie on a page whose layout is built mostly
 * in code. On first load it starts the phases and summary requests together, then renders each
 * result or its own error row with a retry. Phase cards are rebuilt from the cached phase list
 * whenever the layout crosses between one and two columns, so the cache and the narrow flag must
 * stay in step. Summary rows open paged modals that fetch stake or release history through the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text.Json.Nodes;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.App.Views.P2P;

namespace Sylavo.App.Views.ReleasePool;

/// <summary>Release pool — ZALNEVIA staking progress, release phases, sold-chart historical, and
/// the DEX distribution pie. Switches to a single column at widths ≤980px.</summary>
public partial class ReleasePoolPage : UserControl
{
    /// <summary>
    /// Badge background and foreground pairs by phase position; phases past the third reuse the
    /// first pair.
    /// </summary>
    private static readonly (string Bg, string Fg)[] PhaseBadges =
    {
        ("#292DD47B", "#FF2DD47B"),
        ("#295C8CFF", "#FF5C8CFF"),
        ("#29E3BB57", "#FFE3BB57"),
    };
    /// <summary>
    /// DEX keys in display order, used for both the legend and the pie slices, so the two always
    /// list DEXes in the same sequence.
    /// </summary>
    private static readonly string[] PieOrder = { "PANCAKESWAP", "UNISWAP", "RAYDIUM", "BITMART", "LBANK", "SWAPFEE" };

    private readonly AppSession session;
    /// <summary>
    /// True while the single-column layout is applied; ResetPhaseGrid and Place read it to choose
    /// rows or columns.
    /// </summary>
    private bool narrow;
    /// <summary>
    /// Guards the one-time chart setup and first fetch, since Loaded can fire again when the page
    /// is shown anew.
    /// </summary>
    private bool started;
    /// <summary>
    /// Last successfully rendered phases, or null before any success or after a phases error; null
    /// also lets skeletons show on the next load.
    /// </summary>
    private List<JsonObject> lastPhases;

    public ReleasePoolPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        BuildLegend();
        // Draws the zeroed progress bar, pie empty state and summary rows before any data arrives.
        SetTotals(null);
        SizeChanged += (_, _) => ApplyResponsive();
        Loaded += (_, _) =>
        {
            ApplyResponsive();
            if (!started)
            {
                started = true;
                // Chart setup and the first load run only here, after the control is loaded.
                SoldChart.Init(session.Dlrl);
                LoadPage();
            }
        };
    }

    // =================================================================== Load
    private async void LoadPage()
    {
        SetLoading(true);
        // Skeletons appear only when no phases have been rendered yet, so a refresh keeps the
        // existing cards visible instead.
        ShowPhaseSkeletons();
        SummaryErrorRow.Visibility = Visibility.Collapsed;

        // Both requests start before either is awaited, so they run concurrently; each await below
        // then handles its own failure.
        var phasesTask = session.Dlrl.PhasesAsync();
        var summaryTask = session.Dlrl.SummaryAsync();

        try
        {
            // A non-array reply is treated as an empty list, which renders an empty phase grid
            // rather than an error.
            var phasesArray = await phasesTask as JsonArray ?? new JsonArray();
            RenderPhases(phasesArray.OfType<JsonObject>().ToList());
        }
        catch (Exception ex)
        {
            // A phases failure does not stop the summary from being awaited and rendered below.
            ShowPhasesError(Message(ex, "Failed to load phases."));
        }

        try
        {
            var summary = await summaryTask as JsonObject;
            SetTotals(summary);
        }
        catch (Exception ex)
        {
            // Resets totals to the empty state so stale figures are not shown beside the error.
            SetTotals(null);
            SummaryErrorRow.Children.Clear();
            SummaryErrorRow.Children.Add(ErrorRow(Message(ex, "Failed to load summary.")));
            SummaryErrorRow.Visibility = Visibility.Visible;
        }

        // Stops the spinner whether either request succeeded or failed, because both catches fall
        // through to here.
        SetLoading(false);
    }

    /// <summary>
    /// Uses the exception's own message unless it is empty, in which case the caller's fallback
    /// text is shown.
    /// </summary>
    private static string Message(Exception error, string fallback) =>
        error.Message.Length > 0 ? error.Message : fallback;

    private void SetLoading(bool loading)
    {
        if (loading)
        {
            RefreshSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else
        {
            // Passing null removes the running animation; the angle is then reset so the icon does
            // not stay at the rotation it had reached.
            RefreshSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            RefreshSpin.Angle = 0;
        }
    }

    private void SetTotals(JsonObject summary)
    {
        double staked = DlrlFormat.Num(summary?["totalStaked"]);
        double limit = DlrlFormat.Num(summary?["stakeLimit"]);
        // A zero limit is replaced by 100 so the division below cannot divide by zero.
        if (limit == 0) limit = 100;
        // Example: 2500 staked of a 10000 limit gives 25, so the fill column gets 25 stars and the
        // rest 75; the clamp keeps both star widths between 0 and 100.
        double pct = Math.Clamp(staked / limit * 100.0, 0, 100);
        StakedRun.Text = DlrlFormat.Amount(staked);
        LimitRun.Text = " / " + DlrlFormat.Amount(limit) + " Category A User Staked";
        FillColumn.Width = new GridLength(pct, GridUnitType.Star);
        RestColumn.Width = new GridLength(100 - pct, GridUnitType.Star);

        var byChain = summary?["resultByChain"] as JsonObject;
        // One slice per DEX key in PieOrder, valued from the matching chain entry's sold total;
        // slices with zero or negative value are dropped.
        var slices = PieOrder
            .Select(dex => new PieChartView.Slice(
                DlrlFormat.DexLabel(dex),
                DlrlFormat.DexColor(dex),
                DlrlFormat.Num(ChainNode(byChain, dex)?["totalTokenSold"])))
            .Where(s => s.Value > 0)
            .ToList();
        Pie.SetData(slices);
        // With no positive slice the pie is hidden and the empty-state message shown instead.
        Pie.Visibility = slices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PieEmpty.Visibility = slices.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        FillTotalRow(TotalStakedRow, "#242DD47B", "#FF2DD47B", "Total ZALNEVIA Staked",
            DlrlFormat.ZALNEVIA(summary?["totalTokenStaked"]), last: false, ViewStaked);
        FillTotalRow(TotalSoldRow, "#265C8CFF", "#FF5C8CFF", "Total ZALNEVIA Sold",
            DlrlFormat.ZALNEVIA(summary?["totalTokenSold"]), last: false, ViewSold);
        FillTotalRow(SoldUsdRow, "#1CFF6723", "#FFFF6723", "Sold USD Value",
            DlrlFormat.Usd(summary?["soldUSDValue"]) + " USD", last: true, ViewSold);
    }

    /// <summary>
    /// Matches the DEX key case-insensitively; with no match or no object, FirstOrDefault yields a
    /// default pair whose Value is null.
    /// </summary>
    private static JsonNode ChainNode(JsonObject byChain, string dex) =>
        byChain?.FirstOrDefault(kv => kv.Key.Equals(dex, StringComparison.OrdinalIgnoreCase)).Value;

    // =================================================================== Phases
    private void ResetPhaseGrid(int count)
    {
        // Clears cards and both definition sets so a grid built for the other layout leaves
        // nothing behind.
        Phases.Children.Clear();
        Phases.ColumnDefinitions.Clear();
        Phases.RowDefinitions.Clear();
        if (narrow)
        {
            for (int i = 0; i < count; i++)
                Phases.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        else
        {
            // Wide layout alternates star columns with 16px gap columns; three phases give five
            // columns: star, gap, star, gap, star.
            for (int i = 0; i < count; i++)
            {
                if (i > 0) Phases.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                Phases.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
        }
    }

    private void Place(FrameworkElement card, int index)
    {
        if (narrow)
        {
            Grid.SetRow(card, index);
            // In the single column only cards after the first get a top margin, which stands in
            // for the gap columns of the wide layout.
            card.Margin = new Thickness(0, index == 0 ? 0 : 16, 0, 0);
        }
        else
        {
            // Cards sit on even columns to skip the gap columns; card 2 lands in column 4.
            Grid.SetColumn(card, index * 2);
        }
        Phases.Children.Add(card);
    }

    private void ShowPhaseSkeletons()
    {
        if (lastPhases != null) return;
        // Always three placeholders; ApplyResponsive recognises this count of childless borders as
        // the skeleton state.
        ResetPhaseGrid(3);
        for (int i = 0; i < 3; i++)
        {
            var skeleton = new Border
            {
                Height = 150,
                CornerRadius = new CornerRadius(12),
                Background = (Brush)FindResource("RpElev1"),
            };
            // Fades between 0.5 and 0.25 opacity and back, forever, as a loading pulse.
            skeleton.BeginAnimation(OpacityProperty, new DoubleAnimation(0.5, 0.25, TimeSpan.FromSeconds(0.7))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
            Place(skeleton, i);
        }
    }

    private void ShowPhasesError(string message)
    {
        // Clearing the cache makes the next load show skeletons and keeps a resize from redrawing
        // stale phases.
        lastPhases = null;
        ResetPhaseGrid(1);
        var card = new Border
        {
            Style = (Style)FindResource("RpCard"),
            Child = ErrorRow(message),
        };
        Place(card, 0);
    }

    private void RenderPhases(List<JsonObject> phases)
    {
        // Cached so a later layout switch can rebuild the cards without refetching.
        lastPhases = phases;
        ResetPhaseGrid(phases.Count);
        for (int i = 0; i < phases.Count; i++)
            Place(PhaseCard(phases[i], i), i);
    }

    private static List<JsonObject> Categories(JsonObject phase)
    {
        // Categories may come as a JSON array or as a string holding one; anything else yields no
        // categories.
        JsonArray array = phase["categories"] switch
        {
            JsonArray a => a,
            JsonValue v when v.TryGetValue<string>(out var text) => TryParseArray(text),
            _ => new JsonArray(),
        };
        // Sorted numerically by category id so chips appear in a stable order whatever the
        // server's order.
        return array.OfType<JsonObject>()
            .OrderBy(c => DlrlFormat.Num(c["categoryId"]))
            .ToList();
    }

    private static JsonArray TryParseArray(string text)
    {
        // Bad JSON or a non-array result both give an empty array instead of an exception.
        try { return JsonNode.Parse(text) as JsonArray ?? new JsonArray(); }
        catch { return new JsonArray(); }
    }

    /// <summary>
    /// The first three phase positions get fixed labels; only phases from the fourth on are judged
    /// from their category dates.
    /// </summary>
    private static string StatusFor(int index, List<JsonObject> cats) => index switch
    {
        0 => "Completed",
        1 => "Active",
        2 => "Scheduled",
        _ => DateStatus(cats),
    };

    /// <summary>Date-derived fallback: earliest start / latest end across the categories.</summary>
    private static string DateStatus(List<JsonObject> cats)
    {
        var now = DateTime.UtcNow;
        DateTime? earliest = null, latest = null;
        bool rolling = false;
        // Tracks the earliest parsed start and latest parsed end; a category with an empty or
        // missing end marks the phase as rolling.
        foreach (var c in cats)
        {
            DateTime? start = DlrlFormat.ParseServerDate(c["phaseStartAt"]?.ToString());
            if (start is { } s && (earliest is null || s < earliest)) earliest = s;
            string end = c["phaseEndAt"]?.ToString();
            if (string.IsNullOrEmpty(end)) { rolling = true; continue; }
            DateTime? endDate = DlrlFormat.ParseServerDate(end);
            if (endDate is { } e && (latest is null || e > latest)) latest = e;
        }
        // A start still in the future wins over everything else, so the phase is Scheduled.
        if (earliest is { } first && now < first) return "Scheduled";
        // With a rolling category, or no parsable end at all, the phase is Active once its
        // earliest start has passed and Scheduled otherwise, including when no start parsed
        // either.
        if (rolling || latest is null) return earliest is { } f && now >= f ? "Active" : "Scheduled";
        // Example: all ends parsed and the latest is yesterday gives Completed; a latest end
        // tomorrow gives Active.
        return now > latest ? "Completed" : "Active";
    }

    private static string StartDate(List<JsonObject> cats)
    {
        // Unparsable starts are skipped; the earliest remaining date is taken.
        DateTime? earliest = cats
            .Select(c => DlrlFormat.ParseServerDate(c["phaseStartAt"]?.ToString()))
            .Where(d => d is not null)
            .OrderBy(d => d)
            .FirstOrDefault();
        // Shown as day-month-year in the invariant culture, or a dash when no category has a
        // usable start.
        return earliest is { } d
            ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : "—";
    }

    private FrameworkElement PhaseCard(JsonObject phase, int index)
    {
        var cats = Categories(phase);
        string status = StatusFor(index, cats);
        // Uses the server's phase number when present, falling back to the one-based position.
        string number = phase["phase"]?.ToString() ?? (index + 1).ToString();

        var grid = new Grid();

        // Header row: badge, phase title, starts-from
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // Positions past the badge table fall back to the first badge colours.
        var badge = PhaseBadges[index < PhaseBadges.Length ? index : 0];
        header.Children.Add(new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            Background = DlrlFormat.Brush(badge.Bg),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "P" + number, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = DlrlFormat.Brush(badge.Fg),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var titles = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            Text = "Phase " + number, FontSize = 17, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4),
        });
        var startsFrom = new TextBlock { FontSize = 12, Foreground = (Brush)FindResource("RpMuted") };
        startsFrom.Inlines.Add(new Run("Starts From: "));
        startsFrom.Inlines.Add(new Run(StartDate(cats)) { FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextSecondaryBrush") });
        titles.Children.Add(startsFrom);
        header.Children.Add(titles);

        // Category chips
        var chips = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        // Chips share the card width equally, with 6px gap columns between them, so each chip sits
        // on an even column.
        for (int i = 0; i < cats.Count; i++)
        {
            if (i > 0) chips.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            chips.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var c = cats[i];
            double pct = DlrlFormat.Num(c["releasePercent"]);
            // A category counts as eligible only when its release percent is above zero; this
            // switches the chip between two colour sets.
            bool eligible = pct > 0;
            var chip = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = DlrlFormat.Brush(eligible ? "#522DD47B" : "#4D5A8264"),
                Background = DlrlFormat.Brush(eligible ? "#242DD47B" : "#145A8264"),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock
                {
                    Text = (c["categoryName"]?.ToString() ?? "?") + " " + DlrlFormat.Amount(pct) + "%",
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = DlrlFormat.Brush(eligible ? "#FF2DD47B" : "#FF6F9178"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            Pill(chip);
            Grid.SetColumn(chip, i * 2);
            chips.Children.Add(chip);
        }

        // Header and chips stacked into the card body.
        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(chips);
        grid.Children.Add(content);

        // Status tag anchored to the card's top-right edge.
        grid.Children.Add(StatusTag(status));

        var card = new Border { Style = (Style)FindResource("RpPhaseCard"), Child = grid };
        // Scheduled phases are dimmed so completed and active ones stand out.
        card.Opacity = status == "Scheduled" ? 0.72 : 1;
        return card;
    }

    private static FrameworkElement StatusTag(string status)
    {
        // Unmatched statuses fall to the default colour pair used for Scheduled.
        var (bg, fg) = status switch
        {
            "Completed" => ("#29F93131", "#FFFF6B6B"),
            "Active" => ("#292DD47B", "#FF2DD47B"),
            _ => ("#295A8264", "#FF7A9D84"),
        };
        var content = new Grid();
        content.Children.Add(new TextBlock
        {
            Text = status, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = DlrlFormat.Brush(fg),
        });
        // The check mark and dot below use a negative left margin so they draw inside the tag's
        // wider left padding rather than over the text.
        if (status == "Completed")
        {
            content.Children.Add(new TextBlock
            {
                Text = "✓", FontSize = 10, Foreground = DlrlFormat.Brush(fg),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-13, 0, 0, 0),
            });
        }
        else if (status == "Active")
        {
            content.Children.Add(new Ellipse
            {
                Width = 6, Height = 6,
                Fill = DlrlFormat.Brush(fg),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-11, 6, 0, 0),
            });
        }
        // Completed and Active tags get 22px left padding to leave room for their marker;
        // Scheduled has no marker and uses 12px.
        var tag = new Border
        {
            Background = DlrlFormat.Brush(bg),
            Padding = new Thickness(status == "Scheduled" ? 12 : 22, 3, 12, 3),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -2, 0),
            Child = content,
        };
        Pill(tag);
        return tag;
    }

    /// <summary>
    /// Sets the corner radius to half the height on every size change, so the ends stay fully round
    /// whatever height the text gives the border.
    /// </summary>
    private static void Pill(Border border)
        => border.SizeChanged += (_, e) => border.CornerRadius = new CornerRadius(e.NewSize.Height / 2);

    // =================================================================== Pie legend
    private void BuildLegend()
    {
        // The legend lists every DEX in PieOrder, even ones with no slice in the pie, and is built
        // once in the constructor.
        foreach (var dex in PieOrder)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(11, 0, 11, 8) };
            item.Children.Add(new Ellipse
            {
                Width = 10, Height = 10,
                Fill = DlrlFormat.Brush(DlrlFormat.DexColor(dex)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            item.Children.Add(new TextBlock
            {
                Text = DlrlFormat.DexLabel(dex), FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            PieLegend.Children.Add(item);
        }
    }

    // =================================================================== Summary rows
    /// <summary>Fills one summary row: 15px padding, divider on all but the last, icon,
    /// label/value pair and a "View All" link.</summary>
    private void FillTotalRow(Grid row, string iconBg, string iconFg, string label, string value, bool last, Action onViewAll)
    {
        // Clears the row first because SetTotals runs on every load and refill.
        row.Children.Clear();
        row.ColumnDefinitions.Clear();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var content = new Border
        {
            Padding = new Thickness(0, 15, 0, 15),
            BorderBrush = (Brush)FindResource("RpGlassBorder"),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        };
        // Spans both columns so the bottom divider runs under the whole row.
        Grid.SetColumnSpan(content, 2);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
            Background = DlrlFormat.Brush(iconBg),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new LucideIcon { Kind = "layers", Width = 18, Height = 18, Stroke = DlrlFormat.Brush(iconFg) },
        });
        var titles = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("RpTotalLabel") });
        titles.Children.Add(new TextBlock { Text = value, Style = (Style)FindResource("RpTotalValue"), TextWrapping = TextWrapping.Wrap });
        left.Children.Add(titles);
        inner.Children.Add(left);

        var viewAll = new Button
        {
            Content = "View All", Style = (Style)FindResource("RpTextLink"),
            Margin = new Thickness(10, 0, 0, 0),
        };
        // The row does not open a modal itself; the caller's action decides which history is
        // shown.
        viewAll.Click += (_, _) => onViewAll();
        Grid.SetColumn(viewAll, 1);
        inner.Children.Add(viewAll);

        content.Child = inner;
        row.Children.Add(content);
    }

    private FrameworkElement ErrorRow(string message)
    {
        // Needs the instance for resource lookup and for the retry handler.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = message, FontSize = 13, Foreground = (Brush)FindResource("RedBrush"),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        var retry = new Button
        {
            Content = "Retry", Style = (Style)FindResource("RpSmallBtn"),
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Retry reloads both phases and summary, not just the part that failed.
        retry.Click += (_, _) => LoadPage();
        Grid.SetColumn(retry, 1);
        row.Children.Add(retry);
        return row;
    }

    // =================================================================== View-all modals
    private void ViewStaked() => RpModal.ShowViewAll("ZALNEVIA Staked",
        new[]
        {
            new ViewAllColumn("Wallet", r => DlrlFormat.ShortAddress(r["userAddress"]?.ToString())),
            new ViewAllColumn("Category", r => r["category"]?.ToString() ?? ""),
            new ViewAllColumn("Phase", r => r["phase"]?.ToString() ?? ""),
            new ViewAllColumn("Amount", r => DlrlFormat.ZALNEVIA(r["value"])),
            new ViewAllColumn("Date", r => DlrlFormat.DateDMY(r["stakedAt"]?.ToString())),
        },
        (page, limit) => session.Dlrl.StakeHistoryAsync(page, limit));

    /// <summary>
    /// Same modal with release history; the Reward column formats with four decimals.
    /// </summary>
    private void ViewSold() => RpModal.ShowViewAll("ZALNEVIA Released",
        new[]
        {
            new ViewAllColumn("DEX", r => r["dexName"]?.ToString() ?? ""),
            new ViewAllColumn("ZALNEVIA Sold", r => DlrlFormat.ZALNEVIA(r["value"])),
            new ViewAllColumn("Reward", r => DlrlFormat.Amount(r["rewardValue"], 4)),
            new ViewAllColumn("USD", r => DlrlFormat.Usd(r["usdRewardValue"])),
            new ViewAllColumn("Date", r =>
            {
                string released = r["releasedAt"]?.ToString();
                // Prefers the release time and falls back to the transaction date when the release
                // time is missing or empty.
                return DlrlFormat.DateDMY(string.IsNullOrEmpty(released) ? r["txDate"]?.ToString() : released);
            }),
        },
        (page, limit) => session.Dlrl.ReleaseHistoryAsync(page, limit));

    // =================================================================== Responsive layout
    private void ApplyResponsive()
    {
        // Measures the window's content when a window is found; otherwise estimates from this
        // control's width plus a fixed 240.
        double width = Window.GetWindow(this)?.Content is FrameworkElement host
            ? host.ActualWidth
            : ActualWidth + 240;
        // A zero width, as before the first measure, never counts as narrow.
        bool isNarrow = width > 0 && width <= 980;
        // Layout work runs only when the width crosses the threshold, not on every resize.
        if (isNarrow == narrow) return;
        narrow = isNarrow;

        Container.Margin = narrow ? new Thickness(54, 28, 54, 24) : new Thickness(38, 28, 38, 24);
        LeftColumn.Width = new GridLength(1, GridUnitType.Star);
        GapColumn.Width = narrow ? new GridLength(0) : new GridLength(20);
        RightColumn.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        // In the narrow layout the sidebar drops below the main column instead of sitting to its
        // right.
        Grid.SetColumn(Sidebar, narrow ? 0 : 2);
        Grid.SetRow(Sidebar, narrow ? 1 : 0);
        Sidebar.Margin = narrow ? new Thickness(0, 20, 0, 0) : new Thickness(0);

        // The header's right part moves under the title and stretches across both columns when
        // narrow.
        Grid.SetRow(HeaderRight, narrow ? 1 : 0);
        Grid.SetColumn(HeaderRight, narrow ? 0 : 1);
        Grid.SetColumnSpan(HeaderRight, narrow ? 2 : 1);
        HeaderRight.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        HeaderRight.Margin = narrow ? new Thickness(0, 16, 0, 0) : new Thickness(16, 0, 0, 0);
        ProgressColumn.Width = narrow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;

        // Phase cards must be rebuilt because ResetPhaseGrid and Place build rows or columns
        // depending on narrow.
        if (lastPhases != null)
            RenderPhases(lastPhases);
        else if (Phases.Children.Count == 3 && Phases.Children[0] is Border placeholder && placeholder.Child == null)
            ShowPhaseSkeletons();
    }

    // =================================================================== Navigation
    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Uses the session's area navigator when set, otherwise steps back in the content history.
        if (session.NavigateArea is { } area) area("MELRATIX");
        else session.Content.Back();
    }

    private void OnInfo(object sender, RoutedEventArgs e) => RpModal.ShowInfo();

    /// <summary>
    /// Refresh reuses the full load, so cached phases stay on screen while the spinner runs.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e) => LoadPage();

    /// <summary>
    /// Each tap creates a new page instance bound to the same session.
    /// </summary>
    private void OnMyStakes(object sender, RoutedEventArgs e) => session.Content.Navigate(new MyStakesPage(session));

    private void OnP2P(object sender, RoutedEventArgs e) => session.Content.Navigate(new P2PHomePage(session));
}
