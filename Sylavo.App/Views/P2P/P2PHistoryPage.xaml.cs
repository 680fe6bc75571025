/*
 * Fetches the user's P2P activity when the page is shown and displays it as the Buys, Sales or
 * Claims view, whichever tab is checked. Load checks for a session, spins the refresh icon,
 * requests the activity and then calls Render. If there is no session or the request fails
 * authentication, the page is swapped for the connect page instead. The cached activity, loading
 * flag and error are shared fields, so a tab switch re-renders the cached data without fetching
 * again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.Json.Nodes;
using System;
using System.Linq;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

/// <summary>P2P history: a tabbed (Buys/Sales/Claims) table from the user's activity (session-gated).
/// - Buys: paymentUuid, date, amount (xUSD), status pill, ZALNEVIA tx link.
/// - Sales: date, price, sold amount, received (xUSD), payout status, ZALNEVIA payout tx.
/// - Claims: no rows yet.</summary>
public partial class P2PHistoryPage : UserControl
{
    private readonly AppSession session;
    private JsonObject? activity;
    private bool loading;
    private string? error;

    public P2PHistoryPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // WPF can raise Loaded again each time the control re-enters the visual tree, so the
        // activity may be fetched more than once.
        Loaded += (_, _) => Load();
    }

    // ── Load (activity, session-gated) ─────────────────────────────────────
    private async void Load()
    {
        // The connect page replaces this page before any loading state is set.
        if (!session.P2p.HasSession) { session.Content.Replace(new P2PConnectPage(session)); return; }
        SetLoading(true);
        error = null;
        try
        {
            var node = await session.P2p.MyActivityAsync();
            // A response that is not a JSON object leaves activity null, which Render treats as
            // empty lists.
            activity = node as JsonObject;
        }
        catch (P2pException ex) when (ex.IsAuthError)
        {
            // The finally block still clears the loading state before this return, and Render is
            // skipped.
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }
        catch (Exception ex) { error = ex.Message; }
        finally { SetLoading(false); }
        // Render runs after finally has cleared the loading flag, because Render returns early
        // while loading is true.
        Render();
    }

    private void SetLoading(bool value)
    {
        loading = value;
        // Passing a null animation removes the endless rotation from the refresh icon.
        RefreshRotate.BeginAnimation(RotateTransform.AngleProperty,
            value ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null);
        // Clearing the flag does not hide the note, because Render either replaces it or collapses
        // it.
        if (value) ShowNote("Loading…", false);
    }

    // Row models for the ItemsControls.
    public sealed class BuyRow
    {
        public required JsonObject Payment { get; init; }
        public Thickness RowBorder { get; init; }
        public string PaymentUuid => P2PFormat.Str(Payment["paymentUuid"]);
        public string Date => P2PFormat.Date(P2PFormat.Num(Payment["createdAt"]));
        public string Amount => P2PFormat.Wei(Payment["grossWei"], 2) + " xUSD";
        public string Status => P2PFormat.Str(Payment["status"]);
        /// <summary>
        /// Any status other than "SETTLED" gets the closed pill colours.
        /// </summary>
        public Brush PillFill => Status == "SETTLED" ? P2PFormat.GreenFill : P2PFormat.ClosedFill;
        public Brush PillText => Status == "SETTLED" ? P2PFormat.GreenText : P2PFormat.Muted;
        public UIElement? TxLink => P2PFormat.TxLink(P2PFormat.Str(Payment["txHash"]));
    }

    public sealed class SaleRow
    {
        public required JsonObject Sale { get; init; }
        public Thickness RowBorder { get; init; }
        /// <summary>
        /// A settledAt that is not positive is shown as a dash.
        /// </summary>
        public string Date => P2PFormat.Num(Sale["settledAt"]) > 0 ? P2PFormat.Date(P2PFormat.Num(Sale["settledAt"])) : "—";
        public string Price => P2PFormat.Usd(Sale["priceUsd"]);
        public string Sold => P2PFormat.ZALNEVIA(Sale["filledZALNEVIA"]);
        public string Received => P2PFormat.Wei(Sale["sellerCreditWei"], 2) + " xUSD";
        private JsonObject? Payout => Sale["payout"] as JsonObject;
        public string PayoutStatus => Payout != null ? P2PFormat.Str(Payout["status"]) : "—";
        /// <summary>
        /// There is no link when the sale has no payout object or the payout's txHash is empty.
        /// </summary>
        public UIElement? TxLink => Payout != null && P2PFormat.Str(Payout["txHash"]).Length > 0
            ? P2PFormat.TxLink(P2PFormat.Str(Payout["txHash"])) : null;
    }

    private void Render()
    {
        // While a load is running, the "Loading…" note stays and no table is shown.
        if (BuysTable == null || loading) return;
        BuysTable.Visibility = SalesTable.Visibility = ClaimsTable.Visibility = Visibility.Collapsed;
        if (error != null) { ShowNote(error, true); return; }

        if (BuysTab.IsChecked == true)
        {
            var payments = (activity?["payments"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            if (payments.Count == 0) { ShowNote("No buys yet.", false); return; }
            Note.Visibility = Visibility.Collapsed;
            BuysTable.Visibility = Visibility.Visible;
            // Every row except the last gets a 1-unit bottom border. With 3 payments, rows 0 and 1
            // get 1 and row 2 gets 0.
            BuyRows.ItemsSource = payments.Select((p, i) => new BuyRow
            {
                Payment = p,
                RowBorder = new Thickness(0, 0, 0, i == payments.Count - 1 ? 0 : 1)
            }).ToList();
        }
        else if (SalesTab.IsChecked == true)
        {
            var sales = (activity?["sales"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            if (sales.Count == 0) { ShowNote("No sales yet.", false); return; }
            Note.Visibility = Visibility.Collapsed;
            SalesTable.Visibility = Visibility.Visible;
            SaleRows.ItemsSource = sales.Select((s, i) => new SaleRow
            {
                Sale = s,
                RowBorder = new Thickness(0, 0, 0, i == sales.Count - 1 ? 0 : 1)
            }).ToList();
        }
        else ShowNote("No claims yet.", false);
    }

    private void ShowNote(string text, bool isError)
    {
        Note.Visibility = Visibility.Visible;
        Note.Text = text;
        Note.Style = (Style)FindResource(isError ? "P2pNoteError" : "P2pNote");
    }

    private void OnTab(object sender, RoutedEventArgs e) { Render(); }
    /// <summary>
    /// A refresh click is ignored while a fetch is still running.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e) { if (!loading) Load(); }
    private void OnOpenPayment(object sender, RoutedEventArgs e)
    {
        // Clicks whose Tag holds no string, or an empty one, do nothing.
        var uuid = ((FrameworkElement)sender).Tag as string;
        if (!string.IsNullOrEmpty(uuid))
            session.Content.Navigate(new P2PPaymentStatusPage(session, uuid));
    }

    private void OnBack(object sender, RoutedEventArgs e) { session.Content.Back(); }
}
