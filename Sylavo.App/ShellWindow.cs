using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sylavo.App.Services;
using Sylavo.App.Views.Auth;
using Sylavo.App.Views.Shell;
using Sylavo.Core.Updates;

namespace Sylavo.App;

/// <summary>Root window: switches on the auth state and hosts the dialog overlay.</summary>
public partial class ShellWindow : Window
{
    private readonly Navigator authFlow = new();
    private readonly ContentControl authHost = new();
    private readonly AppStorage storage;
    private readonly AuthService auth;
    private long lastDeactivatedMs;
    private readonly DispatcherTimer updateTimer = new() { Interval = AutoUpdateCoordinator.CheckInterval };
    private readonly bool demoUnlock;
    private TrayIcon? tray;
    private readonly AutoUpdateCoordinator autoUpdate;

    public ShellWindow() : this(null, false) { }

    public ShellWindow(AppStorage? injected, bool demoUnlock)
    {
        InitializeComponent();
        this.demoUnlock = demoUnlock;
        storage = injected ?? AppStorage.Open();
        auth = new AuthService(storage);
        // StateChanged may be raised off the UI thread, so the root swap is marshalled to the
        // dispatcher before touching RootHost.
        auth.StateChanged += _ => Dispatcher.Invoke(UpdateRoot);
        // Mirrors the navigator's current page into authHost, which UpdateRoot places in RootHost
        // for the no-account flow.
        authFlow.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Navigator.Current)) authHost.Content = authFlow.Current;
        };
        DialogHost.Register(OverlayHost);
        // Tray callbacks: visibility test, lock (only when unlocked, so a locked or loading state
        // is left as is), show/hide toggle, and quit.
        tray = new TrayIcon(IsOnScreen, () =>
        {
            if (auth.State == AuthState.Unlocked) auth.Lock();
        }, ToggleWindow, () =>
        {
            Log.Info("quit from tray menu");
            System.Windows.Application.Current.Shutdown();
        });
        Closing += (_, _) => Log.Info("main window closing");
        // Stops the update timer and removes the tray icon so neither outlives the window.
        Closed += (_, _) => { updateTimer.Stop(); tray?.Dispose(); };
        autoUpdate = new AutoUpdateCoordinator(UpdateService.Shared, IsOnScreen, false, Log.Info);
        updateTimer.Tick += async (_, _) => await autoUpdate.TickAsync();
        StateChanged += (_, _) => OnShownForUpdate();
        Loaded += (_, _) =>
        {
            // Demo mode skips normal sign-in and goes straight to unlocked; it also never starts
            // update checks.
            if (demoUnlock) auth.CompleteUnlock(); else auth.Initialize();
            if (!demoUnlock)
            {
                updateTimer.Start();
                // Runs one check at load rather than waiting a full CheckInterval for the first
                // tick.
                _ = autoUpdate.TickAsync();
            }
        };
        // Records when focus left; CheckAutoLock compares against this on the next activation.
        Deactivated += (_, _) => lastDeactivatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Activated += (_, _) => CheckAutoLock();
        // The root starts on the splash (Loading) until Initialize on Loaded settles the state.
        UpdateRoot();
    }

    /// <summary>Raises the window above other apps (single-instance hand-off and tray clicks);
    /// Windows only honours ordinary activation from this process, hence the topmost toggle.</summary>
    public void BringToFront()
    {
        // A window hidden to the tray is shown first; activation alone leaves it hidden.
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Setting then clearing Topmost lifts the window above others without leaving it pinned on
        // top.
        Topmost = true;
        Topmost = false;
        Focus();
        OnShownForUpdate();
    }

    private bool IsOnScreen() => IsVisible && WindowState != WindowState.Minimized;

    private void OnShownForUpdate()
    {
        if (!demoUnlock)
            autoUpdate.OnWindowShown();
    }

    private void ToggleWindow()
    {
        if (IsVisible && WindowState != WindowState.Minimized)
        {
            Hide();
        }
        else
        {
            Show();
            BringToFront();
        }
    }

    /// <summary>Locks when the window lost focus (and stayed away) for over 5 minutes.</summary>
    private void CheckAutoLock()
    {
        // Zero means the window has never been deactivated, so there is nothing to measure
        // against.
        if (auth.State != AuthState.Unlocked || lastDeactivatedMs == 0) return;
        // The lock happens on return, not while the window is away.
        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastDeactivatedMs > AuthService.AutoLockMs)
            auth.Lock();
    }

    private void UpdateRoot()
    {
        switch (auth.State)
        {
            case AuthState.Loading:
                RootHost.Content = new SplashView();
                break;
            case AuthState.NoAccount:
                // Each entry into NoAccount restarts the setup flow at the account creation view.
                authFlow.Reset(new AccountCreationView(auth, storage, authFlow));
                RootHost.Content = authHost;
                break;
            case AuthState.Locked:
                RootHost.Content = new LoginView(auth);
                break;
            case AuthState.Unlocked:
                RootHost.Content = new MainShell(auth, storage);
                break;
        }
    }
}
