using System.Reflection;
using System.Runtime.InteropServices;
using Sylavo.App.Services;
using BackgroundTask = Sylavo.App.Services.BackgroundTask;

namespace Sylavo.App;

internal static partial class Program
{
    /// <summary>
    /// The app's identity. Windows keys notifications and taskbar grouping
    /// off it, so it has to be the same for the process and the shortcut it
    /// was launched from.
    /// </summary>
    private const string AppUserModelId = "com.melratix.sylavo-desktop";

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static string Version
    {
        // Logged at startup so a bug report can be lined up against a release.
        // InformationalVersion without the '+' build metadata.
        get => System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Only the exception type and message are logged; a non-Exception object logs empty text.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error("unhandled exception: " + (e.ExceptionObject as Exception)?.GetType().Name + ": " + (e.ExceptionObject as Exception)?.Message);

        // Background run: no window, just the update check.
        if (args.Contains("--background-run"))
        {
            Log.Info("background run: update check");
            try
            {
                // Blocking on the task is acceptable here because no window or dispatcher exists
                // in this mode.
                new Services.UpdateService(Version, null).CheckDownloadInstallAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Error("background run (update) failed: " + e.Message);
            }
            // The background run always exits with 0, even when the update check fails.
            return 0;
        }

        // Headless self-test.
        if (args.Contains("--selftest"))
        {
            return SelfTest.Run(args);
        }

        // Window smoke test.
        if (args.Contains("--demo"))
        {
            var app = new App();
            app.InitializeComponent();
            return app.Run(SelfTest.DemoWindow());
        }

        var deepLink = DeepLink.FromArgs(args);
        // The first instance keeps the handle for the whole run; later launches forward their link
        // and exit before setting the identity or creating any window.
        using var instance = new SingleInstance("SYLAVO-native");
        if (!instance.IsFirst)
        {
            instance.ActivateFirst(deepLink);
            return 0;
        }

        // The identity has to be in place before the first window exists - the
        // taskbar and the notification tile both key off it, and grouping only
        // works if it was set before any window was shown.
        SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        // Keep the deep-link protocol pointed at this install.
        DeepLink.Register();

        Log.Info("launched " + Version);
        if (!MelratixEnv.IsProduction)
        {
            // Logged once at startup so a non-production backend (dev/staging) is
            // unmistakable in the support log.
            Log.Info("MELRATIX backend: " + MelratixEnv.ApiBaseUrl);
        }
        // Registration runs on the thread pool and is not awaited, so startup does not wait on it
        // and its failures do not stop launch.
        Task.Run(BackgroundTask.EnsureRegistered);

        var application = new App();
        application.InitializeComponent();

        // Migration report: requested with --migration-report, and shown on its own.
        if (args.Contains("--migration-report"))
        {
            var reportWindow = new MainWindow();
            // A second launch brings the report window forward.
            instance.Activated += _ => application.Dispatcher.BeginInvoke(reportWindow.BringToFront);
            return application.Run(reportWindow);
        }

        var window = new ShellWindow();

        // A second launch hands its deep link in here: bring the window
        // forward and deliver the link.
        instance.Activated += link => application.Dispatcher.BeginInvoke(() =>
        {
            window.BringToFront();
            if (!string.IsNullOrEmpty(link))
            {
                DeepLink.Deliver(link);
            }
        });

        // A fresh launch's own deep link.
        if (!string.IsNullOrEmpty(deepLink))
        {
            // The link is delivered before Run starts the message loop, after the shell window has
            // been created.
            DeepLink.Deliver(deepLink);
        }

        return application.Run(window);
    }
}
