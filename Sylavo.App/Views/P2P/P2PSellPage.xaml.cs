/*
 * Lets a user with a P2P session list part of a position's free amount for sale, moving through
 * loading, form, confirm and done steps. Load fetches config and positions and fills rows,
 * minAmount, days and selected. Validate reads those fields and the text boxes, shows errors and a
 * preview, and enables Review. OnReview fills the confirm panel from the same preview, and OnPlace
 * sends the order, then shows the done panel or returns to the form with a notice. An auth failure
 * during loading or placing swaps this page for the connect page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

public partial class P2PSellPage : UserControl
{
    private readonly AppSession session;
    private JsonObject? config;
    /// <summary>
    /// Only positions whose free-to-list amount is above zero; rebuilt on each successful Load.
    /// </summary>
    private readonly List<JsonObject> rows = [];
    /// <summary>
    /// Points at an object inside rows, because the menu marks the checked item by reference
    /// equality.
    /// </summary>
    private JsonObject? selected;
    /// <summary>
    /// Kept as text and parsed with P2PFormat.Num wherever it is compared or shown.
    /// </summary>
    private string minAmount = "0";
    private int days = 30;

    /// <summary>
    /// Set while CreateOrderAsync is pending so a second click on Place is ignored.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree; this flag keeps it to a
    /// single Load.
    /// </summary>
    private bool loadedOnce;

    public P2PSellPage(AppSession session, JsonObject? config)
    {
        InitializeComponent();
        this.session = session;
        this.config = config;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (loadedOnce) return;
        loadedOnce = true;
        Load();
    }

    /// <summary>
    /// A configured value is used only when positive and is capped at 30: 7 gives 7, 45 gives 30, 0
    /// or a negative value gives 30, and 7.9 is truncated to 7.
    /// </summary>
    private int MaxExpiryDays
    {
        get
        {
            const int platform = 30;
            var configured = P2PFormat.Num(config?["orderExpiryDays"]);
            return Math.Min(platform, configured > 0 ? (int)configured : platform);
        }
    }

    private double MinPrice => P2PFormat.Num(config?["minPriceUsd"]);

    private double Free => P2PFormat.Num(selected?["freeToListZALNEVIA"]);

    /// <summary>
    /// Category 1 is labelled A and any other value B, while OnReview shows the category B banner
    /// only for the value 2.
    /// </summary>
    private static string PositionText(JsonObject r)
        => $"Category {((int)P2PFormat.Num(r["category"]) == 1 ? "A" : "B")} · Phase {P2PFormat.Str(r["phase"])}";

    /// <summary>
    /// Awaits the config and then the positions one after the other. If either call throws, rows
    /// and selected keep their previous contents.
    /// </summary>
    private async void Load()
    {
        // Without a P2P session nothing is fetched and the connect page takes over.
        if (!session.P2p.HasSession)
        {
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }

        ShowStep("loading");
        string? loadError = null;
        try
        {
            config = await session.P2p.ConfigAsync() as JsonObject;
            var position = await session.P2p.PositionAsync() as JsonObject;
            rows.Clear();
            rows.AddRange((position?["positions"] as JsonArray ?? [])
                        .OfType<JsonObject>()
                        .Where(p => P2PFormat.Num(p["freeToListZALNEVIA"]) > 0));

            var fromPosition = P2PFormat.Str(position?["minAmountZALNEVIA"]);
            var fromConfig = P2PFormat.Str(config?["minAmountZALNEVIA"]);
            // The position's minimum wins over the config's, with "0" as the last resort.
            minAmount = fromPosition.Length > 0 ? fromPosition
                      : fromConfig.Length > 0 ? fromConfig : "0";
            // Every reload resets the expiry to the maximum and drops any value the user typed.
            days = MaxExpiryDays;

            // Reloaded rows are new objects, so the earlier choice is matched by summaryId and
            // selected is re-pointed to the new object. When there is no match, the first row is
            // used, or null if rows is empty.
            if (selected is null || !rows.Any(r => P2PFormat.Num(r["summaryId"]) == P2PFormat.Num(selected["summaryId"])))
                selected = rows.FirstOrDefault();
            else
                selected = rows.First(r => P2PFormat.Num(r["summaryId"]) == P2PFormat.Num(selected["summaryId"]));
        }
        catch (P2pException ex) when (ex.IsAuthError)
        {
            session.Content.Replace(new P2PConnectPage(session));
            return;
        }
        catch (Exception ex)
        {
            // ShowFormNotice puts the message in the form, which stays hidden when rows is empty,
            // so it is also kept for the note below.
            loadError = ex.Message;
            ShowFormNotice(ex.Message);
        }

        // Runs after an error as well, so the form still appears with whatever rows are held.
        DaysBox.Text = days.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DaysLabel.Text = $"Expires in (days, max {MaxExpiryDays})";
        ShowStep("form");
        // With no rows the form is hidden, so the load error is shown in the note instead.
        if (loadError is not null && rows.Count == 0)
            Note.Text = loadError;
        Validate();
    }

    /// <summary>
    /// Collapses all four panels first so at most one is visible; an unknown step name leaves them
    /// all hidden.
    /// </summary>
    private void ShowStep(string step)
    {
        Note.Visibility = DonePanel.Visibility = ConfirmPanel.Visibility = FormPanel.Visibility = Visibility.Collapsed;
        switch (step)
        {
            case "loading":
                Note.Text = "Loading…";
                Note.Visibility = Visibility.Visible;
                break;
            // With no rows the note replaces the form, so Review cannot be reached.
            case "form":
                if (rows.Count == 0)
                {
                    Note.Text = "No position has any free amount to list right now.";
                    Note.Visibility = Visibility.Visible;
                }
                else FormPanel.Visibility = Visibility.Visible;
                break;
            case "confirm":
                ConfirmPanel.Visibility = Visibility.Visible;
                break;
            case "done":
                DonePanel.Visibility = Visibility.Visible;
                break;
        }
    }

    /// <summary>
    /// The menu is rebuilt on each open, so it reflects the current rows and selection. Picking an
    /// item keeps the typed amount and re-validates it against the new position's free amount.
    /// </summary>
    private void OnPositionMenu(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = PositionButton,
            Placement = PlacementMode.Bottom,
            MinWidth = PositionButton.ActualWidth
        };
        foreach (var r in rows)
        {
            var item = new MenuItem
            {
                Header = $"{PositionText(r)} — {P2PFormat.ZALNEVIA(r["freeToListZALNEVIA"], 4)} free",
                IsCheckable = true,
                IsChecked = r == selected
            };
            item.Click += (_, _) => { selected = r; Validate(); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Counts characters after the first dot: "1.234" with max 2 has 3 and fails, and text without
    /// a dot always passes.
    /// </summary>
    private static bool DecimalsOk(string v, int max)
    {
        var dot = v.IndexOf('.');
        return dot < 0 || (v.Length - dot - 1) <= max;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so a dot is the decimal separator whatever the system
    /// locale; NaN and infinities are rejected.
    /// </summary>
    private static bool TryNum(string text, out double value)
        => double.TryParse(text, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out value)
           && double.IsFinite(value);

    /// <summary>
    /// The minimum is inclusive, and the 1e-12 slack lets an amount equal to Free pass despite
    /// floating-point rounding.
    /// </summary>
    private bool AmountValid(string amount)
        => TryNum(amount, out var n)
           && n >= P2PFormat.Num(minAmount)
           && n <= Free + 1e-12
           && DecimalsOk(amount, P2pMath.AmountDecimals);

    /// <summary>
    /// The n &gt; 0 check still applies when no minimum price is configured, because MinPrice is
    /// then 0.
    /// </summary>
    private bool PriceValid(string price)
        => TryNum(price, out var n)
           && n > 0
           && n >= MinPrice
           && DecimalsOk(price, P2pMath.PriceDecimals);

    /// <summary>
    /// Returns null when config is missing, either box is empty or LegOf throws, so bad input hides
    /// the preview instead of raising an error. Missing config values fall back to 2000 for
    /// commission, "SELLER" for the fee payer and "1" for the rate.
    /// </summary>
    private P2pMath.LegAmounts? Preview()
    {
        var amount = AmountBox.Text.Trim();
        var price = PriceBox.Text.Trim();
        if (config is null || amount.Length == 0 || price.Length == 0) return null;
        try
        {
            var commission = (int)P2PFormat.Num(config["commissionBps"]);
            var feePayer = P2PFormat.Str(config["feePayer"]);
            var xusdUsdRate = P2PFormat.Str(config["xusdUsdRate"]);
            return P2pMath.LegOf(price, amount, commission == 0 ? 2000 : commission,
                feePayer.Length > 0 ? feePayer : "SELLER",
                xusdUsdRate.Length > 0 ? xusdUsdRate : "1");
        }
        catch { return null; }
    }

    private void OnChanged(object sender, TextChangedEventArgs e) => Validate();

    /// <summary>
    /// Clamps to the range 1 to MaxExpiryDays: "45" gives 30, "2.7" gives 2, and "-5", "0", empty
    /// or non-numeric text give 1. The box keeps what was typed until it loses focus.
    /// </summary>
    private void OnDaysChanged(object sender, TextChangedEventArgs e)
    {
        if (TryNum(DaysBox.Text, out var n) && n != 0)
            days = Math.Max(1, Math.Min(MaxExpiryDays, (int)n));
        else
            days = 1;
        Validate();
    }

    /// <summary>
    /// Rewrites the box with the clamped value so the shown number matches what will be sent.
    /// </summary>
    private void OnDaysLostFocus(object sender, RoutedEventArgs e)
    {
        DaysBox.Text = days.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Validate()
    {
        // Handlers can fire before the named controls exist; nothing is done until they do.
        if (AmountBox is null) return;
        var amount = AmountBox.Text.Trim();
        var price = PriceBox.Text.Trim();

        // Uses the untrimmed text, so a lone space still hides the placeholder.
        AmountPlaceholder.Visibility = AmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PricePlaceholder.Visibility = PriceBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        PositionLabel.Text = selected is null
            ? ""
            : $"{PositionText(selected)} — {P2PFormat.ZALNEVIA(selected["freeToListZALNEVIA"], 4)} free";
        AmountLabel.Text = $"Amount to list (free: {P2PFormat.ZALNEVIA(Free, 4)})";

        var amountOk = AmountValid(amount);
        // Errors show only once something has been typed, so an empty form is not flagged.
        AmountError.Visibility = amount.Length > 0 && !amountOk ? Visibility.Visible : Visibility.Collapsed;
        AmountError.Text = $"Enter between {P2PFormat.ZALNEVIA(P2PFormat.Num(minAmount), 4)} and {P2PFormat.ZALNEVIA(Free, 4)} (max 12 decimals).";

        var priceOk = PriceValid(price);
        var minPriceText = P2PFormat.Str(config?["minPriceUsd"]);
        PriceError.Visibility = price.Length > 0 && !priceOk ? Visibility.Visible : Visibility.Collapsed;
        PriceError.Text = (MinPrice > 0 ? $"Minimum ${minPriceText} per ZALNEVIA" : "Price must be > 0") + " (max 6 decimals).";
        // The minimum-price hint takes the error's place when a minimum exists and the price is
        // not invalid.
        PriceHint.Visibility = (PriceError.Visibility == Visibility.Collapsed && MinPrice > 0) ? Visibility.Visible : Visibility.Collapsed;
        PriceHint.Text = $"Minimum ${minPriceText} per ZALNEVIA.";

        var preview = Preview();
        PreviewBox.Visibility = preview is null ? Visibility.Collapsed : Visibility.Visible;
        if (preview is not null)
        {
            PreviewGross.Text = P2pMath.FormatWei(preview.GrossWei, 2) + " xUSD";
            PreviewCommission.Text = P2pMath.FormatWei(preview.CommissionWei, 2) + " xUSD";
            PreviewReceive.Text = P2pMath.FormatWei(preview.SellerCreditWei, 2) + " xUSD";
        }

        // Review needs a selected position, a valid amount and price, and days within the range.
        var ok = selected is not null && amountOk && priceOk
                 && days >= 1 && days <= MaxExpiryDays;
        ReviewButton.IsEnabled = ok;
        ReviewButton.Margin = new Thickness(0, FormNotice.Visibility == Visibility.Visible ? 8 : 0, 0, 0);
    }

    /// <summary>
    /// Shows the same text on the form and confirm panels; null hides both.
    /// </summary>
    private void ShowFormNotice(string? text)
    {
        FormNotice.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        FormNoticeText.Text = text ?? "";
        ConfirmNotice.Visibility = FormNotice.Visibility;
        ConfirmNoticeText.Text = text ?? "";
    }

    /// <summary>
    /// Recomputes the preview rather than reusing Validate's; each value shows a dash when the
    /// preview is null.
    /// </summary>
    private void OnReview(object sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        ShowFormNotice(null);
        var preview = Preview();
        ConfirmPosition.Text = PositionText(selected);
        ConfirmAmount.Text = P2PFormat.ZALNEVIA(P2PFormat.Num(AmountBox.Text.Trim()), 4);
        ConfirmPrice.Text = "$" + PriceBox.Text.Trim() + " / ZALNEVIA";
        ConfirmGross.Text = preview is null ? "—" : P2pMath.FormatWei(preview.GrossWei, 2) + " xUSD";
        ConfirmCommission.Text = preview is null ? "—" : P2pMath.FormatWei(preview.CommissionWei, 2) + " xUSD";
        ConfirmReceive.Text = preview is null ? "—" : P2pMath.FormatWei(preview.SellerCreditWei, 2) + " xUSD";
        ConfirmExpires.Text = $"in {days} days";
        CategoryBBanner.Visibility = (int)P2PFormat.Num(selected["category"]) == 2
            ? Visibility.Visible : Visibility.Collapsed;
        ShowStep("confirm");
    }

    private void OnConfirmBack(object sender, RoutedEventArgs e) => ShowStep("form");

    private void SetBusy(bool value)
    {
        busy = value;
        ConfirmBack.IsEnabled = PlaceButton.IsEnabled = !value;
        PlaceSpinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        PlaceLabel.Text = value ? "Signing…" : "Sign & place order";
    }

    /// <summary>
    /// Returns without sending when a request is already in flight or config or selection is
    /// missing.
    /// </summary>
    private async void OnPlace(object sender, RoutedEventArgs e)
    {
        if (selected is null || config is null || busy)
            return;
        ShowFormNotice(null);
        SetBusy(true);
        try
        {
            // Expiry in Unix seconds, e.g. 30 days adds 2,592,000 to the current time.
            var expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + days * 86400L;
            var terms = P2PFormat.Str(config["termsVersion"]);
            // An empty terms version in config falls back to the session's accepted version, then
            // to "1".
            if (terms.Length == 0) terms = session.P2p.AcceptedTermsVersion ?? "1";
            var result = await session.P2p.CreateOrderAsync(
                (int)P2PFormat.Num(selected["summaryId"]),
                AmountBox.Text.Trim(), PriceBox.Text.Trim(), expiry, terms
            ) as JsonObject;
            PlacedText.Text = PlacedMessage(result);
            ShowStep("done");
        }
        catch (P2pException ex) when (ex.IsAuthError)
        {
            session.Content.Replace(new P2PConnectPage(session));
        }
        catch (P2pException ex) when (ex.Code == "OVER_FREE_AMOUNT")
        {
            // Free is read before Load, which can replace the selection. Load returns at its first
            // await, so the notice is set while the reload runs, and ShowStep leaves it in place.
            var free = Free;
            Load();
            ShowFormNotice($"You can list at most {P2PFormat.ZALNEVIA(free, 4)} from this position.");
        }
        catch (P2pException ex) when (ex.Code == "PRICE_BELOW_MINIMUM")
        {
            // The minimum price text comes from the config held before the reload replaces it.
            var minPriceText = P2PFormat.Str(config["minPriceUsd"]);
            Load();
            ShowFormNotice($"The minimum price is ${minPriceText} per ZALNEVIA.");
        }
        catch (P2pException ex) when (ex.Code == "BELOW_MINIMUM")
        {
            // Only the message changes here; data is not reloaded and the form is shown again.
            ShowFormNotice($"The minimum order is {P2PFormat.ZALNEVIA(P2PFormat.Num(minAmount), 4)}.");
            ShowStep("form");
        }
        catch (Exception ex)
        {
            ShowFormNotice(ex.Message);
            ShowStep("form");
        }
        finally
        {
            // Runs on every path, including after the done step, so the Place button is never left
            // disabled.
            SetBusy(false);
            Validate();
        }
    }

    /// <summary>
    /// Chooses from three messages: nothing queued or no response means fully live, both on-book
    /// and queued amounts give a split message, and a queued amount alone means waiting. For
    /// example, on-book 5, queued 3 and queue position 2 give "5 … live … remaining 3 … sell queue
    /// (position 2)".
    /// </summary>
    private static string PlacedMessage(JsonObject? o)
    {
        var queued = P2PFormat.Num(o?["queuedZALNEVIA"]);
        if (o is null || queued <= 0)
            return "Your offer is now live in the order book, ready for buyers. "
                 + "Your coins keep earning until it fills, and you can cancel it anytime.";
        var queuePosition = P2PFormat.Num(o["queuePosition"]);
        var place = queuePosition > 0 ? $" (position {queuePosition})" : "";
        if (P2PFormat.Num(o["onBookZALNEVIA"]) > 0)
            return $"{P2PFormat.ZALNEVIA(o["onBookZALNEVIA"], 4)} of your offer is live in the order book now. "
                 + $"The book is currently full, so the remaining {P2PFormat.ZALNEVIA(o["queuedZALNEVIA"], 4)} "
                 + $"is waiting in the sell queue{place} and will move onto the book automatically "
                 + "as space opens. Your coins keep earning the whole time, and you can cancel anytime.";
        return "The order book is currently full, so your offer is waiting in the sell queue" + place + ". "
             + "It will move onto the book automatically as space opens — offers are ranked "
             + "cheapest first, then oldest. Your coins keep earning in the meantime, and you can "
             + "cancel it anytime.";
    }

    private void OnViewOrders(object sender, RoutedEventArgs e)
    {
        session.Content.Replace(new P2PMyOrdersPage(session));
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
