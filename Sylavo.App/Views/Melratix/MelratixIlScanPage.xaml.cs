/*
 * Lets the user scan a wallet address for impermanent-loss exposure and leave an email. A scan
 * checks the address format, runs a simulated progress bar from a 250 ms timer, and asks
 * session.Melratix for a cached result before streaming a fresh scan. The stream's result and
 * error callbacks are marshalled back onto the UI thread. The scanning, emailSubmitting and
 * emailSubmitted flags are the state that UpdateScanButton and UpdateEmailButton read to enable
 * buttons and swap labels, so each change to them is followed by the matching update call.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

public partial class MelratixIlScanPage : UserControl
{
    private readonly AppSession session;
    private readonly DispatcherTimer progressTimer;
    /// <summary>
    /// Replaced on each scan after the previous one is cancelled, and cancelled again when the page
    /// unloads.
    /// </summary>
    private CancellationTokenSource? scanCts;
    private double progress;
    private bool scanning;
    private bool emailSubmitting;
    private bool emailSubmitted;

    public MelratixIlScanPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        AddressBox.Text = session.Active?.PublicKey ?? "";
        progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Each tick adds 4, capped at 96, so only Complete can take the bar to 100; starting from
        // 8, it takes 22 ticks (about 5.5 s) to reach 96.
        progressTimer.Tick += (_, _) => SetProgress(Math.Min(96, progress + 4));
        // Stops the fake progress and signals cancellation so an in-flight scan is told to stop
        // once the page is gone.
        Unloaded += (_, _) =>
        {
            progressTimer.Stop();
            scanCts?.Cancel();
        };
        UpdateScanButton();
    }

    private void OnAddressChanged(object sender, TextChangedEventArgs e)
    {
        AddressPlaceholder.Visibility = AddressBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateScanButton();
    }

    private void OnEmailChanged(object sender, TextChangedEventArgs e)
    {
        EmailPlaceholder.Visibility = EmailBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateEmailButton();
    }

    private void UpdateScanButton()
    {
        // Guards against the handler running before the named controls are assigned.
        if (ScanButton == null) return;
        ScanButton.IsEnabled = AddressBox.Text.Trim().Length > 0 && !scanning;
        ScanSpinner.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        ScanLabel.Text = scanning ? "Scanning..." : "Start Scan";
    }

    private void UpdateEmailButton()
    {
        if (EmailButton == null) return;
        // A successful submission locks the button for good, while a failed one leaves
        // emailSubmitted false so the user can retry.
        EmailButton.IsEnabled = EmailBox.Text.Trim().Length > 0 && !emailSubmitting && !emailSubmitted;
        EmailSpinner.Visibility = emailSubmitting ? Visibility.Visible : Visibility.Collapsed;
        EmailLabel.Text = emailSubmitted ? "Email Submitted" : "Submit Email";
    }

    private async void OnScan(object sender, RoutedEventArgs e)
    {
        string address = AddressBox.Text.Trim();
        ErrorText.Visibility = Visibility.Collapsed;
        // Passing null hides the old results and shows the empty-state panel before the new scan
        // starts.
        ShowResults(null);

        string? detected = Addr.DetectChainType(address);
        if (detected == null)
        {
            ShowError("Invalid address format. Enter a valid EVM or Solana address.");
            return;
        }

        // The chain name from detection is mapped to the lower-case wallet type the scan service
        // takes.
        string walletType = detected == "EVM" ? "evm" : "solana";
        scanning = true;
        UpdateScanButton();
        ScanningPanel.Visibility = Visibility.Visible;
        ScanningText.Text = $"Scanning {FormatAddress(address)} for impermanent loss exposure.";
        SetProgress(8);
        progressTimer.Start();
        // Cancels any earlier scan still running so its callbacks are not left tied to a live
        // token.
        scanCts?.Cancel();
        scanCts = new CancellationTokenSource();
        CancellationToken ct = scanCts.Token;

        try
        {
            var cached = await session.Melratix.CheckIlCacheAsync(address, ct);
            // A cache hit counts only when its "cached" flag is true; the payload is taken from
            // scan_results, then results, then the whole node.
            if (cached != null && cached["cached"]?.GetValue<bool>() == true)
            {
                Complete(cached["scan_results"] ?? cached["results"] ?? cached);
                return;
            }
        }
        catch { }

        // When no usable cache entry exists, including when the cache check threw, the scan is
        // streamed; both callbacks go through Dispatcher.Invoke before touching controls.
        await session.Melratix.StreamIlScanAsync(address, walletType,
            results =>
            {
                Dispatcher.Invoke(async () =>
                {
                    Complete(results);
                    // Results are shown first and saved afterwards.
                    await session.Melratix.SaveScanResultsAsync(address, walletType, results);
                });
            },
            message =>
            {
                // On error the bar drops back to 0 and the scan button is re-enabled so a new scan
                // can start.
                Dispatcher.Invoke(() =>
                {
                    progressTimer.Stop();
                    ShowError(message);
                    SetProgress(0);
                    scanning = false;
                    UpdateScanButton();
                    ScanningPanel.Visibility = Visibility.Collapsed;
                });
            }, ct);
    }

    private void Complete(System.Text.Json.Nodes.JsonNode? results)
    {
        progressTimer.Stop();
        SetProgress(100);
        scanning = false;
        UpdateScanButton();
        ScanningPanel.Visibility = Visibility.Collapsed;
        ShowResults(results);
    }

    private void ShowResults(System.Text.Json.Nodes.JsonNode? results)
    {
        if (results == null)
        {
            ResultsPanel.Visibility = Visibility.Collapsed;
            NoResults.Visibility = Visibility.Visible;
            return;
        }

        // Reads the loss estimate and position count fields of the result node; the count is
        // formatted with the invariant culture.
        IlLossText.Text = MelratixHelpers.Usd(MelratixHelpers.ToNumber(results["estimated_il_loss_usd"]));
        PositionsText.Text = MelratixHelpers.ToNumber(results["total_positions_analyzed"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
        NoResults.Visibility = Visibility.Collapsed;
        ResultsPanel.Visibility = Visibility.Visible;
    }

    private async void OnSubmitEmail(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        if (email.Length == 0) return;
        emailSubmitting = true;
        UpdateEmailButton();
        bool ok = await session.Melratix.SubmitEmailAsync(AddressBox.Text.Trim(), email);
        emailSubmitting = false;
        emailSubmitted = ok;
        UpdateEmailButton();
    }

    private void SetProgress(double value)
    {
        progress = value;
        // The two star widths split the bar: a value of 30 gives 30* and 70*, so the fill takes
        // 30% of the width; callers keep the value within 0–100.
        ProgressFill.Width = new GridLength(value, GridUnitType.Star);
        ProgressRest.Width = new GridLength(100 - value, GridUnitType.Star);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnLearnMore(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the link through the shell's default handler; any failure to launch is
            // ignored.
            Process.Start(new ProcessStartInfo("https://protocol.example/") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static string FormatAddress(string address) =>
        address.Length <= 14 ? address : $"{address[..6]}...{address[^4..]}";

    private void OnBack(object sender, RoutedEventArgs e) =>
        session.Content.Back();
}
