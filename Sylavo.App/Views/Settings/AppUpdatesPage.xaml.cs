/*
 * Shows the app update status on a settings page and lets the user act on it. The page subscribes
 * to the shared UpdateService's Changed event, and Render redraws every label, badge, button and
 * release note from one AppUpdateState snapshot, so the page keeps no update state of its own. The
 * button handlers only call the service, and their results reach the screen through the same
 * Changed path. Once a download leaves the state at ReadyToInstall, the page goes straight on to
 * QuitAndInstall.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Services;
using Sylavo.Core.Updates;

namespace Sylavo.App.Views.Settings;

public partial class AppUpdatesPage : UserControl
{
    private readonly UpdateService updates;

    public AppUpdatesPage(AppSession session)
    {
        InitializeComponent();
        updates = session.Updates;
        updates.Changed += OnStateChanged;
        // Unsubscribing on Unloaded stops the service from calling Render on a page that has left
        // the visual tree.
        Unloaded += (_, _) => updates.Changed -= OnStateChanged;
        // Fills the page from the current state so it is not blank before the first Changed event
        // arrives.
        Render(updates.State);
    }

    private void OnStateChanged(AppUpdateState state)
    {
        // Changed may be raised from any thread. Invoke runs Render on the dispatcher thread that
        // owns the controls and blocks the caller until Render finishes.
        Dispatcher.Invoke(() => Render(state));
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        await updates.CheckForUpdatesAsync();
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        await updates.DownloadUpdateAsync();
        // The state is checked again after the await because a download can also end in another
        // status such as Failed. Only a package that is ready triggers the restart.
        if (updates.State.Status == UpdateStatus.ReadyToInstall)
        {
            Log.Info("[Update] downloaded " + updates.State.DownloadedVersion + "; restarting to install");
            updates.QuitAndInstall();
        }
    }

    private void OnInstall(object sender, RoutedEventArgs e)
    {
        Log.Info("[Update] Restart and Update pressed for " + updates.State.DownloadedVersion);
        updates.QuitAndInstall();
    }

    private void Render(AppUpdateState state)
    {
        Headline.Text = GetHeadline(state);
        Description.Text = GetDescription(state);
        StatusLabel.Text = GetStatusLabel(state.Status);
        var (badgeBg, badgeFg) = BadgeColors(state.Status);
        StatusBadge.Background = badgeBg;
        StatusLabel.Foreground = badgeFg;

        // Uses the downloaded version first, then the advertised one, then the installed one, so
        // "latest" equals the installed version when nothing newer is known.
        string? latest = state.DownloadedVersion ?? state.AvailableVersion ?? state.CurrentVersion;

        InstalledVersion.Text = string.IsNullOrEmpty(state.CurrentVersion) ? "Unknown" : state.CurrentVersion;
        LatestVersion.Text = string.IsNullOrEmpty(latest) ? "Unknown" : latest;
        LastChecked.Text = FormatTimestamp(state.CheckedAt);
        ReleaseDate.Text = FormatTimestamp(state.ReleaseDate);

        bool showProgress = state.Status is UpdateStatus.Downloading or UpdateStatus.ReadyToInstall;
        ProgressCard.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
        if (showProgress)
        {
            ProgressBarCtl.Value = state.ProgressPercent ?? 0;
            // A known percent such as 42.6 shows as "43%". A null percent leaves the bar at 0 with
            // the text "Preparing".
            ProgressText.Text = state.ProgressPercent is { } p ? (Math.Round(p) + "%") : "Preparing";
        }

        bool busy = state.Status is UpdateStatus.Checking or UpdateStatus.Downloading;
        // Check is disabled while a check or download is running, and also whenever the service
        // reports that checking is not allowed.
        CheckButton.IsEnabled = state.CanCheck && !busy;
        CheckButton.Content = state.CheckedAt is null ? "Check for Updates" : "Check Again";

        DownloadButton.Visibility = state.Status == UpdateStatus.Available ? Visibility.Visible : Visibility.Collapsed;
        DownloadButton.IsEnabled = !busy;

        InstallButton.Visibility = state.Status == UpdateStatus.ReadyToInstall ? Visibility.Visible : Visibility.Collapsed;

        if (state.ReleaseNotes.Count > 0)
        {
            // ?? binds more loosely than +, so the fallback is the whole "What's new in " + latest
            // string. A null latest leaves only the prefix.
            NotesTitle.Text = state.ReleaseName ?? "What's new in " + latest;
            // Clearing first stops repeated renders from stacking duplicate notes.
            NotesList.Children.Clear();
            foreach (var note in state.ReleaseNotes)
            {
                NotesList.Children.Add(new TextBlock
                {
                    Text = note,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4),
                    Foreground = (Brush)FindResource("TextSecondaryBrush")
                });
            }
            NotesCard.Visibility = Visibility.Visible;
        }
        else
        {
            NotesCard.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Unsupported and Idle fall to the neutral default pair. FindResource throws if a key is
    /// missing from the resource lookup.
    /// </summary>
    private (Brush Background, Brush Foreground) BadgeColors(UpdateStatus status) => status switch
    {
        UpdateStatus.UpToDate or UpdateStatus.ReadyToInstall => (Soft("GreenSoftBrush"), (Brush)FindResource("GreenBrush")),
        UpdateStatus.Checking or UpdateStatus.Available or UpdateStatus.Downloading => (Soft("OrangeSoftBrush"), (Brush)FindResource("OrangeBrush")),
        UpdateStatus.Failed => (Soft("RedSoftBrush"), (Brush)FindResource("RedBrush")),
        _ => (Soft("CardBgHoverBrush"), (Brush)FindResource("TextSecondaryBrush"))
    };

    private Brush Soft(string key) => (Brush)FindResource(key);

    /// <summary>
    /// ReadyToInstall reads "Restarting" because OnDownload calls QuitAndInstall as soon as that
    /// status is reached.
    /// </summary>
    private static string GetStatusLabel(UpdateStatus status) => status switch
    {
        UpdateStatus.Unsupported => "Manual only",
        UpdateStatus.Checking => "Checking",
        UpdateStatus.Available => "Update available",
        UpdateStatus.UpToDate => "Up to date",
        UpdateStatus.Downloading => "Downloading",
        UpdateStatus.ReadyToInstall => "Restarting",
        UpdateStatus.Failed => "Update failed",
        _ => "Idle"
    };

    private static string GetHeadline(AppUpdateState state) => state.Status switch
    {
        UpdateStatus.Unsupported => "This build does not support in-app updates.",
        UpdateStatus.Checking => "Checking for the latest SYLAVO release.",
        UpdateStatus.Available => "Version " + (state.AvailableVersion ?? "new") + " is available.",
        UpdateStatus.UpToDate => "You already have the latest version installed.",
        UpdateStatus.Downloading => "Downloading version " + (state.AvailableVersion ?? "new") + " now.",
        UpdateStatus.ReadyToInstall => "Version " + (state.DownloadedVersion ?? state.AvailableVersion ?? "new") + " is ready. Restarting SYLAVO to install it.",
        UpdateStatus.Failed => "The last update attempt did not complete.",
        _ => "Keep SYLAVO current without reinstalling your wallet data."
    };

    /// <summary>
    /// For Failed, the service's error text is shown when there is one, otherwise a generic hint.
    /// </summary>
    private static string GetDescription(AppUpdateState state) => state.Status switch
    {
        UpdateStatus.Unsupported => "Install a packaged build for auto-updates. Development builds do not ship with the update feed enabled.",
        UpdateStatus.Checking => "SYLAVO is comparing your installed version with the latest published release.",
        UpdateStatus.Available => "SYLAVO downloads the release and restarts into it as soon as it is ready.",
        UpdateStatus.UpToDate => "Your installed app already matches the newest published version.",
        UpdateStatus.Downloading => "The update package is downloading in the background. SYLAVO restarts into the new version when it is done. Your wallets and settings stay untouched.",
        UpdateStatus.ReadyToInstall => "SYLAVO restarts into the new version automatically, keeping existing local data and Credential Manager entries. You will need to unlock your wallet again.",
        UpdateStatus.Failed => state.Error ?? "Check the release feed configuration and try again.",
        _ => "SYLAVO checks for updates every few minutes, downloads them and restarts into the new version as soon as it is ready. User data stays stored separately."
    };

    private static string FormatTimestamp(string? value)
    {
        // Empty or unparseable input is shown as it is, and null becomes "Not checked yet".
        // Strings without an offset are read as UTC, then shown in local time with the current
        // culture's short date-time pattern.
        if (string.IsNullOrEmpty(value) || !DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return value ?? "Not checked yet";
        }
        return parsed.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }
}
