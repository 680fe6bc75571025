/*
 * Shows whether the active account qualifies for KGen rewards and lets the user verify the wallet
 * by signing a message. Loading asks the rewards service about the active public key and keeps two
 * flags, eligible and verified. It then swaps the empty card for the data card. Render derives
 * every visual from those two flags alone. OnVerify signs a fixed message with the account's
 * private key, submits it, and on success sets verified and renders again; the back button hands
 * "rewards" to the open callback.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;
using Sylavo.Core.Signing;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace Sylavo.App.Views.Settings;

public partial class KGenRewardsPage : System.Windows.Controls.UserControl
{
    private readonly AppSession session;
    private readonly Action<string> open;
    private bool eligible;
    private bool verified;

    public KGenRewardsPage(AppSession session, Action<string> open)
    {
        InitializeComponent();
        this.session = session;
        this.open = open;
        // The async handler runs on every Loaded event, so the eligibility check is redone each
        // time the page is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var address = session.Active?.PublicKey;
        if (string.IsNullOrEmpty(address))
        {
            EmptyText.Text = "Unable to check KGen eligibility.";
            return;
        }
        // A failed request clears eligible but leaves verified at its previous value, which is
        // false on a first load.
        try
        {
            var data = await RewardsApi.CheckKgenEligibilityAsync(address);
            // Only a JSON true counts; a missing, null, string or numeric "data" value all mean
            // not eligible.
            eligible = data?["data"]?.GetValueKind() == JsonValueKind.True;
            verified = data?["verified"]?.GetValueKind() == JsonValueKind.True;
        }
        catch { eligible = false; }

        // Addresses over ten characters keep the first six and last four, e.g.
        // "0x1234567890abcdef" becomes "0x1234...cdef".
        AddressText.Text = address.Length <= 10
            ? address
            : address[..6] + "..." + address[^4..];
        EmptyCard.Visibility = Visibility.Collapsed;
        DataCard.Visibility = Visibility.Visible;
        Render();
    }

    private void Render()
    {
        EligibilityIcon.BorderBrush = new SolidColorBrush(eligible
            ? Color.FromArgb(0x66, 0x4A, 0xDE, 0x80)
            : Color.FromArgb(0x66, 0xF8, 0x71, 0x71));
        EligibilityIcon.Background = new SolidColorBrush(eligible
            ? Color.FromArgb(0x1F, 0x4A, 0xDE, 0x80)
            : Color.FromArgb(0x1F, 0xF8, 0x71, 0x71));
        EligibilityGlyph.Kind = eligible ? "check" : "x";
        EligibilityGlyph.Stroke = (System.Windows.Media.Brush)Application.Current.Resources[eligible ? "GreenBrush" : "RedBrush"];

        TitleText.Text = eligible ? "You're Eligible!" : "Not Eligible";
        SubtitleText.Text = eligible
            ? "You have played 3 or more unique games and qualify for KGen rewards."
            : "You need to play at least 3 unique games on KGen to qualify.";
        StatusText.Text = verified ? "Verified" : "Not Verified";
        // The button appears only while eligible and not yet verified; once verified, the banner
        // replaces it.
        VerifyButton.Visibility = eligible && !verified ? Visibility.Visible : Visibility.Collapsed;
        SuccessBanner.Visibility = eligible && verified ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        var active = session.Active;
        if (active is null || string.IsNullOrEmpty(active.PublicKey)) return;
        if (string.IsNullOrEmpty(active.PrivateKey))
        {
            await DialogHost.Alert("Private Key Missing",
                "Private key not found for the active account.", AlertType.Error);
            return;
        }
        // Disabling the button stops a second click from starting a parallel verification while
        // the request is awaited.
        VerifyButton.IsEnabled = false;
        VerifyButton.Content = "Verifying...";
        try
        {
            var signature = Ethereum.SignMessage(RewardsApi.KgenSignMessage, Hex.Decode0x(active.PrivateKey));
            var data = await RewardsApi.VerifyKgenWalletAsync(active.PublicKey, signature);
            // Success is accepted either from a true "success" field or from a "data" field that
            // is present and not false.
            var ok = data?["success"]?.GetValueKind() == JsonValueKind.True ||
                     data?["data"] is { } d && d.GetValueKind() is not (JsonValueKind.False or JsonValueKind.Null);
            if (ok)
            {
                verified = true;
                Render();
            }
            else
            {
                await DialogHost.Alert("Verification Failed",
                    data?["message"]?.ToString() ?? "Verification failed.", AlertType.Error);
            }
        }
        catch (Exception err)
        {
            await DialogHost.Alert("Verification Failed",
                err.Message.Length > 0 ? err.Message : "Failed to verify wallet.", AlertType.Error);
        }
        finally
        {
            // Runs on success, rejection and exception alike, so the button always comes back
            // usable.
            VerifyButton.IsEnabled = true;
            VerifyButton.Content = "Verify Wallet";
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => open("rewards");
}
