/*
 * Collects a stake amount for one category and submits it through session.Dlrl.StakeAsync. The
 * constructor fills the labels and then starts LoadBalance without awaiting it. Until that call
 * finishes, balance stays 0, so any positive amount fails the balance check and the Stake button
 * stays disabled. A failed stake leaves the dialog open and enabled for another try. Because
 * completion is set with TrySetResult, only the first outcome counts: a cancel after a successful
 * stake changes nothing.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Controls;

/// <summary>
/// Stake-to-play dialog embedded as a DialogHost card. Result completes
/// true after a successful DLRL stake; cancel completes false.
/// </summary>
public partial class StakeModal : UserControl
{
    private readonly AppSession session;
    private readonly int categoryId;
    private readonly double maxEligibility;
    private readonly TaskCompletionSource<bool> completion = new();
    private double balance;

    public Task<bool> Result => completion.Task;

    public StakeModal(AppSession session, int categoryId, string categoryName, double maxEligibility)
    {
        InitializeComponent();
        this.session = session;
        this.categoryId = categoryId;
        this.maxEligibility = maxEligibility;
        TitleText.Text = "Stake Category " + categoryName;
        MaxText.Text = "Max " + maxEligibility.ToString("#,0.##", CultureInfo.InvariantCulture) + " ZALNEVIA";
        LoadBalance();
    }

    /// <summary>
    /// async void so the constructor can start it; an exception thrown by the balance call is
    /// caught here and leaves the balance at 0.
    /// </summary>
    private async void LoadBalance()
    {
        BalanceText.Text = "Account balance: …";
        // With no user address the balance call is skipped and the balance is 0, so staking cannot
        // be enabled.
        var address = session.Dlrl.UserAddress() ?? "";
        try
        {
            balance = address.Length > 0 ? await session.Dlrl.ZalneviaBalanceAsync(address) : 0;
            BalanceText.Text = "Account balance: " + balance.ToString("#,0.####", CultureInfo.InvariantCulture) + " ZALNEVIA";
        }
        catch (Exception)
        {
            balance = 0;
            BalanceText.Text = "Account balance: unavailable";
        }
    }

    /// <summary>
    /// NumberStyles.Float allows a decimal point and an exponent but no group separator, so "1.5"
    /// parses and "1,000" yields 0.
    /// </summary>
    private double Amount()
        => double.TryParse(AmountBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var amount = Amount();
        // For example, with maxEligibility 500 and balance 300, an amount of 400 passes the cap
        // but not the balance, so the button stays off. Text that does not parse gives 0 and also
        // keeps it off.
        StakeButton.IsEnabled = amount > 0 && amount <= maxEligibility && amount <= balance;
    }

    private async void OnStake(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the await so a second click cannot start a second stake
        // while one is pending.
        StakeButton.IsEnabled = false;
        StakeButton.Content = "Staking…";
        try
        {
            // The trimmed text is sent as typed, not the parsed double, so the amount keeps the
            // user's own digits.
            await session.Dlrl.StakeAsync(categoryId, AmountBox.Text.Trim());
            completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            // An empty exception message falls back to a generic line so the error area is never
            // blank.
            ErrorText.Text = ex.Message.Length > 0 ? ex.Message : "Staking failed.";
            ErrorText.Visibility = Visibility.Visible;
            StakeButton.IsEnabled = true;
            StakeButton.Content = "Stake";
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => completion.TrySetResult(false);
}
