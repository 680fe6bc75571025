/*
 * Lets the user ask for a USDT withdrawal: an amount read as a positive invariant-culture number
 * and a network from the deposit model's list. Submit is on only when the amount parses and no
 * request is running; a click asks for confirmation, posts the amount and network id to the
 * portal, and on success resets the content navigator to a fresh portfolio page. A whitelist
 * failure resets to the welcome page instead; any other failure re-enables the form and shows the
 * message.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

/// <summary>
/// Withdraw request: an amount in USDT and the network to receive it on, posted to the portal's
/// withdraw requests; the portfolio lists the pending requests.
/// </summary>
public partial class MelratixWithdrawPage : UserControl
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly AppSession session;
    private bool busy;

    public MelratixWithdrawPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        ChainBox.ItemsSource = MelratixDepositModel.Networks;
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e) => UpdateSubmit();

    /// <summary>
    /// Invariant culture reads "1.5" as one and a half whatever the system locale; "1,5" fails, and
    /// "0" or "-3" parse but are rejected by the positive check.
    /// </summary>
    private bool TryAmount(out double amount)
        => double.TryParse(AmountBox.Text.Trim(), NumberStyles.Float, Inv, out amount) && amount > 0;

    private void UpdateSubmit()
    {
        SubmitButton.IsEnabled = !busy && TryAmount(out _);
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // The network is checked only here, so with none selected the enabled button does nothing.
        if (busy || !TryAmount(out var amount) || ChainBox.SelectedItem is not MelratixDepositModel.NetworkMeta chain) return;
        var answer = await DialogHost.Alert("Confirm Withdrawal",
            $"Withdraw ${amount.ToString("N2", Inv)} to {chain.Name}?", AlertType.Confirm,
            new AlertButton("Cancel", AlertButtonKind.Secondary), new AlertButton("Withdraw"));
        // Any answer other than the Withdraw label returns without posting.
        if (answer != "Withdraw") return;

        SetBusy(true);
        try
        {
            await session.Melratix.PortalPostAsync("/withdraw/requests", new JsonObject
            {
                ["amount_usdt"] = amount,
                ["source_chain"] = chain.Id,
            });
            await DialogHost.Success("Withdrawal Requested", "Your withdrawal request was submitted.");
            // The portfolio lists the new request among the pending ones.
            session.Content.Reset(new MelratixPortfolioPage(session));
        }
        catch (MelratixWhitelistException)
        {
            // Reset rather than Navigate, so Back cannot lead to this form again.
            session.Content.Reset(new MelratixWelcomePage(session));
        }
        catch (Exception ex)
        {
            // Busy is cleared only here; the success and whitelist paths replace the page instead.
            SetBusy(false);
            ShowError(ex.Message.Length > 0 ? ex.Message : "Failed to request withdrawal.");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool value)
    {
        busy = value;
        SubmitSpinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        SubmitLabel.Text = value ? "Submitting..." : "Request Withdrawal";
        SubmitButton.IsEnabled = !value && TryAmount(out _);
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
