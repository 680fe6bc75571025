/*
 * Runs a wallet-signed deposit by picking a route from the asset and plan, then running one of
 * several transaction sequences: an ERC-20 transfer to a custody address, a bridge order fetched
 * from the API, a transfer to a treasury target, a swap followed by that transfer, or a
 * per-allocation quote, approve, send and record loop. Every path reports progress through Report
 * and transaction hashes through ReportTx, and uses the shared allowance, broadcast and
 * swap-receipt waits at the bottom. After a swap, the router path saves a pending-swap marker in
 * session storage, so a later run can resume with the swapped balance. RunAsync reads that marker
 * when it wraps any failure into an InvalidOperationException.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// Deposit pipelines for MELRATIX: collateral transfer &amp; receipt recording, Alpha
/// deBridge bridging, Alpha direct treasury send, and the canonical-token swap path.
/// </summary>
public sealed class MelratixDepositFlow
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Passed as the token argument of the bridge order request when the asset is native, in place
    /// of a contract address.
    /// </summary>
    private const string NativeAddr = "0x0000000000000000000000000000000000000000";
    /// <summary>
    /// Its Storage holds the pending-swap marker, keyed by owner address and network id.
    /// </summary>
    private readonly AppSession session;
    private readonly MelratixDepositApi api;

    public MelratixDepositFlow(AppSession session, MelratixDepositApi api)
    {
        this.session = session;
        this.api = api;
    }

    /// <summary>Deposit progress: (mainStep, subStep).</summary>
    public Action<string, string>? Report { get; set; }

    /// <summary>Surface a broadcast approval/transfer hash to the UI.</summary>
    public Action<string>? ReportTx { get; set; }

    /// <summary>
    /// Sub sends an empty main step, so a receiver gets ("", text) for sub-only updates.
    /// RouterAsync ends with Step("", ""), which sends both parts empty.
    /// </summary>
    private void Step(string step, string sub) => Report?.Invoke(step, sub);
    private void Sub(string sub) => Report?.Invoke("", sub);

    // --- helpers ----------------------------------------------------------------

    private static BigInteger Raw(JsonNode? node) =>
        node is null ? BigInteger.Zero : Units.ParseInteger(node.ToString()) ?? BigInteger.Zero;

    /// <summary>
    /// A null node is treated as the string "0x" before decoding.
    /// </summary>
    private static byte[] Data(JsonNode? node) => Hex.Decode0x(node?.ToString() ?? "0x");

    /// <summary>
    /// Total is in human units and each route converts it to raw units. Only the collateral route
    /// reads CollateralQuote. IntakeChains feeds the wallet's RPC map. The router path reads
    /// Plan[0].Mode, so Plan must not be empty there.
    /// </summary>
    public sealed record Inputs(
        MelratixDepositModel.DepositAsset Asset, double Total,
        IReadOnlyList<MelratixDepositModel.PlanItem> Plan, bool AlphaDebridgeBefore,
        JsonArray? IntakeChains, double BalanceTokens,
        JsonObject? CollateralQuote, string WalletPrivateKey);

    /// <summary>
    /// RedirectMs is 3500 for the single-transfer routes and 1400 when the router loop completes.
    /// </summary>
    public sealed record Outcome(string Message, int RedirectMs);

    // --- MELRATIX router branches ------------------------------------------------------

    public async Task<Outcome> RunAsync(Inputs input)
    {
        var asset = input.Asset;
        // Any route not listed in the switch falls to the default case, RouterAsync.
        var route = MelratixDepositModel.ResolveDepositRoute(asset, input.Plan, input.AlphaDebridgeBefore);
        // The asset's own positive ChainId wins. If there is none, the network id is looked up in
        // NetworkChainIds, and 56 is used when that lookup misses too.
        var chainId = asset.ChainId is > 0 ? asset.ChainId.Value
            : (MelratixDepositModel.NetworkChainIds.TryGetValue(asset.Network.Id, out var cid) ? cid : 56);
        // One wallet serves every branch. Each branch calls EnsureChain with the chain it needs
        // before it sends.
        var wallet = new DepositWallet(input.WalletPrivateKey, chainId, DepositWallet.BuildRpcMap(input.IntakeChains));
        // owner and storage are captured before the try so the catch block can look up the
        // pending-swap marker.
        var owner = wallet.Address;
        var storage = session.Storage;
        try
        {
            switch (route)
            {
                case MelratixDepositModel.DepositRoute.Collateral:
                    return await CollateralAsync(wallet, input);
                case MelratixDepositModel.DepositRoute.AlphaBridge:
                    return await AlphaBridgeAsync(wallet, input);
                case MelratixDepositModel.DepositRoute.AlphaHubDirect:
                {
                    // "alpha" on a hub chain (Arbitrum) → same-chain treasury deposit, no deBridge.
                    var decHub = asset.Decimals > 0 ? asset.Decimals : 6;
                    Step("sign", "Confirm the deposit transfer in your wallet…");
                    var resHub = await AlphaDirectAsync(wallet,
                        MelratixDepositModel.ToRawAmount(input.Total, decHub), asset.Network.Id, asset.Address);
                    ReportTx?.Invoke(resHub);
                    Step("broadcast", "");
                    return new Outcome("Deposit received on Arbitrum — your Alpha shares mint on ZALNEVIA shortly.", 3500);
                }
                case MelratixDepositModel.DepositRoute.AlphaZalneviaDirect:
                {
                    // "alpha" on ZALNEVIA (XUSD) → single-leg token transfer to the treasury.
                    var decX = asset.Decimals > 0 ? asset.Decimals : 18;
                    Step("sign", "Confirm the XUSD deposit in your wallet…");
                    var resX = await AlphaDirectAsync(wallet,
                        MelratixDepositModel.ToRawAmount(input.Total, decX), "zalnevia", asset.Address);
                    ReportTx?.Invoke(resX);
                    Step("broadcast", "");
                    return new Outcome("Deposit received on ZALNEVIA — your Alpha shares mint shortly.", 3500);
                }
                case MelratixDepositModel.DepositRoute.AlphaHubSwap:
                {
                    // "alpha" on a non-Arbitrum EVM chain → swap to the hub-canonical token (USDC),
                    // then a single-leg transfer to the treasury. Mirrors AlphaDirectAsync but with swap_quote.
                    Step("quote", "Preparing your deposit…");
                    // The amount sent to the treasury is ReceivedRaw, the measured balance
                    // increase, not input.Total. The token sent is the canonical address returned
                    // by the swap.
                    var swapHub = await AlphaSwapToCanonicalAsync(wallet, input.Total, asset);
                    Step("sign", "Confirm the deposit transfer in your wallet…");
                    var resHubSwap = await AlphaDirectAsync(wallet, swapHub.ReceivedRaw, asset.Network.Id, swapHub.Token);
                    ReportTx?.Invoke(resHubSwap);
                    Step("broadcast", "");
                    return new Outcome("Deposit received on Arbitrum — your Alpha shares mint on ZALNEVIA shortly.", 3500);
                }
                default:
                    return await RouterAsync(wallet, input);
            }
        }
        catch (Exception error)
        {
            // Falls back to a generic text when the exception carries an empty message.
            var message = error.Message.Length > 0 ? error.Message : "Deposit failed.";
            // Only RouterAsync saves a marker, so a failure inside AlphaSwapToCanonicalAsync adds
            // no swap hint here.
            var marker = MelratixDepositModel.LoadPendingSwap(storage, owner, asset.Network.Id);
            if (marker is not null)
            {
                var cSym = marker.CanonicalSymbol.Length > 0 ? marker.CanonicalSymbol : "the canonical token";
                message += $"  Your funds were swapped to {cSym} and are safe in your wallet — reopen the deposit to finish (no re-swap needed).";
            }
            // Every failure leaves as an InvalidOperationException, with the original exception
            // kept as the inner exception.
            throw new InvalidOperationException(message, error);
        }
    }

    private async Task<Outcome> CollateralAsync(DepositWallet wallet, Inputs input)
    {
        var asset = input.Asset;
        // A missing quote or missing field becomes "", which the next check rejects.
        var raw = input.CollateralQuote?["amount_raw"]?.ToString() ?? "";
        // Requires a non-empty, all-digit amount other than "0". Non-digit input therefore never
        // reaches BigInteger.Parse below.
        if (raw.Length == 0 || !raw.All(char.IsDigit) || raw == "0")
        {
            var name = asset.Symbol.Length > 0 ? asset.Symbol : "the collateral";
            throw new InvalidOperationException($"Could not price {name} right now. Try again in a moment.");
        }

        var label = asset.Symbol.Length > 0 ? asset.Symbol : "wstETH";
        Step("sign", $"Confirm the {label} transfer in your wallet…");
        // Custody address and chain are checked after the "sign" step is reported but before
        // anything is sent.
        if (string.IsNullOrEmpty(asset.CustodyAddress))
            throw new InvalidOperationException("No custody address configured for collateral deposits.");
        var colChain = asset.ChainId ?? 0;
        if (colChain == 0)
            throw new InvalidOperationException($"No chain_id configured for {label} deposits.");
        // Switches the wallet to the collateral chain before the transfer is estimated and sent.
        wallet.EnsureChain(colChain);
        var data = Ethereum.Erc20TransferData(asset.CustodyAddress, BigInteger.Parse(raw, CultureInfo.InvariantCulture));
        var hash = await wallet.SendWithEstimatedGasAsync(asset.Address, data, BigInteger.Zero);
        ReportTx?.Invoke(hash);
        // Waits up to 15 seconds for the network to know the hash before recording it.
        await WaitForTxBroadcastAsync(wallet, hash);

        JsonObject? result = null;
        // A lost record call must not read as a failure.
        try { result = await api.RecordCollateralDepositAsync(hash, asset.NetworkId); }
        catch { }
        // The recording call's failures were swallowed above, so result may be null here.
        Step("broadcast", "");
        // Only a "recorded" status gives the success text with claim_usd to two decimals. A null
        // or any other result gives the neutral "sent" text.
        var succeeded = result?["status"]?.ToString() == "recorded";
        return new Outcome(
            succeeded
                ? $"Received. Your position of ${MelratixDepositModel.FmtGrouped(MelratixHelpers.ToNumber(result!["claim_usd"]), 2)} is open."
                : $"{label} sent. Your position appears once the transfer confirms.",
            3500);
    }

    private async Task<Outcome> AlphaBridgeAsync(DepositWallet wallet, Inputs input)
    {
        var asset = input.Asset;
        // Native assets use NativeAddr as the token identifier. Tokens use their contract address.
        var token = asset.IsNative ? NativeAddr : asset.Address;
        var decimals = asset.Decimals > 0 ? asset.Decimals : 18;
        var amountRaw = MelratixDepositModel.ToRawAmount(input.Total, decimals);
        Step("sign", "Confirm the cross-chain deposit in your wallet…");
        // The raw amount is sent as an invariant-culture integer string. Example: Total 1.5 with
        // 18 decimals is expected as 1500000000000000000.
        var order = await api.FetchBridgeOrderAsync(asset.Network.Id, token, amountRaw.ToString(CultureInfo.InvariantCulture));
        var tx = order["tx"] as JsonObject;
        var to = tx?["to"]?.ToString();
        var txData = tx?["data"]?.ToString();
        // The order must carry a tx object with both "to" and "data", or nothing is sent.
        if (tx is null || string.IsNullOrEmpty(to) || string.IsNullOrEmpty(txData))
            throw new InvalidOperationException("deBridge returned an incomplete order.");
        var orderChain = tx["chain_id"];
        // The chain is switched only when the order names one. Otherwise the wallet's current
        // chain is used.
        if (orderChain is not null) wallet.EnsureChain(orderChain);
        // Only tokens need an allowance. The spender is the order's "to" address, and the amount
        // is the full amountRaw.
        if (!asset.IsNative)
        {
            var approval = await EnsureAllowanceAsync(wallet, asset.Address, to, amountRaw);
            if (approval is not null)
                await WaitForAllowanceAsync(wallet, asset.Address, to, amountRaw, approval);
        }
        // The native value comes from the order and is zero when the field is absent.
        var value = Raw(tx["value"]);
        var hash = await wallet.SendWithEstimatedGasAsync(to, Data(tx["data"]), value);
        ReportTx?.Invoke(hash);
        try
        {
            // A missing order_id is recorded as an empty string. Recording errors are ignored
            // because the transaction has already been sent.
            await api.RecordBridgeOrderAsync(order["order_id"]?.ToString() ?? "", asset.Network.Id,
                token, amountRaw.ToString(CultureInfo.InvariantCulture), hash);
        }
        catch { /* non-fatal */ }
        Step("broadcast", "");
        // Unlike the collateral route, this route does not wait for the hash to be known before
        // returning.
        return new Outcome("Bridging to Arbitrum — your Alpha shares mint on ZALNEVIA once the bridge confirms (usually a few minutes).", 3500);
    }

    private async Task<string> AlphaDirectAsync(DepositWallet wallet, BigInteger amountRaw, string sourceChain, string tokenAddress)
    {
        // The target supplies the treasury address and an optional chain_id for the given source
        // chain.
        var target = await api.FetchDirectTargetAsync(sourceChain);
        var treasury = target["treasury"]?.ToString();
        if (treasury is null || treasury.Length <= 0) throw new InvalidOperationException("No treasury target for a same-chain deposit.");
        var chainNode = target["chain_id"];
        if (chainNode is not null) wallet.EnsureChain(chainNode);
        // Sends an ERC-20 transfer of amountRaw to the treasury with zero native value, so
        // tokenAddress must be a token contract.
        var hash = await wallet.SendWithEstimatedGasAsync(tokenAddress, Ethereum.Erc20TransferData(treasury, amountRaw), BigInteger.Zero);
        try
        {
            await api.RecordDirectDepositAsync(hash, sourceChain, tokenAddress, amountRaw.ToString(CultureInfo.InvariantCulture));
        }
        catch { /* non-fatal */ }
        // Returns the hash without a broadcast wait. The caller reports it through ReportTx.
        return hash;
    }

    /// <summary>
    /// ReceivedRaw is the balance increase of Token in its raw units.
    /// </summary>
    private sealed record Swapped(int Decimals, BigInteger ReceivedRaw, string Token);

    /// <summary>Non-Arbitrum EVM "alpha" deposits: swap token→USDC
    /// ahead of the treasury transfer. Returns the USDC actually received.</summary>
    private async Task<Swapped> AlphaSwapToCanonicalAsync(DepositWallet wallet, double amount, MelratixDepositModel.DepositAsset asset)
    {
        // The mode is fixed to "alpha_seeker" rather than taken from the plan.
        var quote = await api.FetchSwapQuoteAsync(asset.Network.Id, asset.Address, amount, "alpha_seeker");
        // Requires swap_required to be JSON true and swap_tx to be an object. Otherwise the method
        // throws and nothing is sent.
        if (!(quote["swap_required"]?.GetValueKind() == System.Text.Json.JsonValueKind.True && quote["swap_tx"] is JsonObject swapTx))
            throw new InvalidOperationException("No swap route available for this token.");
        var canonicalAddress = quote["canonical_token"]?["address"]?.ToString() ?? "";
        var dec = (int)MelratixHelpers.ToNumber(quote["canonical_token"]?["decimals"]);
        // Canonical decimals default to 6 when the quote gives zero or none.
        var decimals = dec > 0 ? dec : 6;
        wallet.EnsureChain(swapTx["chain_id"]);

        Step("approve", $"Approve {asset.Token.Symbol} for the swap…");
        var swapSpender = quote["approve"]?["spender"]?.ToString() ?? "";
        // The allowance needed comes from the quote's amount_raw, not from the human amount passed
        // in.
        var swapNeeded = Raw(quote["amount_raw"]);
        var swapApproval = await EnsureAllowanceAsync(wallet, asset.Address, swapSpender, swapNeeded);
        if (swapApproval is not null)
            await WaitForAllowanceAsync(wallet, asset.Address, swapSpender, swapNeeded, swapApproval);

        Step("sign", $"Swap {asset.Token.Symbol} → USDC in your wallet…");
        // Reads the balance before sending, so the difference after confirmation measures what the
        // swap delivered.
        var usdcBefore = await wallet.TokenBalanceAsync(canonicalAddress);
        // Sent with an explicit SendAsync rather than the estimated-gas helper. A missing "to"
        // becomes an empty string.
        var swapHash = await wallet.SendAsync(swapTx["to"]?.ToString() ?? "", Data(swapTx["data"]), Raw(swapTx["value"]));
        Step("broadcast", "Confirming swap…");
        // Blocks up to 120 seconds for a successful receipt. A failed receipt throws.
        await WaitForSwapAsync(wallet, swapHash);
        var received = await wallet.TokenBalanceAsync(canonicalAddress) - usdcBefore;
        // A zero or negative delta is treated as a failed swap.
        if (received <= 0) throw new InvalidOperationException("Swap did not deliver USDC. Please retry.");
        return new Swapped(decimals, received, canonicalAddress);
    }

    private async Task<Outcome> RouterAsync(DepositWallet wallet, Inputs input)
    {
        var asset = input.Asset;
        var storage = session.Storage;
        var owner = wallet.Address;
        var tokenAddress = asset.Address;
        var decimals = asset.Decimals > 0 ? asset.Decimals : 18;
        var tokenSymbol = asset.Token.Symbol;
        // Mutable: reassigned to the canonical-token plan when the swap runs/resumes.
        var plan = input.Plan.Select(item => (item.Amount, item.Label, item.Mode)).ToList();
        // Allocation labels in this set are skipped when quotes are gathered.
        var completed = new HashSet<string>();
        // Set true when a saved swap is resumed. It stops a second swap from being attempted.
        var swapDone = false;

        // Resume a post-swap run on this network without a second swap.
        if (!asset.IsNative)
        {
            // Only non-native deposits can have a pending swap to resume.
            var resume = MelratixDepositModel.LoadPendingSwap(storage, owner, asset.Network.Id);
            if (resume is not null)
            {
                bool resumable;
                try
                {
                    var bal = await wallet.TokenBalanceAsync(resume.CanonicalToken);
                    // Converts the remaining amount to raw units, rounding down. Example:
                    // Remaining 25.5 with 6 decimals gives 25,500,000, and the wallet must hold at
                    // least that much of the canonical token.
                    var required = new BigInteger(Math.Floor(resume.Remaining * Math.Pow(10, resume.CanonicalDecimals)));
                    // A marker with nothing remaining is never resumed. Any RPC error during the
                    // check also makes it not resumable.
                    resumable = resume.Remaining > 0 && bal >= required;
                }
                catch { resumable = false; }
                // A resumed run takes token, decimals, symbol, allocations and completed labels
                // from the marker instead of the asset and input plan.
                if (resumable)
                {
                    swapDone = true;
                    tokenAddress = resume.CanonicalToken;
                    decimals = resume.CanonicalDecimals;
                    tokenSymbol = resume.CanonicalSymbol.Length > 0 ? resume.CanonicalSymbol : tokenSymbol;
                    plan = resume.Allocations;
                    completed = new HashSet<string>(resume.Completed);
                    Sub($"Resuming your deposit — funds already swapped to {tokenSymbol}.");
                }
                else
                {
                    // A marker that cannot be resumed is removed so it does not steer this run or
                    // the failure message in RunAsync.
                    MelratixDepositModel.ClearPendingSwap(storage, owner, asset.Network.Id);
                }
            }
        }

        // Checked against the original asset address and the first plan item's mode. A resumed run
        // skips the swap anyway through swapDone.
        var canSkipSwap = MelratixDepositModel.IsCanonicalDepositToken(asset.Network.Id, asset.Address, input.Plan[0].Mode);
        if (!swapDone && !canSkipSwap)
        {
            Step("quote", "Checking swap route…");
            JsonObject quote;
            try
            {
                // Any quote failure is replaced by a generic message, and the original error is
                // not kept.
                quote = await api.FetchSwapQuoteAsync(asset.Network.Id, asset.Address, input.Total, input.Plan[0].Mode);
            }
            catch
            {
                throw new InvalidOperationException("Could not prepare the token swap right now. Please try again shortly.");
            }
            var swapRequired = quote["swap_required"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            // Without a required swap and a swap_tx, the original token, decimals and plan carry
            // on unchanged.
            if (swapRequired && quote["swap_tx"] is JsonObject swapTx)
            {
                var canonicalAddress = quote["canonical_token"]?["address"]?.ToString() ?? "";
                var canonicalSymbol = quote["canonical_token"]?["symbol"]?.ToString() is { Length: > 0 } symbol ? symbol : "the canonical token";
                var dec = (int)MelratixHelpers.ToNumber(quote["canonical_token"]?["decimals"]);
                // From here on, decimals refers to the canonical token, not the deposited asset.
                decimals = dec > 0 ? dec : 6;
                wallet.EnsureChain(swapTx["chain_id"]);

                Step("approve", $"Approve {tokenSymbol} for the swap…");
                var swapSpender = quote["approve"]?["spender"]?.ToString() ?? "";
                var swapNeeded = Raw(quote["amount_raw"]);
                var swapApproval = await EnsureAllowanceAsync(wallet, asset.Address, swapSpender, swapNeeded);
                if (swapApproval is not null)
                {
                    Sub("Waiting for swap approval confirmation…");
                    await WaitForAllowanceAsync(wallet, asset.Address, swapSpender, swapNeeded, swapApproval);
                }

                Step("sign", $"Swap {tokenSymbol} → {canonicalSymbol} in your wallet…");
                // Balance snapshot taken before the swap is sent, so the later delta isolates what
                // the swap delivered.
                var canonicalBefore = await wallet.TokenBalanceAsync(canonicalAddress);
                var swapHash = await wallet.SendAsync(swapTx["to"]?.ToString() ?? "", Data(swapTx["data"]), Raw(swapTx["value"]));
                Step("broadcast", $"Confirming {tokenSymbol} → {canonicalSymbol} swap…");
                // Unlike AlphaSwapToCanonicalAsync, this path reports the swap hash to the UI.
                ReportTx?.Invoke(swapHash);
                await WaitForSwapAsync(wallet, swapHash);

                var canonicalAfter = await wallet.TokenBalanceAsync(canonicalAddress);
                var received = canonicalAfter - canonicalBefore;
                if (received <= 0)
                    throw new InvalidOperationException("Swap did not deliver canonical tokens. Please retry.");

                // Converts the delta to human units. Example: 99,800,000 received with 6 decimals
                // gives 99.8, which SplitReceived divides across the plan in proportion to
                // input.Total.
                var canonicalReceived = (double)received / Math.Pow(10, decimals);
                tokenAddress = canonicalAddress;
                tokenSymbol = canonicalSymbol;
                plan = MelratixDepositModel.SplitReceived(input.Plan, canonicalReceived, input.Total);
                // Saved before any allocation is sent, with no labels completed. A failure later
                // in the loop then leaves a marker for resume and for the message in RunAsync.
                MelratixDepositModel.SavePendingSwap(storage, owner, asset.Network.Id, new MelratixDepositModel.PendingSwapMarker
                {
                    Allocations = plan,
                    CanonicalDecimals = decimals,
                    CanonicalSymbol = canonicalSymbol,
                    CanonicalToken = canonicalAddress,
                    Chain = asset.Network.Id,
                    Completed = [],
                });
            }
        }

        Step("quote", "Getting quotes for your allocations…");
        // All quotes are gathered before anything is sent, so a quoting failure stops the run
        // before any deposit transaction.
        var quotes = new List<((double Amount, string Label, string Mode) item, JsonObject txPlan)>();
        foreach (var item in plan)
        {
            if (completed.Contains(item.Label)) continue;
            var txPlan = await api.QuoteDepositAsync(asset.Network.Id, tokenAddress, item.Amount, item.Mode);
            quotes.Add((item, txPlan));
        }

        for (var i = 0; i < quotes.Count; i++)
        {
            var (item, txData) = quotes[i];
            Sub($"Processing {item.Label} ({i + 1}/{quotes.Count})…");
            // Each quote must contain a tx_request with a non-empty "to", or the run stops at that
            // allocation.
            if (txData["tx_request"] is not JsonObject txReq || (txReq["to"]?.ToString() ?? "").Length == 0)
                throw new InvalidOperationException($"Quote for {item.Label} is missing its transaction.");
            var to = txReq["to"]?.ToString() ?? "";
            wallet.EnsureChain(txReq["chain_id"]);
            // The approval amount is the quote's amount_raw, which is zero when that field is
            // absent.
            var amountRaw = Raw(txData["amount_raw"]);
            string? approvalHash = null;
            if (!asset.IsNative)
            {
                Step("approve", $"Approve {tokenSymbol} in X_Wallet for {item.Label}…");
                // The spender is the deposit transaction's target. The token is the canonical one
                // after a swap or resume.
                approvalHash = await EnsureAllowanceAsync(wallet, tokenAddress, to, amountRaw);
                if (approvalHash is not null)
                {
                    Sub($"Waiting for approval confirmation for {item.Label}…");
                    await WaitForAllowanceAsync(wallet, tokenAddress, to, amountRaw, approvalHash);
                }
            }

            Step("sign", $"Sign {item.Label} deposit in X_Wallet…");
            var data = Data(txReq["data"]);
            var value = Raw(txReq["value"]);
            BigInteger gasLimit;
            // Uses the buffered gas estimate. Any estimation error falls back to a fixed limit of
            // 800,000.
            try { gasLimit = DepositWallet.AddGasBuffer(await wallet.Current.EstimateGasAsync(wallet.Address, to, value, data)); }
            catch { gasLimit = 800_000; }
            var hash = await wallet.SendAsync(to, data, value, gasLimit);
            Step("broadcast", $"Broadcasting {item.Label}…");
            ReportTx?.Invoke(hash);
            // Waits up to 15 seconds for the hash to be known before the deposit is recorded.
            await WaitForTxBroadcastAsync(wallet, hash);

            Step("record", "");
            var routeMeta = txData["route_meta"];
            // Deposits flagged alpha are recorded only when a deposit_id is present, and that
            // call's errors are ignored. Other deposits go through RecordDepositWithRetryAsync,
            // whose failure ends the run.
            if (routeMeta?["alpha"]?.GetValueKind() == System.Text.Json.JsonValueKind.True)
            {
                Sub($"{item.Label} deposit buffered — settling shortly…");
                if (txData["deposit_id"] is { } depositId)
                {
                    try
                    {
                        await api.RecordAlphaDepositAsync(
                            txData["source_chain"]?.ToString() ?? asset.Network.Id,
                            depositId, hash, amountRaw.ToString(CultureInfo.InvariantCulture));
                    }
                    catch { /* non-fatal */ }
                }
            }
            else
            {
                Sub($"Recording {item.Label} deposit…");
                // approval_tx_hash is null when the existing allowance already covered the amount.
                await api.RecordDepositWithRetryAsync(new JsonObject
                {
                    ["approval_tx_hash"] = approvalHash,
                    ["source_chain"] = txData["source_chain"]?.DeepClone(),
                    ["strategy_name"] = item.Mode,
                    ["tx_hash"] = hash,
                });
            }

            // The marker is reloaded each iteration and this label appended, so a resumed run
            // skips allocations already sent. Without a marker, nothing is stored.
            var swapRecord = MelratixDepositModel.LoadPendingSwap(storage, owner, asset.Network.Id);
            if (swapRecord is not null)
            {
                if (!swapRecord.Completed.Contains(item.Label)) swapRecord.Completed.Add(item.Label);
                MelratixDepositModel.SavePendingSwap(storage, owner, asset.Network.Id, swapRecord);
            }
        }

        // Reached only after every remaining allocation is sent and recorded, so the marker is
        // removed on success.
        MelratixDepositModel.ClearPendingSwap(storage, owner, asset.Network.Id);
        Step("", "");
        return new Outcome("Deposit complete — redirecting…", 1400);
    }

    // --- approvals & confirmation waits ---------------------------------------------

    private static async Task<string?> EnsureAllowanceAsync(DepositWallet wallet, string token, string spender, BigInteger amountRaw)
    {
        // Returns null when the current allowance already covers the amount. Callers read null as
        // nothing to wait for.
        if (await wallet.AllowanceAsync(token, spender) >= amountRaw) return null;
        // Approves Units.MaxUInt256 rather than the amount, with a fixed gas limit of 90,000.
        // Later deposits to the same spender then pass the check above.
        return await wallet.SendAsync(token, Ethereum.Erc20ApproveData(spender, Units.MaxUInt256), BigInteger.Zero, new BigInteger(90_000));
    }

    /// <summary>Wait for an approval to be visible on-chain.</summary>
    private static async Task WaitForAllowanceAsync(DepositWallet wallet, string token, string spender, BigInteger needed, string approvalHash)
    {
        // Polls every 2 seconds for up to 90 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        var receiptObserved = false;
        while (DateTime.UtcNow < deadline)
        {
            // The allowance is checked first, so a visible allowance ends the wait even before a
            // receipt is seen.
            try { if (await wallet.AllowanceAsync(token, spender) >= needed) return; }
            catch { /* keep waiting */ }
            try
            {
                var ok = await wallet.ReceiptStatusAsync(approvalHash);
                if (ok is not null)
                {
                    receiptObserved = true;
                    // A failed receipt throws, and the InvalidOperationException filter below
                    // rethrows it. Other exceptions only cause another poll.
                    if (!ok.Value) throw new InvalidOperationException("Approval transaction failed on-chain.");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch { /* RPC hiccup — retry */ }
            await Task.Delay(2000);
        }
        // The message depends on whether any receipt was seen before the deadline.
        throw new InvalidOperationException(receiptObserved
            ? "Approval was mined but is not visible yet. Please retry in a few seconds."
            : "Approval is still pending on-chain. Please wait for confirmation and try again.");
    }

    /// <summary>Wait until the signed transaction is known to the network.</summary>
    private static async Task WaitForTxBroadcastAsync(DepositWallet wallet, string hash)
    {
        // Polls every 2 seconds for up to 15 seconds. Errors from TxKnownAsync are not caught and
        // end the wait.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            if (await wallet.TxKnownAsync(hash)) return;
            await Task.Delay(2000);
        }
        throw new InvalidOperationException("Transaction was not broadcast by your wallet. Please try again.");
    }

    private static async Task WaitForSwapAsync(DepositWallet wallet, string hash)
    {
        // Polls every 2.5 seconds for up to 120 seconds. Only a receipt ends the wait early,
        // through success or failure.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var ok = await wallet.ReceiptStatusAsync(hash);
                if (ok is not null)
                {
                    if (ok.Value) return;
                    throw new InvalidOperationException("Swap transaction failed on-chain.");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch { /* RPC hiccup — retry */ }
            await Task.Delay(2500);
        }
        // Reached when no receipt appeared before the deadline. The swap may still confirm later.
        throw new InvalidOperationException("Swap did not confirm in time. Please wait and try again — your funds are safe.");
    }
}
