/*
 * Shows the signed-in account's release-pool positions and pool credits, and lets the user request
 * a USDT claim of those credits. Load fetches the position reply from the P2P service and sends
 * the user to the connect page when there is no session or the service reports an auth error.
 * Render splits the reply into the claim card, driven by the credits object kept in a field, and a
 * grid of position cards. RenderClaim rebuilds the claim controls from credits and the claimBusy
 * flag, so it must run after either one changes. OnClaim sets claimBusy, submits the claim, shows
 * a notice and reloads on success.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

public partial class P2PPositionPage : System.Windows.Controls.UserControl
{
    private readonly AppSession session;
    /// <summary>
    /// True while a fetch is in flight; OnRefresh checks it so a second refresh click does not
    /// start an overlapping load.
    /// </summary>
    private bool loading;
    private bool claimBusy;
    /// <summary>
    /// The "credits" object from the last reply; null hides the claim card and turns RenderClaim
    /// and OnClaim into no-ops.
    /// </summary>
    private JsonObject? credits;

    public P2PPositionPage(AppSession session)
    {
        this.session = session;
        InitializeComponent();
        // Loaded can fire again when the page is shown again, and each time it refetches.
        Loaded += (_, _) => Load();
    }

    private async void Load()
    {
        if (!session.P2p.HasSession)
        {
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }
        SetLoading(true);
        JsonObject? data = null;
        string? error = null;
        // A reply that is not a JSON object becomes null, and Render then shows the "no position"
        // message instead of failing.
        try { data = await session.P2p.PositionAsync() as JsonObject; }
        catch (P2pException e) when (e.IsAuthError) { session.Content.Replace(new P2PConnectPage(session)); return; }
        catch (Exception e) { error = e.Message; }
        finally { SetLoading(false); }
        Render(data, error);
    }

    private void SetLoading(bool value)
    {
        loading = value;
        // Passing null instead of an animation removes the running spin, which stops the refresh
        // icon.
        RefreshRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            value ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
        if (value)
        {
            LoadingNote.Visibility = Visibility.Visible;
            // Render decides which of these to show again. ClaimNotice is left alone here, so a
            // claim notice stays visible through the reload that follows a successful claim.
            MessageCard.Visibility = PositionGrid.Visibility = ClaimCard.Visibility = Visibility.Collapsed;
        }
    }

    private void Render(JsonObject? data, string? error)
    {
        LoadingNote.Visibility = Visibility.Collapsed;
        AddressText.Text = data == null ? "" : P2PFormat.ShortAddr(P2PFormat.Str(data["address"]));
        if (error != null)
        {
            MessageCard.Visibility = Visibility.Visible;
            MessageText.Text = error;
            MessageText.Style = (Style)FindResource("P2pNoteError");
            return;
        }
        credits = data?["credits"] as JsonObject;
        // RenderClaim is called even when credits is null, and it returns at once in that case.
        ClaimCard.Visibility = credits == null ? Visibility.Collapsed : Visibility.Visible;
        RenderClaim();
        // Entries in "positions" that are not objects are dropped, and a missing array counts as
        // empty.
        var positions = (data?["positions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (positions.Count == 0)
        {
            MessageCard.Visibility = Visibility.Visible;
            MessageText.Text = "This account has no release-pool position.";
            MessageText.Style = (Style)FindResource("P2pNote");
            PositionGrid.Visibility = Visibility.Collapsed;
            return;
        }
        MessageCard.Visibility = Visibility.Collapsed;
        PositionGrid.Visibility = Visibility.Visible;
        PositionGrid.ItemsSource = positions.Select(p => new PositionCard { Row = p }).ToList();
        // This is deferred to Loaded priority so that the items panel exists; before it is
        // generated, FindPanel finds nothing.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, UpdateColumns);
    }

    private void OnGridSize(object sender, SizeChangedEventArgs e) => UpdateColumns();

    private void UpdateColumns()
    {
        var panel = FindPanel(PositionGrid);
        // With a width of 900, 900 / 296 gives 3.04, so there are 3 columns. With a width of 200
        // the result is 0, which is clamped to 1.
        if (panel != null) panel.Columns = Math.Max(1, (int)Math.Floor(PositionGrid.ActualWidth / 296.0));
    }

    /// <summary>
    /// Depth-first search that returns the first UniformGrid found below root, or null.
    /// </summary>
    private static System.Windows.Controls.Primitives.UniformGrid? FindPanel(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.Primitives.UniformGrid u) return u;
            if (FindPanel(child) is { } found) return found;
        }
        return null;
    }

    private void RenderClaim()
    {
        if (credits == null) return;
        var claimable = P2PFormat.Num(credits["usdtClaimableUsd"]);
        var minimum = P2PFormat.Num(credits["minimumClaimUsd"]);
        var inProgress = P2PFormat.Bool(credits["claimInProgress"]);
        // A missing or non-numeric wei string counts as zero, which hides the on-the-way row.
        var onTheWay = BigInteger.TryParse(P2PFormat.Str(credits["xusdPayoutsOnTheWayWei"]), out var w) ? w : BigInteger.Zero;
        var below = claimable < minimum;
        ClaimableText.Text = P2PFormat.Usd(credits["usdtClaimableUsd"], 2);
        MinimumText.Text = P2PFormat.Usd(credits["minimumClaimUsd"], 2);
        OnTheWayRow.Visibility = onTheWay > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnTheWayText.Text = P2pMath.FormatWei(onTheWay, 2) + " xUSD";
        // With claimable 4.5 and minimum 5, below is true: the button is disabled and the label
        // names the minimum. A zero balance with a zero minimum also disables the button, yet the
        // label still reads "Claim rewards".
        ClaimButton.IsEnabled = !claimBusy && !inProgress && !below && !(claimable <= 0);
        ClaimSpinner.Visibility = claimBusy ? Visibility.Visible : Visibility.Collapsed;
        // An in-progress claim takes precedence over the below-minimum label.
        ClaimLabel.Text = inProgress ? "Claim in progress…"
            : below ? "Below the " + P2PFormat.Usd(credits["minimumClaimUsd"], 2) + " minimum"
            : "Claim rewards";
    }

    private void ShowClaimNotice(bool ok, string text)
    {
        ClaimNotice.Style = (Style)FindResource(ok ? "P2pNoticeOk" : "P2pNoticeError");
        ClaimNoticeIcon.Kind = ok ? "circle-check" : "triangle-alert";
        ClaimNoticeText.Text = text;
        ClaimNotice.Visibility = Visibility.Visible;
    }

    private async void OnClaim(object sender, RoutedEventArgs e)
    {
        if (credits == null) return;
        ClaimNotice.Visibility = Visibility.Collapsed;
        claimBusy = true;
        // Redrawing here disables the button and shows the spinner before the await, which blocks
        // a second click while the request runs.
        RenderClaim();
        try
        {
            var result = await session.P2p.ClaimPoolCreditsAsync("USDT") as JsonObject;
            ShowClaimNotice(true, "Claim requested: " + P2PFormat.Usd(result?["totalUsd"], 2) + " in USDT. It is paid with the next payout.");
            // Cleared before Load so the reloaded card is not drawn as busy. The finally block
            // clears it again for the failure paths.
            claimBusy = false;
            Load();
        }
        catch (P2pException ex) when (ex.Code == "BELOW_MIN_CLAIM")
        {
            // The amounts come from the credits of the last load, not from the failed request.
            ShowClaimNotice(false, $"Claims start at {P2PFormat.Usd(credits["minimumClaimUsd"], 2)} (you have {P2PFormat.Usd(credits["usdtClaimableUsd"], 2)}).");
        }
        catch (P2pException ex) when (ex.Code == "CLAIM_IN_PROGRESS")
        {
            ShowClaimNotice(false, "Your previous claim is still being paid.");
        }
        catch (Exception ex) { ShowClaimNotice(false, ex.Message); }
        finally
        {
            claimBusy = false;
            RenderClaim();
        }
    }

    private void OnRefresh(object sender, RoutedEventArgs e) { if (!loading) Load(); }
    private void OnSell(object sender, RoutedEventArgs e) => session.Content.Navigate(new P2PSellPage(session, null));
    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    /// <summary>
    /// One label/value line on a position card, with its text brush and top margin.
    /// </summary>
    public sealed record KeyValue(string Key, string Value, System.Windows.Media.Brush Brush, System.Windows.Thickness Margin);

    /// <summary>One position, as a card: status header + a grid of figures.</summary>
    public sealed class PositionCard
    {
        public required JsonObject Row { get; init; }

        /// <summary>
        /// A category value of 1 shows as Category A, and any other value shows as Category B.
        /// </summary>
        private bool CategoryA => (int)P2PFormat.Num(Row["category"]) == 1;

        public string CategoryLabel => "Category " + (CategoryA ? "A" : "B");
        public System.Windows.Media.Brush CategoryFill => CategoryA ? P2PFormat.GreenFill : P2PFormat.BlueFill;
        public System.Windows.Media.Brush CategoryText => CategoryA ? P2PFormat.GreenText : P2PFormat.BlueText;
        public string PhaseLabel => "Phase " + P2PFormat.Str(Row["phase"]);

        public List<KeyValue> Rows
        {
            get
            {
                var primary = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"];
                var payout = Row["estPayoutPerMonth"] as JsonObject;
                var payoutUsd = P2PFormat.Num(payout?["usd"]);
                // Green marks the row drawn in the green text brush, which is only "Free to list".
                // The payout row adds the USD figure only when it is non-zero.
                var rows = new (string Key, string Value, bool Green)[]
                {
                    ("Staked", P2PFormat.ZALNEVIA(Row["stakedZALNEVIA"], 4), false),
                    ("Unsold", P2PFormat.ZALNEVIA(Row["unsoldZALNEVIA"], 4), false),
                    ("Sold by pool", P2PFormat.ZALNEVIA(Row["soldByPoolZALNEVIA"], 4), false),
                    ("Sold through P2P", P2PFormat.ZALNEVIA(Row["soldP2PL1X"], 4), false),
                    ("Bought through P2P", P2PFormat.ZALNEVIA(Row["boughtP2PL1X"], 4), false),
                    ("Listed", P2PFormat.ZALNEVIA(Row["listedOpenZALNEVIA"], 4), false),
                    ("Free to list", P2PFormat.ZALNEVIA(Row["freeToListZALNEVIA"], 4), true),
                    ("Units / 1,000 ZALNEVIA", P2PFormat.Num(Row["unitsPer1000"]).ToString("0.0000", CultureInfo.InvariantCulture), false),
                    ("Est. payout / month", P2PFormat.ZALNEVIA(payout?["zalnevia"], 2) + (payoutUsd != 0 ? " · " + P2PFormat.Usd(payoutUsd, 2) : ""), false),
                };
                // The first row gets no top margin and each later row gets 8, so the spacing falls
                // only between rows. The list is rebuilt on every get.
                return rows.Select((r, i) => new KeyValue(r.Key, r.Value, r.Green ? P2PFormat.GreenText : primary,
                    new Thickness(0, i == 0 ? 0 : 8, 0, 0))).ToList();
            }
        }
    }
}
