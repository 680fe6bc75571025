using System.IO;
using Sylavo.Core.Storage;

namespace Sylavo.App.Services;

/// <summary>
/// Support log: timestamped lines appended to <c>logs/sylavo.log</c> under the data folder.
/// Called from any thread and before any window exists; logging never throws.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LegacyStorage.LogsFolder);
                File.AppendAllText(Path.Combine(LegacyStorage.LogsFolder, "sylavo.log"),
                    $"{DateTimeOffset.Now:o} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // CATCH-OK: a log write must never take the app down.
        }
    }
}
