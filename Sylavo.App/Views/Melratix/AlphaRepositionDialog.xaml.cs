/*
 * Lets the user pick a dollar amount and submit a reposition into Alpha through session.Melratix,
 * then reports through Result whether a request was queued. When the control loads,
 * LoadAvailability fills maxUsd, available and inProgress. Until then, Refresh shows a loading
 * state and submission stays disabled. Each edit of the amount is filtered and then re-validated
 * by Refresh. OnSubmit checks the amount again before calling the API, and shows the done panel
 * for a recognised reply or when the endpoint is treated as missing.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

public partial class AlphaRepositionDialog : UserControl
{
    private readonly AppSession session;
    private readonly double portfolioTotalUsd;
    /// <summary>
    /// Null means availability has not loaded yet, and Refresh treats that as loading. Every branch
    /// of LoadAvailability sets it.
    /// </summary>
    private double? maxUsd;
    /// <summary>
    /// Stays null until the load finishes, and only false blocks submission, because ValidAmount
    /// tests available != false.
    /// </summary>
    private bool? available;
    private bool inProgress;
    private bool submitting;
    private bool queued;
    // Statuses meaning the endpoint isn't deployed → preview
    private static readonly int[] MissingStatuses = { 404, 405, 501 };

    /// <summary>
    /// The close and backdrop handlers both complete this with queued. TrySetResult makes any later
    /// close a no-op instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new();
    public Task<bool> Result => completion.Task;

    public AlphaRepositionDialog(AppSession session, double portfolioTotalUsd)
    {
        InitializeComponent();
        this.session = session;
        this.portfolioTotalUsd = portfolioTotalUsd;
        TotalText.Text = MelratixHelpers.Usd(portfolioTotalUsd);
        // The constructor's Refresh runs before this load, so the form first shows "loading
        // balance…" with Max and submit disabled.
        Loaded += async (_, _) => await LoadAvailability();
        Refresh();
    }

    private async Task LoadAvailability()
    {
        JsonNode? result = null;
        var missing = false;
        try
        {
            result = await session.Melratix.FetchRepositionAvailabilityAsync();
            // A null reply is handled the same way as an undeployed endpoint, which leads to
            // preview mode.
            missing = result == null;
        }
        catch (MelratixApiException ex) when (MissingStatuses.Contains(ex.Status))
        {
            missing = true;
        }
        catch
        {
        }

        var obj = result as JsonObject;
        // A reply counts only if it has one of these keys. Any other shape, or a swallowed
        // exception (result null, missing false), falls through to the unavailable branch.
        if (obj != null && (obj.ContainsKey("max_usd") || obj.ContainsKey("enabled") || obj.ContainsKey("can_reposition")))
        {
            // Only a JSON true sets the flag, so a missing key or the string "true" leaves it
            // false.
            inProgress = obj["in_progress"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            // These flags block the reposition only when they are literally false. For example,
            // {"max_usd": 500} gives available true and maxUsd 500.
            available = !IsFalse(obj["enabled"]) && !IsFalse(obj["can_reposition"]) && !inProgress;
            maxUsd = First(obj, "max_usd", "available_usd") ?? portfolioTotalUsd;
            var already = First(obj, "alpha_deposited_usd");
            // The pattern rejects null as well as zero or negative amounts, so the label stays
            // hidden for those.
            if (already is > 0)
            {
                AlreadyText.Text = "Already in Alpha: " + MelratixHelpers.Usd(already.Value);
                AlreadyText.Visibility = Visibility.Visible;
            }
        }
        else if (missing)
        {
            // Endpoint not deployed
            available = true;
            maxUsd = portfolioTotalUsd;
            PreviewBadge.Visibility = Visibility.Visible;
        }
        else
        {
            available = false;
            maxUsd = portfolioTotalUsd;
        }

        Refresh();
    }

    private static bool IsFalse(JsonNode? node) =>
        node != null && node.GetValueKind() == System.Text.Json.JsonValueKind.False;

    private static double? First(JsonObject obj, params string[] keys)
    {
        // Keys are tried in order, and the first value whose text parses as a number wins. Absent
        // or unparseable values move on to the next key.
        foreach (var key in keys)
        {
            var node = obj[key];
            if (node == null) continue;
            var s = node.ToString();
            if (s.Length > 0 && double.TryParse(s, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var d))
                return d;
        }
        return null;
    }

    /// <summary>
    /// Empty or unparseable text counts as 0, which later fails the greater-than-zero check.
    /// </summary>
    private double Amount() =>
        double.TryParse(AmountBox.Text, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>
    /// The small tolerance stops a value written back by OnMax from being flagged as over the limit
    /// by a rounding difference.
    /// </summary>
    private bool TooBig => maxUsd is double max && Amount() > max + 0.000001;
    private bool ValidAmount => maxUsd is not null && Amount() > 0 && !TooBig && available != false && !inProgress;

    private void Refresh()
    {
        var loading = maxUsd is null;
        AmountPlaceholder.Visibility = AmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AvailableRun.Text = loading ? "loading balance…" : MelratixHelpers.Usd(maxUsd!.Value);
        MaxButton.IsEnabled = !loading;
        DestinationText.Text = MelratixHelpers.Usd(Math.Max(0, Amount()));
        AmountBorder.BorderBrush = TooBig
            ? new SolidColorBrush(Color.FromArgb(128, 239, 68, 68))
            : (Brush)Application.Current.Resources["PortalLine2"];
        // This only shows the notice. Nothing here hides it again once it is visible.
        if (available == false)
        {
            UnavailableText.Text = inProgress
                ? "A reposition is already in progress. Try again once it completes."
                : "Reposition into Alpha isn’t enabled for this portfolio yet.";
            UnavailableText.Visibility = Visibility.Visible;
        }
        SubmitButton.IsEnabled = ValidAmount && !submitting;
        SubmitLabel.Text = submitting ? "Waiting for signature…" : loading ? "Loading balance…" : "Confirm & sign";
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        // Keeps digits and the first dot only. For example, "1.2.3a" becomes "1.23".
        var filtered = new string(AmountBox.Text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        var firstDot = filtered.IndexOf('.');
        if (firstDot >= 0) filtered = filtered[..(firstDot + 1)] + filtered[(firstDot + 1)..].Replace(".", "");
        if (filtered != AmountBox.Text)
        {
            // Writing the text back raises TextChanged again, and that second pass finds nothing
            // to filter and calls Refresh. The early return avoids refreshing twice. The caret is
            // moved to the end because replacing the text would otherwise move it.
            AmountBox.Text = filtered;
            AmountBox.CaretIndex = filtered.Length;
            return;
        }
        Refresh();
    }

    private void OnMax(object sender, RoutedEventArgs e)
    {
        // Uses invariant culture so that Amount parses the text back to the same value.
        if (maxUsd is double m) AmountBox.Text = m.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        if (!ValidAmount)
        {
            // The message order is: in progress, then unavailable, then over the maximum, and
            // otherwise a non-positive amount.
            var detail = !inProgress
                ? available == false
                    ? "Reposition into Alpha is not available yet."
                    : TooBig
                        ? "Amount exceeds your available portfolio value (" + MelratixHelpers.Usd(maxUsd.GetValueOrDefault()) + ")."
                        : "Enter an amount greater than zero."
                : "A reposition is already in progress. Try again once it completes.";
            ShowError(detail);
            return;
        }

        var amount = Amount();
        // Set before the await so the button is disabled and relabelled while the request is
        // pending.
        submitting = true;
        Refresh();
        try
        {
            JsonNode? result = null;
            var missing = false;
            try
            {
                result = await session.Melratix.RepositionIntoAlphaAsync(amount);
                missing = result == null;
            }
            catch (MelratixApiException ex) when (MissingStatuses.Contains(ex.Status))
            {
                missing = true;
            }

            if (result is JsonObject obj && (obj.ContainsKey("amount_usd") || obj.ContainsKey("request_id") || obj.ContainsKey("status") || obj.ContainsKey("target_strategy")))
            {
                // An amount_usd from the server is preferred over the amount that was entered.
                ShowDone(First(obj, "amount_usd") ?? amount);
            }
            else if (missing)
            {
                PreviewBadge.Visibility = Visibility.Visible;
                ShowDone(amount);
            }
            else
            {
                ShowError("Reposition into Alpha is not available yet.");
            }
        }
        catch (MelratixApiException ex)
        {
            // Reaches here for API errors whose status is not in MissingStatuses, because the
            // inner filter lets those propagate.
            ShowError(ex.Message.Length > 0 ? ex.Message : "Could not submit reposition. Please try again.");
        }
        catch
        {
            ShowError("Could not submit reposition. Please try again.");
        }
        finally
        {
            // Runs on every path, so the button is re-enabled after success or failure.
            submitting = false;
            Refresh();
        }
    }

    private void ShowDone(double amount)
    {
        // Makes Result complete with true when the dialog closes.
        queued = true;
        DoneText.Text = MelratixHelpers.Usd(amount) + " is queued to move into Alpha.";
        FormPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Visible;
    }

    private void OnClose(object sender, RoutedEventArgs e) => completion.TrySetResult(queued);
    private void OnBackdrop(object sender, MouseButtonEventArgs e) => completion.TrySetResult(queued);
    /// <summary>
    /// Marks the click as handled so it does not bubble up to ancestor handlers such as the closing
    /// backdrop.
    /// </summary>
    private void OnPanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
