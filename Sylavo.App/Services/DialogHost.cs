using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;

namespace Sylavo.App.Services;

/// <summary>
/// Shows dialogs over the whole window in the overlay panel ShellWindow registers. Each dialog
/// brings its own backdrop; later ones stack on top of earlier ones.
/// </summary>
public static class DialogHost
{
    private static Panel? host;

    /// <summary>Sets the panel dialogs are placed in (ShellWindow's OverlayHost).</summary>
    public static void Register(Panel overlay) => host = overlay;

    /// <summary>
    /// Puts <paramref name="content"/> on top of any open dialog; disposing the handle removes it
    /// again (a second Dispose does nothing).
    /// </summary>
    public static IDisposable Open(UIElement content)
    {
        var panel = host ?? throw new InvalidOperationException("No dialog host is registered.");
        panel.Children.Add(content);
        return new Handle(panel, content);
    }

    /// <summary>
    /// Shows an <see cref="AlertDialog"/> and returns the label of the button pressed. With no
    /// buttons given, the dialog has a single "OK".
    /// </summary>
    public static async Task<string> Alert(string title, string message, AlertType type, params AlertButton[]? buttons)
    {
        var dialog = new AlertDialog(title, message, type,
            buttons is { Length: > 0 } ? buttons : new[] { new AlertButton("OK") });
        using (Open(dialog))
            return await dialog.Result;
    }

    public static Task Error(string title, string message) => Alert(title, message, AlertType.Error);

    public static Task Success(string title, string message) => Alert(title, message, AlertType.Success);

    public static Task Info(string title, string message) => Alert(title, message, AlertType.Info);

    private sealed class Handle(Panel panel, UIElement content) : IDisposable
    {
        public void Dispose() => panel.Children.Remove(content);
    }
}
