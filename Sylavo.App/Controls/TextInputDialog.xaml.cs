using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sylavo.App.Controls;

/// <summary>
/// One-line text prompt embedded as a DialogHost card. Awaiting Result resolves with
/// the entered text, or null on cancel/dismiss; submitting empty never resolves.
/// </summary>
public partial class TextInputDialog : UserControl
{
    private readonly TaskCompletionSource<string?> result = new();

    public TextInputDialog(string title, string placeholder, string saveLabel, string initial = "")
    {
        InitializeComponent();
        TitleText.Text = title;
        Input.Text = initial;
        SaveButton.Content = saveLabel;
        // Save starts enabled only when the initial text has non-blank content.
        SaveButton.IsEnabled = initial.Trim().Length > 0;
        Loaded += (_, _) =>
        {
            // Focus waits for Loaded because the box cannot take focus before it is shown.
            Input.Focus();
            Input.SelectAll();
        };
    }

    public Task<string?> Result => result.Task;

    private void OnChanged(object sender, TextChangedEventArgs e)
        => SaveButton.IsEnabled = Input.Text.Trim().Length > 0;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (Input.Text.Trim().Length > 0)
            result.TrySetResult(Input.Text.Trim());
    }

    private void OnCancel(object sender, RoutedEventArgs e) => result.TrySetResult(null);

    /// <summary>
    /// A click outside the card dismisses with null.
    /// </summary>
    private void OnOverlay(object sender, MouseButtonEventArgs e) => result.TrySetResult(null);

    // The card handles presses so a click on its text doesn't dismiss the prompt.
    private void OnCard(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Enter obeys the same non-blank rule as the Save button.
        if (e.Key == Key.Enter && Input.Text.Trim().Length > 0)
            result.TrySetResult(Input.Text.Trim());
        else if (e.Key == Key.Escape)
            result.TrySetResult(null);
    }
}
