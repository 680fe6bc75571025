using Sylavo.Core.Updates;

namespace Sylavo.App.Services;

/// <summary>
/// Drives the in-app auto-update from the shell's timer: each tick checks, downloads an available
/// release and restarts into a downloaded one. The restart waits while the window is hidden (a
/// relaunch would pop the app up from the tray) unless <c>restartWhenHidden</c> is set;
/// <see cref="OnWindowShown"/> restarts once the window is back.
/// </summary>
public sealed class AutoUpdateCoordinator(IUpdateEngine engine, Func<bool> isWindowVisible, bool restartWhenHidden, Action<string> log)
{
    /// <summary>How often the shell ticks.</summary>
    public static TimeSpan CheckInterval { get; } = TimeSpan.FromMinutes(5);

    private int ticking;

    public async Task TickAsync()
    {
        // A tick still downloading when the next one fires makes that one a no-op.
        if (Interlocked.Exchange(ref ticking, 1) == 1) return;
        try
        {
            if (engine.Status != UpdateStatus.Downloaded) await engine.CheckForUpdatesAsync();
            if (engine.Status == UpdateStatus.Available) await engine.DownloadUpdateAsync();
            TryRestart();
        }
        catch (Exception ex)
        {
            log("[Update] auto-update tick failed: " + ex.Message);
        }
        finally
        {
            Volatile.Write(ref ticking, 0);
        }
    }

    public void OnWindowShown() => TryRestart();

    private void TryRestart()
    {
        if (engine.Status != UpdateStatus.Downloaded) return;
        if (!restartWhenHidden && !isWindowVisible())
        {
            log($"[Update] {engine.StagedVersion} ready; restart waits for the window");
            return;
        }
        log($"[Update] restarting into {engine.StagedVersion}");
        if (!engine.InstallAndRelaunch()) log("[Update] install did not start");
    }
}
