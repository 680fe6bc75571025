/*
 * Shows a welcome screen that checks the active wallet, opens a MELRATIX session and swaps the
 * page content for the next page. It does this on first load and again on each Get Started click.
 * OnFirstLoaded first checks the network settings in session.Settings.ApiRoot, then connects at
 * once; OnGetStarted runs the same ConnectAsync again. Both handlers show any exception message in
 * ErrorText. In finally, they reset the button and reveal the welcome card, which stays hidden
 * behind the checking panel until then.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.App.Views.Wallet;

namespace Sylavo.App.Views.Melratix;

/// <summary> MELRATIX welcome screen. "Get Started" connects MELRATIX (EnsureSessionAsync)
/// and routes onward:
///   - agent_name or positions → portfolio (MelratixPortfolioPage)
///   - no agent_name + no positions → name-agent (MelratixNameAgentPage) </summary>
public partial class MelratixWelcomePage : UserControl
{
    private readonly AppSession session;

    public MelratixWelcomePage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // A null or empty account name falls back to the generic label.
        WalletChip.Text = session.Active?.AccountName is { Length: > 0 } name ? name : "Connected wallet";
        // The first load starts connecting without waiting for a click.
        Loaded += OnFirstLoaded;
    }

    private async void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // Read in finally, because the return inside try still runs finally, and
        // SetConnecting(false) there re-enables the button.
        var settingsReady = true;
        try
        {
            var apiRoot = session.Settings.ApiRoot;
            // An empty list, or one where no object holds both MELRATIX_URL and API_TMP_MIRROR_URL,
            // disables Get Started for good, since nothing re-enables it on this path.
            if (apiRoot.Count == 0 ||
                !apiRoot.Any(r =>
                    r is System.Text.Json.Nodes.JsonObject o &&
                    o.ContainsKey("MELRATIX_URL") &&
                    o.ContainsKey("API_TMP_MIRROR_URL")))
            {
                ErrorText.Text = "Network settings are not initialized. Please restart the app.";
                ErrorText.Visibility = Visibility.Visible;
                settingsReady = false;
                GetStarted.IsEnabled = false;
                ShowWelcome();
                return;
            }

            // On success the content is already replaced, yet finally still runs and resets this
            // page's controls.
            await ConnectAsync();
            return;
        }
        catch (Exception exception)
        {
            ErrorText.Text = exception.Message.Length > 0
                ? exception.Message
                : "Failed to connect MELRATIX.";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            SetConnecting(false);
            // Undoes the re-enable from SetConnecting(false) when the settings check failed.
            if (!settingsReady)
                GetStarted.IsEnabled = false;
            ShowWelcome();
        }
    }

    private async void OnGetStarted(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until finally runs, so a click during a connect cannot start a
        // second one.
        SetConnecting(true);
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            await ConnectAsync();
            return;
        }
        catch (Exception exception)
        {
            ErrorText.Text = exception.Message.Length > 0
                ? exception.Message
                : "Failed to connect MELRATIX.";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            SetConnecting(false);
            ShowWelcome();
        }
    }

    private async System.Threading.Tasks.Task ConnectAsync()
    {
        var account = session.Active;
        // The callers' catch blocks show this message in ErrorText.
        if (account == null || account.Type != "EVM" || string.IsNullOrEmpty(account.PrivateKey))
            throw new InvalidOperationException("No EVM wallet found.");

        var melratix = await session.Melratix.EnsureSessionAsync(account.PublicKey, account.PrivateKey);
        // user.agent_name / has_positions decide routing.
        string agentName = melratix.ConnectResult?["user"]?["agent_name"]?.GetValue<string>()
            // connect returned no user → fall back to the profile.
            ?? melratix.Profile?["agent_name"]?.GetValue<string>();
        bool hasAgent = agentName is { Length: > 0 };
        // A missing has_positions counts as false.
        bool hasPositions = melratix.ConnectResult?["has_positions"]?.GetValue<bool>() ?? false;
        // Only logged; routing does not depend on it.
        var fresh = melratix.ConnectResult != null;
        Log.Info($"[MELRATIX] session fresh={fresh} agent={hasAgent} positions={hasPositions}");
        // Example: an empty agent name with has_positions true still routes to the portfolio; only
        // a missing name together with no positions leads to naming.
        session.Content.Reset(hasAgent || hasPositions ? new MelratixPortfolioPage(session) : new MelratixNameAgentPage(session));
    }

    /// <summary> Hide the checking indicator and show the welcome card. </summary>
    private void ShowWelcome()
    {
        CheckingPanel.Visibility = Visibility.Collapsed;
        WelcomeCard.Visibility = Visibility.Visible;
    }

    private void SetConnecting(bool connecting)
    {
        GetStarted.IsEnabled = !connecting;
        ConnectSpinner.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
        GetStartedLabel.Text = connecting ? "Connecting..." : "Get Started";
    }

    private void OnBackToWallet(object sender, RoutedEventArgs e)
    {
        // Does nothing when no navigation handler is set.
        session.NavigateArea?.Invoke("Wallet");
    }
}
