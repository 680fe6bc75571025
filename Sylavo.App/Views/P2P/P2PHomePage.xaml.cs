/*
 * Fetches the P2P config, order book and recent trades from `session.P2p`, then shows one of two
 * views. If the config could not be read, or its "enabled" flag is false, it shows a read-only
 * explainer; otherwise it shows the live trading view. `Load` runs on every `Loaded` event and
 * from the refresh button, and the `loading` flag keeps a second load from overlapping one already
 * running. The fetched `config` is shared state: the explainer reads its thresholds, the trading
 * view reads its buying switch, and the Sell and Buy actions pass it on to the next page. Every
 * trading action goes through `NeedConnect`, which opens the connection page first when no wallet
 * session exists. `AskRow` and `FillRow` wrap raw JSON objects as bindable rows whose text and
 * brushes are formatted through `P2PFormat`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

/// <summary>
/// P2P home page — before P2P opens it shows the coming-soon explainer (header visible, tabs
/// hidden); afterwards the release-pool order book, trading actions, and recent trades. The wallet
/// connection lives on its own page; the Connect button only opens that page.
/// </summary>
public partial class P2PHomePage : UserControl
{
    /// <summary>
    /// Shared app context giving access to the P2P service and navigation.
    /// </summary>
    private readonly AppSession session;
    /// <summary>
    /// Last fetched P2P config, or null when the fetch failed or did not return a JSON object; read
    /// by both views and by the Sell and Buy handlers.
    /// </summary>
    private JsonObject? config;
    /// <summary>
    /// True from `SetLoading(true)` until `SetLoading(false)` in `Load`; `OnRefresh` checks it to
    /// avoid starting a second load.
    /// </summary>
    private bool loading;

    public P2PHomePage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // `Loaded` can fire again whenever the control re-enters the visual tree, so coming back
        // to this page reloads everything.
        Loaded += (_, _) => Load();
    }

    /// <summary>Load config + order book + trades; decide whether to show the explainer.</summary>
    private async void Load()
    {
        // Set before any await so a refresh click during the fetches is ignored.
        SetLoading(true);

        JsonObject? book = null;
        JsonObject? trades = null;
        string? error = null;
        var configFailed = false;

        // Each fetch has its own try block, so a failure in one still lets the others run; a
        // config failure is tracked separately to tell "unreachable" apart from "disabled".
        try
        {
            // A response that is not a JSON object becomes null and is treated like a failed
            // fetch, so the unreachable banner shows.
            config = await session.P2p.ConfigAsync() as JsonObject;
        }
        catch
        {
            config = null;
            configFailed = true;
        }

        try
        {
            // The "disabled" and "not configured" codes leave the book null with no error, so the
            // trading view shows the empty-book note; any other exception keeps its message for
            // the error note.
            book = await session.P2p.OrderBookAsync() as JsonObject;
        }
        catch (P2pException ex) when (ex.Code is "P2P_DISABLED" or "P2P_NOT_CONFIGURED")
        {
            book = null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        try
        {
            // Trade failures are silent: a null `trades` simply hides the trades card.
            trades = await session.P2p.TradesAsync(limit: 20) as JsonObject;
        }
        catch
        {
            trades = null;
        }

        // The three requests are awaited one after another, so the spinner stops only after all of
        // them have finished.
        SetLoading(false);

        // Leave the loading panel and show the header.
        LoadingPanel.Visibility = Visibility.Collapsed;
        HeaderGrid.Visibility = Visibility.Visible;

        // For example, a reachable config with "enabled": false shows the explainer without the
        // banner, while a thrown config fetch shows it with the banner.
        if (configFailed || config is null || !P2PFormat.Bool(config["enabled"]))
        {
            ShowExplainer(unreachable: configFailed || config is null);
            return;
        }

        ShowTrading(book, trades, error);
    }

    /// <summary>Start or stop the refresh-icon spin.</summary>
    private void SetLoading(bool value)
    {
        // The spin is a 0→360° turn every second, repeated forever; passing null removes the
        // animation so the icon stops.
        loading = value;
        if (value)
            RefreshRotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        else
            RefreshRotate.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    // MARK: - Explainer

    /// <summary>The coming-soon explainer: header visible, tabs hidden, read-only steps.</summary>
    private void ShowExplainer(bool unreachable)
    {
        TradingPanel.Visibility = Visibility.Collapsed;
        ExplainerPanel.Visibility = Visibility.Visible;
        // The banner appears only when the config could not be obtained, not when P2P is merely
        // switched off.
        UnreachableBanner.Visibility = unreachable ? Visibility.Visible : Visibility.Collapsed;

        TitleText.Text = "P2P — Coming Soon";
        SubtitleText.Visibility = Visibility.Collapsed;

        // The tool row stays visible but inert.
        foreach (var button in new[] { PositionButton, OrdersButton, HistoryButton, BuyButton, SellButton, ConnectButton })
        {
            // The buttons stay visible but cannot take clicks or focus, so the toolbar keeps its
            // layout while doing nothing.
            button.Visibility = Visibility.Visible;
            button.IsHitTestVisible = false;
            button.Focusable = false;
            button.ToolTip = "Available when P2P opens";
            ToolTipService.SetShowOnDisabled(button, true);
        }

        // Live thresholds from the P2P config.
        var minText = P2PFormat.Num(config?["minAmountZALNEVIA"]) > 0
            ? P2PFormat.Str(config!["minAmountZALNEVIA"]) + " ZALNEVIA"
            : "a minimum amount";

        // Commission is read as basis points: 250 gives "2.5%" commission and a "97.5%" payout. A
        // zero or missing value falls back to the generic phrases.
        var bps = P2PFormat.Num(config?["commissionBps"]);
        var commissionText = bps > 0 ? $"{bps / 100.0}%" : "a commission";
        var payoutText = bps > 0 ? $"{100.0 - bps / 100.0}%" : "most of the sale";

        // Sell steps: lead with benefit — how it earns for the seller.
        SellSteps.ItemsSource = Steps(
            ("Pick a position.", new[] { " Your Release Pool positions show how much ZALNEVIA is still unsold." }),
            ("Set an amount and a price.", new[] { " List at least " + minText + " at the price you choose per ZALNEVIA. Your offer appears in the order book for everyone to see." }),
            ("Get paid when someone buys.", new[] { " You receive " + payoutText + " of the sale in ", "*xUSD", ", sent to your wallet automatically within about a minute. ZALNEVIA keeps " + commissionText + " as commission." }),
            ("Stay in control.", new[] { " Cancel an offer at any time, except for the part a buyer is already paying for. If the pool sells some of your coins while your offer is open, the offer shrinks to match, and any buyer is refunded the difference." }));

        // Buy steps: the xUSD payment.
        BuySteps.ItemsSource = Steps(
            ("Choose offers.", new[] { " Offers are listed cheapest first. You can also sort by how fast a position pays out." }),
            ("Pay in xUSD.", new[] { " You pay in xUSD on the ZALNEVIA network. Your wallet needs a little native ZALNEVIA for the network fee." }),
            ("Receive the coins.", new[] { " Once your payment is confirmed on the ZALNEVIA network, usually in under a minute, the ZALNEVIA are added to a Release Pool position in your name (category A)." }),
            ("Earn and resell.", new[] { " Bought ZALNEVIA earn from future pool sales like any other position, and you can list them on P2P again." }));
    }

    /// <summary>Builds the numbered explainer rows: a bold title followed by the text in one
    /// wrapped paragraph; parts starting with '*' are shown bold.</summary>
    private static List<UIElement> Steps(params (string Title, string[] Text)[] items)
    {
        var list = new List<UIElement>();
        // Both brushes come from application resources, so the rows follow the current theme.
        var secondary = (Brush)Application.Current.Resources["TextSecondaryBrush"];
        var bold = (Brush)Application.Current.Resources["TextPrimaryBrush"];

        for (var i = 0; i < items.Length; i++)
        {
            // Every row except the first is spaced 12 units below the one before it.
            var grid = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 0) };
            // A fixed 20-unit column holds the right-aligned step number; the text takes the
            // remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            grid.Children.Add(new TextBlock
            {
                Text = $"{i + 1}.",
                FontSize = 14,
                Foreground = secondary,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0),
                LineHeight = 14 * 1.55,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            });

            var paragraph = new TextBlock
            {
                FontSize = 14,
                Foreground = secondary,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 14 * 1.55,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            paragraph.Inlines.Add(new System.Windows.Documents.Run(items[i].Title) { FontWeight = FontWeights.Bold, Foreground = bold });
            foreach (var part in items[i].Text)
            {
                // The leading '*' is only a marker and is cut off by `part[1..]` before display.
                if (part.StartsWith('*'))
                    paragraph.Inlines.Add(new System.Windows.Documents.Run(part[1..]) { FontWeight = FontWeights.Bold, Foreground = bold });
                else
                    paragraph.Inlines.Add(new System.Windows.Documents.Run(part));
            }
            Grid.SetColumn(paragraph, 1);
            grid.Children.Add(paragraph);

            list.Add(grid);
        }
        return list;
    }

    // MARK: - Trading

    /// <summary>The order book and trading actions.</summary>
    private void ShowTrading(JsonObject? book, JsonObject? trades, string? error)
    {
        ExplainerPanel.Visibility = Visibility.Collapsed;
        TradingPanel.Visibility = Visibility.Visible;

        var address = session.P2p.SessionAddress;
        // `config` is non-null here because `Load` only calls this after ruling out a null or
        // disabled config.
        var buyingEnabled = P2PFormat.Bool(config!["buyingEnabled"]);

        TitleText.Text = "P2P";
        SubtitleText.Visibility = Visibility.Visible;
        SubtitleText.Text = "Release pool order book" + (address is null ? "" : " · " + P2PFormat.ShortAddr(address));

        // Undoes the inert state set by the explainer; Buy and Connect visibility is then set
        // separately below.
        foreach (var button in new[] { PositionButton, OrdersButton, HistoryButton, BuyButton, SellButton, ConnectButton })
        {
            button.IsHitTestVisible = true;
            button.Focusable = true;
            button.ToolTip = null;
        }

        BuyButton.Visibility = buyingEnabled ? Visibility.Visible : Visibility.Collapsed;

        // Connect lives on the dedicated connection page; this button only shows when not connected.
        ConnectButton.Visibility = address is null ? Visibility.Visible : Visibility.Collapsed;

        // The banner is the opposite of the Buy button: shown exactly when buying is off.
        BuyingSoonBanner.Visibility = buyingEnabled ? Visibility.Collapsed : Visibility.Visible;

        // A missing or non-array "asks" gives an empty list, and entries that are not objects are
        // dropped.
        var asks = (book?["asks"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // An error message takes priority over the empty-book note.
        if (error is not null)
        {
            ShowBookNote(error, isError: true);
        }
        else if (asks.Count == 0)
        {
            ShowBookNote("No offers yet. Be the first to list your position.", isError: false);
        }
        else
        {
            BookNote.Visibility = Visibility.Collapsed;
            BookTable.Visibility = Visibility.Visible;
            // Each row gets a bottom divider except the last. With 3 asks, rows 0 and 1 get a
            // 1-unit border and row 2 gets none.
            BookRows.ItemsSource = asks.Select((a, i) => new AskRow
            {
                Ask = a,
                BuyingEnabled = buyingEnabled,
                SessionAddress = address,
                RowBorder = new Thickness(0, 0, 0, i == asks.Count - 1 ? 0 : 1),
            }).ToList();
        }

        // Recent trades + 24h / 30d stats.
        var fills = (trades?["fills"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // The card shows if any one of these is present: a last price, at least one fill, or a
        // reference market price object.
        var hasTrades = trades is not null
            && (P2PFormat.Str(trades["lastPriceUsd"]).Length > 0 || fills.Count > 0 || trades["referenceMarketPrice"] is JsonObject);

        TradesCard.Visibility = hasTrades ? Visibility.Visible : Visibility.Collapsed;
        // Without trades, the gap and side column shrink to zero width so the order book fills the
        // page.
        SideGap.Width = new GridLength(hasTrades ? 16 : 0);
        SideColumn.Width = hasTrades ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

        if (hasTrades)
        {
            var lastPrice = P2PFormat.Str(trades!["lastPriceUsd"]);
            LastPriceText.Text = lastPrice.Length > 0 ? P2PFormat.Usd(trades["lastPriceUsd"], 6) : "—";

            var h24 = trades["h24"] as JsonObject;
            var d30 = trades["d30"] as JsonObject;
            Volume24Text.Text = P2PFormat.ZALNEVIA(h24?["volumeZALNEVIA"], 2);
            var vwap24 = P2PFormat.Num(h24?["vwapUsd"]);
            Vwap24Text.Text = vwap24 > 0 ? P2PFormat.Usd(vwap24, 6) : "—";
            Volume30Text.Text = P2PFormat.ZALNEVIA(d30?["volumeZALNEVIA"], 2);

            // At most 10 of the up to 20 fetched fills are listed.
            var shown = fills.Take(10).ToList();
            FillsPanel.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FillRows.ItemsSource = shown.Select((f, i) => new FillRow
            {
                Fill = f,
                RowBorder = new Thickness(0, 0, 0, i == shown.Count - 1 ? 0 : 1),
            }).ToList();
        }
    }

    private void ShowBookNote(string text, bool isError)
    {
        BookTable.Visibility = Visibility.Collapsed;
        BookNote.Visibility = Visibility.Visible;
        BookNote.Text = text;
        // The note style switches between the error and the normal look, using styles found
        // through resource lookup.
        BookNote.Style = (Style)FindResource(isError ? "P2pNoteError" : "P2pNote");
    }

    // MARK: - Actions

    /// <summary>The trading actions need a connected wallet: open the connection page
    /// first when not connected, otherwise go straight on.</summary>
    private void NeedConnect(Func<Control> page)
    {
        // The page factory runs only when a session exists, so the target page is never built for
        // a user who is not connected.
        session.Content.Navigate(session.P2p.HasSession ? page() : new P2PConnectPage(session));
    }

    /// <summary>Refetch everything unless a load is already running.</summary>
    private void OnRefresh(object? sender, RoutedEventArgs e)
    {
        // Clicks while a load is running are dropped, not queued.
        if (!loading) Load();
    }

    private void OnConnect(object? sender, RoutedEventArgs e)
    {
        // Unlike the other actions, this one always opens the connection page.
        session.Content.Navigate(new P2PConnectPage(session));
    }

    private void OnSell(object? sender, RoutedEventArgs e)
    {
        NeedConnect(() => new P2PSellPage(session, config!));
    }

    private void OnPosition(object? sender, RoutedEventArgs e)
    {
        NeedConnect(() => new P2PPositionPage(session));
    }

    private void OnOrders(object? sender, RoutedEventArgs e)
    {
        NeedConnect(() => new P2PMyOrdersPage(session));
    }

    private void OnHistory(object? sender, RoutedEventArgs e)
    {
        NeedConnect(() => new P2PHistoryPage(session));
    }

    private void OnBuy(object? sender, RoutedEventArgs e)
    {
        // When the sender's `DataContext` is an `AskRow`, that row's ask is passed on; otherwise
        // the Buy page gets null.
        NeedConnect(() => new P2PBuyPage(session, config!, ((sender as FrameworkElement)?.DataContext as AskRow)?.Ask));
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        // Back to the Release Pool area.
        session.NavigateArea?.Invoke("Release Pool");
    }

    /// <summary>One order-book row bound to XAML.</summary>
    public sealed class AskRow
    {
        /// <summary>
        /// The raw order-book entry; every display property reads its fields on demand.
        /// </summary>
        public required JsonObject Ask { get; init; }
        public required bool BuyingEnabled { get; init; }
        public required string? SessionAddress { get; init; }
        /// <summary>
        /// Bottom-border thickness chosen by the caller so the last row has no divider.
        /// </summary>
        public Thickness RowBorder { get; init; }

        public string Price => P2PFormat.Usd(Ask["priceUsd"], 6);
        /// <summary>
        /// Shows the fillable amount, not the listed amount, to four decimals.
        /// </summary>
        public string Amount => P2PFormat.ZALNEVIA(Ask["fillableZALNEVIA"], 4);
        public bool TooSmall => P2PFormat.Bool(Ask["tooSmall"]);
        public Visibility TooSmallVisibility => TooSmall ? Visibility.Visible : Visibility.Collapsed;

        public string Payout
        {
            get
            {
                // With both values present this gives "<ZALNEVIA amount> · <USD amount>". Without
                // "usd" the suffix is left out.
                var pay = Ask["estPayoutPerMonth"] as JsonObject;
                var zalnevia = pay?["zalnevia"];
                var usd = pay?["usd"];
                var usdText = usd is not null ? " · " + P2PFormat.Usd(usd, 2) : "";
                return P2PFormat.ZALNEVIA(zalnevia, 2) + usdText;
            }
        }

        /// <summary>
        /// A "sellerCategory" of 1 means A (green); any other value, including a missing one, means
        /// B (blue).
        /// </summary>
        private bool CategoryA => (int)P2PFormat.Num(Ask["sellerCategory"]) == 1;
        public string Category => CategoryA ? "A" : "B";
        public Brush CategoryFill => CategoryA ? P2PFormat.GreenFill : P2PFormat.BlueFill;
        public Brush CategoryText => CategoryA ? P2PFormat.GreenText : P2PFormat.BlueText;
        public string Seller => P2PFormat.ShortAddr(P2PFormat.Str(Ask["seller"]));
        public string Age => P2PFormat.TimeAgo(P2PFormat.Num(Ask["createdAt"]));
        public Visibility BuyVisibility => BuyingEnabled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A row can be bought when it is not flagged too small and the seller is not the connected
        /// wallet, compared case-insensitively. With no session, any offer that is not too small
        /// can be bought.
        /// </summary>
        public bool CanBuy => !TooSmall
            && (SessionAddress is null || !string.Equals(P2PFormat.Str(Ask["seller"]), SessionAddress, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One recent-trade row bound to XAML.</summary>
    public sealed class FillRow
    {
        public required JsonObject Fill { get; init; }
        public Thickness RowBorder { get; init; }

        /// <summary>
        /// "time" is passed as a number to `TimeAgo` to give a relative age.
        /// </summary>
        public string Time => P2PFormat.TimeAgo(P2PFormat.Num(Fill["time"]));
        public string Price => P2PFormat.Usd(Fill["priceUsd"], 6);
        public string Amount => P2PFormat.ZALNEVIA(Fill["amountZALNEVIA"], 4);
        /// <summary>
        /// Suspected wash trades are dimmed with the secondary brush and labelled as left out of
        /// the average.
        /// </summary>
        private bool Wash => P2PFormat.Bool(Fill["washSuspect"]);
        public string WashNote => Wash ? " · not counted in the average" : "";
        public Brush TextBrush => (Brush)Application.Current.Resources[Wash ? "TextSecondaryBrush" : "TextPrimaryBrush"];
    }
}
