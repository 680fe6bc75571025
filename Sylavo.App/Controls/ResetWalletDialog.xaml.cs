/*
 * A confirmation card whose Result becomes true only after RESET is typed and Reset is clicked.
 * Cancel, a backdrop click or Escape give false. TrySetResult keeps only the first outcome.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sylavo.App.Services;

namespace Sylavo.App.Controls;

/// <summary>Two-step destructive confirmation (Wallet.jsx): a centered, dismissable
/// card, RESET typed to enable, backdrop/Escape cancel.</summary>
public partial class ResetWalletDialog : UserControl
{
    private readonly TaskCompletionSource<bool> result = new();
    public Task<bool> Result => result.Task;
    /// <summary>
    /// Assigning ConfirmBox.Text raises TextChanged again. This flag makes that nested call skip
    /// the uppercasing but still update the button.
    /// </summary>
    private bool uppercasing;

    public ResetWalletDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => ConfirmBox.Focus();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Uppercase as typed so users can write "reset" and still match the RESET gate.
        if (!uppercasing)
        {
            uppercasing = true;
            var upper = ConfirmBox.Text.ToUpperInvariant();
            if (upper != ConfirmBox.Text)
            {
                ConfirmBox.Text = upper;
                // Replacing Text moves the caret, so it is put back at the end.
                ConfirmBox.CaretIndex = upper.Length;
            }
            uppercasing = false;
        }
        ResetButton.IsEnabled = ConfirmBox.Text == "RESET";
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // The button is disabled and relabelled before Result completes.
        ResetButton.IsEnabled = false;
        ResetButton.Content = "Resetting...";
        result.TrySetResult(true);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => result.TrySetResult(false);
    private void OnOverlayClick(object sender, MouseButtonEventArgs e) => result.TrySetResult(false);
    /// <summary>
    /// Marks clicks inside the card as handled, so they do not reach the overlay and cancel.
    /// </summary>
    private void OnCardClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) result.TrySetResult(false);
    }
}
