/*
 * Runs a strategy deposit as a five-row progress list on one page: a route quote gives the target
 * contract and calldata, an ERC-20 approval is sent only when the allowance is short, then the
 * deposit transaction is sent and the result is posted to the backend. Each stage redraws the list
 * through RenderSteps with the index of the active row, and status and error text are updated
 * along the way. The pendingRecord field links a failed attempt to a retry, so Run either starts
 * over from the quote or repeats only the recording call. Retry and Done buttons appear depending
 * on whether the run failed or finished.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Services;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Net.Http;
using Sylavo.Core.Network;
using Sylavo.Core.Signing;
using Sylavo.Core.Codecs;

namespace Sylavo.App.Views.Melratix;

/// <summary>
/// Five-step on-chain progress for a strategy deposit — build the route, approve, submit,
/// record, finalize.
/// </summary>
public partial class MelratixDepositProgressPage : UserControl
{
    private readonly AppSession session;
    private readonly DepositRequest request;
    private JsonObject? pendingRecord;

    /// <summary>
    /// Order matches the indexes passed to RenderSteps: 0 route, 1 approve, 2 submit, 3 record, 4
    /// finalize.
    /// </summary>
    private static readonly string[] Steps = { "Prepare Routes", "Approve Tokens", "Submit Deposits", "Record Deposits", "Finalize Portfolio" };

    public MelratixDepositProgressPage(AppSession session, DepositRequest request)
    {
        InitializeComponent();
        this.session = session;
        this.request = request;
        AmountText.Text = $"{MelratixHelpers.Usd(request.Amount)} · {request.Token} on {MelratixHelpers.TitleCase(request.SourceChain)}";
        RenderSteps(0);
        Loaded += async (_, _) => await Run();
    }

    private sealed record StepRow(string Label, string Glyph, Brush Brush);

    /// <summary>
    /// Rows before current are done, the row at current is active and later rows are idle; for
    /// example, 3 marks the first three green and Record orange, and 5 marks all five green.
    /// </summary>
    private void RenderSteps(int current)
    {
        var done = (Brush)Application.Current.Resources["GreenBrush"];
        var active = (Brush)Application.Current.Resources["OrangeBrush"];
        var idle = (Brush)Application.Current.Resources["TextMutedBrush"];
        StepList.ItemsSource = Steps.Select((label, i) =>
            new StepRow(label, i < current ? "\uE73E" : i == current ? "\uE916" : "\uE9CE", i < current ? done : i == current ? active : idle))
            .ToList();
    }

    private async Task Run()
    {
        // Clears error and retry controls left by an earlier failed run, because Retry calls this
        // same method.
        ErrorText.Visibility = Visibility.Collapsed;
        RetryActions.Visibility = Visibility.Collapsed;
        var account = session.Active;
        // Checked before the try block, so a missing wallet shows a message without reaching any
        // network call.
        if (account == null || string.IsNullOrEmpty(account.PrivateKey)) { Fail("No active wallet to sign the deposit."); return; }
        try
        {
            // Set only when a deposit was sent but recording it failed, so Retry skips a new
            // quote, approval and send and only posts the saved body again.
            if (pendingRecord is { } pending)
            {
                RenderSteps(3); Status("Recording the deposit…");
                await RecordWithRetry(pending); pendingRecord = null;
                RenderSteps(5); Status("Deposit complete. Your portfolio will update shortly.");
                DoneActions.Visibility = Visibility.Visible;
                return;
            }
            RenderSteps(0);
            Status("Preparing the deposit route…");
            var quote = await session.Melratix.GetDepositRouteQuoteAsync(request.Amount, request.TokenAddress, request.SourceChain, "ultra_safe");
            // Every later step needs tx_request with non-empty string to and data fields, so any
            // other shape stops here before a transaction is sent.
            if (quote is not JsonObject obj || obj["tx_request"] is not JsonObject tx
                || tx["to"]?.GetValue<string>() is not { Length: > 0 } to
                || tx["data"]?.GetValue<string>() is not { Length: > 0 } dataHex)
            { Fail("Could not prepare the deposit route."); return; }

            // A missing or unparseable value field becomes zero.
            var value = Units.ParseInteger(tx["value"]?.GetValue<string>() ?? "0") ?? System.Numerics.BigInteger.Zero;
            var client = new EvmClient(new Uri(request.RpcUrl), (ulong)request.ChainId, Http.Client);
            var key = Hex.Decode0x(account.PrivateKey); var owner = account.PublicKey;
            string? approvalHash = null;

            if (!request.IsNative)
            {
                RenderSteps(1); Status("Approving the token…");
                var allowance = await client.AllowanceAsync(request.TokenAddress, owner, to);
                // Invariant culture keeps the decimal separator as a dot regardless of the user's
                // locale before the amount is converted using TokenDecimals.
                var needed = Units.ParseUnits(request.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture), request.TokenDecimals) ?? System.Numerics.BigInteger.Zero;
                // Approval is skipped when the existing allowance already covers the amount, and
                // then approvalHash stays null in the record body.
                if (allowance < needed)
                {
                    approvalHash = await client.SendDataAsync(key, request.TokenAddress, Ethereum.Erc20ApproveData(to, Units.MaxUInt256));
                    await client.WaitForReceiptAsync(approvalHash);
                }
            }

            RenderSteps(2); Status("Submitting the deposit transaction…");
            var depositHash = await client.SendDataAsync(key, to, Hex.Decode0x(dataHex), value, 800000);
            await client.WaitForReceiptAsync(depositHash);

            RenderSteps(3); Status("Recording the deposit…");
            // Saved in the field before posting, so if recording throws, the confirmed deposit
            // hash survives for the retry path.
            pendingRecord = new JsonObject
            {
                ["amount_usdt"] = request.Amount, ["approval_tx_hash"] = approvalHash,
                ["source_chain"] = request.SourceChain, ["strategy_name"] = "ultra_safe", ["tx_hash"] = depositHash,
            };
            await RecordWithRetry(pendingRecord);
            pendingRecord = null;

            RenderSteps(5); Status("Deposit complete. Your portfolio will update shortly.");
            DoneActions.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Fail(ex.Message.Length > 0 ? ex.Message : "The deposit failed."); }
    }

    /// <summary>Records the deposit, retrying while the backend awaits on-chain confirmation.</summary>
    private async Task RecordWithRetry(JsonObject body)
    {
        // Four attempts in all: the first three may wait 3 seconds each after a pending
        // confirmation error, about 9 seconds in total.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Any other error, or a pending confirmation error on the fourth attempt, goes past
            // the filter to the caller's catch in Run.
            try { await session.Melratix.CreateDepositAsync(body); return; }
            catch (Exception ex) when (ex.Message.Contains("pending confirmation", StringComparison.OrdinalIgnoreCase) && attempt < 3)
            {
                await Task.Delay(3000);
            }
        }
        throw new InvalidOperationException("Failed to record deposit.");
    }

    private void Status(string message) => StatusText.Text = message;
    private void Fail(string message) { ErrorText.Text = message; ErrorText.Visibility = Visibility.Visible; RetryActions.Visibility = Visibility.Visible; }

    /// <summary>
    /// Retry reruns the whole flow from route preparation, so a new quote is fetched, unless a
    /// confirmed deposit is still unrecorded, in which case only recording is repeated.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e) => await Run();
    private void OnDone(object sender, RoutedEventArgs e) => session.Content.Reset(new MelratixPortfolioPage(session));
    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
