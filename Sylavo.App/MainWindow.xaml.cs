/*
 * Shows a window with a placeholder model of version and data folder, then reads the legacy
 * migration report off the UI thread once the window has loaded. It logs the report's summary and
 * swaps the placeholder for a ReportView, hiding the Loading panel and showing the report panel.
 * ReportView flattens the report into titles, notes and row objects. CheckRow looks its brushes up
 * through the window passed in, so that window's resources must hold the brush keys.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Sylavo.App.Services;
using Sylavo.Core.Migration;
using Sylavo.Core.Storage;

namespace Sylavo.App;

/// <summary>
/// Shows what the legacy migration read from the existing data folder.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Placeholder so bindings to Version and DataFolder have values while the report is still
        // being read.
        DataContext = new { Version = Program.Version, DataFolder = LegacyStorage.DataFolder };
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Task.Run keeps the UI responsive during the read. The await resumes on the dispatcher,
        // which the DataContext and Visibility assignments below need.
        var report = await Task.Run(() => MigrationReport.Load(null, null));

        Log.Info("legacy data loaded: " + report.Summary());

        DataContext = new ReportView(report, Program.Version, this);
        Loading.Visibility = Visibility.Collapsed;
        ReportPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Brings this window to the front, restoring it first if it was minimized.
    /// </summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Setting Topmost on and then off lifts the window above the others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void OpenDataFolder(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(LegacyStorage.DataFolder))
        {
            // The path is quoted so a folder name containing spaces reaches explorer as one
            // argument. Nothing happens if the folder is missing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{LegacyStorage.DataFolder}\"")
            {
                UseShellExecute = true
            });
        }
    }
}

/// <summary>Display model over a migration report (brushes are looked up from the given element's resources).</summary>
internal sealed class ReportView
{
    public ReportView(MigrationReport report, string version, FrameworkElement resources)
    {
        Version = version;
        DataFolder = report.DataFolder;
        Checks = [.. report.Checks.Select(check => new CheckRow(check, resources))];
        WalletsTitle = $"Wallets ({report.Wallets.Count})";
        Wallets = [.. report.Wallets.Select(w => new WalletRow(w))];
        // With zero wallets the note points to the checks. Otherwise it shows the last unlock in
        // local time with the culture's short date and time pattern ("g"), or stays empty if none
        // is recorded.
        WalletsNote = report.Wallets.Count == 0
            ? "No wallets could be read. See the checks above."
            : report.LastUnlocked is { } unlocked
                ? "Last unlocked " + unlocked.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "";
        TokenListsTitle = $"Saved token lists ({report.TokenLists.Count})";
        TokenLists = [.. report.TokenLists.Select(t => new TokenListRow(t))];
        TokenListsNote = report.TokenLists.Count == 0 ? "No saved token lists." : "";
    }
    public string Version { get; }
    public string DataFolder { get; }
    public IReadOnlyList<CheckRow> Checks { get; }
    public string WalletsTitle { get; }
    public IReadOnlyList<WalletRow> Wallets { get; }
    public string WalletsNote { get; }
    public string TokenListsTitle { get; }
    public IReadOnlyList<TokenListRow> TokenLists { get; }
    public string TokenListsNote { get; }
}

internal sealed class CheckRow
{
    public CheckRow(MigrationReport.Check check, FrameworkElement resources)
    {
        Label = check.Label;
        Detail = check.Detail;
        Status = check.Level.ToString();
        // Any level other than Ok or Note falls through to the warning glyph, and below to
        // FailedBrush.
        Glyph = check.Level switch
        {
            MigrationReport.Level.Ok => "\uE73E",       // Segoe MDL2 CheckMark
            MigrationReport.Level.Note => "\uE946",     // Segoe MDL2 Info
            _ => "\uEA39"                               // Segoe MDL2 Warning
        };
        // FindResource throws if the key is not found in the element's resources or the
        // application's resources.
        Brush = (Brush)resources.FindResource(check.Level switch
        {
            MigrationReport.Level.Ok => "OkBrush",
            MigrationReport.Level.Note => "NoteBrush",
            _ => "FailedBrush"
        });
    }

    public string Label { get; }
    public string Detail { get; }
    public string Status { get; }
    public string Glyph { get; }
    public Brush Brush { get; }
}

internal sealed class WalletRow
{
    public WalletRow(MigrationReport.Wallet wallet)
    {
        Name = wallet.AccountName + " · " + wallet.Type;
        PublicKey = wallet.PublicKey;
        // Collapsed hides the active marker without reserving layout space for it.
        ActiveVisibility = wallet.IsActive ? Visibility.Visible : Visibility.Collapsed;
    }

    public string Name { get; }
    public string PublicKey { get; }
    public Visibility ActiveVisibility { get; }
}

internal sealed class TokenListRow
{
    public TokenListRow(MigrationReport.TokenList list)
    {
        Title = list.Chain + " · " + list.Rpc;
        // An empty symbol list reads "no tokens" instead of a blank line.
        Symbols = list.Symbols.Count == 0 ? "no tokens" : string.Join(", ", list.Symbols);
    }

    public string Title { get; }
    public string Symbols { get; }
}
