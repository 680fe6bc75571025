/*
 * Runs a token swap and shows its progress, then opens the success page or shows a failure. On
 * first load, Run schedules a fixed, timed series of step labels on dispatcher timers while the
 * swap executor does the real work; the labels do not follow the executor's actual progress. When
 * the executor returns, the result is saved to the swap store. For a cross-chain order that has an
 * order id, the page switches to an in-progress view and polls order status until the order
 * resolves, reads keep failing, or time runs out. The cancelled, started, polling and pendingOrder
 * fields let an unload stop timers and polling, and a later load resume a pending poll instead of
 * executing again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.App.Views.Wallet;

namespace Sylavo.App.Views.Swap;

/// <summary>Swap execution progress.</summary>
public partial class SwapProcessingPage : UserControl
{
    private readonly AppSession session;
    private readonly SwapNetwork fromNetwork;
    private readonly SwapToken fromToken;
    private readonly SwapNetwork toNetwork;
    private readonly SwapToken toToken;
    private readonly string amount;
    private readonly SwapQuote quote;
    /// <summary>
    /// Serves both as the wait between order-status checks and as the 5000 ms delay before the
    /// broadcasting label appears.
    /// </summary>
    private const int PollIntervalMs = 5000;
    /// <summary>
    /// Counts only unreadable statuses in a row; any readable status resets the count, so with 5 s
    /// spacing a failure is reported after about 20 s of unbroken errors.
    /// </summary>
    private const int MaxConsecutiveFailures = 5;
    /// <summary>
    /// The deadline is taken when each PollOrder call starts, so a poll resumed after a reattach
    /// gets a fresh ten minutes.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Order matters: SetStep marks every row whose key comes before the current key as done.
    /// </summary>
    private static readonly (string Key, string Label)[] ExecSteps =
    [
        ("checking-allowance", "Checking allowance..."),
        ("approving", "Approving token..."),
        ("fetching-tx", "Fetching transaction data..."),
        ("signing", "Signing transaction..."),
        ("broadcasting", "Broadcasting..."),
    ];

    /// <summary>
    /// One row of StepList; the brush properties read application resources, so GreenBrush,
    /// OrangeBrush, TextPrimaryBrush and TextSecondaryBrush must exist, and Done takes precedence
    /// over Active.
    /// </summary>
    public sealed class StepRow
    {
        public required string Label { get; init; }
        public required bool Done { get; init; }
        public required bool Active { get; init; }
        public Thickness RowMargin { get; init; }
        public Brush DotBrush => Done
            ? (Brush)Application.Current.Resources["GreenBrush"]
            : Active
                ? (Brush)Application.Current.Resources["OrangeBrush"]
                : new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
        public Visibility DoneVisibility => Done ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ActiveVisibility => Done || !Active ? Visibility.Collapsed : Visibility.Visible;
        public Brush LabelBrush => Done
            ? (Brush)Application.Current.Resources["GreenBrush"]
            : Active
                ? (Brush)Application.Current.Resources["TextPrimaryBrush"]
                : (Brush)Application.Current.Resources["TextSecondaryBrush"];
        public FontWeight LabelWeight => Done || !Active ? FontWeights.Normal : FontWeights.SemiBold;
    }

    private readonly List<System.Windows.Threading.DispatcherTimer> stepTimers = [];
    /// <summary>
    /// Holds "idle", one of the ExecSteps keys, "done" or "error"; timer ticks check for the last
    /// two so they cannot overwrite a final state.
    /// </summary>
    private string step = "idle";
    /// <summary>
    /// Set by Unloaded and cleared on reattach; the poll loop checks it at the top of each pass,
    /// and Complete checks it before navigating.
    /// </summary>
    private bool cancelled;
    private bool started;
    private bool polling;
    /// <summary>
    /// Kept while an order poll is outstanding or was stopped by an unload, so that a reattach can
    /// pick it up.
    /// </summary>
    private SwapExecution? pendingOrder;
    private string explorerUrl = "";

    public SwapProcessingPage(
        AppSession session,
        SwapNetwork fromNetwork, SwapToken fromToken,
        SwapNetwork toNetwork, SwapToken toToken, string amount, SwapQuote quote)
    {
        this.session = session;
        this.fromNetwork = fromNetwork;
        this.fromToken = fromToken;
        this.toNetwork = toNetwork;
        this.toToken = toToken;
        this.amount = amount;
        this.quote = quote;

        InitializeComponent();

        FromAmountRun.Text = amount;
        FromSymbolRun.Text = fromToken.Symbol;
        ToAmountRun.Text = quote.OutputFormatted;
        ToSymbolRun.Text = toToken.Symbol;
        SetIcon(FromIcon, fromToken, fromNetwork);
        SetIcon(ToIcon, toToken, toNetwork);

        // `started` makes Run() fire once per page instance, so a reattach
        // of the same page does not execute the swap again.
        DoubleAnimation spin = new(0, 360, TimeSpan.FromSeconds(1))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);

        // Stopping the timers here keeps label changes from firing on a detached page.
        Unloaded += (_, _) => { cancelled = true; ClearStepTimers(); };
        Loaded += async (_, _) =>
        {
            if (started)
            {
                // A reattach resumes an order poll that unloading stopped.
                cancelled = false;
                // If the old loop is still inside its delay, polling is still true and clearing
                // cancelled lets that loop carry on, so no second poll starts.
                if (pendingOrder != null && !polling) await PollAndComplete(pendingOrder);
                return;
            }
            started = true;
            await Run();
        };
    }

    private static void SetIcon(System.Windows.Shapes.Ellipse target, SwapToken token, SwapNetwork network)
    {
        // Falls back to the network's chain icon when no token icon is found; if neither exists,
        // the ellipse is hidden.
        ImageSource? image = ChainIcons.Token(token.Symbol, token.TokenAddress, token.IsNative, token.LogoUri, network.Symbol)
            ?? ChainIcons.Chain(network.Symbol);
        target.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
        if (image != null) target.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
    }

    private void SetStep(string next)
    {
        step = next;
        var keys = ExecSteps.Select(s => s.Key).ToList();
        // "done" and "error" are not keys, so index is -1; for example, at "signing" (index 3) the
        // rows for checking-allowance, approving and fetching-tx are done, signing is active and
        // broadcasting is pending.
        int index = keys.IndexOf(step);
        var rows = new List<StepRow>();
        foreach (var s in ExecSteps)
        {
            // The allowance rung is hidden for native sends.
            if (s.Key == "approving" && fromToken.IsNative) continue;
            // Indices come from the full key list, so skipping the approving row does not shift
            // which rows count as earlier.
            int i = keys.IndexOf(s.Key);
            // Only rows after the first visible one get an 18-pixel top gap.
            rows.Add(new StepRow
            {
                Label = s.Label,
                Done = step == "done" || (i >= 0 && index >= 0 && i < index),
                Active = s.Key == step,
                RowMargin = new Thickness(0, rows.Count == 0 ? 0 : 18, 0, 0),
            });
        }

        StepList.ItemsSource = rows;
    }

    /// <summary>
    /// Advance progress to a step after a delay. Timers stop after firing and are tracked
    /// so ClearStepTimers() can stop the pending ones.
    /// </summary>
    private void ScheduleStep(string key, int delayMs)
    {
        // A zero delay applies the step at once, with no timer.
        if (delayMs == 0) { SetStep(key); return; }
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
        timer.Tick += (_, _) =>
        {
            // Stopping on the first tick makes each timer fire once.
            timer.Stop();
            if (step is not "done" and not "error") SetStep(key);
        };
        stepTimers.Add(timer);
        timer.Start();
    }

    private void ClearStepTimers()
    {
        foreach (var t in stepTimers) t.Stop();
        stepTimers.Clear();
    }

    private async Task Run()
    {
        // All timers start together, so the label timeline for a native token is 0, 300, 3500 and
        // 5000 ms; other tokens add approving at 500 ms and move fetching-tx to 2000 ms.
        ScheduleStep("checking-allowance", 0);
        if (fromToken.IsNative) ScheduleStep("fetching-tx", 300);
        else
        {
            ScheduleStep("approving", 500);
            ScheduleStep("fetching-tx", 2000);
        }
        ScheduleStep("signing", 3500);
        ScheduleStep("broadcasting", PollIntervalMs);

        var account = session.Active;
        // The wallet check runs after the labels are scheduled; FailExecution clears those timers.
        if (account == null || string.IsNullOrEmpty(account.PrivateKey))
        {
            FailExecution("No wallet found for the selected source chain.");
            return;
        }

        SwapExecution result;
        try
        {
            result = await session.SwapExecutor().ExecuteAsync(
                fromNetwork, fromToken, toNetwork, toToken, amount,
                account.PublicKey, account.PrivateKey);
        }
        catch (Exception e)
        {
            // An empty exception message falls back to a generic text.
            FailExecution(e.Message.Length > 0 ? e.Message : "Swap failed. Please try again.");
            return;
        }
        // Pending label timers are dropped before "done", which marks every row complete.
        ClearStepTimers();
        SetStep("done");

        // Persist the pending swap so it can be resumed if the app closed mid-swap.
        new SwapTxStore(session.Storage).Save(result, fromNetwork, fromToken, amount,
            toNetwork, toToken, quote.OutputFormatted, account.PublicKey);

        // Only a deBridge cross-chain result with an order id is polled; any other result
        // completes at once, with no destination hash.
        if (result.Type == SwapType.DebridgeCrossChain && !string.IsNullOrEmpty(result.OrderId))
        {
            ShowInProgress(result);
            pendingOrder = result;
            await PollAndComplete(result);
        }
        else
        {
            Complete(result, null);
        }
    }

    private async Task PollAndComplete(SwapExecution result)
    {
        polling = true;
        // OrderId is non-null here because pendingOrder and the Run path are both set only after
        // the order-id check.
        string? fulfilledHash = await PollOrder(result.OrderId!);
        polling = false;
        // A poll stopped by unloading keeps the order so a reattach can resume it.
        if (!cancelled) pendingOrder = null;
        if (fulfilledHash == null) return; // not completed — leave in storage
        // An empty hash becomes null, so the success page leaves the fulfilled box hidden.
        Complete(result, fulfilledHash.Length > 0 ? fulfilledHash : null);
    }

    private void Complete(SwapExecution result, string? fulfilledTxHash)
    {
        // The store entry is keyed by order id when one exists, otherwise by the source
        // transaction hash.
        new SwapTxStore(session.Storage).Confirm(result.OrderId ?? result.Hash);
        // After an unload the store is still confirmed, but no page is opened.
        if (!cancelled)
            session.Content.Replace(new SwapSuccessPage(session, result, fromNetwork, fromToken,
                toNetwork, toToken, amount, quote, fulfilledTxHash));
    }

    /// <summary>
    /// Polls the DLN order until it is fulfilled, cancelled, or the deadline passes.
    /// Returns the destination tx hash on fulfillment, "" if fulfilled with no hash, or null when
    /// the order was cancelled, the status could not be read, the page was unloaded or time ran out.
    /// </summary>
    private async Task<string?> PollOrder(string orderId)
    {
        var deadline = DateTime.UtcNow + PollTimeout;
        int failures = 0;
        while (!cancelled && DateTime.UtcNow < deadline)
        {
            // A null status counts as one failed read.
            var status = await session.Swap.OrderStatusAsync(orderId);
            if (status == null)
            {
                if (++failures >= MaxConsecutiveFailures)
                {
                    FailProgress("Unable to check swap status. Please try again later.");
                    return null;
                }
            }
            else
            {
                failures = 0;
                // Status is lowercased before matching, and a missing field becomes "", which
                // matches nothing, so polling continues.
                string s = (status["status"]?.ToString() ?? "").ToLowerInvariant();
                if (s is "fulfilled" or "sentunlock" or "claimedunlock")
                    return status["dstChainTxHash"]?.ToString() ?? "";
                if (s is "cancelled" or "sentordercancel" or "ordercancelled")
                {
                    FailProgress("Swap was cancelled");
                    return null;
                }
            }
            // The wait also follows failed reads, so an unload is noticed only after the current
            // delay ends.
            await Task.Delay(PollIntervalMs);
        }
        // A timeout or unload returns null without FailProgress, so the in-progress view stays as
        // it is.
        return null;
    }

    private void FailExecution(string message)
    {
        ClearStepTimers(); step = "error";
        // No key equals "error", so every row is shown pending and none active.
        SetStep("error");
        Spinner.Visibility = Visibility.Collapsed;
        FailMark.Visibility = Visibility.Visible;
        TitleText.Text = "Swap Failed";
        SubtitleText.Text = message;
        SubtitleText.Visibility = Visibility.Visible;
        FailActions.Visibility = Visibility.Visible;
    }

    private void ShowInProgress(SwapExecution result)
    {
        TitleText.Text = "Swap in Progress";
        SubtitleText.Text = "We are polling the active route until the destination transfer completes.";
        SubtitleText.Visibility = Visibility.Visible;

        StepsCard.Visibility = Visibility.Collapsed;
        DetailList.Visibility = Visibility.Visible;
        HashText.Text = result.Hash;
        HashText.ContextMenu = ExplorerMenu.Hash(result.Hash, ExplorerMenu.TxUrl(fromNetwork.ExplorerTxBase, result.Hash));
        OrderText.Text = result.OrderId ?? "";
        OrderBox.Visibility = string.IsNullOrEmpty(result.OrderId) ? Visibility.Collapsed : Visibility.Visible;

        // The URL is the explorer base joined directly to the hash; it stays empty, and the button
        // hidden, if either part is missing.
        explorerUrl = !string.IsNullOrEmpty(result.Hash) && !string.IsNullOrEmpty(fromNetwork.ExplorerTxBase)
            ? fromNetwork.ExplorerTxBase + result.Hash : "";
        ExplorerButton.Visibility = explorerUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        ProgressActions.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Unlike FailExecution, this keeps the in-progress details and actions visible and does not
    /// show FailActions.
    /// </summary>
    private void FailProgress(string? reason)
    {
        Spinner.Visibility = Visibility.Collapsed;
        FailMark.Visibility = Visibility.Visible;
        TitleText.Text = "Swap Failed";
        SubtitleText.Text = string.IsNullOrEmpty(reason) ? "Something went wrong." : reason!;
    }

    private void OnExplorer(object sender, RoutedEventArgs e)
    {
        if (explorerUrl.Length > 0) ExplorerMenu.Open(explorerUrl);
    }

    /// <summary>
    /// Does nothing when NavigateArea has no handler.
    /// </summary>
    private void OnBackToWallet(object sender, RoutedEventArgs e) => session.NavigateArea?.Invoke("Wallet");

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Reset(new SwapPage(session));
}
