using System;
using System.Windows.Forms;

namespace Sylavo.App.Services;

/// <summary>
/// System-tray icon with a context menu (Lock / Show-Hide / Quit), shown while the app runs so it
/// stays reachable after the window is closed or hidden to the tray. One-direction channel: callers
/// hand in callbacks; the tray never reaches back into the ViewModel.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    readonly NotifyIcon _notifyIcon;
    readonly Func<bool> _isWindowVisible;
    readonly Action     _onLock;
    readonly Action     _onToggleWindow;
    readonly Action     _onQuit;

    Action? _onBalloonClick;

    public static TrayIcon? Current { get; private set; }

    public TrayIcon(Func<bool> isWindowVisible, Action onLock, Action onToggleWindow, Action onQuit)
    {
        _isWindowVisible = isWindowVisible;
        _onLock          = onLock;
        _onToggleWindow  = onToggleWindow;
        _onQuit          = onQuit;
        // Last one built wins; Dispose only clears Current if it still points here.
        Current = this;

        _notifyIcon = new NotifyIcon
        {
            Text             = "SYLAVO",
            Icon             = LoadIcon(),
            Visible          = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        _notifyIcon.MouseClick += (_, e) =>
        {
            // Left click toggles; right click is left to the context menu.
            if (e.Button == MouseButtons.Left) _onToggleWindow();
        };
        // Rebuilt on every open so the Show/Hide label follows the window's current state.
        _notifyIcon.ContextMenuStrip.Opening += (_, _) => RebuildMenu();
        _notifyIcon.BalloonTipClicked        += (_, _) => _onBalloonClick?.Invoke();

        RebuildMenu();
    }

    /// <summary>Show a native Windows notification. Single tip; a newer one replaces it (so
    /// notifying from many subscribers at once merges into one balloon). <paramref name="onClick"/>
    /// runs when the balloon is clicked.</summary>
    public void Notify(string title, string body, Action? onClick = null)
    {
        try
        {
            // Replaces any earlier handler, so clicking an older balloon runs the newest callback.
            _onBalloonClick = onClick;
            // Eight seconds is requested; an empty body is sent as a single space.
            _notifyIcon.ShowBalloonTip(8000, title, body.Length > 0 ? body : " ", ToolTipIcon.None);
        }
        catch { /* notifications are best-effort; never let one throw into the caller */ }
    }

    void RebuildMenu()
    {
        var menu = _notifyIcon.ContextMenuStrip!;
        menu.Items.Clear();
        menu.Items.Add("Lock", null, (_, _) => _onLock());
        menu.Items.Add(_isWindowVisible() ? "Hide Window" : "Show Window", null, (_, _) => _onToggleWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => _onQuit());
    }

    /// <summary>The app's own icon, taken from the executable;
    /// SystemIcons.Application only when that lookup fails.</summary>
    static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            // ExtractAssociatedIcon may return null, which also falls back to the system icon.
            if (!string.IsNullOrEmpty(path) && System.Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch (Exception ex) { Log.Error("tray: could not load app icon: " + ex.Message); }
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Leaves Current alone if a newer tray has replaced this one.
        if (ReferenceEquals(Current, this)) Current = null;
        // Hidden before disposal so no stale icon lingers in the tray.
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }
}
