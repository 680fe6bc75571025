/*
 * Fetches the XP rewards for the session's active wallet and shows one of three cards: empty, a
 * data card with a verify button, or a success card. LoadAsync runs on each Loaded event. It turns
 * the response into label/value rows, binds them to both the data and the success card, and stores
 * the reward uuid. OnVerify needs that uuid and the active wallet's public key. On success it
 * swaps the data card for the success card, which already holds the same rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Settings;

// Airdrop Eligibility — loads the XP rewards for the active wallet, offers a
// "Verify Eligibility" action, then shows the success state with the
// computed rewards. "Back" returns to the rewards page.
public partial class AirdropEligibilityPage : System.Windows.Controls.UserControl
{
    private readonly AppSession session;
    private readonly Action<string> open;
    /// <summary>
    /// Set by LoadAsync when the response has a uuid; OnVerify does nothing while it is null.
    /// </summary>
    private string? uuid;

    public AirdropEligibilityPage(AppSession session, Action<string> open)
    {
        InitializeComponent();
        this.session = session;
        this.open = open;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Rule is the row's bottom border thickness, used as a separator line.
    /// </summary>
    public sealed record DataRowVm(string Label, string Value, Thickness Rule);

    /// <summary>
    /// Rounds to four decimals with invariant culture, then trims trailing zeros and a bare dot:
    /// 12.5 gives "12.5000" and then "12.5"; 3 gives "3.0000" and then "3".
    /// </summary>
    private static string FormatReward(double value) =>
        value.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)
            .TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// Every row gets a 1-unit bottom rule except the last, so no separator appears under the final
    /// row.
    /// </summary>
    private static List<DataRowVm> WithRules(List<(string Label, string Value)> rows) =>
        rows.Select((r, i) => new DataRowVm(r.Label, r.Value,
            new Thickness(0, 0, 0, i < rows.Count - 1 ? 1 : 0))).ToList();

    private async Task LoadAsync()
    {
        var wallet = session.Active?.PublicKey;
        if (string.IsNullOrEmpty(wallet)) { ShowEmpty(); return; }

        JsonObject? data = null;
        try
        {
            var response = await RewardsApi.GetZalneviaXpRewardsAsync(wallet);
            // Any exception leaves data null, and the code below then shows the empty state.
            data = response?["data"] as JsonObject;
        }
        catch { /* fall through to the empty state below */ }

        // Only show the empty state when no XP rewards data exists
        // (xp is 0 and rewardAmount is 0).
        var xp = MelratixHelpers.ToNumber(data?["xp"]);
        var rewardAmount = MelratixHelpers.ToNumber(data?["rewardAmount"]);
        if (data is null || (xp == 0 && rewardAmount == 0)) { ShowEmpty(); return; }

        // Any present uuid node is turned into a string; a missing one leaves verification
        // disabled in effect.
        uuid = data["uuid"] is { } uuidNode ? uuidNode.ToString() : null;

        var rows = new List<(string Label, string Value)>();
        var airdropLevel = data["airdropLevel"] is { } level ? level.ToString() : null;
        if (!string.IsNullOrEmpty(airdropLevel))
            rows.Add(("Airdrop Level", airdropLevel));
        // Formats with thousands separators and up to three decimals, so 12345.5 shows as
        // "12,345.5 L1XP".
        rows.Add(("L1XP Points", xp.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture) + " L1XP"));
        rows.Add(("Eligible ZALNEVIA Tokens", FormatReward(rewardAmount) + " ZALNEVIA"));
        DataRows.ItemsSource = WithRules(rows);
        // The success card gets the same rows so it can be shown right after verification without
        // another load.
        SuccessRows.ItemsSource = WithRules(rows);

        // Any nonzero verifyStatus counts as already verified, which skips straight to the success
        // card.
        var verified = MelratixHelpers.ToNumber(data["verifyStatus"]) != 0;
        EmptyCard.Visibility = Visibility.Collapsed;
        DataCard.Visibility = verified ? Visibility.Collapsed : Visibility.Visible;
        SuccessCard.Visibility = verified ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowEmpty()
    {
        EmptyTitle.Visibility = Visibility.Visible;
        EmptyBody.Text = "No rewards were returned for the active wallet.";
        EmptyCard.Visibility = Visibility.Visible;
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        var wallet = session.Active?.PublicKey;
        if (uuid is null || string.IsNullOrEmpty(wallet)) return;
        // The button is disabled while the claim runs, preventing a second request; finally
        // re-enables it on success and on failure alike.
        VerifyButton.IsEnabled = false;
        VerifyButton.Content = "Verifying...";
        try
        {
            await RewardsApi.ClaimAirdropXpAsync(uuid, wallet);
            DataCard.Visibility = Visibility.Collapsed;
            SuccessCard.Visibility = Visibility.Visible;
        }
        catch
        {
            await DialogHost.Alert(
                "Verification Failed",
                "Failed to verify eligibility.",
                AlertType.Error);
        }
        finally
        {
            VerifyButton.IsEnabled = true;
            VerifyButton.Content = "Verify Eligibility";
        }
    }

    /// <summary>
    /// Navigation goes through the open callback with the "rewards" key instead of a page instance.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) => open("rewards");
}
