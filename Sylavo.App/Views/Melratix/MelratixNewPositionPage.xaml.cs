/*
 * Drives a deposit form: the user picks a chain and token, enters a USD amount or a percentage
 * preset, splits it across strategies and submits. LoadAsync fetches the intake config and
 * balances, falling back to preview data when no real asset is usable, then selects a default
 * asset. Every amount, asset or allocation change goes through RenderAll and ScheduleEstimates.
 * ScheduleEstimates debounces either a bridge estimate or a collateral quote on a timer, and
 * estimateGeneration drops replies that arrive after a newer change. OnDeposit validates, asks for
 * confirmation and runs MelratixDepositFlow, whose progress callbacks fill the dep* fields that
 * RenderBanner and RenderCta draw.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

public partial class MelratixNewPositionPage : UserControl
{
    private const bool ActionsPaused = false;

    /// <summary>
    /// Sent as the token address to the bridge estimate when the selected asset is native rather
    /// than a contract token.
    /// </summary>
    private const string NativeAddr = "0x0000000000000000000000000000000000000000";

    private readonly AppSession session;
    private readonly MelratixDepositApi api;

    /// <summary>
    /// A deposit is in flight from the first reported step until it completes or fails; an empty
    /// step means idle. RenderCta uses this to show the spinner and to mark the button busy.
    /// </summary>
    private bool Submitting => depStep.Length > 0 && !depDone && depError.Length == 0;

    /// <summary>
    /// Taken from the real intake config only, so it stays null when that config failed, even if
    /// preview config is in use. It is handed unchanged to the deposit flow.
    /// </summary>
    private JsonArray? intakeChains;
    private List<MelratixDepositModel.DepositAsset> assets = [];
    private MelratixDepositModel.DepositAsset? asset;
    /// <summary>
    /// Set only when the config value is JSON true, and passed to route resolution and to the flow.
    /// </summary>
    private bool alphaDebridgeBefore;
    private bool usingPreview;
    /// <summary>
    /// Once the user has typed or chosen a preset, switching assets no longer overwrites the amount
    /// with the default.
    /// </summary>
    private bool amountTouched;

    /// <summary>
    /// Percentages keyed by strategy id. They are replaced wholesale by a row click, or reset when
    /// the alpha-only state of the asset changes.
    /// </summary>
    private Dictionary<string, double> allocations = MelratixDepositModel.DefaultAllocations();
    /// <summary>
    /// Defaults that stay in force only when the config gives no usable bounds.
    /// </summary>
    private double minDeposit = 100;
    private double maxDeposit = 500;

    // Bounds checks use the market token price while the review preview uses collateral units.
    private double unitPrice;
    /// <summary>
    /// Raised while SetAmount assigns text, so the nested TextChanged call neither marks the amount
    /// as touched nor clears the pinned token amount.
    /// </summary>
    private bool settingAmount;
    /// <summary>
    /// Cleared when the user types or the asset changes, so a preset pin only lasts until the next
    /// manual edit.
    /// </summary>
    private string? exactTokens; // token amount pinned by a preset (overrides USD)

    /// <summary>
    /// Both timers are one-shot debounces: each tick stops its timer before loading, and
    /// ScheduleEstimates stops both before restarting one.
    /// </summary>
    private readonly DispatcherTimer bridgeTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer collateralTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private JsonObject? colQuote;
    /// <summary>
    /// Records the inputs the current colQuote was priced for. OnDeposit compares it with the live
    /// amount, so a quote made for $200 is rejected once the box reads $250.
    /// </summary>
    private (bool byToken, double tokens, double usd) colStamp;
    private string? colError;
    private JsonObject? bridgeEst;
    /// <summary>
    /// Null until the live fetch returns; after that it replaces the weighted target APR.
    /// </summary>
    private double? topApr;
    /// <summary>
    /// Incremented on each schedule. Async loads capture it before awaiting and discard their
    /// result if it has changed since.
    /// </summary>
    private int estimateGeneration;

    /// <summary>
    /// The five step keys match StepDefs, whose order drives the progress row.
    /// </summary>
    private string depStep = ""; // quote|approve|sign|broadcast|record
    private string depSub = "";
    private string depTx = "";
    private string depError = "";
    private bool depDone;
    private string depDoneText = "";

    public MelratixNewPositionPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        this.api = new MelratixDepositApi(session.Melratix);
        TopNav.Init(session, "portfolio");

        // Stopping first turns the repeating DispatcherTimer into a single shot, so a slow fetch
        // is not started again by the next tick.
        bridgeTimer.Tick += async (_, _) => { bridgeTimer.Stop(); await LoadBridgeEstimate(); };
        collateralTimer.Tick += async (_, _) => { collateralTimer.Stop(); await LoadCollateralQuote(); };

        // One endless animation drives both spinners' rotation.
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900)) { RepeatBehavior = RepeatBehavior.Forever };
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
        CtaSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);

        // Loading waits for Loaded so that the named controls exist before any rendering.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Re-parsed from the text box on each read, so every render and check sees the current text.
    /// </summary>
    private double Total => MelratixDepositModel.ParseNum(AmountBox.Text);

    /// <summary>
    /// Token amount pinned by a preset; zero when nothing is pinned.
    /// </summary>
    private double TokenPin => string.IsNullOrEmpty(exactTokens) ? 0.0 : MelratixDepositModel.ParseNum(exactTokens);

    private async Task LoadAsync()
    {
        try
        {
            // Spec order: intake config first, then chain balances, then alpha/ZALNEVIA balance.
            Task<(JsonObject? Value, Exception? Err)> cfgTask = Capture(api.LoadIntakeConfigAsync());
            // All three requests start before the await and run concurrently. Only the config task
            // is wrapped by Capture, so a config failure comes back as a value, while a balance
            // failure propagates out of WhenAll into the generic catch.
            Task<JsonObject?> multiTask = api.LoadMultiChainBalancesAsync();
            Task<JsonObject?> alphaTask = api.LoadAlphaZalneviaBalanceAsync();
            await Task.WhenAll(cfgTask, multiTask, alphaTask);

            (JsonObject? cfg, Exception? cfgErr) = cfgTask.Result;
            JsonObject? resolvedCfg = cfg;

            // No config means an empty asset list, which sends execution into the preview fallback
            // below.
            List<MelratixDepositModel.DepositAsset> available = cfg is null
                ? []
                : MelratixDepositModel.BuildSupportedAssets(cfg, multiTask.Result);

            if (available.Count == 0)
            {
                // Match MelratixDepositPage: when real intake config/balances are unavailable,
                // fall back to the extension's preview config/balances rather than a dead end.
                resolvedCfg = MelratixDepositModel.PreviewIntakeConfig();
                // Real min, max and debridge settings still override the preview values. DeepClone
                // is needed because a System.Text.Json node can belong to only one parent.
                if (cfg is not null)
                {
                    foreach (string key in new[] { "alpha_debridge_before", "maximum_deposit_usd", "minimum_deposit_usd" })
                    {
                        JsonNode? value = cfg[key];
                        if (value is not null) resolvedCfg[key] = value.DeepClone();
                    }
                }

                available = MelratixDepositModel.BuildSupportedAssets(resolvedCfg, MelratixDepositModel.PreviewBalances());
                usingPreview = true;
            }

            // Reached only when no config resolved at all; rethrows the captured config error if
            // there is one.
            if (resolvedCfg is null)
                throw cfgErr ?? new InvalidOperationException("Failed to load intake config.");

            double cfgMin = MelratixHelpers.ToNumber(resolvedCfg["minimum_deposit_usd"]);
            // A missing or non-positive minimum keeps the default of 100.
            if (cfgMin > 0) minDeposit = cfgMin;
            maxDeposit = MelratixDepositModel.MaxDepositFromConfig(resolvedCfg, maxDeposit);
            // Only a literal JSON true counts; a string "true" or a 1 leaves the flag false.
            alphaDebridgeBefore = resolvedCfg["alpha_debridge_before"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;

            intakeChains = cfg?["chains"] as JsonArray;

            // The alpha balance replaces the balance of the alpha-only xusd asset, with the token
            // and USD balances set to the same number.
            JsonNode? alphaBalance = alphaTask.Result?["balance"];
            if (alphaBalance is not null)
            {
                var xusd = available.FirstOrDefault(a => a.TokenId == "xusd" && a.AlphaOnly);
                if (xusd is not null) xusd.Balance = xusd.BalanceUsd = MelratixHelpers.ToNumber(alphaBalance);
            }

            assets = available;
            var chosen = MelratixDepositModel.PickDefaultAsset(assets);
            // SelectAsset renders the page and schedules estimates, so the default asset arrives
            // with its pricing already requested.
            if (chosen is not null) SelectAsset(chosen);

            PreviewBadge.Visibility = usingPreview ? Visibility.Visible : Visibility.Collapsed;

            // Remains null when PickDefaultAsset found nothing, which is a fatal state for this
            // page.
            if (asset is null)
            {
                ShowFatal("No supported chain/token available for your wallet.");
                return;
            }

            Body.Visibility = Visibility.Visible;
            // Not awaited; RenderAllocation runs again when the live APR arrives.
            _ = LoadTopApr();
        }
        catch (MelratixWhitelistException) { session.Content.Reset(new MelratixWelcomePage(session)); }
        catch (Exception ex) { ShowFatal(ex.Message.Length > 0 ? ex.Message : "Failed to load deposit configuration."); }
        finally { LoadingText.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Converts a faulted task into a (null, exception) pair so LoadAsync can try the preview
    /// fallback first. Whitelist exceptions still escape.
    /// </summary>
    private static async Task<(JsonObject? Value, Exception? Err)> Capture(Task<JsonObject?> task)
    {
        try { return (await task, null); }
        catch (MelratixWhitelistException) { throw; }
        catch (Exception ex) { return ((JsonObject?)null, ex); }
    }

    private void ShowFatal(string message)
    {
        FatalText.Text = message;
        FatalBox.Visibility = Visibility.Visible;
        Body.Visibility = Visibility.Collapsed;
    }

    private async Task LoadTopApr()
    {
        // The fetched value, even null, replaces topApr before the allocation is redrawn.
        topApr = await api.FetchTopPoolAprAsync();
        RenderAllocation();
    }

    /// <summary>Switch chain/token: reset allocation when the alpha-only state changes.</summary>
    private void SelectAsset(MelratixDepositModel.DepositAsset next)
    {
        // The reset happens on the first selection or when moving between alpha-only and normal
        // assets; for example, a switch from a normal token to the alpha-only XUSD restores the
        // default split.
        bool allocationReset = asset?.AlphaOnly != next.AlphaOnly || asset is null;
        asset = next;
        if (allocationReset) allocations = MelratixDepositModel.DefaultAllocations();
        // The previous asset's pin, quote and price are cleared so they cannot price the new
        // asset.
        exactTokens = null;
        colQuote = null;
        unitPrice = 0;
        // Transfer (collateral) deposits are priced by the API, not the market map.
        if (asset.IsTransfer) _ = LoadUnitPrice();

        // The default comes from the minimum deposit and is written through SetAmount, so it does
        // not count as a user edit.
        if (!amountTouched) SetAmount(MelratixDepositModel.DefaultAmountFor(minDeposit));

        RenderAll();
        ScheduleEstimates();
    }

    /// <summary>Live local token price for an asset before a collateral quote exists.</summary>
    private async Task LoadUnitPrice()
    {
        // The asset is captured so that a reply arriving after the user switched assets is thrown
        // away.
        var current = asset;
        if (current is null) return;
        try
        {
            // Quotes one token to read its USD price; the symbol falls back to the asset symbol
            // when the token symbol is empty.
            JsonObject? probe = await api.FetchCollateralQuoteAsync(1.0, null, current.NetworkId,
                current.Token.Symbol.Length > 0 ? current.Token.Symbol : current.Symbol);
            if (current != asset) return;
            double price = MelratixHelpers.ToNumber(probe?["price_usd"]);
            unitPrice = price > 0 ? price : 0;
        }
        catch { unitPrice = 0; }
        RenderAll();
    }

    private void SetAmount(string value)
    {
        settingAmount = true;
        AmountBox.Text = value;
        // The caret moves to the end so that filtered input does not jump the cursor back to the
        // start.
        AmountBox.CaretIndex = value.Length;
        settingAmount = false;
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        // Keeps only digits and dots, so "1,250.5" becomes "1250.5". Writing it back triggers this
        // handler again with settingAmount raised, so the page renders twice for that keystroke.
        string digits = new(AmountBox.Text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        if (digits != AmountBox.Text) SetAmount(digits);
        // Only user edits mark the amount as touched and drop the token pin; programmatic writes
        // keep both.
        if (!settingAmount)
        {
            amountTouched = true;
            exactTokens = null;
        }
        AmountPlaceholder.Visibility = AmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderAll();
        ScheduleEstimates();
    }

    private void OnPreset(object sender, RoutedEventArgs e)
    {
        if (asset is null || !int.TryParse(((sender as FrameworkElement)?.Tag)?.ToString(), out int pct)) return;
        // Presets are capped at the resolved maximum bound. The price is 1 for stables, otherwise
        // the live unit price, otherwise the model's estimate.
        double cap = MelratixDepositModel.ResolveBounds(minDeposit, maxDeposit).Max;
        double price = asset.IsStable ? 1 : (unitPrice > 0 ? unitPrice : MelratixDepositModel.UnitPriceUsd(asset));
        // A null preset leaves the amount unchanged.
        if (MelratixDepositModel.ApplyAmountPreset(asset, pct, price, cap) is not { } preset) return;

        amountTouched = true;
        SetAmount(preset.Input);
        // The pin is set after SetAmount, so the ScheduleEstimates call at the end runs with the
        // new pin and supersedes the one fired inside the change handler.
        exactTokens = preset.Exact;
        AmountPlaceholder.Visibility = AmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderAll();
        ScheduleEstimates();
    }

    private async void OnAssetMenu(object sender, RoutedEventArgs e)
    {
        if (asset is null || assets.Count == 0) return;
        var picker = new DepositAssetPicker(assets, asset);
        MelratixDepositModel.DepositAsset? picked;
        // The dialog is disposed once the picker returns. A null result means the picker closed
        // without a choice, and the asset stays as it was.
        using (DialogHost.Open(picker))
        {
            picked = await picker.Result;
        }
        if (picked is not null) SelectAsset(picked);
    }

    /// <summary>Alpha slice of the deposit in USD (6dp, toFixed(6) parity).</summary>
    private double AlphaAmount => Math.Round(Total * (allocations.GetValueOrDefault("alpha") / 100.0) * 1e6) / 1e6;

    private void ScheduleEstimates()
    {
        // The bump comes before anything else, so every earlier in-flight estimate becomes stale
        // even when no new one starts.
        estimateGeneration += 1;
        bridgeTimer.Stop();
        collateralTimer.Stop();
        if (asset is null) return;

        if (asset.IsTransfer)
        {
            bridgeEst = null;
            // Debounce the collateral quote.
            double pinned = TokenPin;
            // A pinned token amount takes precedence over the USD total. With neither above zero,
            // the quote and error are cleared instead of fetched.
            if ((pinned > 0 ? pinned : Total) > 0) collateralTimer.Start();
            else { colQuote = null; colError = null; }
        }
        else
        {
            colQuote = null;
            // The non-transfer path estimates only the alpha slice, and shows no card when that
            // slice is zero.
            if (AlphaAmount > 0) bridgeTimer.Start(); else bridgeEst = null;
        }
        RenderEstimates();
    }

    private async Task LoadBridgeEstimate()
    {
        var current = asset;
        int gen = estimateGeneration;
        if (current is null) return;
        try
        {
            string tokenAddr = current.IsNative ? NativeAddr : current.Address;
            // A decimals value of zero is treated as unknown and sent as null.
            int? decimals = current.Decimals > 0 ? current.Decimals : null;
            var est = await api.FetchBridgeEstimateAsync(current.Network.Id, AlphaAmount, tokenAddr, decimals);
            // The result is kept only when no newer schedule happened during the await; the
            // re-render runs either way.
            if (gen == estimateGeneration) bridgeEst = est;
        }
        catch { if (gen == estimateGeneration) bridgeEst = null; }
        RenderEstimates();
    }

    /// <summary>
    /// Real collateral quote, priced by the pinned token amount or else by the USD amount.
    /// </summary>
    private async Task LoadCollateralQuote()
    {
        var current = asset;
        int gen = estimateGeneration;
        if (current is null) return;

        // Exactly one of the token amount and the USD amount is sent, so the quote prices the
        // deposit the way the user set it.
        bool byToken = TokenPin > 0;
        double usd = Total, tokens = TokenPin;

        try
        {
            string tokenSymbol = current.Token.Symbol.Length > 0 ? current.Token.Symbol : current.Symbol;
            var quote = byToken
                ? await api.FetchCollateralQuoteAsync(tokens, null, current.NetworkId, tokenSymbol)
                : await api.FetchCollateralQuoteAsync(null, usd, current.NetworkId, tokenSymbol);

            // Stale replies return early without touching the quote, the error or the stamp.
            if (gen != estimateGeneration) return;
            colQuote = quote;
            colError = quote is null ? "Could not price this deposit." : null;
            // The stamp is written only on success. On errors colQuote is null, which already
            // fails the transfer check in OnDeposit.
            colStamp = (byToken, tokens, usd);
        }
        catch (MelratixApiException ex)
        {
            if (gen != estimateGeneration) return;
            colQuote = null;
            // The API's own message is shown when it has one.
            colError = ex.Message.Length > 0 ? ex.Message : "Could not price this deposit.";
        }
        catch
        {
            if (gen != estimateGeneration) return;
            colQuote = null;
            colError = "Could not price this deposit.";
        }
        RenderAll();
    }

    /// <summary>Single-strategy selection shortcut (click a row).</summary>
    private void OnStrategyRow(object sender, RoutedEventArgs e)
    {
        // Rows are not clickable for alpha-only assets, so a locked split cannot be changed here.
        if ((sender as FrameworkElement)?.Tag is StrategyRowVm vm && vm.Clickable)
        {
            // The click replaces the whole allocation map rather than adjusting one strategy.
            allocations = MelratixDepositModel.SelectStrategy(vm.Strategy.Id);
            RenderAll();
            ScheduleEstimates();
        }
    }

    private void RenderAll()
    {
        RenderAmount();
        RenderEstimates();
        RenderAllocation();
        RenderBanner();
        RenderCta();
    }

    /// <summary>
    /// A quoted amount wins. Otherwise the amount comes from the USD total at price 1 for stables,
    /// the live unit price, or the model's price, with any preset pin passed through.
    /// </summary>
    private double TokenAmount()
    {
        if (asset is null) return 0;
        double quoted = MelratixHelpers.ToNumber(colQuote?["amount"]);
        double price = asset.IsStable ? 1 : (unitPrice > 0 ? unitPrice : MelratixDepositModel.UnitPriceUsd(asset));
        return quoted > 0
            ? quoted
            : MelratixDepositModel.TokensForUsd(asset, Total, price, exactTokens);
    }

    private void RenderAmount()
    {
        if (asset is null) return;
        var (minD, maxD) = MelratixDepositModel.ResolveBounds(minDeposit, maxDeposit);
        bool stable = asset.IsStable;
        double price = stable ? 1 : (unitPrice > 0 ? unitPrice : MelratixDepositModel.UnitPriceUsd(asset));
        // The price counts as known only for non-stables with a positive price. For stables, the
        // USD balance line and the token preview stay hidden.
        bool known = !stable && price > 0;
        double tokens = TokenAmount();

        BalanceRun.Text = MelratixDepositModel.FmtTokenDisplay(asset.Balance, stable) + " " + asset.Token.Symbol;
        BalanceUsdText.Text = "$" + MelratixDepositModel.FmtGrouped(asset.Balance * price, 2);
        BalanceUsdText.Visibility = known ? Visibility.Visible : Visibility.Collapsed;

        PillTokenGlyph.Color = asset.Token.Color;
        PillTokenGlyph.Letter = asset.Token.Symbol.Length > 0 ? asset.Token.Symbol.Substring(0, 1) : "?";
        PillNetworkGlyph.Color = asset.Network.Color;
        PillNetworkGlyph.Letter = asset.Network.Short.Length > 0 ? asset.Network.Short.Substring(0, 1) : "?";
        AssetSymbol.Text = asset.Token.Symbol;
        AssetNetwork.Text = "on " + asset.Network.Name;

        TokenViewText.Visibility = stable ? Visibility.Collapsed : Visibility.Visible;
        TokenViewText.Text = known
            ? $"≈ {MelratixDepositModel.FmtTokenAmount(tokens, false)} {asset.Token.Symbol} will be sent"
            : "Pricing " + asset.Token.Symbol + "…";

        // A non-empty bound message hides the min/max hint below, so only one of the two is ever
        // visible.
        string bound = MelratixDepositModel.AmountBoundMessage(Total, asset, known, maxD, minD, tokens);
        BoundText.Text = bound;
        BoundBox.Visibility = bound.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // An infinite maximum falls back to a minimum-only hint.
        MinHint.Text = double.IsFinite(maxD)
            ? "Per deposit: min $" + MelratixDepositModel.FmtGrouped(minD, 0) + " · max $" + MelratixDepositModel.FmtGrouped(maxD, 0)
            : "Minimum deposit: $" + MelratixDepositModel.FmtGrouped(minD, 0);
        MinHint.Visibility = (minD > 0 || double.IsFinite(maxD)) && bound.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Invariant grouping with up to two decimals, so 1234.5 renders as "1,234.5".
    /// </summary>
    private static string N2(double v) => v.ToString("#,##0.##", Inv);

    private void RenderEstimates()
    {
        if (asset is null) return;
        var fgText = (Brush)Application.Current.Resources["PortalText"];
        var fgMuted = (Brush)Application.Current.Resources["PortalText2"];

        if (asset.IsTransfer)
        {
            double pinned = TokenPin;
            // Follows the same pin-or-total test as ScheduleEstimates, so the card is hidden
            // exactly when no quote was scheduled.
            if (!((pinned > 0 ? pinned : Total) > 0)) { EstimateCard.Visibility = Visibility.Collapsed; return; }

            string symbol = asset.Token.Symbol.Length > 0 ? asset.Token.Symbol : "wstETH";
            EstimateTitle.Text = "Collateral deposit → " + asset.Network.Name;
            EstimateNote.Visibility = Visibility.Collapsed;

            var rows = new List<EstimateRow>();
            // An error takes precedence over the pricing placeholder, and both take precedence
            // over quote rows.
            if (colError is not null) rows.Add(new EstimateRow(colError, "", fgText));
            else if (colQuote is null) rows.Add(new EstimateRow("Pricing…", "", fgText));
            else
            {
                double amount = MelratixHelpers.ToNumber(colQuote["amount"]);
                double worth = MelratixHelpers.ToNumber(colQuote["collateral_value_usd"]);
                double needed = MelratixHelpers.ToNumber(colQuote["estimated_claim_usd"]);

                rows.Add(new EstimateRow("You deposit", $"{MelratixDepositModel.FmtTokenAmount(amount, false)} {symbol}  ·  ${MelratixDepositModel.FmtGrouped(worth, 2)}", fgMuted));
                // The buffer is the collateral value above the estimated claim, floored at zero; a
                // worth of 1050 and a need of 1000 show $50.00.
                rows.Add(new EstimateRow("Held as buffer", "$" + MelratixDepositModel.FmtGrouped(Math.Max(worth - needed, 0), 2), fgMuted));
                rows.Add(new EstimateRow("Shares you receive", "≈ " + N2(MelratixHelpers.ToNumber(colQuote["estimated_shares"])) + " melratixAlpha", fgText));
                rows.Add(new EstimateRow("Position value", "$" + MelratixDepositModel.FmtGrouped(needed, 2), fgText));
            }
            EstimateRows.ItemsSource = rows;
            EstimateCard.Visibility = Visibility.Visible;
            return;
        }

        // The bridge card appears only when the estimate reports will_bridge as JSON true;
        // otherwise the card is hidden.
        if (bridgeEst is null || bridgeEst["will_bridge"]?.GetValueKind() != System.Text.Json.JsonValueKind.True)
        {
            EstimateCard.Visibility = Visibility.Collapsed;
            return;
        }

        EstimateTitle.Text = "Cross-chain deposit → Arbitrum";
        EstimateRows.ItemsSource = new List<EstimateRow>
        {
            new("Estimated shares", "≈ " + N2(MelratixHelpers.ToNumber(bridgeEst["expected_shares"])) + " melratixAlpha", fgText),
            new("Guaranteed minimum", N2(MelratixHelpers.ToNumber(bridgeEst["minimum_shares"])) + " melratixAlpha", fgMuted),
            new("Bridge fee (from deposit)", "~$" + N2(MelratixHelpers.ToNumber(bridgeEst["value_loss_usd"])), fgMuted),
            new("Network gas", "~$" + N2(MelratixHelpers.ToNumber(bridgeEst["gas_usd"])), fgMuted),
        };
        EstimateNote.Text = "The bridge fee comes out of your deposit; network gas is paid separately from your wallet's gas token and does not reduce your shares. Exact share count is confirmed after the bridge settles.";
        EstimateNote.Visibility = Visibility.Visible;
        EstimateCard.Visibility = Visibility.Visible;
    }

    private void RenderAllocation()
    {
        // Alpha-only assets lock the split. A note appears and the rows stop accepting clicks.
        bool locked = asset?.AlphaOnly == true;
        LockedNoteText.Text = (asset?.Token.Symbol is { Length: > 0 } sym ? sym : "XUSD") + " deposits go 100% to Alpha";
        LockedNote.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        AllocHeader.Margin = new Thickness(0, 0, 0, locked ? 10 : 18);

        ActiveRows.ItemsSource = MelratixDepositModel.ActiveStrategies
            .Select(s => new StrategyRowVm
            {
                Strategy = s,
                Pct = allocations.GetValueOrDefault(s.Id),
                Total = Total,
                Disabled = false,
                Clickable = !locked,
            })
            .ToList();

        // Upcoming strategies are listed greyed out at 0% and cannot be clicked.
        SoonRows.ItemsSource = MelratixDepositModel.Strategies.Where(s => s.Soon)
            .Select(s => new StrategyRowVm { Strategy = s, Pct = 0, Total = Total, Disabled = true, Clickable = false })
            .ToList();

        // A live APR, once loaded, replaces the allocation-weighted target, and the note text
        // switches to match.
        double apr = topApr ?? MelratixDepositModel.WeightedTargetApr(allocations);
        TopAprText.Text = apr.ToString("0.00", Inv) + "%";
        TopAprNote.Text = topApr is not null ? "live on Ultra-Safe pools" : "target on Ultra-Safe pools";
    }

    /// <summary>
    /// The array order is the step order: the index of depStep marks earlier steps done and later
    /// ones pending.
    /// </summary>
    private static readonly (string Key, string Label)[] StepDefs =
        { ("quote", "Quote"), ("approve", "Approve"), ("sign", "Sign"), ("broadcast", "Broadcast"), ("record", "Record") };

    private void RenderBanner()
    {
        // An error overrides any progress display and hides the title, steps and hash.
        if (depError.Length > 0)
        {
            ProgressBox.Background = new SolidColorBrush(Color.FromArgb(0x12, 0xEF, 0x44, 0x44));
            ProgressBox.BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, 0xEF, 0x44, 0x44));
            ErrorBannerText.Text = depError;
            ErrorBannerText.Visibility = Visibility.Visible;
            ((UIElement)ProgressTitle.Parent).Visibility = Visibility.Collapsed;
            ProgressSteps.Visibility = Visibility.Collapsed;
            ProgressTx.Visibility = Visibility.Collapsed;
            ProgressBox.Visibility = Visibility.Visible;
            return;
        }

        // With no step and no completion the banner stays hidden.
        if (depStep.Length == 0 && !depDone)
        {
            ProgressBox.Visibility = Visibility.Collapsed;
            return;
        }

        ProgressBox.Background = new SolidColorBrush(Color.FromArgb(0x0F, 0xF2, 0x6B, 0x1F));
        ProgressBox.BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, 0xF2, 0x6B, 0x1F));
        ErrorBannerText.Visibility = Visibility.Collapsed;
        ((UIElement)ProgressTitle.Parent).Visibility = Visibility.Visible;
        ProgressCheck.Visibility = depDone ? Visibility.Visible : Visibility.Collapsed;
        ProgressSpinner.Visibility = depDone ? Visibility.Collapsed : Visibility.Visible;
        ProgressTitle.Text = depDone ? (depDoneText.Length > 0 ? depDoneText : "Deposit complete — redirecting…") : (depSub.Length > 0 ? depSub : "Working…");
        ProgressTitle.Foreground = (Brush)Application.Current.Resources[depDone ? "PortalGreen" : "PortalOrange2"];

        ProgressSteps.Children.Clear();
        ProgressSteps.Visibility = depDone ? Visibility.Collapsed : Visibility.Visible;
        // An unknown step gives -1, which leaves every step pending; at "sign" (index 2), Quote
        // and Approve show as done.
        int active = Array.FindIndex(StepDefs, s => s.Key == depStep);
        for (int i = 0; i < StepDefs.Length; i++)
        {
            string state = i < active ? "done" : i == active ? "active" : "pending";
            var brush = state == "done" ? (Brush)Application.Current.Resources["PortalGreen"]
                : state == "active" ? (Brush)Application.Current.Resources["PortalOrange2"]
                : new SolidColorBrush(Color.FromRgb(0x4A, 0x51, 0x60));
            ProgressSteps.Children.Add(new TextBlock
            {
                Text = (state == "done" ? "✓" : state == "active" ? "●" : "○") + " " + StepDefs[i].Label,
                FontSize = 11.5,
                FontWeight = state == "active" ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = brush,
                Margin = new Thickness(0, 0, 12, 0),
            });
        }

        // Hashes longer than 18 characters are shortened to their first 10 and last 8 characters.
        ProgressTx.Text = depTx.Length > 18 ? "tx: " + depTx.Substring(0, 10) + "…" + depTx.Substring(depTx.Length - 8) : "";
        ProgressTx.Visibility = depTx.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ProgressBox.Visibility = Visibility.Visible;
    }

    private void RenderCta()
    {
        if (asset is null) return;
        double total = Total;
        // The busy flag covers both an in-flight deposit and a finished one that is waiting to
        // redirect.
        var (valid, label, previewTokens) = MelratixDepositModel.SummaryCta(
            MelratixDepositModel.AllocationSum(allocations), AmountBox.Text, asset,
            false, Submitting || depDone, TokenAmount());

        // Stables show the USD total; other tokens show the previewed token amount to six
        // decimals.
        SummaryAmountText.Text = asset.IsStable
            ? "$" + (total > 0 ? MelratixDepositModel.FmtGrouped(total, 2) : "0.00") + " " + asset.Token.Symbol
            : (previewTokens > 0 ? previewTokens.ToString("0.000000", Inv) : "0.000000") + " " + asset.Token.Symbol;
        SummaryNetworkText.Text = asset.Network.Name;
        CtaLabel.Text = label;
        ContinueButton.IsEnabled = valid;
        CtaArrow.Visibility = valid && !Submitting ? Visibility.Visible : Visibility.Collapsed;
        CtaSpinner.Visibility = Submitting || depDone ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnDeposit(object sender, RoutedEventArgs e)
    {
        // Earlier results are cleared so that a retry starts clean. depStep stays empty until
        // confirmation, so the guards below run while idle.
        depError = "";
        depDone = false;
        depDoneText = "";
        depTx = "";

        double total = Total;
        // Any click on a disabled button is ignored, so every failure has to be
        // shown on the spot rather than parked behind a button that stays inert.
        void Fail(string message) { depError = message; RenderAll(); }

        if (asset is null) { Fail("Select a chain + token first."); return; }
        if (total <= 0) { Fail("Enter a deposit amount."); return; }

        if (minDeposit > 0 && total < minDeposit)
        {
            Fail("Minimum deposit is $" + MelratixDepositModel.FmtGrouped(minDeposit, 2) + ". Please increase the amount."); return;
        }
        // The maximum is enforced only when it is finite and positive.
        if (double.IsFinite(maxDeposit) && maxDeposit > 0 && total > maxDeposit)
        {
            Fail("Maximum deposit is $" + MelratixDepositModel.FmtGrouped(maxDeposit, 2) + ". Please reduce the amount."); return;
        }

        // The balance check is skipped when the asset reports a balance of zero or less.
        double balanceTokens = MelratixDepositModel.TokensForUsd(asset, total, unitPrice, exactTokens);
        if (asset.Balance > 0 && balanceTokens > asset.Balance)
        {
            Fail($"Exceeds {asset.Token.Symbol} balance ({MelratixDepositModel.FmtTokenAmount(asset.Balance, asset.IsStable)}) on {asset.Network.Name}."); return;
        }

        var plan = MelratixDepositModel.BuildAllocationPlan(total, allocations);
        if (plan.Count == 0) { Fail("Set a non-zero allocation for at least one active strategy."); return; }

        double sum = MelratixDepositModel.AllocationSum(allocations);
        // A tolerance of half a point applies: 99.6% passes, 99.4% fails.
        if (Math.Abs(sum - 100) > 0.5) { Fail($"Strategy allocations must sum to 100% (current: {sum:0}%)."); return; }

        WalletAccount? signer = session.Active;
        if (string.IsNullOrEmpty(signer?.PrivateKey)) { Fail("No wallet connected. Please connect a wallet and try again."); return; }

        // A transfer needs a quote priced for the amount being deposited now.
        var route = MelratixDepositModel.ResolveDepositRoute(asset, plan, alphaDebridgeBefore);
        // A transfer needs a quote whose stamp matches the current pin, or the current USD total
        // when no pin was used.
        if (route == MelratixDepositModel.DepositRoute.Transfer &&
            !(colQuote is not null && (colStamp.byToken ? colStamp.tokens == TokenPin : colStamp.usd == total)))
        {
            Fail("Could not price " + (asset.Symbol.Length > 0 ? asset.Symbol : "the collateral") + " right now. Try again in a moment."); return;
        }

        // A transfer sends the quoted collateral amount, falling back to the
        // balance-derived amount when the quote has none.
        double collateralAmount = route == MelratixDepositModel.DepositRoute.Transfer
            ? (colQuote is { } q && MelratixHelpers.ToNumber(q["amount"]) is var quoted && quoted > 0 ? quoted : balanceTokens)
            : balanceTokens;

        string amountLabel = asset.IsStable ? "$" + MelratixDepositModel.FmtGrouped(total, 2) + " " + asset.Token.Symbol : $"{MelratixDepositModel.FmtTokenAmount(collateralAmount, false)} {asset.Token.Symbol} (≈ ${MelratixDepositModel.FmtGrouped(total, 2)})";
        string strategiesLabel = string.Join(" + ", plan.Select(p => p.Label));
        var confirm = await DialogHost.Alert(
            "Confirm deposit",
            $"Deposit {amountLabel} on {asset.Network.Name} into {strategiesLabel}?\n\nYour desktop wallet will sign and send the transactions for this deposit.",
            AlertType.Confirm,
            new AlertButton("Cancel", AlertButtonKind.Secondary), new AlertButton("Deposit", AlertButtonKind.Primary));
        // Cancel or a closed dialog returns with no progress state set.
        if (confirm != "Deposit") return;

        var assetLocal = asset;
        var flow = new MelratixDepositFlow(session, api)
        {
            Report = (step, sub) => { if (step.Length > 0) depStep = step; if (sub.Length > 0) depSub = sub; RenderBanner(); RenderCta(); },
            ReportTx = tx => { depTx = tx; RenderBanner(); },
        };

        // Confirmed: flip to the progress state only now, after the wallet guards pass.
        depStep = "quote";
        depSub = "Preparing your deposit…";
        RenderAll();

        try
        {
            // The asset captured before the await is passed, so a later asset switch cannot change
            // what the flow deposits.
            var outcome = await flow.RunAsync(new MelratixDepositFlow.Inputs(assetLocal, total, plan, alphaDebridgeBefore, intakeChains, balanceTokens, colQuote, signer.PrivateKey));
            depDoneText = outcome.Message;
            depDone = true;
            MelratixPortfolioPage.MarkDepositPending();
            RenderAll();
            // After the flow's redirect delay, the page navigates only if it is still loaded, so
            // leaving the page in the meantime is respected.
            await Task.Delay(outcome.RedirectMs);
            if (IsLoaded) session.Content.Reset(new MelratixPortfolioPage(session));
        }
        catch (Exception ex)
        {
            depError = ex.Message.Length > 0 ? ex.Message : "Deposit failed.";
            // Clearing the step ends Submitting, which lets the user try again.
            depStep = "";
            depDone = false;
            RenderAll();
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    /// <summary>
    /// A read-only row model for the strategy lists; its values are fixed at construction and
    /// recomputed only when RenderAllocation builds new rows.
    /// </summary>
    public sealed class StrategyRowVm
    {
        public required MelratixDepositModel.Strategy Strategy { get; init; }
        public required double Pct { get; init; }
        public required double Total { get; init; }
        public required bool Disabled { get; init; }
        public required bool Clickable { get; init; }

        public string Name => Strategy.Name;
        public string Note => Strategy.Note ?? "";
        public Visibility NoteVisibility => Strategy.Note is null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// The strategy's color string is parsed into a brush on each read.
        /// </summary>
        public Brush ColorBrush => (Brush)new BrushConverter().ConvertFromString(Strategy.Color)!;
        public Visibility DotVisibility => Strategy.Bolt ? Visibility.Collapsed : Visibility.Visible;
        public Visibility BoltVisibility => Strategy.Bolt ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Star widths split the bar by percentage: a Pct of 30 gives 30* filled and 70* empty.
        /// </summary>
        public GridLength FillWidth => new(Pct, GridUnitType.Star);
        public GridLength RestWidth => new(100 - Pct, GridUnitType.Star);
        private double Amount => Total * Pct / 100.0;
        /// <summary>
        /// Amounts under $100 show cents; larger amounts are rounded to whole dollars.
        /// </summary>
        public string AmountText => "$" + MelratixDepositModel.FmtGrouped(Amount, Amount < 100 ? 2 : 0);
        public Brush AmountBrush => (Brush)Application.Current.Resources[Disabled ? "PortalText3" : "PortalText"];
        public string PctText => Pct.ToString("0", Inv) + "%";
        public double RowOpacity => Disabled ? 0.35 : 1.0;
    }

    /// <summary>
    /// One label/value line in the estimate card, with the value brush chosen per row.
    /// </summary>
    private sealed record EstimateRow(string Label, string Value, Brush ValueBrush);
}
