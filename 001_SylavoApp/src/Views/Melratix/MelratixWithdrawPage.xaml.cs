using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

/// <summary>
/// Withdraw request: an amount in USDT and the network to receive it on, posted to the portal's
/// withdraw requests; the pending requests are listed below, as on the portfolio.
/// </summary>
public partial class MelratixWithdrawPage : UserControl
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly AppSession session;
    private double holdingsUsd;
    private bool busy;

    public MelratixWithdrawPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        ChainBox.ItemsSource = MelratixDepositModel.Networks;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var summary = await session.Melratix.PortalGetAsync("/portfolio/summary?live_fee_source=cache");
            holdingsUsd = MelratixHelpers.MapPortfolioMetrics(summary).TotalHoldingsUsd;
            HoldingsText.Text = "Available: $" + holdingsUsd.ToString("N2", Inv);
        }
        catch (MelratixWhitelistException)
        {
            session.Content.Reset(new MelratixWelcomePage(session));
            return;
        }
        catch
        {
            HoldingsText.Text = "Holdings could not be loaded.";
        }

        try
        {
            var pending = await session.Melratix.PortalGetAsync("/withdraw/requests?status=pending");
            var reqs = (pending?["requests"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            PendingTitle.Text = $"{reqs.Count} pending withdrawal request{(reqs.Count != 1 ? "s" : "")}";
            PendingTitle.Visibility = reqs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            PendingList.ItemsSource = reqs.Select(req => new
            {
                Line = $"{req["source_chain"]} · ${MelratixHelpers.ToNumber(req["amount_usdt"]).ToString("0.00", Inv)}",
                Status = $"({req["status"]})",
            }).ToList();
        }
        catch { /* the list is additive; the form works without it */ }
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e) => UpdateSubmit();

    private void OnMax(object sender, RoutedEventArgs e)
        => AmountBox.Text = (Math.Floor(holdingsUsd * 100) / 100).ToString("0.00", Inv);

    private bool TryAmount(out double amount)
        => double.TryParse(AmountBox.Text.Trim(), NumberStyles.Float, Inv, out amount) && amount > 0;

    private void UpdateSubmit()
    {
        SubmitButton.IsEnabled = !busy && TryAmount(out _);
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (busy || !TryAmount(out var amount) || ChainBox.SelectedItem is not MelratixDepositModel.NetworkMeta chain) return;
        if (holdingsUsd > 0 && amount > holdingsUsd)
        {
            ShowError("The amount is more than your holdings.");
            return;
        }
        var answer = await DialogHost.Alert("Confirm Withdrawal",
            $"Withdraw ${amount.ToString("N2", Inv)} to {chain.Name}?", AlertType.Confirm,
            new AlertButton("Cancel", AlertButtonKind.Secondary), new AlertButton("Withdraw"));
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
            session.Content.Reset(new MelratixWelcomePage(session));
        }
        catch (Exception ex)
        {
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
