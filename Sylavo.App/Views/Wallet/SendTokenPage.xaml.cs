/*
 * Collects a recipient and amount for one token, shows a review with an estimated fee, then sends
 * and hands off to the completion page. The form, review and sending cards live in one page and
 * ShowStep switches between them. The chain is chosen once in the constructor, and the SendService
 * bound to it is used for both estimate and send. The amount box holds either token units or USD
 * depending on usdMode. ParsedAmount always converts it back to token units for validation and
 * sending.
 */
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;

namespace Sylavo.App.Views.Wallet;

/// <summary>Send step 2: recipient + amount. One component, three in-place steps (form → review →
/// spinner) rather than pushing/replacing pages, so Back from the review step returns here with the
/// values intact.</summary>
public partial class SendTokenPage : UserControl
{
    /// <summary>
    /// Contact list entry; RowMargin spaces rows the same way as the token picker.
    /// </summary>
    public sealed class ContactRow
    {
        public required Contact Contact { get; init; }
        public Thickness RowMargin { get; init; }
        public string Name => Contact.Name;
        public string ShortAddress => Format.Truncate(Contact.Address, 8, 6);
    }

    private readonly AppSession session;
    private readonly Token token;
    private readonly ChainInfo chain;
    private readonly SendService sendService;

    private bool usdMode;
    private SendService.FeeEstimate fee = new("", null);
    /// <summary>
    /// Handle of the open contacts dialog; disposing it closes the dialog, and it is null while
    /// none is open.
    /// </summary>
    private IDisposable? contactsDialog;

    public SendTokenPage(AppSession session, Token token)
    {
        InitializeComponent();
        this.session = session;
        this.token = token;
        chain = ResolveChain(session, token);
        sendService = session.Send(chain);

        TokenSymbol.Text = token.Symbol;
        AvailableText.Text = $"Available: {Format.Fixed6(token.Balance)} {token.Symbol} ({Format.Usd(token.Balance * token.UsdRate, true)})";
        ModeText.Text = "USD";
        UpdateConversion();

        // Detaches the overlay from the page's grid so it has no parent when it is later handed to
        // DialogHost.Open, since a WPF element can belong to only one parent.
        RootGrid.Children.Remove(ContactsOverlay);
        // The spinner rotates from construction onward; it is only visible while the sending card
        // is shown.
        DoubleAnimation spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
        SpinRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
        Unloaded += (_, _) => contactsDialog?.Dispose();
    }

    private void OnShowContacts(object sender, RoutedEventArgs e)
    {
        List<Contact> all = new ContactStore(session.Storage).ReadAll();
        ContactList.ItemsSource = all.Select((c, i) => new ContactRow { Contact = c, RowMargin = new Thickness(0, i == 0 ? 0 : 14, 0, 0) }).ToList();
        ContactsEmpty.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Closes any dialog already open before opening a new one, so at most one handle is held.
        contactsDialog?.Dispose();
        contactsDialog = DialogHost.Open(ContactsOverlay);
    }

    private void CloseContacts()
    {
        contactsDialog?.Dispose();
        contactsDialog = null;
    }

