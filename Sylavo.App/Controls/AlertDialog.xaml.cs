using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sylavo.App.Controls;

/// <summary>
/// Alert pop-up: an icon, a title, optional message content, and buttons
/// whose <see cref="Result"/> is the label of the chosen one.
/// </summary>
public partial class AlertDialog : UserControl
{
    /// <summary>
    /// Completes only from a button click; with no RunContinuationsAsynchronously option, awaiting
    /// code may resume inside that Click handler.
    /// </summary>
    private readonly TaskCompletionSource<string> result = new();

    /// <summary>
    /// Completes with the chosen button's label.
    /// </summary>
    public Task<string> Result => result.Task;

    public AlertDialog(string title, string message, AlertType type, IReadOnlyList<AlertButton> buttons)
    {
        InitializeComponent();

        TitleText.Text = title;
        MessageText.Text = message;
        // The message row is omitted when there's no message content.
        MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;

        // Icon + accent per alert type: success green, warning orange, danger red.
        (Icon.Text, Icon.Foreground) = type switch
        {
            AlertType.Success => ("\uE73E", Brush("GreenBrush")),   // CheckMark
            AlertType.Warning => ("\uE7BA", Brush("OrangeBrush")),  // Warning
            AlertType.Confirm => ("\uE7BA", Brush("OrangeBrush")),  // Warning
            AlertType.Info    => ("\uE946", Brush("InfoBrush")),     // Info
            _                 => ("\uEA39", Brush("RedBrush"))        // ErrorBadge
        };

        foreach (var button in buttons)
        {
            var b = new Button { Content = button.Label, Margin = new Thickness(10, 0, 0, 0) };
            // Kind picks a style from application resources; Primary and any unlisted kind use
            // PrimaryButton.
            b.Style = (Style)Application.Current.Resources[button.Kind switch
            {
                AlertButtonKind.Secondary   => "SecondaryButton",
                AlertButtonKind.Destructive => "DestructiveButton",
                _                           => "PrimaryButton"
            }];
            // TrySetResult lets the first click decide, and later clicks on any button are ignored
            // instead of throwing. With an empty button list, Result never completes.
            b.Click += (_, _) => result.TrySetResult(button.Label);
            ButtonRow.Children.Add(b);
        }
    }

    /// <summary>The color brush named by a theme resource key.</summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
}
