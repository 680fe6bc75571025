/*
 * Runs the self-update as a chain of statuses in AppUpdateState. CheckForUpdatesAsync fetches and
 * parses the channel manifest, DownloadUpdateAsync streams the installer to the temp folder and
 * checks its SHA-512, and QuitAndInstall starts it and shuts the app down. Each step returns early
 * unless the one before left the matching status, so they must run in that order. The parsed
 * manifest and the installer path are kept in fields between calls, and every change goes through
 * Set.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Sylavo.Core.Updates;

namespace Sylavo.App.Services;

/// <summary>
/// In-app auto-update. Polls the feed, downloads the installer (integrity comes
/// from the checksum in the manifest), and hands off to it.
/// </summary>
public sealed class UpdateService : IUpdateEngine
{
    public static UpdateService Shared => SharedInstance.Value;
    private static readonly Lazy<UpdateService> SharedInstance
        = new(() => new UpdateService(Program.Version));

    /// <summary>
    /// One client shared by the manifest fetch and every installer download, with a ten-minute
    /// timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>NSIS args when installing and relaunching the app — silent, then run it again.</summary>
    internal const string RelaunchInstallerArgs = "/S --force-run";

    private readonly string currentVersion;
    private readonly UpdateFeed? feed;
    /// <summary>
    /// Last parsed manifest, kept so DownloadUpdateAsync knows the file name, size and checksum; it
    /// is stored even when the version is not newer.
    /// </summary>
    private UpdateManifest? manifest;
    /// <summary>
    /// Set only once the checksum has matched; QuitAndInstall still checks that the file exists
    /// before launching it.
    /// </summary>
    private string? downloadedInstallerPath;
    private bool installing;  // set once the installer has been launched (then we're exiting)

    public AppUpdateState State { get; private set; }
    public event Action<AppUpdateState>? Changed;

    /// <summary>Plugin view of <see cref="State"/> — an update is staged once a version has been downloaded.</summary>
    Sylavo.Core.Updates.UpdateStatus IUpdateEngine.Status => State.Status;
    string? IUpdateEngine.StagedVersion => State.DownloadedVersion;

    bool IUpdateEngine.InstallAndRelaunch() => QuitAndInstall();

    /// <summary>
    /// With no feed the state is NotSupported with CanCheck false; the check, download and
    /// background run all test feed first and return at once when it is null.
    /// </summary>
    public UpdateService(string currentVersion, string? exeDirectory = null)
    {
        this.currentVersion = currentVersion;
        feed = UpdateFeed.Load(exeDirectory ?? AppContext.BaseDirectory);
        State = new AppUpdateState
        {
            Status = feed is null ? UpdateStatus.NotSupported : UpdateStatus.Idle,
            CurrentVersion = currentVersion,
            CanCheck = feed is not null,
            Error = feed is null ? "In-app updates are only available in packaged builds." : null,
        };
    }

    /// <summary>
    /// Raises Changed synchronously on whatever thread made the change; after ConfigureAwait(false)
    /// in the background path, that may be a pool thread rather than the UI thread.
    /// </summary>
    private void Set(AppUpdateState next)
    {
        State = next;
        Changed?.Invoke(next);
    }

    private string NowIso() => DateTimeOffset.UtcNow.ToString("o");

    // ---- Check ----
    public async Task CheckForUpdatesAsync()
    {
        if (feed is null) return;
        // Skips while a check or download is in flight or an installer is already staged, so a
        // recheck cannot discard a download; other statuses, Error included, allow a new check.
        if (State.Status is UpdateStatus.Checking or UpdateStatus.Downloading
            or UpdateStatus.Downloaded) return;

        Set(State with { Status = UpdateStatus.Checking, Error = null, ProgressPercent = null, CheckedAt = NowIso() });
        try
        {
            var yaml = await Http.GetStringAsync(feed.ChannelUrl);
            var m = UpdateManifest.Parse(yaml);
            manifest = m;
            // A feed version equal to or older than the current one ends in NotAvailable, still
            // recording that version.
            if (IsNewer(m.Version, currentVersion))
            {
                Set(State with
                {
                    Status = UpdateStatus.Available,
                    AvailableVersion = m.Version,
                    ReleaseDate = m.ReleaseDate,
                    ReleaseName = m.ReleaseName,
                    ReleaseNotes = m.ReleaseNotes,
                    CheckedAt = NowIso(),
                });
            }
            else
            {
                Set(State with { Status = UpdateStatus.NotAvailable, AvailableVersion = m.Version, CheckedAt = NowIso() });
            }
        }
        catch (Exception ex)
        {
            // Network, HTTP and parse failures all end here as an Error state carrying the
            // message; nothing is rethrown.
            Log.Error("update check failed: " + ex.Message);
            Set(State with { Status = UpdateStatus.Error, Error = ex.Message, CheckedAt = NowIso() });
        }
    }

    // ---- Download ----
    public async Task DownloadUpdateAsync()
    {
        // Runs only right after a check has reported Available, so CheckForUpdatesAsync must come
        // first.
        if (feed is null || manifest is null || State.Status != UpdateStatus.Available) return;
        Set(State with { Status = UpdateStatus.Downloading, Error = null, ProgressPercent = 0 });
        try
        {
            // Thrown inside the try so that a manifest with no checksum becomes an Error state
            // rather than an exception for the caller.
            if (string.IsNullOrWhiteSpace(manifest.Sha512))
                throw new InvalidOperationException("Update manifest has no checksum for the installer.");

            var url = feed.FileUrl(manifest.FileName);
            var target = Path.Combine(Path.GetTempPath(), manifest.FileName);
            await DownloadToAsync(url, target, manifest.ExpectedSize);

            // Verify the installer against the manifest checksum.
            if (!await VerifySha512Async(target, manifest.Sha512))
            {
                // Deletes the bad file before failing so no unverified installer is left on disk.
                File.Delete(target);
                throw new InvalidOperationException("Downloaded installer failed its checksum.");
            }

            downloadedInstallerPath = target;
            Set(State with { Status = UpdateStatus.Downloaded, DownloadedVersion = manifest.Version, ProgressPercent = 100 });
        }
        catch (Exception ex)
        {
            Log.Error("update download failed: " + ex.Message);
            Set(State with { Status = UpdateStatus.Error, Error = ex.Message });
        }
    }

    // ---- Apply ----
    public bool QuitAndInstall()
    {
        if (installing) return true;            // already handing off
        if (State.Status != UpdateStatus.Downloaded || downloadedInstallerPath is null
            || !File.Exists(downloadedInstallerPath))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(downloadedInstallerPath, RelaunchInstallerArgs) { UseShellExecute = true });
            // Marked only after Process.Start succeeds; a failed start instead moves State to
            // Error, so later calls return false until a new check and download.
            installing = true;
            Log.Info($"[Update] installer started for {State.DownloadedVersion} (silent, relaunch); shutting down");
            ShutDownForInstall();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("update install failed: " + ex.Message);
            Set(State with { Status = UpdateStatus.Error, Error = ex.Message });
            return false;
        }
    }

    /// <summary>
    /// Graceful exit for the installer, with a hard backstop: the watchdog
    /// guarantees the process is gone within ~10s even if shutdown gets stuck.
    /// </summary>
    private static void ShutDownForInstall()
    {
        // A background thread cannot keep the process alive on its own; if the normal shutdown
        // finishes first the thread dies with it, otherwise Environment.Exit ends the process
        // after ten seconds.
        var watchdog = new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(10));
            Log.Error("[Update] app still running 10 s after shutdown; forcing exit for the installer");
            Environment.Exit(0);
        })
        { IsBackground = true, Name = "update-exit-watchdog" };
        watchdog.Start();

        var app = Application.Current;
        // Queued on the dispatcher so Shutdown runs on the UI thread and this method returns at
        // once; with no Application.Current only the watchdog ends the process.
        app?.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
    }

    // ---- Background check / download / silent-install (the auto-update path) ----

    /// <summary>Background check → download → launch the installer in silent mode.
    /// Returns true if a silent install was started.</summary>
    public async Task<bool> CheckDownloadInstallAsync()
    {
        if (feed is null) return false;
        await CheckForUpdatesAsync().ConfigureAwait(false);
        // An installer that is already staged also returns false here, because the check skips
        // when the status is Downloaded, which is not Available.
        if (State.Status != UpdateStatus.Available)
        {
            Log.Info($"[Update] background check: {State.Status} (current {currentVersion})");
            return false;
        }

        Log.Info($"[Update] background: {State.AvailableVersion} available — downloading");
        await DownloadUpdateAsync().ConfigureAwait(false);   // verifies SHA-512; Downloaded or Error
        if (State.Status != UpdateStatus.Downloaded || downloadedInstallerPath is null)
            return false;

        try
        {
            // Only the silent switch is passed, without --force-run, and unlike QuitAndInstall
            // this neither sets installing nor shuts the app down.
            Process.Start(new ProcessStartInfo(downloadedInstallerPath, "/S") { UseShellExecute = true });
            Log.Info($"[Update] background: installing {State.DownloadedVersion} silently");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("[Update] background install failed: " + ex.Message);
            return false;
        }
    }

    // ---- Helpers ----

    /// <summary>Stream a URL to a temp file, reporting download progress.</summary>
    private async Task DownloadToAsync(string url, string target, long expectedSize)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Prefers the Content-Length header, falls back to the manifest size when it is positive,
        // and otherwise uses 0, which turns off progress updates.
        var total = resp.Content.Headers.ContentLength ?? (expectedSize > 0 ? expectedSize : 0L);
        await using var source = await resp.Content.ReadAsStreamAsync();
        await using var dest = File.Create(target);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await source.ReadAsync(buffer)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, n));
            read += n;
            // Example: total 4,000,000 and read 1,000,000 gives 25; Math.Min caps it at 100 if
            // more bytes arrive than expected.
            if (total > 0) Set(State with { Status = UpdateStatus.Downloading, ProgressPercent = Math.Min(100, read * 100d / total) });
        }
    }

    /// <summary>
    /// Hashes the whole file and compares its Base64 form with the manifest value trimmed of
    /// surrounding whitespace; the comparison is exact and case-sensitive.
    /// </summary>
    private static async Task<bool> VerifySha512Async(string path, string expectedBase64)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA512.HashDataAsync(stream);
        return Convert.ToBase64String(hash) == expectedBase64.Trim();
    }

    /// <summary>True when candidate is a strictly higher dotted version than installed.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        // Missing parts count as 0, so 1.0 against 1.0.0 is equal and returns false; 1.10 beats
        // 1.9 because parts compare as integers.
        int[] a = Numbers(candidate), b = Numbers(current);
        int len = Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>
    /// Strips leading v or V, drops anything after the first - or +, then maps each dotted part to
    /// an int, with non-numeric parts as 0; v2.3.1-beta gives [2, 3, 1].
    /// </summary>
    private static int[] Numbers(string version) => version.Trim().TrimStart('v', 'V')
        .Split('-', '+')[0]
        .Split('.')
        .Select(p => int.TryParse(p, out var n) ? n : 0)
        .ToArray();
}
