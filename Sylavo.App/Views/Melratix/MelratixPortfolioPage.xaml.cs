/*
 * Fetches one signed-in wallet's portfolio from the portal API, reshapes the loosely structured
 * JSON into position rows and an alpha summary, and renders the holdings header, stat card, pool
 * table, strategy cards and maturity widget. Control runs from OnLoaded through BootstrapAsync,
 * which picks the wallet and checks it against /me, into LoadPortfolioAsync. That method runs five
 * reads in parallel and then one details batch, and passes everything to ApplyPortfolio.
 * ApplyPortfolio replaces the page's data fields together; RenderAll and the view toggles read
 * those fields afterwards. Two dispatcher timers start background reloads, and the inFlight flag
 * keeps loads from overlapping. The static DepositPendingAt marker, set from the deposit screen,
 * opens a settling window that ends when gross deposits rise by more than a cent or the deadline
 * passes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.App.Models;
using Sylavo.App.Views;

namespace Sylavo.App.Views.Melratix;

/// <summary>
/// MELRATIX Portfolio — the signed-in home. Loads the summary plus positions, pool
/// details, alpha holdings, reposition buffer and pending withdraw requests;
/// shows holdings, header APR, the stat card, the pools table and strategy
/// cards. Auto-refreshes every 60 s and polls faster while a fresh deposit
/// settles; a whitelist failure sends the user back to the welcome page.
/// </summary>
public partial class MelratixPortfolioPage : UserControl
{
    /// <summary>
    /// Refresh rhythm: a 60 s auto-refresh; after a deposit submit, a 6 s poll
    /// for up to 150 s, started only while the deposit marker is under 300 s old.
    /// </summary>
    private const int AutoRefreshMs = 60_000;
    private const int SettlePollMs = 6_000;
    private const int SettleWindowMs = 150_000;
    /// <summary>
    /// The marker age and the settle window are both measured from DepositPendingAt. A marker 200 s
    /// old is under the 300 s limit, so the banner shows, but its deadline (marker + 150 s) has
    /// already passed, so the first 6 s tick stops settling.
    /// </summary>
    private const int SettleMarkerMaxAgeMs = 300_000;

    /// <summary>Deposit-screen → portfolio handoff. Set ONLY when a Deposit
    /// submit succeeds; having a value is what makes this page load as a
    /// just-deposited view. null = no fake "Settling" on organic visits.</summary>
    public static DateTime? DepositPendingAt { get; set; }

    /// <summary>Called by the Deposit screen on confirmed submit (optimistic
    /// beat: the banner should appear before the next API read reflects it).</summary>
    public static void MarkDepositPending() => DepositPendingAt = DateTime.UtcNow;
    private readonly AppSession session;
    /// <summary>
    /// Both timers are DispatcherTimers, so their ticks run on the UI thread and touch the page
    /// fields without locking. The Unloaded handler stops both timers, and OnLoaded restarts them
    /// when the page is shown again.
    /// </summary>
    private readonly DispatcherTimer autoRefresh = new() { Interval = TimeSpan.FromMilliseconds(AutoRefreshMs) };
    private readonly DispatcherTimer settleTimer = new() { Interval = TimeSpan.FromMilliseconds(SettlePollMs) };

    /// <summary>
    /// Set once bootstrap succeeds. A later Loaded event, when the page is shown again, skips
    /// bootstrap and only restarts the timers.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Prevents loads from overlapping. A timer tick or Refresh click that arrives while a load is
    /// running returns at once and is not queued, so the next chance to reload is the next tick.
    /// </summary>
    private bool inFlight;
    /// <summary>
    /// Turns true at the first RenderAll. Until then RenderMaturity keeps the widget hidden, for
    /// example when a view toggle fires before any data has arrived.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Starts true, so the first OnToggleDetails click hides the stat card and shows "Show
    /// details".
    /// </summary>
    private bool detailsExpanded = true;
    /// <summary>
    /// EVM public key picked by BootstrapAsync; it stays empty until then and keys ClearSession
    /// when the /me check fails.
    /// </summary>
    private string wallet = "";
    /// <summary>
    /// Gross deposits seen on the first render after a settling window opens; null means the
    /// baseline is not captured yet.
    /// </summary>
    private double? settleBaseGross;
    /// <summary>
    /// Absolute UTC end of the settle window, compared on every settle tick.
    /// </summary>
    private DateTime settleDeadline;

    /// <summary>
    /// The latest normalized data. ApplyPortfolio replaces these together, and RenderAll and the
    /// view handlers read them. A failed background load leaves them as they were, so the last
    /// render stays consistent with them.
    /// </summary>
    private List<PfPosition> positions = new();
    private AlphaSummary alpha = new();
    private JsonObject? summary;
    /// <summary>
    /// True when the alpha figures are the built-in preview set rather than server data; it drives
    /// the preview badge.
    /// </summary>
    private bool alphaPreview;
    private double repositionBufferUsd;
    /// <summary>
    /// Holdings total from the last render, handed to the reposition dialog.
    /// </summary>
    private double holdingsUsd;

    public MelratixPortfolioPage(AppSession session)
    {
        // Both InitializeComponent and TopNav.Init must come before the handlers below, which
        // touch named XAML elements.
        InitializeComponent();
        this.session = session;
        TopNav.Init(session, "portfolio");

        // The discard lets the tick fire an async load without awaiting it; LoadPortfolioAsync
        // catches its own errors and reports nothing in background mode.
        autoRefresh.Tick += (_, _) => _ = LoadPortfolioAsync(background: true);
        settleTimer.Tick += (_, _) =>
        {
            // Each settle tick checks the deadline first. Once past it, the banner is dropped even
            // if the deposit never showed up in gross deposits.
            if (DateTime.UtcNow > settleDeadline) StopSettling();
            else _ = LoadPortfolioAsync(background: true);
        };
        // Sets pane and badge visibility from the initial tab and view state before any data
        // arrives.
        ShowPanes();
        Loaded += OnLoaded;
        // Stopping here keeps hidden pages from polling. Loaded restarts the timers, but the
        // settle poll restarts only if the banner is still visible.
        Unloaded += (_, _) => { autoRefresh.Stop(); settleTimer.Stop(); };
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // A page shown again keeps its data and bootstrap result. It only restarts the timers,
        // with no immediate reload, so fresh data arrives at the next tick.
        if (ready)
        {
            autoRefresh.Start();
            if (SettlingBanner.Visibility == Visibility.Visible) settleTimer.Start();
            return;
        }
        // On failure BootstrapAsync has already switched content to the welcome page, so no timer
        // or load starts.
        if (!await BootstrapAsync()) return;
        ready = true;
        // Settling must start before the first load, so that load's CheckSettled records the
        // baseline gross deposits.
        StartSettlingIfFresh();
        await LoadPortfolioAsync();
        // Auto-refresh starts only after the first load completes, so its first tick comes 60 s
        // after data first appears.
        autoRefresh.Start();
    }

    /// <summary>
    /// Resolves the EVM wallet (the active session account, else the store's
    /// active EVM account, else the first EVM account). Without a token for it
    /// → MelratixWelcomePage. Otherwise /me must report the same wallet_address; a
    /// whitelist failure returns to the welcome page, any other failure also
    /// clears that wallet's session first.
    /// </summary>
    private async Task<bool> BootstrapAsync()
    {
        var walletStore = session.Wallets;
        // Example: if session.Active matches an EVM account, that account wins. If not, the
        // store's active account is used when its Type is "EVM", and otherwise the first EVM
        // account, or null when there is none.
        var selected = walletStore.Evm.FirstOrDefault(a => a.PublicKey == session.Active?.PublicKey) ??
                       (walletStore.Active is { Type: "EVM" } active ? active : walletStore.Evm.FirstOrDefault());

        wallet = selected?.PublicKey ?? "";
        // With no wallet, or no stored token for it, no portal call is made and the user goes
        // straight to the welcome page.
        if (wallet.Length == 0 || !session.Melratix.IsAuthenticated(wallet))
        {
            session.Content.Reset(new MelratixWelcomePage(session));
            return false;
        }

        // Both sides are trimmed and compared ignoring case, so addresses that differ only in
        // letter case match. A missing or null wallet_address becomes "" and counts as a mismatch.
        async Task gate()
        {
            var me = await session.Melratix.PortalGetAsync("/me");
            string whitelisted = (me?["wallet_address"]?.GetValue<string>() ?? "").Trim();
            if (!string.Equals(whitelisted, wallet.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Session wallet mismatch");
        }
        try
        {
            await gate();
        }
        catch (MelratixWhitelistException)
        {
            // A whitelist rejection keeps the wallet's stored session; only the other failures
            // below clear it.
            session.Content.Reset(new MelratixWelcomePage(session));
            return false;
        }
        catch
        {
            // Mismatch or failed check: drop only this wallet's slot and
            // send the user to sign in again.
            session.Melratix.ClearSession(wallet);
            session.Content.Reset(new MelratixWelcomePage(session));
            return false;
        }

        TopNav.Init(session, "portfolio");
        return true;
    }

    /// <summary>
    /// Result of one endpoint call: success with its data, or the API status
    /// of the failure, so callers can tell the status codes apart.
    /// </summary>
    private sealed record PortalResponse(bool Ok, int Status, JsonNode? Data);

    /// <summary>
    /// One endpoint call, optionally through a custom fetch; an API error
    /// becomes a non-OK response carrying its status.
    /// </summary>
    private async Task<PortalResponse> PortalFetch(
        string path,
        Func<Task<JsonNode?>>? fetch = null)
    {
        // Exceptions thrown synchronously by the fetch delegate are inside the try as well, so an
        // API error there also becomes a non-OK result.
        try
        {
            // A custom fetch replaces the default GET. Only MelratixApiException becomes a non-OK
            // result, so other exceptions reach the caller.
            var request = fetch?.Invoke() ?? session.Melratix.PortalGetAsync(path);
            var data = await request;
            // Every success reports status 200; callers check Ok, and only ResolveAlphaHoldings
            // looks at Status for failures.
            return new PortalResponse(true, 200, data);
        }
        catch (MelratixApiException e)
        {
            // The carried status lets ResolveAlphaHoldings treat 404, 405 and 501 differently from
            // other errors.
            return new PortalResponse(false, e.Status, null);
        }
    }

    private async Task<PortalResponse?> PortalFetchOrNull(string path)
    {
        // Whitelist errors are rethrown so the caller can leave the page. Any other exception,
        // such as a network failure, becomes null, which ApplyPortfolio and ResolveAlphaHoldings
        // read as "not loaded".
        try { return await PortalFetch(path); }
        catch (MelratixWhitelistException) { throw; }
        catch { return null; } // additive endpoints degrade to not-loaded
    }

    // Foreground loads surface failures; background refreshes keep the
    // retained data on screen.
    private async Task LoadPortfolioAsync(bool background = false, bool live = false)
    {
        // A second caller returns before touching the flags, so only the running call's finally
        // clears inFlight and resets the Refresh button.
        if (inFlight) return;
        inFlight = true;
        // Only background loads disable Refresh and spin the glyph, but the finally resets the
        // button after every load, foreground included.
        if (background) SetRefreshing(true);
        // Auto-refresh reads the cached fee value; the manual Refresh
        // recomputes it live.
        var feeParam = live ? "recompute" : "cache";
        try
        {
            // Only a summary failure is whole-page; the other reads degrade
            // to a partial portfolio.
            var summaryTask = PortalFetch($"/portfolio/summary?live_fee_source={feeParam}");
            // The positions read replaces the default GET with PortalGetSharedAsync and passes
            // true for background or live loads. PortalFetch still turns its API error into a
            // non-OK result, which ListFrom reads as an empty list.
            var positionsTask = PortalFetch(
                "/positions?status=active&page=1&per_page=50",
                () => session.Melratix.PortalGetSharedAsync("/positions?status=active&page=1&per_page=50", background | live));
            var requestsTask = PortalFetchOrNull("/withdraw/requests?status=pending");
            var repositionTask = PortalFetchOrNull("/reposition/requests");
            var alphaTask = PortalFetchOrNull("/alpha/holdings");

            // All five reads run at once. A non-API exception from the summary or positions read
            // is not absorbed by PortalFetch, so it surfaces here and reaches the catch blocks
            // below.
            await Task.WhenAll(summaryTask, positionsTask, requestsTask, repositionTask, alphaTask);

            // A non-OK summary ends the load before any field changes. In background mode nothing
            // is shown, and the previous render stays on screen.
            if (!summaryTask.Result.Ok)
            {
                if (!background) ShowError("Failed to load portfolio summary.");
                return;
            }
            var records = ListFrom(positionsTask.Result);

            // Pool expansion: one batched /positions/details request for the
            // numeric legacy ids.
            var ids = DetailIdsFor(records);
            JsonArray detailItems = new();
            if (ids.Count > 0)
            {
                var details = await PortalFetchOrNull(
                    $"/positions/details?ids={string.Join(",", ids)}&live_fee_source={feeParam}");
                // A failed or item-less details call leaves detailItems empty, so legacy records
                // then add no pool rows.
                if (details is { Ok: true })
                    detailItems = details.Data?["items"] as JsonArray ?? new JsonArray();
            }

            // Requests count only when their read succeeded and returned a requests array.
            // Reposition data is passed even from a non-OK response; its Data is then null and the
            // buffer reads 0.
            ApplyPortfolio(
                summaryTask.Result.Data as JsonObject ?? new JsonObject(),
                records,
                detailItems,
                alphaTask.Result,
                (requestsTask.Result is { Ok: true } r ? r.Data?["requests"] as JsonArray : null),
                repositionTask.Result?.Data);
        }
        catch (MelratixWhitelistException)
        {
            // A whitelist rejection during any load, background included, replaces the page with
            // the welcome page.
            session.Content.Reset(new MelratixWelcomePage(session));
        }
        catch
        {
            // Foreground failures replace the body with an error box; background failures are
            // silent.
            if (!background) ShowError("Network error loading portfolio.");
        }
        finally
        {
            inFlight = false;
            SetRefreshing(false);
        }
    }

    /// <summary>
    /// Normalizes raw payloads and renders.
    /// </summary>
    private void ApplyPortfolio(JsonObject nextSummary, JsonArray records, JsonArray detailItems,
        PortalResponse? alphaResponse, JsonArray? requests, JsonNode? repoData)
    {
        // Indexes details by id text. Str turns a numeric id 12 into "12", matching the string ids
        // read from the records. Items without an id are skipped, and a later duplicate id
        // replaces the earlier one.
        var byId = new Dictionary<string, JsonObject>();
        foreach (var d in detailItems.OfType<JsonObject>())
        {
            var id = d["id"];
            if (id is null || id.GetValueKind() == System.Text.Json.JsonValueKind.Null) continue;
            byId[Str(id)] = d;
        }

        var (alphaSummary, preview) = ResolveAlphaHoldings(alphaResponse);

        // Every field is assigned before RenderAll, so the render reads a single consistent
        // snapshot.
        summary = nextSummary;
        positions = BuildPortfolioPositions(nextSummary, records, byId);
        alpha = alphaSummary;
        alphaPreview = preview;
        // SafeNum turns a missing buffer_usd, a null response or non-numeric text into 0, which
        // hides the buffer sub-line.
        repositionBufferUsd = SafeNum(repoData?["buffer_usd"], 0);
        LastUpdatedText.Text = $"Last Updated: {DateTime.UtcNow:HH:mm:ss} UTC";

        RenderAll(requests ?? new JsonArray());
        // CheckSettled runs after rendering; the first successful render of a settling window
        // records the baseline gross.
        CheckSettled();
    }

    private void ApplyPortfolioJson(JsonNode summaryJson, JsonNode recordsJson, JsonNode detailsJson,
        JsonNode alphaJson, JsonNode requestsJson, JsonNode repoJson) =>
        ApplyPortfolio((JsonObject)summaryJson, (JsonArray)recordsJson, (JsonArray)detailsJson,
            new PortalResponse(true, 200, alphaJson), requestsJson as JsonArray, repoJson);

    /// <summary>position list: direct array → records.positions → records.items → [].</summary>
    private static JsonArray ListFrom(PortalResponse response)
    {
        // Examples: [a, b] is used as it is; {"positions": [...]} gives that array; {"items":
        // [...]} is used when positions is absent or not an array; any other shape, or a failed
        // response, gives an empty list.
        if (!response.Ok) return new JsonArray();
        return response.Data is JsonArray direct ? direct :
            response.Data is JsonObject o ? o["positions"] as JsonArray ?? o["items"] as JsonArray ?? new JsonArray() :
            new JsonArray();
    }

    private void ShowError(string message)
    {
        // Reached only from foreground loads, so an earlier render is replaced by the error box
        // only when a page's own first load fails.
        LoadingText.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
        MaturityHost.Visibility = Visibility.Collapsed; // widget needs loaded data
    }

    private void SetRefreshing(bool refreshing)
    {
        // Passing null as the animation removes the spin and returns the angle to its unanimated
        // base value.
        RefreshButton.IsEnabled = !refreshing;
        RefreshLabel.Text = refreshing ? "Refreshing…" : "Refresh";
        // the refresh glyph spins while a fetch is in flight.
        RefreshSpin.BeginAnimation(RotateTransform.AngleProperty,
            refreshing
                ? new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(800)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
    }

    private void StartSettlingIfFresh()
    {
        // Example: a marker 40 s old opens a window ending 110 s from now, since the window runs
        // 150 s from the marker and not from this call.
        if (DepositPendingAt is { } at && (DateTime.UtcNow - at).TotalMilliseconds < SettleMarkerMaxAgeMs)
        {
            settleDeadline = at.AddMilliseconds(SettleWindowMs);
            settleBaseGross = null; // captured on the first successful render
            SettlingBanner.Visibility = Visibility.Visible;
            settleTimer.Start();
        }
        else
        {
            // A marker at or over 300 s old is cleared, so a later visit can't reopen the window.
            DepositPendingAt = null;
        }
    }

    private void CheckSettled()
    {
        // Runs only while the banner is visible and a summary is loaded.
        if (SettlingBanner.Visibility != Visibility.Visible || summary is null) return;
        var gross = GrossDeposits(summary);
        if (settleBaseGross is null)
        {
            // The first render only records the baseline; settling can end no earlier than the
            // next load.
            settleBaseGross = gross;
            return;
        }
        // Example: with a baseline of 1000, a gross of 1000.005 keeps the banner up and 1050 ends
        // settling. A drop never ends it; only the deadline does.
        if (gross > settleBaseGross + 0.01)
            StopSettling();
    }

    private void StopSettling()
    {
        // Clearing the static marker keeps a later visit from reopening the window for the same
        // deposit.
        DepositPendingAt = null;
        settleTimer.Stop();
        SettlingBanner.Visibility = Visibility.Collapsed;
    }

    private void RenderAll(JsonArray pendingRequests)
    {
        // Switches the page from loading or error to the body and marks data as loaded for
        // RenderMaturity.
        loaded = true;
        LoadingText.Visibility = Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;

        // Holdings come from summary fields only, not from the position rows.
        holdingsUsd = ComputeHoldings(summary);
        HoldingsText.Text = FmtMoney(holdingsUsd);

        var aprHeader = ComputeHeaderApr(summary, positions, alpha);
        AprText.Text = aprHeader.ToString("0.00", Inv) + "%";

        // The deployed figure includes the reposition buffer, which also appears on its own
        // sub-line when positive.
        var stats = ComputeStatValues(summary, positions, repositionBufferUsd);
        NetDepositsText.Text = FmtMoney(stats.NetDepositsUsd);
        DeployedText.Text = FmtMoney(stats.CapitalDeployedUsd);
        BufferText.Text = FmtMoney(stats.CapitalBufferUsd);
        // Buffer sub-line only when a reposition buffer exists
        BufferSub.Visibility = stats.RepositionBufferUsd > 0 ? Visibility.Visible : Visibility.Collapsed;
        RepoBufferRun.Text = FmtMoney(stats.RepositionBufferUsd);
        SavingsText.Text = FmtMoney(stats.ExecutionSavingsUsd);
        FeesText.Text = FmtMoney(stats.FeesEarnedUsd, @precise: true);
        FeeAprList.ItemsSource = stats.FeeAprItems;
        FeeAprList.Visibility = stats.FeeAprItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var reqs = pendingRequests.OfType<JsonObject>().ToList();
        PendingRequestsBanner.Visibility = reqs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Example: 1 request gives "1 pending withdrawal request", and 0 or 3 give the plural. The
        // title counts every request while the list shows at most five.
        PendingRequestsTitle.Text = $"{reqs.Count} pending withdrawal request{(reqs.Count != 1 ? "s" : "")}";
        PendingRequestsList.ItemsSource = reqs.Take(5).Select(req => new
        {
            Line = $"{Str(req["source_chain"])} · ${SafeNum(req["amount_usdt"]).ToString("0.00", Inv)}",
            Status = $"({Str(req["status"])})",
        }).ToList();
        // The tabs row sits 8 px closer to the content when the requests banner takes space above
        // it.
        TabsRow.Margin = new Thickness(0, reqs.Count > 0 ? 16 : 24, 0, 16);

        // Alpha-seeker rows are excluded from the positions count, strategy count, pool table and
        // strategy cards; only the alpha pane shows alpha data.
        var ultra = UltraPositionsOf(positions);
        PositionsCount.Text = ultra.Count.ToString(Inv);
        StrategiesCount.Text = ultra.Select(p => p.Strategy).Distinct().Count().ToString(Inv);
        RenderPositionPanes(ultra);
        RenderAlpha();
        RenderMaturity();
    }

    private void RenderAlpha()
    {
        var total = alpha.TotalDepositedUsd;
        var current = alpha.CurrentValueUsd;
        var pnl = alpha.ReturnsUsd;
        var pct = alpha.ReturnsPct;
        // A zero result counts as positive and is drawn green.
        var pnlPositive = pnl >= 0;

        AlphaCurrentText.Text = FmtMoney(current);
        AlphaDepositedText.Text = FmtMoney(total);
        // The sign uses the Unicode minus. Example: pnl −12.5 shows "−$12.50"; pnl 0 shows
        // "+$0.000000", because precise formatting gives six decimals under one cent.
        AlphaReturnsText.Text = (pnl < 0 ? "−" : "+") + FmtMoney(Math.Abs(pnl), @precise: true);
        // The percent prefix follows the pnl sign, not the pct sign, and is empty at zero, so pct
        // is shown as an absolute value with that prefix.
        var prefix = pnl > 0 ? "+" : pnl < 0 ? "−" : "";
        AlphaReturnsPctText.Text = prefix + Math.Abs(pct).ToString("0.00", Inv) + "% APR";
        var returnBrush = pnlPositive
            ? (Brush)Application.Current.Resources["PortalGreen"]
            : Hex("#FFEF4444");
        AlphaReturnsText.Foreground = returnBrush;
        AlphaReturnsPctText.Foreground = returnBrush;
        AlphaPreviewBadge.Visibility = alphaPreview ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderMaturity()
    {
        // The view is read from the toggle at render time, so OnViewUltra and OnViewAlpha call
        // this again to switch inputs.
        var view = AlphaView.IsChecked == true ? "alpha" : "ultra-safe";
        var mi = ComputeMaturityInputs(summary, positions, alpha, view);

        // Clear the host so a redraw never stacks a second widget.
        MaturityHost.Children.Clear();
        // Hidden before the first render, when ComputeMaturityInputs says not to show, or when
        // there is no pending deposit and no rows.
        if (!loaded || !mi.Show || (!mi.Pending && mi.PositionCount == 0))
        {
            MaturityHost.Visibility = Visibility.Collapsed;
            return;
        }
        MaturityHost.Visibility = Visibility.Visible;
        // The width is passed as a getter, so the widget reads the page's current width each time
        // it calls it rather than a value fixed here.
        MaturityHost.Children.Add(new NeuralMaturityWidget(
            mi.AgeDays, mi.AvgApr, mi.Pending, mi.TopApr, () => ActualWidth));
    }

    private void OnAddPosition(object? sender, RoutedEventArgs e)
        => session.Content.Navigate(new MelratixNewPositionPage(session));

    private async void OnReposition(object? sender, RoutedEventArgs e)
    {
        // Uses the holdings total from the last render, not a fresh read.
        var dialog = new AlphaRepositionDialog(session, holdingsUsd);
        // The host returned by Open is disposed once the dialog's result completes; the reload
        // that follows runs whatever the result.
        using (DialogHost.Open(dialog))
            await dialog.Result;
        await LoadPortfolioAsync(background: true);
    }
    private void OnWithdraw(object? sender, RoutedEventArgs e) => session.Content.Navigate(new MelratixWithdrawPage(session));
    /// <summary>
    /// A manual refresh recomputes fees live but runs as a background load, so a failure keeps the
    /// current data on screen.
    /// </summary>
    private async void OnRefresh(object? sender, RoutedEventArgs e) => await LoadPortfolioAsync(background: true, live: true);

    private void OnToggleDetails(object? sender, RoutedEventArgs e)
    {
        // Only flips visibility, label and chevron; no data is reloaded.
        detailsExpanded = !detailsExpanded;
        StatCard.Visibility = detailsExpanded ? Visibility.Visible : Visibility.Collapsed;
        DetailsLabel.Text = detailsExpanded ? "Hide details" : "Show details";
        DetailsChevronRotate.Angle = detailsExpanded ? 180 : 0;
    }

    private void OnTabPositions(object? sender, RoutedEventArgs e) => ShowPanes();
    private void OnTabStrategies(object? sender, RoutedEventArgs e) => ShowPanes();
    private void OnViewUltra(object? sender, RoutedEventArgs e) { ShowPanes(); RenderMaturity(); }
    private void OnViewAlpha(object? sender, RoutedEventArgs e) { ShowPanes(); RenderMaturity(); }

    private void ShowPanes()
    {
        // Reads both toggles each time, so every handler can call this with no arguments.
        var alphaView = AlphaView.IsChecked == true;
        var strategies = StrategiesTab.IsChecked == true;

        // Master tab shows only in ultra-safe view (hidden, keeping its space)
        TabSegment.Visibility = alphaView ? Visibility.Hidden : Visibility.Visible;
        AlphaPane.Visibility = alphaView ? Visibility.Visible : Visibility.Collapsed;
        PositionsPane.Visibility = (!alphaView && !strategies) ? Visibility.Visible : Visibility.Collapsed;
        StrategiesPane.Visibility = (!alphaView && strategies) ? Visibility.Visible : Visibility.Collapsed;

        // Badges follow the tab state even in the alpha view, where the tab segment is hidden.
        StyleBadge(PositionsBadge, PositionsCount, !strategies);
        StyleBadge(StrategiesBadge, StrategiesCount, strategies);
    }

    private static void StyleBadge(Border badge, TextBlock count, bool active)
    {
        var res = Application.Current.Resources;
        // Each call builds a new faint white overlay brush for the active badge; the inactive one
        // is transparent.
        badge.Background = active
            ? new SolidColorBrush(Color.FromArgb(0x0F, 255, 255, 255))
            : Brushes.Transparent;
        badge.BorderBrush = (Brush)res[active ? "PortalLine2" : "PortalLine"];
        count.Foreground = (Brush)res[active ? "PortalText2" : "PortalText3"];
    }

    private void RenderPositionPanes(List<PfPosition> ultra)
    {
        var groups = BuildPoolGroups(ultra);
        PositionList.ItemsSource = groups;
        // The pool table card and the empty card show in turn, based on whether any group exists.
        PoolsTableCard.Visibility = groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        EmptyCard.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Strategy cards grid: one column for a single card, two otherwise.
        var cards = BuildStrategyCards(ultra);
        // Examples: 0 cards give 1 column, 1 card gives 1, and 5 cards give 2.
        StrategyList.Tag = Math.Max(1, Math.Min(cards.Count, 2)); // column count
        StrategyList.ItemsSource = cards;
        StrategiesEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// APR cell formatting: a known dynamic pair under 5% APR shows "Dynamic"
    /// at 85% of the size; otherwise the percentage at the given size.
    /// </summary>
    private static (string Text, double Size) FormatApr(string pair, double apr, double size)
        => IsDynamicAprPair(pair, apr)
            ? ("Dynamic", size * 0.85)
            : (SafeNum(apr).ToString("0.00", Inv) + "%", size);

    /// <summary>
    /// Pool table: positions grouped by pair|network|dex; lines and groups
    /// sorted by deployed desc, then fees desc.
    /// </summary>
    private static List<PoolGroupRow> BuildPoolGroups(List<PfPosition> list)
    {
        // A zero total becomes 1 to avoid dividing by zero; every share then reaches the 2% floor,
        // a width of 80 × 0.02 = 1.6.
        var totalDeployed = list.Sum(p => p.Deployed);
        if (totalDeployed == 0) totalDeployed = 1;
        // The tuple is a value type, so every update below must write it back into the dictionary;
        // the items list inside is shared by reference.
        var groups = new Dictionary<string, (List<PfPosition> items, double dep, double fees, double aprWeighted, bool top)>();
        var order = new List<string>();
        foreach (var p in list)
        {
            // The key uses the canonical network, so "arb" and "arbitrum" rows share a group. The
            // group's display label still comes from its first row's raw network.
            var key = string.Join("|", p.Pair, CanonicalNetwork(p.Network), p.Dex);
            if (!groups.TryGetValue(key, out var g))
            {
                g = (new List<PfPosition>(), 0, 0, 0, false);
                // order records first-seen keys, so groups start in input order before sorting.
                order.Add(key);
            }
            g.items.Add(p);
            groups[key] = (g.items, g.dep + p.Deployed, g.fees + p.Fees, g.aprWeighted + p.Apr * p.Deployed, g.top || p.Top);
        }
        var sorted = order.Select(k => groups[k]).ToList();
        foreach (var g in sorted) g.items.Sort(ByDeployedThenFees);
        sorted.Sort((a, b) => ByDeployedThenFees(a.dep, a.fees, b.dep, b.fees));

        var rows = new List<PoolGroupRow>();
        for (var i = 0; i < sorted.Count; i++)
        {
            var g = sorted[i];
            var first = g.items[0];
            // Deployed-weighted APR. Example: lines of 100 at 10% and 300 at 20% give (1000 +
            // 6000) / 400 = 17.5%.
            var apr = g.dep > 0 ? g.aprWeighted / g.dep : 0;
            var tokenParts = first.Pair.Split('/');
            var (netHex, netLabel) = NetInfo(first.Network);
            var (dexHex, dexLabel) = DexInfo(first.Dex);
            var isLastGroup = i == sorted.Count - 1;
            var (aprText, aprSize) = FormatApr(first.Pair, apr, 14);
            rows.Add(new PoolGroupRow
            {
                Pair = first.Pair,
                TokenA = (tokenParts[0].Length > 0 ? tokenParts[0] : "?")[..1],
                TokenB = tokenParts.Length > 1 && tokenParts[1].Length > 0 ? tokenParts[1][..1] : "·",
                Top = g.top,
                Count = g.items.Count,
                Deployed = FmtMoney(g.dep),
                ShareWidth = 80 * Math.Max(g.dep / totalDeployed, 0.02),
                BarBrush = StrategyBarBrush(first.Strategy),
                Apr = aprText,
                AprSize = aprSize,
                AprBrush = AprBrush(apr),
                Fees = FmtMoney(g.fees, @precise: true),
                NetBrush = Hex(netHex),
                NetLetter = netLabel[..1],
                NetLabel = netLabel,
                DexBrush = Hex(dexHex),
                DexLetter = (dexLabel.Length > 0 ? dexLabel : "?")[..1],
                DexLabel = dexLabel,
                IsLast = isLastGroup,
                Children = g.items.Select((p, ci) =>
                {
                    // Each line formats its own APR at size 13, so one line can show "Dynamic"
                    // while the group shows a number, or the other way round.
                    var (childApr, childAprSize) = FormatApr(p.Pair, p.Apr, 13);
                    var childIsLast = ci == g.items.Count - 1;
                    return new PoolLineRow
                    {
                        ParentId = p.ParentId,
                        Pair = first.Pair,
                        Label = $"Position {ci + 1}",
                        Deployed = FmtMoney(p.Deployed),
                        ShareWidth = 80 * Math.Max(p.Deployed / totalDeployed, 0.02),
                        BarBrush = StrategyBarBrush(p.Strategy),
                        Apr = childApr,
                        AprSize = childAprSize,
                        AprBrush = AprBrush(p.Apr),
                        Fees = FmtMoney(p.Fees, @precise: true),
                        LineBorder = new Thickness(0, 0, 0,
                            childIsLast && isLastGroup ? 0.0 : 1.0),
                    };
                }).ToList(),
            });
        }
        return rows;
    }

    /// <summary>
    /// comparator: deployed desc, then fees desc.
    /// </summary>
    private static int ByDeployedThenFees(PfPosition a, PfPosition b) => ByDeployedThenFees(a.Deployed, a.Fees, b.Deployed, b.Fees);

    private static int ByDeployedThenFees(double aDeployed, double aFees, double bDeployed, double bFees)
    {
        // Deployed values within 1e-6 of each other count as equal, and fees break the tie. A
        // positive result when b is larger puts larger values first.
        var d = bDeployed - aDeployed;
        return Math.Abs(d) > 1e-6 ? Math.Sign(d) : Math.Sign(bFees - aFees);
    }

    /// <summary>
    /// Strategy allocations: bucket by strategy key, weighted by
    /// currentValue || deployed + fees, sorted desc, pct rounded half-away-from-zero.
    /// </summary>
    private static List<StrategyCardRow> BuildStrategyCards(List<PfPosition> list)
    {
        var buckets = new Dictionary<string, (int count, double value)>();
        var insertion = new List<string>();
        foreach (var p in list)
        {
            // insertion keeps first-seen strategy order, which the stable OrderByDescending keeps
            // for equal values.
            if (!buckets.TryGetValue(p.Strategy, out var b))
            {
                b = (0, 0);
                insertion.Add(p.Strategy);
            }
            // The value is current value plus fees, or deployed plus fees when current value is
            // zero. Example: current 0, deployed 50, fees 2 gives 52.
            buckets[p.Strategy] = (b.count + 1, b.value + (p.CurrentValue != 0 ? p.CurrentValue : p.Deployed) + p.Fees);
        }
        var total = buckets.Values.Sum(b => b.value);
        var res = Application.Current.Resources;
        return insertion
            .Select(id => new { id, b = buckets[id] })
            .OrderByDescending(x => x.b.value)
            .Select(x => new StrategyCardRow
            {
                Id = x.id,
                Name = x.id switch
                {
                    "alpha-seeker" => "Alpha",
                    "balance-yield" => "Balance-Yield",
                    "capital-safe" => "Capital-Safe",
                    "ultra-safe" => "Ultra-Safe",
                    _ => x.id,
                },
                Color = x.id switch
                {
                    "ultra-safe" => (Brush)res["PortalGreen"],
                    "alpha-seeker" or "capital-safe" => (Brush)res["PortalOrange"],
                    "balance-yield" => Hex("#4F86FF"),
                    _ => (Brush)res["PortalText3"],
                },
                Allocs = x.b.count,
                Value = FmtMoney(x.b.value),
                Pct = total > 0 ? (int)Math.Round(x.b.value / total * 100, MidpointRounding.AwayFromZero) : 0,
            })
            .ToList();
    }

    // MARK: events/actions

    private void OnGroupToggle(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The row comes from the sender's Tag. IsExpanded raises change notifications, so the
        // bound chevron, children and divider update without a re-render.
        if ((sender as FrameworkElement)?.Tag is PoolGroupRow row)
            row.IsExpanded = !row.IsExpanded;
    }

    private void OnPositionLine(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only parent ids made entirely of digits open the detail page; ledger parents such as
        // "ledger:…" and lines without a parent do nothing.
        if ((sender as FrameworkElement)?.Tag is PoolLineRow line &&
            line.ParentId is { Length: > 0 } id &&
            Regex.IsMatch(id, "^\\d+$"))
            session.Content.Navigate(new MelratixPositionDetailPage(session, id));
    }

    private void OnStrategyPress(object? sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is StrategyCardRow row)
            session.Content.Navigate(new MelratixStrategyDetailPage(session, row.Id));
    }

    // MARK: helpers

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Money uses en-US "N" formatting, with comma thousands and a dot decimal, whatever the user's
    /// culture; percents use the invariant culture.
    /// </summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Safe-number: null → fallback; numbers and numeric strings parse, an
    /// empty string, false and null are 0, true is 1; anything else → fallback.
    /// </summary>
    private static double SafeNum(JsonNode? node, double fallback = 0)
    {
        if (node is null) return fallback;
        switch (node.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
                return Services.MelratixHelpers.ToNumber(node);
            case System.Text.Json.JsonValueKind.String:
                var s = node.GetValue<string>().Trim();
                // Example: " 12.5 " gives 12.5, "" gives 0, and "abc" or a non-finite parse gives
                // the fallback.
                return s.Length == 0 ? 0 : double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var v) && double.IsFinite(v) ? v : fallback;
            case System.Text.Json.JsonValueKind.True:
                return 1;
            case System.Text.Json.JsonValueKind.False:
            case System.Text.Json.JsonValueKind.Null:
                return 0;
            // Objects and arrays give the fallback.
            default:
                return fallback;
        }
    }

    /// <summary>
    /// NaN and infinities become 0 before display or arithmetic.
    /// </summary>
    private static double SafeNum(double value) => double.IsFinite(value) ? value : 0;

    /// <summary>
    /// First present, non-null property across the given key order.
    /// </summary>
    private static JsonNode? Coalesce(JsonObject? o, params string[] keys)
    {
        if (o is null) return null;
        foreach (var k in keys)
        {
            var v = o[k];
            // Unlike FirstTruthy, a present 0 or "" stops the search. Example: current_value = 0
            // returns that 0 rather than a later key.
            if (v is not null && v.GetValueKind() != System.Text.Json.JsonValueKind.Null) return v;
        }
        return null;
    }

    /// <summary>
    /// Truthiness: null | false | "" | 0 are false; everything else true. 
    /// </summary>
    private static bool Truthy(JsonNode? node)
    {
        if (node is null) return false;
        // Arrays and objects count as true even when empty.
        return node.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.False or System.Text.Json.JsonValueKind.Null => false,
            System.Text.Json.JsonValueKind.String => node.GetValue<string>().Length > 0,
            System.Text.Json.JsonValueKind.Number => Services.MelratixHelpers.ToNumber(node) != 0,
            _ => true,
        };
    }

    /// <summary>
    /// First node with a TRUTHY value (not merely present-and-non-null) —
    /// `a || b || c` fallback semantics.
    /// </summary>
    private static JsonNode? FirstTruthy(params JsonNode?[] nodes)
        => nodes.FirstOrDefault(Truthy);

    /// <summary>
    /// Non-string values come back as JSON text. Example: 42 gives "42" and true gives "true", so
    /// numeric ids compare equal to their string form.
    /// </summary>
    private static string Str(JsonNode? node)
        => node is null || node.GetValueKind() == System.Text.Json.JsonValueKind.Null
            ? ""
            : node.GetValueKind() == System.Text.Json.JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

    private static string FmtMoney(double value, bool @precise = false)
    {
        // Example: 1234.5 gives "$1,234.50", and −1234.5 gives "$-1,234.50". With precise set, 0.5
        // gives "$0.5000" and 0.004 gives "$0.004000".
        var v = SafeNum(value);
        var abs = Math.Abs(v);
        var decimals = 2;
        if (@precise && abs < 1) decimals = 4;
        if (@precise && abs < 0.01) decimals = 6;
        return "$" + v.ToString("N" + decimals, EnUs);
    }

    private static string NormalizeStrategy(JsonNode? raw) =>
        Services.MelratixHelpers.NormalizeStrategy(Str(raw));

    /// <summary>
    /// Normalized key → (brand color hex, display label), lowercase exact match.
    /// </summary>
    private static readonly Dictionary<string, (string Color, string Label)> NetworkMeta =
        new()
        {
            ["arbitrum"] = ("#28A0F0", "Arbitrum"),
            ["base"] = ("#2B6CFF", "Base"),
            ["bsc"] = ("#F3BA2F", "BSC"),
            ["eth"] = ("#627EEA", "Ethereum"),
            ["ethereum"] = ("#627EEA", "Ethereum"),
            ["zalnevia"] = ("#6E56CF", "LayerOneX"),
            ["optimism"] = ("#FF0420", "Optimism"),
            ["polygon"] = ("#8247E5", "Polygon"),
        };

    /// <summary>
    /// Looked up the same way as NetworkMeta, but an unknown dex keeps its original text, not
    /// upper-cased, as its label.
    /// </summary>
    private static readonly Dictionary<string, (string Color, string Label)> DexMeta =
        new()
        {
            ["aerodrome"] = ("#0052FF", "Aerodrome"),
            ["balancer"] = ("#536DFE", "Balancer"),
            ["curve"] = ("#FF4136", "Curve"),
            ["pancakeswap"] = ("#1FC7D4", "PancakeSwap"),
            ["quantum"] = ("#7C3AED", "Quantum"),
            ["quickswap"] = ("#418BCA", "Quickswap"),
            ["sushiswap"] = ("#FA52A0", "SushiSwap"),
            ["uniswap"] = ("#FF007A", "Uniswap"),
            ["velodrome"] = ("#E12E28", "Velodrome"),
        };

    /// <summary>
    /// Pairs are matched after upper-casing, so the lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> DynamicAprPairs =
        new() { "ZALNEVIA/WETH", "WL1X/XUSD" };

    private static (string Color, string Label) NetInfo(string? key)
    {
        var k = (key ?? "").ToLowerInvariant();
        // Example: "Foo" gives the slate color with label "FOO"; null or "" gives "—".
        return NetworkMeta.TryGetValue(k, out var m) ? m : ("#6B7385", k.Length > 0 ? k.ToUpperInvariant() : "—");
    }

    private static (string Color, string Label) DexInfo(string? key)
    {
        var k = (key ?? "").ToLowerInvariant();
        return DexMeta.TryGetValue(k, out var m) ? m : ("#6B7385", key is { Length: > 0 } ? key : "—");
    }

    private static string CanonicalNetwork(string? value)
    {
        // Used only for the grouping key; display labels still go through NetInfo on the raw
        // value.
        var n = (value ?? "").ToLowerInvariant();
        return n switch
        {
            "arb" => "arbitrum",
            "ethereum" or "mainnet" => "eth",
            "matic" => "polygon",
            "op" => "optimism",
            _ => n,
        };
    }

    // Proportion bar color per strategy: alpha violet #A56BFF, capital-safe
    // PortalOrange, ultra-safe PortalGreen, anything else slate #40FFFFFF.
    private static Brush StrategyBarBrush(string? strategy) => strategy switch
    {
        "alpha-seeker" => Hex("#A56BFF"),
        "capital-safe" => (Brush)Application.Current.Resources["PortalOrange"],
        "ultra-safe" => (Brush)Application.Current.Resources["PortalGreen"],
        _ => Hex("#40FFFFFF"),
    };

    /// <summary>
    /// APR color thresholds: ≥100 orange, ≥15 green, ≥5 text, else muted.
    /// Applied to line rows and group rows alike.
    /// </summary>
    private static Brush AprBrush(double apr) => (Brush)Application.Current.Resources[
        apr >= 100 ? "PortalOrange2" :
        apr >= 15 ? "PortalGreen" :
        apr >= 5 ? "PortalText" : "PortalText3"];

    /// <summary>
    /// Pools on the known dynamic list show "Dynamic" while their APR is under 5%.
    /// </summary>
    private static bool IsDynamicAprPair(string? pair, double apr)
        => DynamicAprPairs.Contains((pair ?? "").ToUpperInvariant()) && SafeNum(apr) < 5;

    /// <summary>
    /// Strip a trailing "(SYMBOL)" chip from the pair name.
    /// </summary>
    private static string StripPairSuffix(string? value) =>
        Regex.Replace((value ?? "").Trim(), "\\s*\\([^)]*\\)\\s*$", "").Trim();

    private static PfPosition NormalizePosition(JsonObject raw)
    {
        // A pair field counts only when truthy, so an empty pair_base falls through to pair, then
        // pool_name.
        var pairNode = FirstTruthy(raw["pair_base"], raw["pair"], raw["pool_name"]);
        var pairRaw = Str(pairNode);
        if (!Truthy(pairNode))
        {
            var t0 = Str(raw["token0_symbol"]);
            var t1 = Str(raw["token1_symbol"]);
            // Example: token0 "ABC" and no token1 give "ABC/?"; with neither token the pair
            // becomes "—" below.
            pairRaw = t0.Length > 0 || t1.Length > 0 ? (t0.Length > 0 ? t0 : "?") + "/" + (t1.Length > 0 ? t1 : "?") : "";
        }
        // Current and deployed come from the same field, so they are equal here; only
        // reconciliation scales them, and it scales both by the same ratio.
        var current = SafeNum(Coalesce(raw, "current_value", "current_value_usdt",
            "current_value_usd", "value", "exposure_usd", "deployed", "invested", "deposit_amount_usd",
            "deposit_amount_usdt"));
        return new PfPosition
        {
            Apr = SafeNum(Coalesce(raw, "current_apr", "apr", "apy", "fee_apr")),
            CurrentValue = current,
            Deployed = current,
            Dex = Str(raw["dex"]).ToLowerInvariant(),
            EntryAt = FirstTruthy(raw["entry_at"], raw["entered_at"], raw["created_at"]) is { } entryRaw ? Str(entryRaw) : null,
            Fees = PickFees(raw),
            Id = Str(FirstTruthy(raw["id"], raw["position_id"], raw["pool_address"])),
            Network = Str(FirstTruthy(raw["network"], raw["chain"])).ToLowerInvariant(),
            Pair = StripPairSuffix(pairRaw) is { Length: > 0 } p ? p : "—",
            PoolAddress = Str(raw["pool_address"]),
            Source = Str(FirstTruthy(raw["source"], raw["fees_source"])).ToLowerInvariant(),
            Strategy = NormalizeStrategy(FirstTruthy(raw["strategy_mode"], raw["strategy"])),
            Top = Truthy(raw["is_top_apr"]),
        };
    }

    /// <summary>
    /// First finite fee field in priority order (null and empty strings
    /// skipped); otherwise harvested + unclaimed fees.
    /// </summary>
    private static double PickFees(JsonObject raw)
    {
        // Example: "fees_collected_usd": "" is skipped, and "fees": "3.2" returns 3.2. Text such
        // as "abc" parses to NaN and moves on to the next key.
        foreach (var k in new[] { "fees_collected_usd", "fees", "fees_earned_usd", "fees_usd", "displayed_fees_usd",
                                  "total_fees_usd", "estimated_fees_usd" })
        {
            var v = raw[k];
            if (v is not null && v.GetValueKind() != System.Text.Json.JsonValueKind.Null &&
                !(v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>() == ""))
            {
                var n = SafeNum(v, double.NaN);
                if (double.IsFinite(n)) return n;
            }
        }
        // With no usable fee field, harvested plus unclaimed is used, each 0 when missing.
        return SafeNum(raw["cumulative_harvested_fees_usd"]) + SafeNum(raw["latest_unclaimed_fees_usd"]);
    }

    /// <summary>
    /// Ledger records: flagged by is_ledger_position, or with an id / ledger_id
    /// prefixed "ledger:", and carrying a pools array. They expand to one row
    /// per member pool.
    /// </summary>
    private static bool IsLedgerRecord(JsonObject record) =>
        (record["is_ledger_position"] is { } flag && flag.GetValueKind() == System.Text.Json.JsonValueKind.True ||
         Str(record["id"]).StartsWith("ledger:", StringComparison.Ordinal) ||
         Str(record["ledger_id"]).StartsWith("ledger:", StringComparison.Ordinal)) &&
        record["pools"] is JsonArray;

    /// <summary>Record ids worth a details batch: numeric legacy ids only
    /// (ledger grains expand from /positions rows directly).</summary>
    private static List<string> DetailIdsFor(JsonArray records) =>
        records.OfType<JsonObject>()
            .Where(r => !IsLedgerRecord(r))
            .Select(r => Str(r["id"]))
            .Where(id => Regex.IsMatch(id, "^\\d+$"))
            .ToList();

    private static PfPosition PoolToPosition(JsonObject pool, JsonObject parent)
    {
        // Works on a deep clone, so the id and strategy written below don't change the response
        // payload.
        var p = (JsonObject)pool.DeepClone();
        // Example: with no truthy pool address or id, parent id 7 and pair "A/B" give the id
        // "7-A/B".
        p["id"] = FirstTruthy(pool["pool_address"], pool["id"])?.DeepClone()
                  ?? System.Text.Json.Nodes.JsonValue.Create(Str(parent["id"]) + "-" + Str(pool["pair"]));
        // The parent's strategy wins over the pool's own strategy_name. If none is truthy the null
        // is stored, and normalization works from that.
        p["strategy_mode"] = FirstTruthy(parent["strategy_name"], parent["strategy"], pool["strategy_name"])?.DeepClone();
        var position = NormalizePosition(p);
        // ParentId is the record id that OnPositionLine uses to open the detail page.
        position.ParentId = Str(parent["id"]);
        return position;
    }

    /// <summary>
    /// The server's live deployed figure: total_deployed_live_usdt, then
    /// total_lp_current_value_usdt, then total_deployed_usdt.
    /// </summary>
    private static double SummaryDeployedTarget(JsonObject s)
        => SafeNum(Coalesce(s, "total_deployed_live_usdt", "total_lp_current_value_usdt", "total_deployed_usdt"));

    /// <summary>
    /// When the summary states a positive live deployed total that is lower
    /// than the rows' deployed sum (by at least $0.01), scale the
    /// non-capital-safe rows down to match it; capital-safe rows are kept
    /// unchanged. Otherwise the list is returned as it is.
    /// </summary>
    private static List<PfPosition> ReconcilePositionsToSummaryDeployed(List<PfPosition> list, JsonObject s)
    {
        // Rows are split by Source; only non-capital-safe rows are scaled.
        var alphaRows = list.Where(p => p.Source != "capital_safe").ToList();
        var capitalRows = list.Where(p => p.Source == "capital_safe").ToList();
        var target = SummaryDeployedTarget(s);
        var internalDep = alphaRows.Sum(p => p.Deployed);
        // Example: target 900 and rows summing 1000 give a scale of 0.9, so a 400 row becomes 360.
        // Rows summing 900.005, or less than the target, are left as they are.
        if (target <= 0 || internalDep <= 0 || internalDep <= target || Math.Abs(internalDep - target) < 0.01)
            return list;
        var scale = target / internalDep;
        var scaled = alphaRows.Select(p =>
        {
            // Copies keep the scaled values off the input rows.
            var copy = p.Copy();
            copy.CurrentValue = (p.CurrentValue != 0 ? p.CurrentValue : p.Deployed) * scale;
            copy.Deployed = p.Deployed * scale;
            return copy;
        });
        // When scaling happens, the scaled rows come first and the capital-safe rows after them,
        // which changes the order later used for first-seen grouping and top ties.
        var merged = new List<PfPosition>();
        merged.AddRange(scaled);
        merged.AddRange(capitalRows);
        return merged;
    }

    /// <summary>
    /// Expansion: ledger records explode into one row per member pool; legacy
    /// records explode per pool of their /positions/details entry (skipping
    /// "Vault Idle Cash"); legacy records without details add no rows. Rows
    /// with neither deployed value nor fees are dropped. The highest-APR row
    /// is marked Top.
    /// </summary>
    private static List<PfPosition> BuildPortfolioPositions(JsonObject s, JsonArray records,
        Dictionary<string, JsonObject> detailById)
    {
        // A row survives with a positive deployed value or positive fees above 0.00001 USD.
        bool Keep(PfPosition p) => p.Deployed > 0.00001 || p.Fees > 0.00001;
        var expanded = new List<PfPosition>();
        // Ledger rows are collected before legacy rows, and this order decides first-seen grouping
        // and which row wins an APR tie for Top.
        foreach (var record in records.OfType<JsonObject>().Where(IsLedgerRecord))
        {
            foreach (var pool in ((JsonArray)(record["pools"] ?? new JsonArray())).OfType<JsonObject>())
            {
                var row = PoolToPosition(pool, record);
                if (Keep(row)) expanded.Add(row);
            }
        }
        foreach (var record in records.OfType<JsonObject>().Where(r => !IsLedgerRecord(r)))
        {
            if (detailById.TryGetValue(Str(record["id"]), out var detail))
            {
                var pools = detail["pools"] as JsonArray ?? new JsonArray();
                foreach (var pool in pools.OfType<JsonObject>().Where(
                    p => Str(p["pair"]) != "Vault Idle Cash"))
                {
                    var row = PoolToPosition(pool, record);
                    if (Keep(row)) expanded.Add(row);
                }
            }
        }
        var list = ReconcilePositionsToSummaryDeployed(expanded, s);
        // Pending positions from the summary are merged after reconciliation
        // (replacing the rows when nothing is deployed live); the summary's
        // fee total is then spread by deployed share.
        List<PfPosition> merged;
        var pending = (s?["pending_positions"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(p =>
            {
                var v = (JsonObject)p.DeepClone();
                // Pending rows get a synthetic id built from address, pair and network, so they
                // never match a details entry.
                v["id"] = $"pending-{Str(FirstTruthy(p["pool_address"]))}-{Str(p["pair"])}-{Str(p["network"])}";
                return NormalizePosition(v);
            })
            .Where(p => p.Deployed > 0.00001)
            .ToList();
        if (pending.Count > 0)
        {
            // Example: with a live target under 0.01, the reconciled rows are dropped and only
            // pending rows remain.
            merged = SummaryDeployedTarget(s) < 0.01
                ? new List<PfPosition>()
                : list.ToList();
            merged.AddRange(pending);
            // The summary fee total is spread by deployed share. Example: 30 of fees over rows of
            // 100 and 200 gives 10 and 20.
            var pendingFees = SafeNum(Coalesce(s, "displayed_fees_usdt", "total_fees_usdt"));
            var pendingDep = merged.Sum(p => p.Deployed);
            if (pendingDep > 0 && pendingFees > 0)
                foreach (var p in merged) p.Fees = pendingFees * (p.Deployed / pendingDep);
        }
        else
        {
            merged = list;
        }
        if (merged.Count > 0)
        {
            var topIndex = 0;
            // A later row must be strictly higher to take Top, so the first row wins a tie.
            for (var i = 1; i < merged.Count; i++) if (merged[i].Apr > merged[topIndex].Apr) topIndex = i;
            merged = merged.ToList(); // never mutate the cached list items in place
            var marked = merged[topIndex].Copy();
            marked.Top = true;
            merged[topIndex] = marked;
        }
        return merged;
    }

    private static List<PfPosition> UltraPositionsOf(List<PfPosition> list)
        => list.Where(p => p.Strategy != "alpha-seeker").ToList();

    /// <summary>
    /// Holdings = live deployed + buffered + fees + execution gap + pending settlement.
    /// </summary>
    private static double ComputeHoldings(JsonObject? s)
        => SafeNum(Coalesce(s, "total_deployed_live_usdt", "total_lp_current_value_usdt")) +
           SafeNum(s?["total_buffered_usdt"]) +
           SafeNum(Coalesce(s, "displayed_fees_usdt", "total_fees_usdt")) +
           SafeNum(Coalesce(s, "execution_gap_usdt", "execution_savings_usdt", "total_bridge_cost_usdt")) +
           SafeNum(s?["pending_settlement_usdt"]);

    /// <summary>
    /// Deployed-weighted APR; 0 when nothing is deployed.
    /// </summary>
    private static double DeployedWeightedApr(List<PfPosition> list)
    {
        var dep = list.Sum(p => p.Deployed);
        // Example: 100 at 10% and 300 at 20% give 17.5%; no deployed value gives 0.
        return dep > 0 ? list.Sum(p => p.Apr * p.Deployed) / dep : 0;
    }

    /// <summary>
    /// The highest position APR (NOT deployed-weighted).
    /// </summary>
    private static double MaxApr(List<PfPosition> list) => list.Aggregate(0.0, (top, p) => p.Apr > top ? p.Apr : top);

    /// <summary>
    /// the dashboard topline APR = weighted mix of the ultra-safe holdings
    /// and current alpha holdings (current_value_usd). ultra uses the booster
    /// APR when set, else the deployed-weighted APR; alpha uses
    /// alpha.returns_pct. Ultra holdings derived as Holdings − alphaCurrent.
    /// </summary>
    private static double ComputeHeaderApr(JsonObject? s, List<PfPosition> list, AlphaSummary alphaSummary)
    {
        var holdings = ComputeHoldings(s);
        var ultraApr = DeployedWeightedApr(list);
        var boosterApr = SafeNum(s?["booster_apr"]);
        if (boosterApr > 0) ultraApr = boosterApr;
        var alphaCurrent = SafeNum(alphaSummary.CurrentValueUsd);
        var alphaReturns = SafeNum(alphaSummary.ReturnsPct);
        // Example: holdings 10000, alpha current 2000 at 6% and ultra APR 10% give (8000 × 10 +
        // 2000 × 6) / 10000 = 9.2%. Alpha above holdings floors the ultra part at 0, which leaves
        // the alpha APR.
        var ultraHoldings = Math.Max(holdings - alphaCurrent, 0);
        var total = ultraHoldings + alphaCurrent;
        return total > 0 ? (ultraHoldings * ultraApr + alphaCurrent * alphaReturns) / total : 0;
    }

    /// <summary>Gross deposits
    /// (total_deposit_input_usdt || total_invested_usdt || total_invested).</summary>
    private static double GrossDeposits(JsonObject? s)
        => SafeNum(Coalesce(s, "total_deposit_input_usdt", "total_invested_usdt", "total_invested"));

    private static StatValues ComputeStatValues(JsonObject? s, List<PfPosition> list, double repositionBufferUsd)
    {
        var gross = GrossDeposits(s);
        var withdrawn = SafeNum(s?["total_withdrawn_usdt"]);
        // Net deposits: gross − withdrawn, floored at 0.
        var netDeposits = Math.Max(gross - withdrawn, 0);
        var legacyDeployed = SafeNum(Coalesce(s, "total_deployed_live_usdt", "total_lp_current_value_usdt", "total_deployed_usdt"));
        var bufferedUsd = SafeNum(s?["total_buffered_usdt"]);
        var repositionBuffer = SafeNum(repositionBufferUsd);
        var pending = SafeNum(s?["pending_settlement_usdt"]);
        // Server display field first; otherwise deployed + buffered + pending
        var capitalDeployed = s?["capital_deployed_display_usdt"] is { } display && display.GetValueKind() != System.Text.Json.JsonValueKind.Null
            ? SafeNum(display) : legacyDeployed + bufferedUsd + pending;

        var topApr = MaxApr(list);
        var weightedCapitalApr = DeployedWeightedApr(list);
        var boosterApr = SafeNum(s?["booster_apr"]);
        // Booster APR first, then the weighted APR, then the top APR, so the line still shows when
        // rows have APR but no deployed value.
        var ultraDisplayApr = boosterApr > 0 ? boosterApr : weightedCapitalApr > 0 ? weightedCapitalApr : topApr;
        var alphaApr = SafeNum(s?["alpha_apr"]);

        var feeApr = new List<FeeAprItem>();
        // APR lines are added only when positive, and RenderAll hides the list when both are
        // absent.
        if (ultraDisplayApr > 0) feeApr.Add(new FeeAprItem("Ultra Capital Safe", ultraDisplayApr.ToString("0.00", Inv) + "%"));
        if (alphaApr > 0) feeApr.Add(new FeeAprItem("Alpha", alphaApr.ToString("0.00", Inv) + "%"));

        return new StatValues(
            0,
            capitalDeployed + repositionBuffer,
            SafeNum(Coalesce(s, "execution_gap_usdt", "execution_savings_usdt", "total_bridge_cost_usdt")),
            feeApr,
            SafeNum(Coalesce(s, "displayed_fees_usdt", "total_fees_usdt")),
            netDeposits,
            repositionBuffer);
    }

    private sealed record MaturityInputs(double AgeDays, double AvgApr, bool Pending, int PositionCount, bool Show, double TopApr);

    private static MaturityInputs ComputeMaturityInputs(JsonObject? s, List<PfPosition> list, AlphaSummary alphaSummary, string view)
    {
        // Pending means money deposited but no rows yet, which shows the widget in a pending
        // state.
        var pending = GrossDeposits(s) > 0 && list.Count == 0;
        double avgApr = 0, topApr = 0, ageDays = 0;
        if (list.Count > 0)
        {
            avgApr = DeployedWeightedApr(list);
            if (SafeNum(s?["booster_apr"]) > 0) avgApr = SafeNum(s?["booster_apr"]);
            topApr = MaxApr(list);
            DateTimeOffset? earliest = null;
            // A truthy first_deposit_at that parses sets the age; timestamps without an offset are
            // read as UTC.
            if (Truthy(s?["first_deposit_at"]) && DateTimeOffset.TryParse(Str(s!["first_deposit_at"]), Inv, DateTimeStyles.AssumeUniversal, out var fd))
                earliest = fd;
            // Without it, the earliest parseable row entry time is used.
            if (earliest is null)
                foreach (var p in list)
                    if (p.EntryAt is not null && DateTimeOffset.TryParse(p.EntryAt, Inv, DateTimeStyles.AssumeUniversal, out var e) && (earliest is null || e < earliest))
                        earliest = e;
            if (earliest is { } start)
                ageDays = Math.Max(0, Math.Floor((DateTimeOffset.UtcNow - start).TotalDays));
        }

        if (view == "alpha")
        {
            // The alpha view replaces the APR with the alpha booster APR, drops the top APR, and
            // uses the alpha age when it is non-zero.
            avgApr = SafeNum(alphaSummary.BoosterAprPct);
            topApr = 0;
            ageDays = alphaSummary.AgeDays != 0 ? alphaSummary.AgeDays : ageDays;
        }

        // Show is true with rows or a pending deposit; the position count is still the ultra-safe
        // row count in either view.
        return new MaturityInputs(ageDays, avgApr, pending, list.Count, list.Count > 0 || pending, topApr);
    }

    /// <summary>Normalized position row.</summary>
    private sealed class PfPosition
    {
        public double Apr { get; set; }
        public double CurrentValue { get; set; }
        public double Deployed { get; set; }
        public string? EntryAt { get; set; }
        public double Fees { get; set; }
        public bool Top { get; set; }
        public string Dex { get; set; } = "";
        public string Id { get; set; } = "";
        public string Network { get; set; } = "";
        public string Pair { get; set; } = "—";
        public string PoolAddress { get; set; } = "";
        public string Source { get; set; } = "";
        public string Strategy { get; set; } = "ultra-safe";
        public string? ParentId { get; set; }
        /// <summary>
        /// Every member is a value type or a string, so the shallow clone can be changed without
        /// affecting the source row.
        /// </summary>
        public PfPosition Copy() => (PfPosition)MemberwiseClone();
    }

    /// <summary>
    /// Normalized alpha holdings.
    /// </summary>
    private sealed class AlphaSummary
    {
        /// <summary>
        /// Init-only values; a new AlphaSummary() is all zeros, which is the result for unusable
        /// responses.
        /// </summary>
        public double AgeDays { get; init; }
        public double BoosterAprPct { get; init; }
        public double CurrentValueUsd { get; init; }
        public double ReturnsPct { get; init; }
        public double ReturnsUsd { get; init; }
        public double TotalDepositedUsd { get; init; }
    }

    /// <summary>
    /// First finite number among the keys (null and empty strings skipped);
    /// otherwise the fallback.
    /// </summary>
    private static double FirstNumber(JsonObject data, string[] keys, double fallback)
    {
        foreach (var k in keys)
            if (data.ContainsKey(k) && data[k] is not null && data[k]!.GetValueKind() != System.Text.Json.JsonValueKind.Null &&
                !(data[k]!.GetValueKind() == System.Text.Json.JsonValueKind.String && data[k]!.GetValue<string>() == ""))
            {
                // Example: keys ["a", "b"] with a = "" and b = "7" return 7; a = "x" parses to NaN
                // and is passed over.
                var v = SafeNum(data[k], double.NaN);
                if (double.IsFinite(v)) return v;
            }
        return fallback;
    }

    private static AlphaSummary NormalizeAlphaHoldings(JsonObject data)
    {
        // Missing values fall back in a chain. Example: deposited 1000, current 1100 and no return
        // fields give pnl 100 and pct 10; no current value makes current equal to deposited.
        var deposited = FirstNumber(data, new[] { "total_deposited_usd", "deposited_usd", "principal_usd", "cost_basis_usd" }, 0);
        var current = FirstNumber(data, new[] { "current_value_usd", "total_value_usd", "value_usd", "holdings_usd" }, deposited);
        var pnl = FirstNumber(data, new[] { "returns_usd", "return_usd", "pnl_usd" }, current - deposited);
        var pct = FirstNumber(data, new[] { "returns_pct", "return_pct", "pnl_pct" }, deposited > 0 ? pnl / deposited * 100 : 0);
        return new AlphaSummary
        {
            AgeDays = FirstNumber(data, new[] { "age_days" }, 0),
            BoosterAprPct = FirstNumber(data, new[] { "booster_apr_pct" }, 0),
            CurrentValueUsd = current,
            ReturnsPct = pct,
            ReturnsUsd = pnl,
            TotalDepositedUsd = deposited,
        };
    }

    private static readonly string[] HoldingsContractKeys = new[]
    {
        "total_deposited_usd",
        "deposited_usd",
        "principal_usd",
        "current_value_usd",
        "total_value_usd",
        "value_usd",
        "returns_usd",
        "return_usd",
        "pnl_usd",
        "returns_pct",
        "return_pct",
        "pnl_pct",
    };

    /// <summary>
    /// Alpha holdings: data carrying any holdings-contract key is
    /// authoritative. No response, a 404/405/501, or a 200 without data shows
    /// the preview figures (4 200 / 4 478.62 / 278.62 / 6.63). Any other
    /// answer gives zeros without preview. Returns (summary, alphaPreview).
    /// </summary>
    private static (AlphaSummary summary, bool preview) ResolveAlphaHoldings(PortalResponse? response)
    {
        // An object with any one contract key is taken as real data, even when the other keys are
        // missing.
        if (response?.Data is JsonObject data && HoldingsContractKeys.Any(data.ContainsKey))
            return (NormalizeAlphaHoldings(data), false);

        if (response is null || (response.Status is 404 or 405 or 501) || (response.Ok && response.Data is null))
            return (NormalizeAlphaHoldings(new JsonObject
            {
                ["current_value_usd"] = 4478.62,
                ["returns_pct"] = 6.63,
                ["returns_usd"] = 278.62,
                ["total_deposited_usd"] = 4200,
            }), true);

        // Example: a 500, or a 200 whose object has no contract key, gives zeros and no preview
        // badge.
        return (new AlphaSummary(), false);
    }

    private static Brush Hex(string hex)
    {
        // A frozen brush is immutable and can be shared freely; every call still builds a new one.
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    // -------------------------------------------------------------------------
    // Pool-table + strategy-card row VMs. These are display-only projections of
    // position data, rebuilt on every render. The expanded flag lives on the
    // group row and raises INotifyPropertyChanged so the bound chevron,
    // children and divider update.
    // -------------------------------------------------------------------------
    public sealed class PoolLineRow
    {
        public string? ParentId { get; init; }
        public required string Pair { get; init; }
        public required string Label { get; init; }
        public required string Deployed { get; init; }
        public required double ShareWidth { get; init; }
        public required Brush BarBrush { get; init; }
        public required string Apr { get; init; }
        public required double AprSize { get; init; }
        public required Brush AprBrush { get; init; }
        public required string Fees { get; init; }
        public required Thickness LineBorder { get; init; }
    }

    public sealed class PoolGroupRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start collapsed, and because every render rebuilds them, expansion does not carry
        /// over to the next refresh.
        /// </summary>
        private bool expanded;
        public required string Pair { get; init; }
        public required string TokenA { get; init; }
        public required string TokenB { get; init; }
        public required bool Top { get; init; }
        public required int Count { get; init; }
        public required string Deployed { get; init; }
        public required double ShareWidth { get; init; }
        public required Brush BarBrush { get; init; }
        public required string Apr { get; init; }
        public required double AprSize { get; init; }
        public required Brush AprBrush { get; init; }
        public required string Fees { get; init; }
        public required Brush NetBrush { get; init; }
        public required string NetLetter { get; init; }
        public required string NetLabel { get; init; }
        public required Brush DexBrush { get; init; }
        public required string DexLetter { get; init; }
        public required string DexLabel { get; init; }
        public required bool IsLast { get; init; }
        public required List<PoolLineRow> Children { get; init; }

        public Visibility TopVisibility => Top ? Visibility.Visible : Visibility.Collapsed;
        public string PositionsLabel => $"{Count} position{(Count == 1 ? "" : "s")}";
        public string LinesLabel => $"({Count} lines)";

        public bool IsExpanded
        {
            get => expanded;
            set
            {
                // Only the three derived properties are announced; bindings to IsExpanded itself
                // are not notified.
                expanded = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ChevronAngle)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ChildVisibility)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(GroupBorder)));
            }
        }

        public double ChevronAngle => expanded ? 180 : 0;
        public Visibility ChildVisibility => expanded ? Visibility.Visible : Visibility.Collapsed;

        // expanded shows a bottom divider before the children; a collapsed last
        // group drops it.
        public Thickness GroupBorder => new(0, 0, 0, expanded || !IsLast ? 1 : 0);
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class StrategyCardRow
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required Brush Color { get; init; }
        public required int Allocs { get; init; }
        public required string Value { get; init; }
        public required int Pct { get; init; }
        public string PoolsWord => Allocs == 1 ? "pool" : "pools";
        public string PctLabel => $"{Pct}%";
        /// <summary>
        /// The bar is split in proportion by star widths. Example: Pct 40 gives 40* filled and 60*
        /// empty.
        /// </summary>
        public GridLength FillWidth => new(Pct, GridUnitType.Star);
        public GridLength RestWidth => new(100 - Pct, GridUnitType.Star);
    }

    /// <summary>Display row of the fee APR list on the stat card.</summary>
    public sealed record FeeAprItem(string Name, string Apr);

    /// <summary>
    /// Normalized stat-card values.
    /// </summary>
    private sealed record StatValues(
        double CapitalBufferUsd,
        double CapitalDeployedUsd,
        double ExecutionSavingsUsd,
        List<FeeAprItem> FeeAprItems,
        double FeesEarnedUsd,
        double NetDepositsUsd,
        double RepositionBufferUsd);
}
