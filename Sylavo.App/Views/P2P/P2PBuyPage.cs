/*
 * Lets a buyer pick sell offers from the P2P order book, reserve them as one payment, and then
 * send the xUSD transfer before a server deadline. On first load it fetches the config, the book
 * and the buyer's position, then builds OfferRow items whose Validate closures check typed amounts
 * against the book and the current minimum. Each amount change on a row calls RenderSummary, which
 * rebuilds the preview and enables or disables the reserve button. OnReserve creates the payment
 * on the server and records the previewed xUSD total as a cap. A one-second timer then redraws the
 * pay view until OnPay sends the transfer, reports its hash and navigates to the status page.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Network;

namespace Sylavo.App.Views.P2P;

public partial class P2PBuyPage : UserControl, IComponentConnector, IStyleConnector
{
    /// <summary>One offer the buyer can toggle into the payment.</summary>
    public sealed class OfferRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The raw server JSON for this offer; every display property below reads from it again on
        /// each get.
        /// </summary>
        public required JsonObject Ask { get; init; }
        public required bool Mine { get; init; }

        /// <summary>Whether a typed amount clears the minimum and keeps the remainder saleable.</summary>
        public required Func<string, bool> Validate { get; init; }
        /// <summary>
        /// Called on every Amount set, including the sets made by the page itself in BuildOffers
        /// and OnToggle; the page wires it to RenderSummary.
        /// </summary>
        public required Action Changed { get; init; }

        private bool picked;
        /// <summary>
        /// Starts empty, so Valid is false until an amount is filled in.
        /// </summary>
        private string amount = "";

        /// <summary>
        /// The page leaves the bottom border off the last row only.
        /// </summary>
        public Thickness RowBorder { get; init; }
        public string OrderUuid => P2PFormat.Str(Ask["orderUuid"]);
        public string PriceUsd => P2PFormat.Str(Ask["priceUsd"]);
        public string Price => P2PFormat.Usd(Ask["priceUsd"], 6);
        public string Available => P2PFormat.ZALNEVIA(Ask["fillableZALNEVIA"], 4);
        public string Yours => Mine ? " (yours)" : "";
        /// <summary>
        /// Own offers and offers the server flags as tooSmall cannot be preselected by BuildOffers.
        /// </summary>
        public bool Pickable => !Mine && !P2PFormat.Bool(Ask["tooSmall"]);
        /// <summary>
        /// Only a sellerCategory of exactly 1 shows as A; any other value shows as B.
        /// </summary>
        private bool CategoryA => (int)P2PFormat.Num(Ask["sellerCategory"]) == 1;
        public string Category => CategoryA ? "A" : "B";
        public Brush CategoryFill => CategoryA ? P2PFormat.GreenFill : P2PFormat.BlueFill;
        public Brush CategoryText => CategoryA ? P2PFormat.GreenText : P2PFormat.BlueText;
        public string Seller => P2PFormat.ShortAddr(P2PFormat.Str(Ask["seller"]));

        public bool Picked
        {
            get => picked;
            // The dependent properties are computed from picked, so each must be announced or the
            // bindings keep stale values; this setter does not call Changed, so callers refresh
            // the summary themselves.
            set { picked = value; Notify(nameof(Picked)); Notify(nameof(RowBackground)); Notify(nameof(InputVisibility)); Notify(nameof(DashVisibility)); Notify(nameof(InputBorder)); }
        }

        public string Amount
        {
            get => amount;
            // InputBorder is announced because a new amount can change validity; Changed runs last
            // so the summary sees the stored value.
            set { amount = value; Notify(nameof(Amount)); Notify(nameof(InputBorder)); Changed(); }
        }

        /// <summary>The amount's valid range is checked against the bounds the server sent the buyer.</summary>
        public bool Valid => Validate(amount);

        public Brush RowBackground =>
            picked ? (System.Windows.Media.Brush)Application.Current.Resources["OrangeSoftBrush"] : System.Windows.Media.Brushes.Transparent;

        public System.Windows.Visibility InputVisibility => picked ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility DashVisibility => picked ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        /// <summary>
        /// The error border shows only while the row is picked and its amount fails Validate; rows
        /// that are not picked never show it.
        /// </summary>
        public Brush InputBorder =>
            picked && !Valid
                ? (System.Windows.Media.Brush)Application.Current.Resources["RedBrush"]
                : (System.Windows.Media.Brush)Application.Current.Resources["GlassBorderBrush"];

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    private readonly AppSession session;
    /// <summary>
    /// Ticks each second to redraw the pay view; it is started after a reservation and stopped on
    /// unload, on expiry and after a successful payment.
    /// </summary>
    private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// An offer handed in from another page, picked on the first build if no earlier picks are
    /// kept.
    /// </summary>
    private readonly JsonObject? preselect;

    private JsonObject? config;
    /// <summary>
    /// Kept as a string and read on each validation, so a later Load changes the rule for existing
    /// rows too.
    /// </summary>
    private string minAmount = "0";
    private JsonObject? book;
    private List<OfferRow> offers = [];
    /// <summary>
    /// Null until the position loads; only an explicit false closes the page.
    /// </summary>
    private bool? canBuy;
    /// <summary>
    /// Null until LoadBalances succeeds; the summary and pay checks treat null as enough funds and
    /// gas.
    /// </summary>
    private (BigInteger Xusd, BigInteger Zalnevia)? balances;
    /// <summary>
    /// The server's reservation; while it is non-null, RenderPay draws the pay view and the Loaded
    /// handler restarts the timer.
    /// </summary>
    private JsonObject? created;
    /// <summary>
    /// The preview's xUSD total at the moment of reserving, later passed to PayAsync beside the
    /// server's grossWei.
    /// </summary>
    private BigInteger createdMaxGross;
    private bool busy;
    /// <summary>
    /// Loaded can fire again when the page is shown anew, so the first-time fetch runs once.
    /// </summary>
    private bool started;

    public P2PBuyPage(AppSession session, JsonObject? config, JsonObject? ask)
    {
        InitializeComponent();
        this.session = session;
        this.config = config;
        preselect = ask;
        countdown.Tick += (_, _) => RenderPay();
        Unloaded += (_, _) => countdown.Stop();
        Loaded += (_, _) =>
        {
            // On a later Loaded, only an existing reservation's countdown is resumed; nothing is
            // fetched again.
            if (started)
            {
                if (created != null) { countdown.Start(); RenderPay(); }
                return;
            }
            started = true;
            Load();
            LoadBalances();
        };
    }

    /// <summary>
    /// A config value that casts to zero or less falls back to 5 legs.
    /// </summary>
    private int MaxLegs => Math.Max(1, (int)P2PFormat.Num(config?["maxLegsPerPayment"]) is > 0 and var n ? n : 5);
    /// <summary>
    /// A zero commission falls back to 2000 basis points; any other value, negative included, is
    /// used as is.
    /// </summary>
    private int CommissionBps => (int)P2PFormat.Num(config?["commissionBps"]) is 0 ? 2000 : (int)P2PFormat.Num(config?["commissionBps"]);
    private string FeePayer => P2PFormat.Str(config?["feePayer"]) is { Length: > 0 } payer ? payer : "SELLER";
    private string XusdRate => P2PFormat.Str(config?["xusdUsdRate"]) is { Length: > 0 } rate ? rate : "1";

    // ── load ─────────────────────────────────────────────────────────

    private async void Load()
    {
        if (!session.P2p.HasSession)
        {
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }

        ShowView("loading");
        try
        {
            // The three requests run one after another; if one fails, the earlier assignments stay
            // and the later ones are skipped.
            config = (await session.P2p.ConfigAsync()) as JsonObject;
            book = (await session.P2p.OrderBookAsync()) as JsonObject;
            var position = (await session.P2p.PositionAsync()) as JsonObject;
            // Only a JSON true literal counts; a string "true" leaves canBuy false.
            canBuy = position?["canBuy"] is { } cb && cb.GetValueKind() == System.Text.Json.JsonValueKind.True;

            var serverMin = P2PFormat.Str(position?["minAmountZALNEVIA"]);
            var configMin = P2PFormat.Str(config?["minAmountZALNEVIA"]);
            // Position minimum first, then config minimum, then "0"; e.g. an empty position value
            // with config "5" gives "5".
            minAmount = serverMin.Length > 0 ? serverMin : configMin.Length > 0 ? configMin : "0";
        }
        catch (P2pException caught) when (caught.IsAuthError)
        {
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }
        catch (Exception caught)
        {
            // Other errors show as a notice but still fall through to build whatever was loaded; a
            // null book yields an empty list.
            ShowSelectNotice(caught.Message);
        }
        BuildOffers();
        ShowView("select");
    }

    private async void LoadBalances()
    {
        var address = session.P2p.SessionAddress;
        // Without a session address, balances stay null and the checks that depend on them pass.
        if (address == null) return;
        try
        {
            // Always the pinned chain; if it is missing from the registry, First throws and the
            // catch below swallows it.
            var rpc = ChainRegistry.EvmChains.First(c => c.ChainId == P2pPayment.PinnedChainId).Rpc;
            var evm = new EvmClient(new Uri(rpc), P2pPayment.PinnedChainId, Http.Client);
            var xusd = await evm.TokenBalanceAsync(P2pPayment.PinnedXusd, address);
            // The native balance is what the gas checks compare against zero.
            var zalnevia = await evm.BalanceAsync(address);
            // Set only after both reads succeed, so a partial result is never shown.
            balances = (xusd, zalnevia);
            RenderSummary();
            RenderPay();
        }
        catch
        {
            // Shown as "…" until it loads; the Pay button stays available.
        }
    }

    private void BuildOffers()
    {
        var address = session.P2p.SessionAddress;
        // Picked offers keep their amounts across a reload; otherwise an offer chosen elsewhere is preselected.
        var kept = offers.Where(o => o.Picked).ToDictionary(o => o.OrderUuid, o => o.Amount);

        // A missing or non-array asks value gives no rows, and entries that are not objects are
        // dropped.
        var asks = (book?["asks"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // The rows are rebuilt each time; each Validate closure captures its own ask.
        offers = asks.Select((a, i) => new OfferRow
        {
            Ask = a,
            Mine = address != null && string.Equals(P2PFormat.Str(a["seller"]), address, StringComparison.OrdinalIgnoreCase),
            Validate = AmountValidFor(a),
            Changed = RenderSummary,
            RowBorder = new Thickness(0, 0, 0, i == asks.Count - 1 ? 0 : 1)
        }).ToList();

        foreach (var offer in offers)
        {
            if (kept.TryGetValue(offer.OrderUuid, out var keptAmount))
            {
                // Picked is set before Amount, so Changed runs with the row already counted as
                // picked.
                offer.Picked = true;
                offer.Amount = keptAmount;
            }
        }

        // The preselect applies only when nothing was kept, so the buyer's own picks win after a
        // reload.
        if (preselect != null && kept.Count == 0)
        {
            var match = offers.FirstOrDefault(o => o.OrderUuid == P2PFormat.Str(preselect["orderUuid"]));
            if (match is { Pickable: true })
            {
                match.Picked = true;
                // A preselected offer starts at its full fillable amount with trailing zeros
                // trimmed; no match, or an own or too-small offer, leaves nothing picked.
                match.Amount = P2PFormat.TrimZeros(P2PFormat.Str(match.Ask["fillableZALNEVIA"]));
            }
        }

        OfferRows.ItemsSource = offers;
        NoOffersNote.Visibility = offers.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        OffersTable.Visibility = offers.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        var limit = book?["bookLimit"] as JsonObject;
        var queued = (int)P2PFormat.Num(limit?["queuedOrders"]);
        QueueNote.Visibility = queued > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (queued > 0)
        {
            var one = queued == 1;
            // With queued = 1 the text reads "1 more sell order (…) is waiting"; larger counts
            // switch to the plural.
            QueueNote.Text = $"{queued} more sell {(one ? "order" : "orders")} ({P2PFormat.ZALNEVIA(limit!["queuedZALNEVIA"], 4)}) {(one ? "is" : "are")} waiting in the queue. They appear here as room opens in the order book.";
        }
        RenderSummary();
    }

    private void ShowView(string view)
    {
        // Every panel is hidden first, so exactly one view is revealed below.
        var buyingOpen = P2PFormat.Bool(config?["buyingEnabled"]);
        MessageCard.Visibility = SelectPanel.Visibility = PayHost.Visibility = System.Windows.Visibility.Collapsed;
        LoadingNote.Visibility = ClosedBanner.Visibility = System.Windows.Visibility.Collapsed;

        // The loading view shows even when buying is closed.
        if (view == "loading")
        {
            MessageCard.Visibility = LoadingNote.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        // The closed banner takes precedence over both select and pay; a canBuy that is still null
        // does not close the page.
        if (!buyingOpen || canBuy is false)
        {
            MessageCard.Visibility = ClosedBanner.Visibility = System.Windows.Visibility.Visible;
            ClosedText.Inlines.Clear();
            if (!buyingOpen)
            {
                ClosedText.Inlines.Add(new Run("Buying opens soon.") { FontWeight = FontWeights.Bold, Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextPrimaryBrush"] });
                ClosedText.Inlines.Add(new Run(" You can already list and cancel sell orders."));
            }
            else
            {
                ClosedText.Inlines.Add(new Run("Buying is open to a first group of addresses for now."));
            }
            return;
        }

        if (view == "pay")
        {
            PayHost.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        SelectPanel.Visibility = System.Windows.Visibility.Visible;
    }

    private static bool DecimalsOk(string v, int max)
    {
        var dot = v.IndexOf('.');
        // Counts the digits after the first dot: "1.2345" with max 4 passes and "1.23456" fails; a
        // value with no dot always passes.
        return dot < 0 || v.Length - dot - 1 <= max;
    }

    /// <summary>
    /// Works in doubles with a 1e-12 tolerance; e.g. fillable 10 and minimum 2: 10 and 8 pass, 9
    /// fails because the remainder of 1 is below the minimum, and 1 fails because it is below the
    /// minimum.
    /// </summary>
    private Func<string, bool> AmountValidFor(JsonObject ask) => amount =>
    {
        // Parsed with the invariant culture, so a comma decimal separator fails, as does an empty
        // string.
        if (!double.TryParse(amount, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value)) return false;
        var fillable = P2PFormat.Num(ask["fillableZALNEVIA"]);
        var minimum = P2PFormat.Num(minAmount);
        if (value < minimum || value > fillable + 1e-12 || !DecimalsOk(amount, P2pMath.AmountDecimals)) return false;
        var remainder = fillable - value;
        return remainder <= 1e-12 || remainder >= minimum;
    };

    // ── toggle & summary ─────────────────────────────────────────────

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries its row; any other sender is ignored.
        if (((FrameworkElement)sender).Tag is not OfferRow offer) return;
        if (!offer.Picked)
        {
            // The cap applies only when picking; the check box is unticked by hand because Picked
            // never became true.
            if (offers.Count(o => o.Picked) >= MaxLegs)
            {
                ShowSelectNotice($"You can buy up to {MaxLegs} offers in one payment.");
                ((CheckBox)sender).IsChecked = false;
                return;
            }
            offer.Picked = true;
            // Picking starts with the full fillable amount; this Amount set already calls the
            // summary through Changed.
            offer.Amount = P2PFormat.TrimZeros(P2PFormat.Str(offer.Ask["fillableZALNEVIA"]));
        }
        else
        {
            offer.Picked = false;
        }
        // Needed for unpicking, since the Picked setter alone does not call Changed.
        RenderSummary();
    }

    /// <summary>What the payment adds up to for the offers currently toggled on, or null while invalid.</summary>
    private (BigInteger Usd, BigInteger Xusd, double Zalnevia)? Preview()
    {
        var picked = offers.Where(o => o.Picked).ToList();
        // Null disables reserving; this happens with no config, with nothing picked, or when any
        // picked row is invalid.
        if (config == null || picked.Count == 0 || !picked.All(p => p.Valid)) return null;
        try
        {
            // Each leg's gross in wei comes from P2pMath.LegOf with the page's commission, fee
            // payer and rate, and the legs are summed.
            var usd = picked.Aggregate(BigInteger.Zero, (sum, p) => sum + P2pMath.LegOf(p.PriceUsd, p.Amount, CommissionBps, FeePayer, XusdRate).GrossWei);
            // The summed gross goes in as a single element with the largest tag below
            // PaymentTagModulus; the result is what gets compared with the balance and kept as the
            // cap.
            var xusd = P2pMath.PaymentGrossWei([usd], P2pMath.PaymentTagModulus - 1);
            // A double total used for display only.
            var zalnevia = picked.Sum(p => P2PFormat.Num(p.Amount));
            return (usd, xusd, zalnevia);
        }
        catch
        {
            // Any failure in the payment math disables reserving instead of surfacing an error.
            return null;
        }
    }

    private void RenderSummary()
    {
        // Returns early while the named elements are not yet connected.
        if (SummaryCard == null) return;
        var picked = offers.Count(o => o.Picked);
        OffersTitle.Text = picked > 0 ? $"Offers · {picked}/{MaxLegs} picked" : "Offers";
        SummaryCard.Visibility = picked > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        var preview = Preview();
        SumBuy.Text = preview is { } p ? P2PFormat.ZALNEVIA(p.Zalnevia, 4) : "—";
        SumPay.Text = preview is { } q ? P2pMath.FormatWei(q.Usd, 2) + " xUSD" : "—";
        SumBalance.Text = balances is { } b ? P2pMath.FormatWei(b.Xusd, 2) + " xUSD" : "…";

        // A missing balance or preview counts as enough, so no banner shows before the data
        // arrives.
        var hasXusd = balances == null || preview == null || balances.Value.Xusd >= preview.Value.Xusd;
        var hasGas = balances == null || balances.Value.Zalnevia > 0;
        NoXusdBanner.Visibility = hasXusd ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        NoGasBanner.Visibility = hasGas ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // Reserving needs a valid preview, no request in flight, enough xUSD and some gas.
        ReserveButton.IsEnabled = preview != null && !busy && hasXusd && hasGas;
        ReserveButton.Margin = new Thickness(0, SelectNotice.Visibility == System.Windows.Visibility.Visible ? 8 : 0, 0, 0);
    }

    private void ShowSelectNotice(string? text)
    {
        SelectNotice.Visibility = text == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SelectNoticeText.Text = text ?? "";
        RenderSummary();
    }

    // ── reserve ──────────────────────────────────────────────────────

    private async void OnReserve(object sender, RoutedEventArgs e)
    {
        // The preview is recomputed at click time, so edits made since the last render are
        // included.
        var preview = Preview();
        if (config == null || preview == null || busy) return;
        ShowSelectNotice(null);
        busy = true;
        ReserveSpinner.Visibility = System.Windows.Visibility.Visible;
        ReserveLabel.Text = "Reserving…";
        RenderSummary();
        try
        {
            // Config terms version first, then the version the session accepted, then "1".
            var termsVersion = P2PFormat.Str(config["termsVersion"]) is { Length: > 0 } version ? version : session.P2p.AcceptedTermsVersion ?? "1";
            // Each leg sends the typed amount and the raw price string that the preview used.
            var legs = offers.Where(o => o.Picked).Select(o => new P2pClient.PaymentLeg(o.OrderUuid, o.Amount, o.PriceUsd)).ToList();
            // A null or non-object reply is turned into a P2pException so that it reaches the
            // generic handler below.
            created = (await session.P2p.CreatePaymentAsync(legs, termsVersion, CommissionBps, FeePayer, XusdRate)) as JsonObject ?? throw new P2pException("Could not reserve the offers.");
            // The cap comes from the local preview, not from the server's reply.
            createdMaxGross = preview.Value.Xusd;
            ShowView("pay");
            countdown.Start();
            RenderPay();
        }
        catch (P2pException caught) when (caught.IsAuthError)
        {
            session.Content.Replace(new P2PConnectPage(session));
        }
        catch (Exception caught)
        {
            ShowSelectNotice(BuyErrorText(caught));
            // Load shows the loading view, then the select view; BuildOffers keeps the picks by
            // order id.
            Load(); // the book changed — refresh it
        }
        finally
        {
            // Runs after success too, so the label is reset even though the pay view is showing.
            busy = false;
            ReserveSpinner.Visibility = System.Windows.Visibility.Collapsed;
            ReserveLabel.Text = "Sign & reserve";
            RenderSummary();
        }
    }

    /// <summary>
    /// Server codes map to fixed texts; an unknown code or any other exception shows the raw
    /// message.
    /// </summary>
    private string BuyErrorText(Exception error) => (error as P2pException)?.Code switch
    {
        "NO_LIQUIDITY" => "An offer no longer has enough ZALNEVIA. The book was refreshed.",
        "PRICE_CHANGED" => "An offer's price changed. Review again.",
        "PRICE_BELOW_MINIMUM" => "An offer is below the minimum price of $" + P2PFormat.Str(config?["minPriceUsd"]) + " per ZALNEVIA and can no longer be bought. Refresh the book.",
        "SELF_TRADE" => "You cannot buy your own offer.",
        "BELOW_MINIMUM" => "Buy at least " + P2PFormat.ZALNEVIA(P2PFormat.Num(minAmount), 4) + " of an offer, or all of it.",
        "REMAINDER_TOO_SMALL" => "Buy all of an offer, or leave at least the minimum.",
        "INSUFFICIENT_XUSD" => "Your xUSD balance does not cover this payment.",
        "NO_GAS" => "Your account needs a little ZALNEVIA for the network fee.",
        "INTENT_LIMIT" => "You already have a payment in progress. Finish or let it expire first.",
        "OVER_MAX_GROSS" => "The total moved above what you approved. Review again.",
        _ => error.Message
    };

    // ── pay (created) ────────────────────────────────────────────────

    private long SecondsLeft => created == null ? 0 : Math.Max(0, (long)P2PFormat.Num(created["expiresAt"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    private void RenderPay()
    {
        // Before a reservation or while the elements are not yet connected there is nothing to
        // draw.
        if (created == null || PayCard == null) return;
        var left = SecondsLeft;
        // e.g. 45 seconds left is little, 0 is expired; 75 seconds left is neither and displays as
        // 1:15.
        var little = left > 0 && left < 60;
        var expired = left <= 0;
        var hasGas = balances == null || balances.Value.Zalnevia > 0;

        PayTo.Text = P2PFormat.ShortAddr(P2PFormat.Str(created["payTo"]));
        PayAmount.Text = P2PFormat.Wei(created["grossWei"], 2) + " xUSD";
        PayBuy.Text = P2PFormat.ZALNEVIA((created["resultingPosition"] as JsonObject)?["boughtZALNEVIA"], 4);
        PayCommission.Text = P2PFormat.Wei(created["commissionWei"], 2) + " xUSD";
        PayTimeLeft.Text = expired ? "expired" : $"{left / 60}:{left % 60:00}";
        PayTimeLeft.Style = (Style)FindResource(little || expired ? "P2pFieldError" : "P2pPreviewValue");
        if (little || expired) { PayTimeLeft.Margin = new Thickness(0); PayTimeLeft.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; PayTimeLeft.VerticalAlignment = System.Windows.VerticalAlignment.Center; }

        ExpiredBanner.Visibility = expired ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LittleTimeBanner.Visibility = little ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PayNoGasBanner.Visibility = hasGas ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        PayCancel.IsEnabled = !busy;
        PayButton.IsEnabled = !busy && !expired;
        PaySpinner.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PayCartIcon.Visibility = busy ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        PayLabel.Text = busy ? "Paying…" : "Pay " + P2PFormat.Wei(created["grossWei"], 2) + " xUSD";

        // Expiry stops the timer; a later Loaded restarts it, but the next tick stops it again.
        if (expired) countdown.Stop();
    }

    private async void OnPay(object sender, RoutedEventArgs e)
    {
        // The wallet is read before the guard; its checks run inside the try so that failures
        // reach PayNotice.
        var wallet = session.Active;
        if (created == null || busy) return;
        PayNotice.Visibility = System.Windows.Visibility.Collapsed;
        busy = true;
        RenderPay();
        try
        {
            if (wallet == null || string.IsNullOrEmpty(wallet.PrivateKey)) throw new P2pException("No active wallet to pay.");
            var paymentUuid = P2PFormat.Str(created["paymentUuid"]);
            var walletPayTo = P2PFormat.Str(created["payTo"]);
            // Fallbacks: the pinned token, the pinned chain when chainId is 0, and a gross of 0
            // when grossWei is empty.
            var token = P2PFormat.Str(created["token"]) is { Length: > 0 } t ? t : P2pPayment.PinnedXusd;
            var chainId = (int)P2PFormat.Num(created["chainId"]) == 0 ? P2pPayment.PinnedChainId : (int)P2PFormat.Num(created["chainId"]);
            var grossWei = BigInteger.Parse(P2PFormat.Str(created["grossWei"]) is { Length: > 0 } g ? g : "0");
            // The config payTo is preferred and the server's reply is used otherwise; PayAsync
            // receives both values.
            var registryPayTo = P2PFormat.Str(config?["payTo"]) is { Length: > 0 } reg ? reg : walletPayTo;
            // The RPC endpoint always comes from the pinned chain, whatever chainId the server
            // returned.
            var rpc = ChainRegistry.EvmChains.First(ch => ch.ChainId == P2pPayment.PinnedChainId).Rpc;

            var payments = new P2pPayment(session.Storage);
            var transactionHash = await payments.PayAsync(paymentUuid, wallet.PublicKey, wallet.PrivateKey!, walletPayTo, token, chainId, grossWei, createdMaxGross, registryPayTo, rpc);
            // If reporting the hash fails after the transfer was sent, the error shows in
            // PayNotice and the reservation stays on screen.
            await session.P2p.SubmitPaymentAsync(paymentUuid, transactionHash);

            countdown.Stop();
            session.Content.Replace(new P2PPaymentStatusPage(session, paymentUuid));
        }
        catch (P2pException caught) when (caught.IsAuthError)
        {
            session.Content.Replace(new P2PConnectPage(session));
        }
        catch (Exception caught)
        {
            // An empty exception message falls back to a generic text.
            PayNoticeText.Text = caught.Message.Length > 0 ? caught.Message : "The payment could not be sent.";
            PayNotice.Visibility = System.Windows.Visibility.Visible;
        }
        finally
        {
            busy = false;
            RenderPay();
        }
    }

    /// <summary>
    /// Leaves through the session's navigation history.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
