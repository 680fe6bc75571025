using System.Diagnostics;
using Sylavo.Core.Storage;

namespace Sylavo.App.Services;

/// <summary>
/// The Windows scheduled task that runs this exe with <c>--background-run</c> (the update check
/// while the app is closed).
/// </summary>
public static class BackgroundTask
{
    /// <summary>Registers the task once; an existing task is left as it is. Failures are only logged.</summary>
    public static void EnsureRegistered()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exe)) return;
            if (Schtasks("/Query", "/TN", LegacyStorage.ScheduledTaskName) == 0) return;
            var code = Schtasks("/Create", "/TN", LegacyStorage.ScheduledTaskName,
                "/TR", $"\"{exe}\" {LegacyStorage.BackgroundRunArg}", "/SC", "HOURLY", "/F");
            if (code != 0) Log.Error("background task registration failed: schtasks exit " + code);
        }
        catch (Exception ex)
        {
            Log.Error("background task registration failed: " + ex.Message);
        }
    }

    private static int Schtasks(params string[] args)
    {
        var info = new ProcessStartInfo("schtasks.exe") { CreateNoWindow = true, UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
