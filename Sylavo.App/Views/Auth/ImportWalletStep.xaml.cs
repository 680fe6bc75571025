/*
 * Builds twelve linked word boxes for typing or pasting a recovery phrase, then joins them into a
 * lowercase, space-separated mnemonic. Every edit passes through OnBoxChanged, which lowercases
 * the text, spreads multi-word input across the following boxes and refreshes the filled-word
 * counter. The `spreading` flag is shared by OnBoxChanged and OnPaste. It stops the TextChanged
 * events caused by their own writes from running the spread again. OnImport checks the joined
 * phrase with WalletService before raising Imported. The host can call SetBusy while the import
 * runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Auth
{
    // Recovery phrase entry: a grid of word boxes with auto-advance,
    // paste-full-phrase detection, and a filled-word counter. Code-behind
    // because the 12 linked boxes are built dynamically.
    public partial class ImportWalletStep : UserControl
    {
        /// <summary>
        /// Fixed phrase length; the grid, paste check, counter text, messages and import gate all
        /// depend on it.
        /// </summary>
        private const int WordCount = 12;

        private readonly TextBox[] boxes = new TextBox[WordCount];
        /// <summary>
        /// True only while code is writing into boxes, so the TextChanged events those writes raise
        /// do not start a new spread.
        /// </summary>
        private bool spreading;

        public ImportWalletStep()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because BuildGrid adds cells to WordGrid, which
            // comes from the XAML.
            BuildGrid();
            Loaded += delegate { boxes[0].Focus(); };
        }

        /// <summary>
        /// Raised only with a phrase that has all twelve words and passes
        /// WalletService.IsValidMnemonic.
        /// </summary>
        public event Action<string>? Imported;
        public event Action? BackRequested;

        private void BuildGrid()
        {
            for (int i = 0; i < WordCount; i++)
            {
                Border cell = new()
                {
                    BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["GlassBorderBrush"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Background = (System.Windows.Media.Brush)Application.Current.Resources["InputBgBrush"],
                    Padding = new Thickness(12),
                    Margin = new Thickness(5),
                    Cursor = System.Windows.Input.Cursors.IBeam,
                };

                Grid inner = new();
                // The Auto column holds the word number. The star column is shared by the box and
                // the placeholder hint drawn over it.
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                TextBlock num = new()
                {
                    Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 12.48,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextMutedBrush"],
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                };

                TextBox box = new() { Style = (Style)Application.Current.Resources["AppInput"], FontSize = 16, SpellCheck = { IsEnabled = false } };
                TextBlock hint = new()
                {
                    Text = "...",
                    FontSize = 16,
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextMutedBrush"],
                    Margin = new Thickness(15, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                };

                // A per-iteration copy is needed because the loop variable is shared by every
                // iteration, so the lambdas would otherwise all see 12.
                int slot = i;
                box.TextChanged += (_, _) =>
                {
                    // Runs before OnBoxChanged, so the hint stays in step even during a spread,
                    // when OnBoxChanged returns early.
                    hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    OnBoxChanged(slot);
                };
                box.PreviewKeyDown += (_, e) => OnBoxKey(slot, e);
                boxes[i] = box;

                // Makes a click on the cell's padding or number also put the caret in the word
                // box.
                cell.MouseLeftButtonDown += delegate { box.Focus(); };

                Grid.SetColumn(num, 0);
                Grid.SetColumn(box, 1);
                Grid.SetColumn(hint, 1);
                inner.Children.Add(num);
                inner.Children.Add(box);
                inner.Children.Add(hint);
                cell.Child = inner;
                WordGrid.Children.Add(cell);
            }
        }

        private void OnBoxChanged(int slot)
        {
            // The writes below re-enter here through TextChanged. The flag makes those calls
            // return at once, and the final RefreshCount covers all of them.
            if (spreading) return;
            string text = boxes[slot].Text.ToLowerInvariant();

            // A pasted (or typed-with-space) phrase spreads across the following boxes.
            if (text.Contains(' ') || text != boxes[slot].Text)
            {
                // Only the space character separates words here. Input that is only spaces gives
                // no parts, so the box is cleared.
                string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                spreading = true;
                if (parts.Length == 0)
                {
                    boxes[slot].Text = "";
                }
                else
                {
                    int target = slot;
                    foreach (string part in parts)
                    {
                        // Extra words past the last box are dropped. For example, pasting three
                        // words into box 11 fills boxes 11 and 12, target ends at 12, and focus
                        // goes to box 12.
                        if (target >= WordCount) break;
                        boxes[target].Text = part;
                        target++;
                    }
                    // Focus goes to the box after the last word written, clamped to the final box
                    // when all 12 were filled; a casing-only rewrite keeps focus in this box.
                    int focus = text.Contains(' ') ? Math.Min(target, WordCount - 1) : slot;
                    boxes[focus].Focus();
                    boxes[focus].CaretIndex = boxes[focus].Text.Length;
                }
                spreading = false;
            }

            // Any edit hides an earlier error message.
            ErrorText.Visibility = Visibility.Collapsed;
            RefreshCount();
        }

        private void OnBoxKey(int slot, KeyEventArgs e)
        {
            // A space after a word moves to the next box without inserting the space. In an empty
            // box or the last box, the space is typed and then trimmed by the spread path.
            if (e.Key == Key.Space && boxes[slot].Text.Length > 0 && slot < WordCount - 1)
            {
                e.Handled = true;
                boxes[slot + 1].Focus();
                return;
            }
            if (e.Key == Key.Back && boxes[slot].Text.Length == 0 && slot > 0)
            {
                // Handling the key stops the backspace from also deleting the last character of
                // the previous box.
                e.Handled = true;
                boxes[slot - 1].Focus();
                boxes[slot - 1].CaretIndex = boxes[slot - 1].Text.Length;
                return;
            }
            if (e.Key == Key.Enter && slot < WordCount - 1)
            {
                e.Handled = true;
                boxes[slot + 1].Focus();
            }
        }

        /// <summary>
        /// Whitespace-only boxes do not count as filled.
        /// </summary>
        private int Filled() => boxes.Count(b => b.Text.Trim().Length > 0);

        private void RefreshCount()
        {
            int filled = Filled();
            CountText.Text = $"{filled} of {WordCount} words entered";
            // Import stays disabled until all twelve boxes hold a word.
            ImportButton.IsEnabled = filled == WordCount;
        }

        private async void OnPaste(object sender, RoutedEventArgs e)
        {
            try
            {
                string text = (Clipboard.GetText() ?? "").Trim().ToLowerInvariant();
                string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A clipboard phrase is accepted only whole. Any other word count fills nothing
                // and reports the count found.
                if (parts.Length != WordCount)
                {
                    ShowError($"Clipboard contains {parts.Length} words. Expected {WordCount}.");
                    return;
                }
                spreading = true;
                // Each box gets one word directly, so no spread runs. The counter is refreshed
                // once after all twelve writes.
                for (int i = 0; i < WordCount; i++) boxes[i].Text = parts[i];
                spreading = false;
                ErrorText.Visibility = Visibility.Collapsed;
                RefreshCount();
            }
            catch { ShowError("Failed to read from clipboard."); }
        }

        private void OnImport(object sender, RoutedEventArgs e)
        {
            if (Filled() != WordCount) { ShowError($"Please enter all {WordCount} words."); return; }
            // Trims and lowercases each word again, then joins them with single spaces.
            string mnemonic = string.Join(' ', boxes.Select(b => b.Text.Trim().ToLowerInvariant()));
            if (!WalletService.IsValidMnemonic(mnemonic))
            {
                ShowError("Invalid recovery phrase. Please check the words and order.");
                return;
            }
            Imported?.Invoke(mnemonic);
        }

        private void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        public void SetBusy(bool busy)
        {
            // When not busy, this restores the same all-words-filled rule that RefreshCount
            // applies.
            ImportButton.IsEnabled = !busy && Filled() == WordCount;
            ImportButton.Content = busy ? "Importing wallet..." : "Import Wallet";
        }
    }
}
