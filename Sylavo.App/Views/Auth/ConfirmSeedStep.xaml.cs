/*
 * Splits the phrase into words, picks three distinct positions at random and builds a numbered
 * label and a text box for each, in phrase order. Typing in any box hides the error and enables
 * Confirm only once every box holds non-blank text. On Confirm each entry is compared with the
 * word at its position; the first mismatch shows an error, and only a full match raises Confirmed
 * for the owning flow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Sylavo.App.Views.Auth;

/// <summary>
/// Last step of Create: the user types back three words picked at random from the phrase, which
/// shows it was written down before the wallet is created.
/// </summary>
public partial class ConfirmSeedStep : UserControl
{
    private const int AskCount = 3;

    private readonly string[] words;
    private readonly int[] asked;
    private readonly TextBox[] boxes = new TextBox[AskCount];

    public ConfirmSeedStep(string mnemonic)
    {
        InitializeComponent();
        // Empty entries are dropped, so a doubled space does not add a blank word; asked indexes
        // into this array.
        words = mnemonic.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Distinct positions, shown in phrase order.
        asked = Enumerable.Range(0, words.Length).OrderBy(_ => Random.Shared.Next()).Take(AskCount).Order().ToArray();
        BuildInputs();
        // Focus waits for Loaded, since the box is not yet in a window while the constructor runs.
        Loaded += (_, _) => boxes[0].Focus();
    }

    public event Action? BackRequested;
    public event Action? Confirmed;

    private void BuildInputs()
    {
        for (int i = 0; i < asked.Length; i++)
        {
            // Positions count from 0 but labels from 1, so position 4 shows as Word #5; the first
            // label gets no top margin.
            WordInputs.Children.Add(new TextBlock
            {
                Text = $"Word #{asked[i] + 1}",
                Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 6),
            });
            TextBox box = new() { Style = (Style)Application.Current.Resources["AppInput"], SpellCheck = { IsEnabled = false } };
            box.TextChanged += (_, _) =>
            {
                ErrorText.Visibility = Visibility.Collapsed;
                // Checks every box, not only the edited one, so Confirm stays off until all three
                // hold text.
                ConfirmButton.IsEnabled = boxes.All(b => b.Text.Trim().Length > 0);
            };
            boxes[i] = box;
            WordInputs.Children.Add(box);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        for (int i = 0; i < asked.Length; i++)
        {
            // Trimmed and case-insensitive, so " Apple" matches "apple".
            if (!string.Equals(boxes[i].Text.Trim(), words[asked[i]], StringComparison.OrdinalIgnoreCase))
            {
                ErrorText.Text = "The words do not match your recovery phrase. Check them and try again.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
        }
        Confirmed?.Invoke();
    }
}
