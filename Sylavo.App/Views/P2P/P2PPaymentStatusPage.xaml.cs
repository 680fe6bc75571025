/*
 * Shows the live state of one payment, fetched by id through the session's P2P client, as a step
 * rail, amount, recipient, transaction link, failure banner, the offer legs being filled and any
 * refunds. Load reads the payment into the shared payment field and calls Render, which rebuilds
 * the cards from that object. A three-second poll timer repeats Load until IsFinal judges both the
 * status and the refund state settled. A one-second countdown timer redraws only the waiting note.
 * A loading flag drops overlapping fetches, both timers stop on unload, and a missing session or
 * auth error swaps in the connect page.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

/// <summary>Live status of one payment. Polls while it is in flight and stops once it is final. The page does not know how a payment was
/// created — it only reports the status the backend returns.</summary>
public partial class P2PPaymentStatusPage : UserControl
{
    /// <summary>
    /// Only these four states get a rail step; their position in Order, not in this array, decides
    /// which steps count as reached.
    /// </summary>
    private static readonly (string State, string Label)[] Steps =
    [
        ("PENDING", "Created"),
        ("SUBMITTED", "Paid"),
        ("CONFIRMING", "Confirming"),
        ("SETTLED", "Settled")
    ];
    /// <summary>
    /// Ranking that Render uses to turn a status into a step index. VERIFIED has no rail step of
    /// its own but sits at index 3, so a VERIFIED payment marks Created, Paid and Confirming as
    /// reached while Settled stays open. A status absent from this list, such as FAILED, yields -1.
    /// </summary>
    private static readonly string[] Order = ["PENDING", "SUBMITTED", "CONFIRMING", "VERIFIED", "SETTLED"];

    /// <summary>The short, reassuring reason shown instead of a raw failure code.</summary>
    private static readonly Dictionary<string, string> FailureSentence = new()
    {
        ["UNDERPAID"] = "The amount sent was less than required; it is being refunded.",
        ["MINED_AFTER_WINDOW"] = "Your payment arrived after the offer expired; it is being refunded.",
        ["NOT_MINED_IN_WINDOW"] = "Your transfer was not confirmed in time; nothing was taken.",
        ["TX_REVERTED"] = "The transaction failed on chain; nothing was taken.",
        ["NO_XUSD_TRANSFER"] = "No xUSD transfer was found (wrong token); nothing was taken.",
        ["WRONG_RECIPIENT"] = "The transfer went to the wrong address; nothing was taken.",
        ["WRONG_SENDER"] = "The transfer came from another address; support will refund it to that address.",
        ["MULTIPLE_TRANSFERS"] = "Several transfers were found for this payment; support is reviewing it.",
        ["SELF_TRADE"] = "You cannot buy your own offer; nothing was taken.",
        ["BLOCKED_PAYER"] = "This address cannot pay; support is reviewing it.",
        ["TRANSFER_ALREADY_USED"] = "That transaction was already used for another payment.",
        ["NOT_PAID"] = "No payment arrived in time; the reservation was released.",
        ["SEVERAL_UNREPORTED_TRANSFERS"] = "Several unreported transfers were found; support is reviewing it.",
    };

    private readonly AppSession session;
    private readonly string paymentUuid;
    /// <summary>
    /// Drives repeated fetches; Load starts it after a non-final result and stops it once IsFinal
    /// is true.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Redraws only the waiting note; Render enables it for PENDING and RenderWaiting stops it for
    /// any other status.
    /// </summary>
    private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Last payment successfully read. A fetch that throws leaves it untouched, so the page and the
    /// polling decision keep using the earlier result.
    /// </summary>
    private JsonObject? payment;
    /// <summary>
    /// Set by SetLoading around each fetch and checked by Load to drop re-entrant calls.
    /// </summary>
    private bool loading;

    public P2PPaymentStatusPage(AppSession session, string paymentUuid)
    {
        InitializeComponent();
        this.session = session;
        this.paymentUuid = paymentUuid;

        IdText.Text = string.IsNullOrEmpty(paymentUuid) ? "" : P2PFormat.ShortAddr(paymentUuid);
        poll.Tick += (_, _) => Load();
        countdown.Tick += (_, _) => RenderWaiting();
        // Each load fetches again, which also restarts polling after an unload stopped it.
        Loaded += (_, _) => Load();
        // Stopping both timers here keeps ticks from calling Load or redrawing once the control is
        // off screen.
        Unloaded += (_, _) =>
        {
            poll.Stop();
            countdown.Stop();
        };
    }

    /// <summary>Final payments are shown once and never polled again.</summary>
    private static bool IsFinal(JsonObject p)
    {
        // Example: FAILED with refundStatus PENDING or missing is not final, so polling continues
        // until the refund reaches NONE, CONFIRMED or FAILED; SETTLED with a PENDING refund also
        // keeps polling. Any status outside the three cases, such as PENDING or CONFIRMING, is
        // never final.
        var status = P2PFormat.Str(p["status"]);
        // A missing key or JSON null becomes a C# null here, which the SETTLED case accepts.
        var refund = p["refundStatus"] == null ? null : P2PFormat.Str(p["refundStatus"]);
        return status switch
        {
            "EXPIRED" => true,
            "FAILED" => refund is "NONE" or "CONFIRMED" or "FAILED",
            "SETTLED" => refund is null or "NONE" or "CONFIRMED",
            _ => false
        };
    }

    /// <summary>
    /// async void because timer ticks, Loaded and the refresh button all call it; the fetch and
    /// render sit in try blocks so their errors become an on-page message.
    /// </summary>
    private async void Load()
    {
        // A second poll can land while the first is still in flight.
        if (loading)
        {
            return;
        }
        // Without a P2P session there is nothing to fetch, so the connect page replaces this one
        // before any request.
        if (!session.P2p.HasSession)
        {
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }
        SetLoading(true);
        try
        {
            // A response that is not a JSON object leaves payment null, which Render shows as
            // "Payment not found."
            payment = await session.P2p.PaymentAsync(paymentUuid) as JsonObject;
            Render();
        }
        catch (P2pException ex) when (ex.IsAuthError)
        {
            // Returning here skips the poll decision below; the finally block still clears the
            // loading flag.
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }
        catch (Exception ex)
        {
            // Other errors replace the body with the message while payment keeps its earlier
            // value.
            ShowMessage(ex.Message, isError: true);
        }
        finally
        {
            SetLoading(false);
        }

        // Runs after the finally, so the flag is already clear. If a fetch failed after an earlier
        // non-final result, polling carries on with that result and tries again three seconds
        // later.
        if (payment is not null && !IsFinal(payment))
        {
            poll.Start();
        }
        else
        {
            poll.Stop();
        }
    }

    private void SetLoading(bool value)
    {
        // Load's guard depends on this flag; passing null to BeginAnimation afterwards removes the
        // spin so the icon returns to its base angle.
        loading = value;
        // Spin only while a request is in flight, so the control shows the page is refreshing.
        RefreshRotate.BeginAnimation(RotateTransform.AngleProperty, value
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    private void ShowMessage(string text, bool isError)
    {
        // Hides the payment body so a message never sits beside stale details; Render reverses
        // this on the next successful read.
        Body.Visibility = Visibility.Collapsed;
        MessageCard.Visibility = Visibility.Visible;
        MessageText.Text = text;
        MessageText.Style = (Style)FindResource(isError ? "P2pNoteError" : "P2pNote");
    }

    private void Render()
    {
        if (payment is null)
        {
            ShowMessage("Payment not found.", isError: false);
            return;
        }
        MessageCard.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;

        var status = P2PFormat.Str(payment["status"]);
        // EXPIRED is handled like FAILED for layout: no rail, red normal-weight status text and
        // the failure banner.
        var failed = status is "FAILED" or "EXPIRED";

        // Rail progress while the payment is on its way; hidden once it has ended badly.
        StepsCard.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
        var currentStep = Array.IndexOf(Order, status);
        // The rail is rebuilt from scratch on every render.
        StepStrip.Children.Clear();
        for (var i = 0; i < Steps.Length; i++)
        {
            var (state, label) = Steps[i];
            var stepIndex = Array.IndexOf(Order, state);
            // Example: CONFIRMING gives currentStep 2, so Created, Paid and Confirming are done
            // and Confirming is active; FAILED gives -1, and the currentStep >= 0 test keeps every
            // step undone.
            var done = currentStep >= stepIndex && currentStep >= 0;
            // Only the state the payment is actually in is the current step; `done` covers "this is or was reached".
            var active = state != "SETTLED" && (status == state || (state == "CONFIRMING" && status == "VERIFIED"));
            // Settled is never active, so a SETTLED payment shows all four steps with green checks
            // and none filled orange.
            StepStrip.Children.Add(StepElement(i + 1, label, done, active, last: i == Steps.Length - 1));
        }

        // Waiting-for-payment hint ticks against expiresAt once a second while it is pending.
        countdown.IsEnabled = status == "PENDING";
        // Called directly so the note appears or hides at once rather than on the next tick.
        RenderWaiting();

        var primary = (Brush)Application.Current.Resources["TextPrimaryBrush"];
        StatusText.Text = status;
        StatusText.Foreground = failed ? ((Brush)Application.Current.Resources["RedBrush"]) : primary;
        StatusText.FontWeight = failed ? FontWeights.Normal : FontWeights.Bold;
        StatusText.FontSize = failed ? 12 : 13;

        AmountText.Text = P2PFormat.Wei(payment["grossWei"], 2) + " xUSD";
        PayToText.Text = P2PFormat.ShortAddr(P2PFormat.Str(payment["payTo"]));

        var txHash = P2PFormat.Str(payment["txHash"]);
        // A payment without a hash hides the row and empties the link host.
        TxRow.Visibility = txHash.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxLinkHost.Content = txHash.Length > 0 ? P2PFormat.TxLink(txHash) : null;

        FailedBanner.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        var reason = P2PFormat.Str(payment["failureReason"]);
        // A known code maps to its sentence and an unknown one is shown as is; with no reason,
        // EXPIRED and other statuses get separate fallbacks. The text is set even while the banner
        // is hidden.
        FailedText.Text = reason.Length > 0
            ? FailureSentence.GetValueOrDefault(reason, reason)
            : status == "EXPIRED"
                ? "This payment expired before it was paid; the reservation was released."
                : "This payment did not settle.";

        // Offer lines this payment is filling.
        var legs = (payment["legs"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // OfType drops array entries that are not objects, so they are neither shown nor counted
        // here.
        LegsCard.Visibility = legs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each row gets a one-pixel bottom rule except the last: with three legs, rows 0 and 1 get
        // 1 and row 2 gets 0.
        LegRows.ItemsSource = legs.Select((l, i) => new LegRow
        {
            Leg = l,
            RowBorder = new Thickness(0, 0, 0, i == legs.Count - 1 ? 0 : 1)
        }).ToList();

        // Refund progress for anything that came back or stopped short.
        var refunds = (payment["refunds"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        RefundsCard.Visibility = refunds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefundRows.ItemsSource = refunds.Select(r =>
        {
            var label = P2PFormat.Wei(r["amountWei"], 2) + " xUSD" + (P2PFormat.Bool(r["waitingForApproval"]) ? " · being approved" : "");
            var refundHash = P2PFormat.Str(r["txHash"]);
            // A refund with a hash shows a link carrying its status; without one, the status
            // appears as bold plain text in the primary colour.
            var value = refundHash.Length > 0
                ? P2PFormat.TxLink(refundHash, P2PFormat.Str(r["status"]))
                : new TextBlock { Text = P2PFormat.Str(r["status"]), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = primary };
            return new RefundRow(label, value);
        }).ToList();
        // Driven by the payment-level refund status, independent of whether any refund rows exist.
        RefundPendingNote.Visibility = P2PFormat.Str(payment["refundStatus"]) == "PENDING" ? Visibility.Visible : Visibility.Collapsed;

        SettledCard.Visibility = status == "SETTLED" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One step of the payment rail: a numbered ring that turns green once the step is reached, then the label,
    /// with a hairline joining it to the next step.</summary>
    private static UIElement StepElement(int number, string label, bool done, bool active, bool last)
    {
        var r = Application.Current.Resources;
        var muted = (Brush)r["TextMutedBrush"];
        var primary = (Brush)r["TextPrimaryBrush"];
        // A 22-pixel ring holding either a check or the step number over a filled ellipse.
        var dot = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        // Fill priority: orange when active, soft green when done, otherwise white at alpha 15 of
        // 255 as a faint ring.
        dot.Children.Add(new Ellipse { Fill = active ? (Brush)r["OrangeBrush"] : (done ? (Brush)r["GreenSoftBrush"] : new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)) ) });
        if (done && !active)
        {
            // Reached (not current): a green check in the ring.
            dot.Children.Add(new LucideIcon { Kind = "circle-check", Width = 14, Height = 14, Stroke = (Brush)r["GreenBrush"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }
        else if (done)
        {
            // Current step: a white check on the filled ring.
            dot.Children.Add(new LucideIcon { Kind = "circle-check", Width = 14, Height = 14, Stroke = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }
        else
        {
            // Steps not yet reached show their 1-based number.
            dot.Children.Add(new TextBlock { Text = number.ToString(CultureInfo.InvariantCulture), FontSize = 11, Foreground = active ? Brushes.White : muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }

        // The last step drops the right margin and the connector, so the rail ends flush.
        var group = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, last ? 0 : 8, 0) };
        group.Children.Add(dot);
        // The label uses the primary colour once the step is reached or current, muted before.
        group.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = done || active ? primary : muted,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        if (!last)
        {
            group.Children.Add(new Border
            {
                Width = 28,
                Height = 1,
                Background = (Brush)r["GlassBorderBrush"],
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return group;
    }

    private void RenderWaiting()
    {
        // Also stops the countdown, undoing Render's enabling whenever the payment is missing or
        // not PENDING.
        if (payment is null || P2PFormat.Str(payment["status"]) != "PENDING")
        {
            WaitingNote.Visibility = Visibility.Collapsed;
            countdown.Stop();
            return;
        }
        // Seconds until expiresAt, clamped at zero. Example: 125 seconds left reads "2m 5s left.";
        // at zero the countdown part is dropped but the note stays until a poll changes the
        // status.
        var left = Math.Max(0L, (long)P2PFormat.Num(payment["expiresAt"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        WaitingNote.Visibility = Visibility.Visible;
        // Cleared first because this runs every second and would otherwise append a copy of the
        // icon and text each time.
        WaitingNote.Inlines.Clear();
        WaitingNote.Inlines.Add(new InlineUIContainer(new LucideIcon
        {
            Kind = "clock",
            Width = 14,
            Height = 14,
            Stroke = (Brush)Application.Current.Resources["TextMutedBrush"],
            Margin = new Thickness(0, 0, 6, -2)
        }) { BaselineAlignment = BaselineAlignment.Center });
        WaitingNote.Inlines.Add(new Run(
            "Waiting for your xUSD transfer. "
            + (left > 0 ? $"{left / 60}m {left % 60}s left." : "")
            + " If the hash wasn't registered, the backend still settles a matching transfer automatically."));
    }

    /// <summary>One offer line this payment is filling.</summary>
    public sealed class LegRow
    {
        /// <summary>
        /// The other properties read the JSON each time they are accessed rather than caching
        /// values.
        /// </summary>
        public required JsonObject Leg { get; init; }
        public Thickness RowBorder { get; init; }
        private string LegStatus => P2PFormat.Str(Leg["status"]);
        public string Gross => P2PFormat.Wei(Leg["grossWei"], 2) + " xUSD";
        public string Requested => P2PFormat.ZALNEVIA(Leg["requestedZALNEVIA"], 4);
        public string Filled => P2PFormat.ZALNEVIA(Leg["filledZALNEVIA"], 4);
        /// <summary>
        /// Only a CAPPED leg shows the capped marker.
        /// </summary>
        public Visibility CappedVisibility => LegStatus == "CAPPED" ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Four fixed decimals in invariant culture, so the separator is a dot whatever the user's
        /// locale.
        /// </summary>
        public string Units => P2PFormat.Num(Leg["unitsMoved"]).ToString("0.0000", CultureInfo.InvariantCulture);
        /// <summary>Backend enums read as underscored tokens; swap the first underscore for a space so the status reads as a phrase
        /// instead of a snake_case identifier.</summary>
        public string Status => LegStatus.IndexOf('_') is >= 0 and var i ? LegStatus.Substring(0, i) + " " + LegStatus.Substring(i + 1) : LegStatus;
        /// <summary>
        /// SETTLED and CAPPED legs get the green pill; any other status gets the closed style.
        /// </summary>
        private bool Good => LegStatus is "SETTLED" or "CAPPED";
        public Brush PillFill => Good ? P2PFormat.GreenFill : P2PFormat.ClosedFill;
        public Brush PillText => Good ? P2PFormat.GreenText : P2PFormat.Muted;
    }

    /// <summary>One refund line item.</summary>
    public sealed record RefundRow(string Label, UIElement Value);

    /// <summary>
    /// A manual refresh goes through the same guard, so a click during a fetch is ignored.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e) => Load();

    private void OnViewPosition(object sender, RoutedEventArgs e) => session.Content.Navigate(new P2PPositionPage(session));

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Reset(new P2PHomePage(session));
}