    private void OnContactsBackdrop(object sender, MouseButtonEventArgs e) => CloseContacts();
    /// <summary>
    /// Marks the click handled so it stops bubbling up the tree and does not reach the backdrop's
    /// close handler.
    /// </summary>
    private void OnContactsPanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void OnPickContact(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ContactRow row) return;
        // The text is set before the label is shown, because a recipient text change runs
        // OnRecipientChanged, which hides ContactText.
        RecipientBox.Text = row.Contact.Address;
        ContactText.Text = "Selected contact: " + row.Contact.Name;
        // A contact with no name leaves the label hidden.
        ContactText.Visibility = string.IsNullOrEmpty(row.Contact.Name) ? Visibility.Collapsed : Visibility.Visible;
        HideError();
        CloseContacts();
    }

    /// <summary>Cross-chain token (e.g. "POL" while on Ethereum) switches to its chain; tokens already
    /// on the active network keep the active chain.</summary>
    private static ChainInfo ResolveChain(AppSession session, Token token)
    {
        ChainInfo active = session.ActiveNetwork();
        if (!string.IsNullOrEmpty(token.NetworkSymbol))
        {
            ChainInfo? bySymbol = session.Networks.FirstOrDefault(c => string.Equals(c.Symbol, token.NetworkSymbol, StringComparison.OrdinalIgnoreCase));
            if (bySymbol != null && bySymbol.ChainId != active.ChainId) return bySymbol;
        }
        return active;
    }

    /// <summary>Amount entered, interpreted as token units, or USD when USD mode is up.</summary>
    private double EnteredAmount => double.TryParse(AmountBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
    /// <summary>
    /// In USD mode the entry is divided by the rate, for example 50 USD at 2000 gives 0.025 tokens;
    /// a zero or negative rate yields 0, which keeps Continue disabled.
    /// </summary>
    private double ParsedAmount => usdMode ? (token.UsdRate > 0 ? EnteredAmount / token.UsdRate : 0) : EnteredAmount;
    private double UsdValue => usdMode ? EnteredAmount : ParsedAmount * token.UsdRate;

    /// <summary>
    /// In USD mode the converted value is printed with up to Decimals fraction digits, using at
    /// least 1 and at most 18, for example 10 USD at rate 4 gives "2.5". In token mode the text is
    /// sent as typed.
    /// </summary>
    private string SendAmountString() =>
        usdMode ? ParsedAmount.ToString("0." + new string('#', Math.Max(1, Math.Clamp(token.Decimals, 0, 18))), CultureInfo.InvariantCulture)
                : AmountBox.Text.Trim();

    private void OnRecipientChanged(object sender, TextChangedEventArgs e)
    {
        RecipientPlaceholder.Visibility = RecipientBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ContactText.Visibility = Visibility.Collapsed;
        HideError();
        UpdateCanReview();
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        AmountPlaceholder.Visibility = AmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        HideError();
        UpdateConversion();
        UpdateCanReview();
    }

    private void UpdateConversion() =>
        ConversionText.Text = usdMode ? $"{Format.Fixed6(ParsedAmount)} {token.Symbol}" : Format.Usd(UsdValue, true);

    /// <summary>
    /// Continue needs a non-blank recipient and an amount greater than 0 that does not exceed the
    /// balance.
    /// </summary>
    private void UpdateCanReview() =>
        ContinueButton.IsEnabled = RecipientBox.Text.Trim().Length > 0 && ParsedAmount > 0 && ParsedAmount <= token.Balance;

    private void OnToggleMode(object sender, RoutedEventArgs e)
    {
        // Rewrites the box in the other unit, for example 0.5 tokens at 3000 becomes "1500.00" in
        // USD mode. The new text fires OnAmountChanged before the mode label and checks are
        // refreshed below.
        if (!usdMode)
        {
            usdMode = true;
            ModeText.Text = token.Symbol;
            AmountBox.Text = UsdValue.ToString("0.00", CultureInfo.InvariantCulture);
        }
        else
        {
            usdMode = false;
            ModeText.Text = "USD";
            AmountBox.Text = Format.Fixed6(ParsedAmount);
        }
        UpdateConversion();
        UpdateCanReview();
    }

    private void OnMax(object sender, RoutedEventArgs e)
    {
        double max = token.IsNative ? Math.Max(0, token.Balance - 0.01) : token.Balance; // leave a dust buffer for the native token
        // Rounds down rather than to nearest, so the filled value never exceeds max. For example,
        // a balance of 1.2345678 in token mode becomes "1.234567".
        AmountBox.Text = usdMode ? (Math.Floor(max * token.UsdRate * 100) / 100).ToString("0.00", CultureInfo.InvariantCulture)
                                 : (Math.Floor(max * 1_000_000) / 1_000_000).ToString("0.000000", CultureInfo.InvariantCulture);
        UpdateConversion();
        UpdateCanReview();
    }

    private async void OnContinue(object sender, RoutedEventArgs e)
    {
        string recipient = RecipientBox.Text.Trim();
        // A missing account counts as EVM; only the "NON-EVM" type uses the Base58-style pattern
        // of 32 to 44 characters.
        bool evm = session.Active?.Type != "NON-EVM";
        bool addressValid = evm ? System.Text.RegularExpressions.Regex.IsMatch(recipient, "^0x[0-9a-fA-F]{40}$")
                                : System.Text.RegularExpressions.Regex.IsMatch(recipient, "^[1-9A-HJ-NP-Za-km-z]{32,44}$");
        if (!addressValid)
        {
            ShowError(evm ? "Invalid address. It must start with 0x." : "Invalid Solana address.");
            return;
        }
        if (ParsedAmount <= 0) { ShowError("Amount must be greater than 0."); return; }
        if (ParsedAmount > token.Balance) { ShowError("Insufficient balance."); return; }
        HideError();

        // An estimate failure still opens the review, with "Unable to estimate" shown as the fee
        // text.
        try { fee = await sendService.EstimateAsync(token, recipient, SendAmountString()); }
        catch { fee = new SendService.FeeEstimate("Unable to estimate", null); }

        ReviewAmount.Text = $"{Format.Fixed6(ParsedAmount)} {token.Symbol}";
        ReviewUsd.Text = Format.Usd(UsdValue, true);
        ReviewTo.Text = Format.Truncate(recipient, 8, 6);
        ReviewFee.Text = FormatEstimatedFee(fee.GasUnits, fee.GasPriceWei) + " " + chain.Symbol;
        ShowStep(review: true);
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        WalletAccount? account = session.Active;
        // Checked before switching to the spinner, so a missing account leaves the review step in
        // place.
        if (account == null) { await DialogHost.Error("Transfer Failed", "No active account found."); return; }
        ShowStep(sending: true);
        try
        {
            string recipient = RecipientBox.Text.Trim();
            string txHash = await sendService.SendAsync(token, recipient, SendAmountString(), account.PrivateKey);
            session.Content.Replace(new TransferCompletePage(session, token, chain, recipient, Format.Fixed6(ParsedAmount), txHash));
        }
        catch (Exception ex)
        {
            await DialogHost.Error("Transfer Failed", ex.Message);
            // After a failed send the review card returns with the same values, so the user can
            // retry or go back.
            ShowStep(review: true);
        }
    }

    /// <summary>Preview fee display: a known wei price shows the fee in native units; otherwise fall back
    /// to gas units (or the placeholder text), and "Calculating..." before any text arrives.</summary>
    private static string FormatEstimatedFee(string? gasUnits, string? gasPriceWei)
    {
        // The known placeholder texts pass through unchanged; a null or empty value shows
        // "Calculating...".
        bool placeholder = string.IsNullOrEmpty(gasUnits) || gasUnits == "Unknown" || gasUnits == "Unable to estimate";
        if (placeholder) return string.IsNullOrEmpty(gasUnits) ? "Calculating..." : gasUnits!;

        // Non-numeric units are shown as given, and numeric units without a parsable price are
        // shown as a plain count.
        if (!BigInteger.TryParse(gasUnits, out BigInteger units)) return gasUnits!;
        if (gasPriceWei == null || !BigInteger.TryParse(gasPriceWei, out BigInteger priceWei))
            return units.ToString(CultureInfo.InvariantCulture);
        // The product of units and wei price is formatted as an 18-decimal amount, and an exactly
        // zero result shows "<0.000001".
        double ethAmount = Units.FormatUnitsToDouble(units * priceWei, 18);
        return ethAmount != 0 ? "~" + ethAmount.ToString("0.000000", CultureInfo.InvariantCulture) : "<0.000001";
    }

    private void ShowStep(bool review = false, bool sending = false)
    {
        // With no arguments the form is shown; the sending step keeps the "Send Token" title.
        FormCard.Visibility = review || sending ? Visibility.Collapsed : Visibility.Visible;
        ReviewCard.Visibility = review ? Visibility.Visible : Visibility.Collapsed;
        SendingCard.Visibility = sending ? Visibility.Visible : Visibility.Collapsed;
        TitleText.Text = review ? "Review Sending" : "Send Token";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // From review, Back returns to the form with its inputs intact; from the form or while
        // sending, it leaves the page.
        if (ReviewCard.Visibility == Visibility.Visible) { ShowStep(); return; }
        session.Content.Back();
    }
}
