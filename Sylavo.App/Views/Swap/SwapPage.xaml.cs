/*
 * Implements a swap form where the user picks a paying and a receiving token and network, types an
 * amount in token units or USD, and sees balances, USD values and a quote. Selection changes call
 * UpdateLabels, which refreshes prices, and LoadBalance or LoadToBalance. Amount and pair changes
 * go through ScheduleQuote, which clears the old quote and restarts an 800 ms debounce timer whose
 * tick runs Quote. The async loaders and Quote capture the selection or quoteSeq before awaiting
 * and drop late results. UpdateCta decides the button label and enablement from the amount,
 * balance, active account and quote state, and OnSwap hands the quote to the processing page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;
using Sylavo.Core.Network;

namespace Sylavo.App.Views.Swap;

public partial class SwapPage : UserControl
{
    private readonly AppSession session;
    private readonly DispatcherTimer quoteTimer;
    private readonly List<SwapNetwork> networks;

    private SwapNetwork fromNetwork;
    private SwapToken fromToken;
    private SwapNetwork toNetwork;
    private SwapToken toToken;
    private SwapQuote quote;
    private double fromBalance;
    /// <summary>
    /// True from ScheduleQuote until the Quote for the same quoteSeq finishes; UpdateCta shows
    /// "Fetching quote..." while it is set.
    /// </summary>
    private bool quoting;
    /// <summary>
    /// Incremented by every ScheduleQuote; Quote compares its captured value so only the latest
    /// request writes to the page.
    /// </summary>
    private int quoteSeq;
    /// <summary>
    /// Message from the last failed quote; it replaces the button label and keeps the button
    /// disabled until the next ScheduleQuote clears it.
    /// </summary>
    private string quoteError;
    /// <summary>
    /// When true, AmountBox holds USD and is converted to token units at srcUsdPrice.
    /// </summary>
    private bool usdMode;
    /// <summary>
    /// A price of 0 means unknown, and every conversion then yields empty text or "$0.00".
    /// </summary>
    private double srcUsdPrice, destUsdPrice;

    public SwapPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        networks = SwapCatalog.Networks(session.Storage);
        // Prefers chain id 1, else the first cataloged network the swap client supports; First
        // throws if there is none.
        fromNetwork = networks.FirstOrDefault(n => n.ChainId == 1) ?? networks.First(n => SwapClient.IsChainSupported(n.ChainId));
        // First throws if fromNetwork's chain id is missing from ChainRegistry.EvmChains.
        fromToken = SwapCatalog.NativeTokenOf(ChainRegistry.EvmChains.First(c => c.ChainId == fromNetwork.ChainId));
        // Destination defaults to ZALNEVIA (WL1X) - the cross-chain chain-switch flow. Degrades to same-chain if WL1X isn't cataloged.
        var zalnevia = networks.FirstOrDefault(n => n.ChainId == SwapClient.ZALNEVIAChainId);
        // Without ZALNEVIA in the catalog, toToken stays null. The page then waits for a destination
        // pick, and quoting is disabled.
        if (zalnevia != null) { toNetwork = zalnevia; toToken = new SwapToken("WL1X", "Wrapped ZALNEVIA", 18, SwapCatalog.Wl1xAddress, false, null); }
        else toNetwork = fromNetwork;

        quoteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The timer is stopped before quoting, so each Tick runs exactly one Quote; any
        // ScheduleQuote during the 800 ms restarts the wait.
        quoteTimer.Tick += async (_, _) => { quoteTimer.Stop(); await Quote(); };
        UpdateLabels();
        UpdateCta();
        // On every load, as Back from WalletListPage shows this same page for the account picked there.
        Loaded += (_, _) =>
        {
            AddressText.Text = session.Active is { } a ? Format.Shorten(a.PublicKey, 6, 4) : "No wallet selected";
            LoadBalance();
            LoadToBalance();
        };
    }

    // ---- UI state ----
    void UpdateLabels()
    {
        FromTokenLabel.Text = fromToken.Symbol;
        FromNetworkLabel.Text = fromNetwork.Symbol;
        SetIcon(FromIcon, FromAvatarText, fromToken, fromNetwork);
        ToTokenLabel.Text = toToken?.Symbol ?? "Select token";
        ToNetworkLabel.Text = toNetwork.Symbol;
        SetIcon(ToIcon, ToAvatarText, toToken, toNetwork);
        // Fire-and-forget; LoadPrices guards itself against a later selection change.
        _ = LoadPrices();
    }

    async Task LoadPrices()
    {
        // Symbols are captured so that the check after the awaits can detect a selection change.
        var src = fromToken.Symbol; var dst = toToken?.Symbol;
        // The previous price no longer applies to the current selection until the new one arrives.
        srcUsdPrice = 0;
        var srcPrice = await SwapPrices.FetchUsdAsync(src);
        // With no destination token chosen, its price stays 0.
        var dstPrice = dst == null ? 0 : await SwapPrices.FetchUsdAsync(dst);
        if (src != fromToken.Symbol || dst != toToken?.Symbol) return; // selection changed meanwhile
        srcUsdPrice = srcPrice; destUsdPrice = dstPrice;
        RenderAmountLines();
        // In USD mode the token amount depends on srcUsdPrice, so the quote is redone once the
        // price arrives.
        if (usdMode) ScheduleQuote();
    }

    // Input amount as typed, in its own units (token units, or USD if usdMode).
    double InputNumber() => double.TryParse(AmountBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) && x > 0 ? x : 0;

    // The amount to actually swap, always in source-token units (usdMode converts at the source price).
    string TokenAmountText()
    {
        var n = InputNumber();
        if (n <= 0) return "";
        // Token mode returns the typed text itself, keeping the user's exact digits.
        if (!usdMode) return AmountBox.Text.Trim();
        // Example: 50 USD at a price of 2500 gives "0.02000000"; an unknown price gives "", so
        // Amount is 0 and no quote starts.
        return srcUsdPrice > 0 ? (n / srcUsdPrice).ToString("0.00000000", System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    // Lines under the "You Pay" box: the secondary line is always the other currency of the pair.
    void RenderAmountLines()
    {
        CurrencyPrefix.Visibility = usdMode ? Visibility.Visible : Visibility.Collapsed;
        var n = InputNumber();
        if (usdMode)
        {
            // Example: 100 USD at 2000 shows "0.050000 ETH"-style text under the box, or "0" when
            // the price is unknown.
            var tokens = n > 0 && srcUsdPrice > 0 ? (n / srcUsdPrice).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) : "";
            FromUsdText.Text = (tokens.Length > 0 ? tokens : "0") + " " + fromToken.Symbol;
        }
        else FromUsdText.Text = FormatUsd(n * srcUsdPrice);
    }

    void OnConvertMode(object sender, RoutedEventArgs e)
    {
        var n = InputNumber();
        if (!usdMode)
        {
            usdMode = true;
            // Example: 2 tokens at 1800 becomes "3600.00"; with no price the box empties.
            AmountBox.Text = n * srcUsdPrice > 0 ? (n * srcUsdPrice).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
        }
        else
        {
            // Example: 3600 USD at 1800 becomes "2.000000" tokens.
            var tokens = n > 0 && srcUsdPrice > 0 ? (n / srcUsdPrice).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) : "";
            usdMode = false;
            AmountBox.Text = tokens;
        }
        // Setting Text moves the caret to the start, so it is put back at the end for continued
        // typing.
        AmountBox.CaretIndex = AmountBox.Text.Length;
        RenderAmountLines();
        ScheduleQuote();
    }

    static void SetIcon(Ellipse icon, TextBlock avatarText, SwapToken token, SwapNetwork network)
    {
        avatarText.Text = token?.Avatar ?? "?";
        var img = token == null ? null : ChainIcons.Token(token.Symbol, token.TokenAddress, token.IsNative, token.LogoUri, network.Symbol);
        icon.Fill = img == null ? null : new ImageBrush(img) { Stretch = Stretch.UniformToFill };
        icon.Visibility = Visibility.Visible; // the avatar behind it always shows; Fill covers it once loaded
    }

    async Task<double> BalanceOf(SwapNetwork network, SwapToken token)
    {
        // A network without an RPC URL reports 0 without any request.
        if (network.Rpc.Length == 0) return 0;
        var client = new EvmClient(new Uri(network.Rpc), (ulong)network.ChainId, Http.Client);
        // With no active account the query runs against an empty owner.
        var owner = session.Active?.PublicKey ?? "";
        var raw = token.IsNative ? await client.BalanceAsync(owner) : await client.TokenBalanceAsync(token.TokenAddress, owner);
        // Raw on-chain units are scaled by token.Decimals, e.g. 10^18 raw with 18 decimals gives
        // 1.0.
        return Units.FormatUnitsToDouble(raw, token.Decimals);
    }

    async void LoadBalance()
    {
        FromBalance.Text = "Loading balance...";
        // Max stays off until a fresh balance is known.
        MaxButton.IsEnabled = false;
        var net = fromNetwork; var tok = fromToken;
        double b;
        // Any failure while fetching counts as a zero balance.
        try { b = await BalanceOf(net, tok); }
        catch { b = 0; }
        // Ignores a balance that finished after the user picked another source.
        if (net != fromNetwork || tok != fromToken) return; // selection changed meanwhile
        fromBalance = b;
        FromBalance.Text = $"Balance: {fromBalance.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}";
        MaxButton.IsEnabled = fromBalance > 0;
        UpdateCta();
    }

    async void LoadToBalance()
    {
        ToBalance.Text = "Loading balance...";
        double b = 0;
        if (toToken != null) { try { b = await BalanceOf(toNetwork, toToken); } catch { b = 0; } }
        ToBalance.Text = $"Balance: {b.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Token units to swap; "" from TokenAmountText gives 0.
    /// </summary>
    double Amount() => double.TryParse(TokenAmountText(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;

    /// <summary>
    /// Example: 0 gives "$0.00", 0.004 gives "&lt; $0.01", 12.3 gives "$12.30".
    /// </summary>
    static string FormatUsd(double value) => value <= 0 ? "$0.00" : value < 0.01 ? "< $0.01" : "$" + value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    // ---- Interactions ----
    async void OnPickFrom(object sender, RoutedEventArgs e)
    {
        // The picker excludes the other side's chain and symbol, keeping the two sides from
        // matching.
        var picker = new SwapTokenPickerDialog(session, fromNetwork, payingSide: true, excludeChainId: toNetwork.ChainId, excludeSymbol: toToken?.Symbol);
        using (DialogHost.Open(picker))
            if (await picker.Result is { } r) { (fromNetwork, fromToken) = r; UpdateLabels(); LoadBalance(); ScheduleQuote(); }
    }

    async void OnPickTo(object sender, RoutedEventArgs e)
    {
        var picker = new SwapTokenPickerDialog(session, toNetwork, payingSide: false, excludeChainId: fromNetwork.ChainId, excludeSymbol: fromToken.Symbol);
        using (DialogHost.Open(picker))
            if (await picker.Result is { } r) { (toNetwork, toToken) = r; UpdateLabels(); LoadToBalance(); ScheduleQuote(); }
    }

    void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        AmountPlaceholder.Visibility = AmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
        RenderAmountLines();
        ScheduleQuote();
    }

    void OnMax(object sender, RoutedEventArgs e)
    {
        // Native tokens keep 0.01 for gas, e.g. a balance of 1.5 fills 1.49; a balance under 0.01
        // fills "0".
        var max = fromToken.IsNative ? Math.Max(0, fromBalance - 0.01) : fromBalance; // keep a little gas
        if (usdMode && srcUsdPrice > 0)
            AmountBox.Text = max > 0 ? (Math.Floor(max * srcUsdPrice * 100) / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "0";
        else
            AmountBox.Text = max > 0 ? max.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
    }

    // Flips the pair direction.
    void OnReverse(object sender, RoutedEventArgs e)
    {
        // Reversing needs a destination token, otherwise fromToken would become null.
        if (toToken == null) return;
        (fromNetwork, toNetwork) = (toNetwork, fromNetwork);
        (fromToken, toToken) = (toToken, fromToken);
        UpdateLabels();
        LoadBalance();
        LoadToBalance();
        ScheduleQuote();
    }

    void ScheduleQuote()
    {
        // Clearing quote and bumping quoteSeq before anything else disables Confirm and makes any
        // in-flight Quote discard its result.
        quote = null;
        quoteSeq++;
        quoteError = null;
        DetailsCard.Visibility = Visibility.Collapsed;
        StatusText.Visibility = Visibility.Collapsed;
        OutputText.Text = "0.0";
        ToUsdText.Text = "$0.00";
        quoteTimer.Stop();
        // A quote is requested only for a positive token amount and a chosen destination.
        quoting = Amount() > 0 && toToken != null;
        if (quoting) quoteTimer.Start();
        UpdateCta();
    }

    void UpdateCta()
    {
        var a = Amount();
        string label;
        // Checks run in order, so an empty amount or an overdrawn balance is reported before quote
        // status or errors.
        if (a <= 0) label = "Enter an amount";
        else if (a > fromBalance) label = "Insufficient funds";
        else if (session.Active == null) label = "No wallet for selected chain";
        else if (quoting) label = "Fetching quote...";
        else label = quoteError ?? "Confirm Swap";
        SwapButtonLabel.Text = label;
        // Confirm needs a current quote, a positive amount within the balance, and no quote error.
        SwapButton.IsEnabled = quote != null && a > 0 && a <= fromBalance && quoteError == null;
    }

    async Task Quote()
    {
        if (toToken == null) return;
        var seq = quoteSeq;
        OutputText.Text = "...";
        try
        {
            var q = await SwapQuotes.GetAsync(session.Swap, fromNetwork, fromToken, toNetwork, toToken, TokenAmountText(), 1);
            if (seq != quoteSeq) return; // amount or pair changed meanwhile
            quote = q;
            OutputText.Text = quote.OutputFormatted;
            // Without a USD figure from the quote, the output is priced locally, e.g. 2 tokens at
            // 3 gives $6.
            var destUsd = quote.OutputUsd > 0 ? quote.OutputUsd
                : (double.TryParse(quote.OutputFormatted, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var o) ? o * destUsdPrice : 0);
            ToUsdText.Text = destUsd > 0 ? FormatUsd(destUsd) : "$0.00";
            // A zero OutputUsd here is hidden by OutputBox's visibility below.
            ReceiveText.Text = FormatUsd(quote.OutputUsd);
            FeeText.Text = FormatUsd(quote.FeeUsd);
            TimeText.Text = quote.EstTimeSeconds > 0 ? $"~{(int)quote.EstTimeSeconds}s" : "~instant";
            OutputBox.Visibility = quote.OutputUsd > 0 ? Visibility.Visible : Visibility.Collapsed;
            FeeBox.Visibility = quote.FeeUsd > 0 ? Visibility.Visible : Visibility.Collapsed;
            TimeBox.Visibility = quote.EstTimeSeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
            DetailsCard.Visibility = quote.OutputUsd > 0 || quote.FeeUsd > 0 || quote.EstTimeSeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (SwapUnsupportedException ex)
        {
            if (seq != quoteSeq) return;
            OutputText.Text = "0.0";
            quoteError = ex.Message;
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        catch
        {
            if (seq != quoteSeq) return;
            OutputText.Text = "0.0";
            quoteError = "No route found for this pair.";
            ErrorText.Text = quoteError;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the latest request clears quoting, because a stale one would otherwise end the
            // "Fetching quote..." state of the newer request.
            if (seq == quoteSeq)
            {
                quoting = false;
                UpdateCta();
            }
        }
    }

    void OnSwap(object sender, RoutedEventArgs e)
    {
        if (quote == null || toToken == null) return;
        // TokenAmountText passes token units even when the box is in USD mode.
        session.Content.Navigate(new SwapProcessingPage(session, fromNetwork, fromToken, toNetwork, toToken, TokenAmountText(), quote));
    }

    void OnHistory(object sender, RoutedEventArgs e) => session.Content.Navigate(new SwapHistoryPage(session));
    void OnAccounts(object sender, RoutedEventArgs e) => session.Content.Navigate(new Sylavo.App.Views.Wallet.WalletListPage(session));
    /// <summary>
    /// Does nothing if no area navigation handler is set.
    /// </summary>
    void OnBack(object sender, RoutedEventArgs e) => session.NavigateArea?.Invoke("Wallet");
}
