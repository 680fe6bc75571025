/*
 * Shows a modal list of announcements held as JSON objects and lets the user mark unread ones as
 * read through the client. The announcements list, the unread counter and the in-flight id set are
 * shared by Render, Card and MarkRead. Render rebuilds every card whenever state changes. MarkRead
 * adds the id, re-renders so the button shows a busy state, calls the client, patches the matching
 * JSON objects and the counter, then removes the id and re-renders. The dialog's outcome is a task
 * that completes once: false on Escape, close or backdrop click, and true when Support is opened.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sylavo.App.Services;

namespace Sylavo.App.Controls;

/// <summary>
/// Portal-backed Announcements dialog (SylavoApp). Modal backdrop + panel pattern
/// (backdrop dismisses, panel swallows). Result is true when the user opens
/// Support, so the caller can switch surfaces.
/// </summary>
public partial class AnnouncementsDialog : UserControl
{
    private readonly MelratixClient melratix;
    /// <summary>
    /// Completed by whichever of Escape, close, backdrop or Support comes first; TrySetResult makes
    /// later attempts no-ops, so repeated clicks never throw.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new();
    /// <summary>
    /// Ids with a mark-as-read call in flight; Card reads it to disable the button, and MarkRead
    /// uses it to ignore a second click on the same id.
    /// </summary>
    private readonly HashSet<string> marking = new();
    private List<JsonObject?> announcements;
    /// <summary>
    /// Not readonly because MarkRead lowers it after a successful call; supportUnread never changes
    /// inside the dialog.
    /// </summary>
    private int announcementUnread;
    private readonly int supportUnread;

    public Task<bool> Result => completion.Task;
    /// <summary>
    /// Raised with the announcement id only after the client call succeeds, so listeners can update
    /// their own counts.
    /// </summary>
    public event Action<string>? MarkedRead;

    public AnnouncementsDialog(MelratixClient melratix, List<JsonObject?> announcements, int announcementUnread, int supportUnread)
    {
        InitializeComponent();
        this.melratix = melratix;
        this.announcements = announcements;
        this.announcementUnread = announcementUnread;
        this.supportUnread = supportUnread;
        // PreviewKeyDown tunnels from the root down, so Escape reaches the dialog even when a
        // focused child would otherwise handle the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                completion.TrySetResult(false);
            }
        };
        Render();
    }

    private void Render()
    {
        // The badge counts both sources; for example 2 unread announcements and 1 support reply
        // show "3 NEW", while the support card shows "1 new reply waiting in Support".
        var total = announcementUnread + supportUnread;
        NewBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
        NewBadgeText.Text = $"{total} NEW";
        SupportCard.Visibility = supportUnread > 0 ? Visibility.Visible : Visibility.Collapsed;
        SupportText.Text = $"{supportUnread} new {(supportUnread == 1 ? "reply" : "replies")} waiting in Support";

        // Every call discards and rebuilds all cards, which is how a changed marking set or read
        // flag becomes visible.
        List.Children.Clear();
        if (announcements.Count == 0)
        {
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MinHeight = 240 };
            empty.Children.Add(new LucideIcon { Kind = "bell", Width = 28, Height = 28, Opacity = 0.6, Margin = new Thickness(0, 90, 0, 12), Stroke = Res("TextSecondaryBrush") });
            empty.Children.Add(new TextBlock { Text = "No announcements yet", Foreground = Res("TextSecondaryBrush"), HorizontalAlignment = HorizontalAlignment.Center });
            List.Children.Add(empty);
            return;
        }
        foreach (var a in announcements)
        {
            // A null entry would make Card throw when it indexes the object.
            List.Children.Add(Card(a!));
        }
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Accepts any string BrushConverter understands; the eight-digit colours used below carry
    /// alpha in their first two hex digits.
    /// </summary>
    private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    private UIElement Card(JsonObject a)
    {
        var id = a["announcement_id"]?.ToString() ?? "";
        // Only a JSON true counts as read; a missing key, null, false or the string "true" leaves
        // the card unread.
        var read = a["is_read"] is JsonNode node && node.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var col = new StackPanel();

        var head = new DockPanel();
        var badge = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            BorderThickness = new Thickness(1),
            Background = read ? Hex("#1F22C55E") : Hex("#1FF26B1F"),
            BorderBrush = read ? Hex("#3D22C55E") : Hex("#33F26B1F"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // Binds the corner radius to the badge's own rendered height through the converter
        // registered as PillRadius, so the rounding follows the badge's size.
        badge.SetBinding(Border.CornerRadiusProperty, new System.Windows.Data.Binding("ActualHeight") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self), Converter = (System.Windows.Data.IValueConverter)Application.Current.Resources["PillRadius"] });
        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal };
        if (read)
        {
            badgeRow.Children.Add(new LucideIcon { Kind = "check", Width = 12, Height = 12, Stroke = Hex("#4ADE80"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        badgeRow.Children.Add(new TextBlock { Text = read ? "READ" : "UNREAD", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = read ? Hex("#4ADE80") : Res("OrangeBrush") });
        badge.Child = badgeRow;
        // Docked right before the title row is added, so the last child fills the remaining width
        // and long titles wrap instead of pushing the badge aside.
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        if (!read)
        {
            titleRow.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Res("OrangeBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 10, 0) });
        }
        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock { Text = a["title"]?.ToString() ?? "", FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        titleStack.Children.Add(new TextBlock { Text = FormatTimestamp(a["published_at"]?.ToString()), FontSize = 12, Foreground = Res("TextMutedBrush") });
        titleRow.Children.Add(titleStack);
        head.Children.Add(titleRow);
        col.Children.Add(head);

        // Relative image paths resolve against the portal origin; null means no path or one that
        // cannot be combined, and the image is skipped.
        var imageUrl = ImageUrl(a["image_path"]?.ToString());
        if (imageUrl != null)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = imageUrl;
                // OnLoad caches the full image in memory once it has loaded, instead of reading
                // the source lazily.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                col.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(12),
                    ClipToBounds = true,
                    BorderBrush = Hex("#0FFFFFFF"),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 16, 0, 0),
                    MaxHeight = 280,
                    Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill, MaxHeight = 280 }
                });
            }
            catch { }
        }

        var body = new TextBlock { FontSize = 14, LineHeight = 23.8, Foreground = Hex("#C8CDD9"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
        foreach (var part in System.Text.RegularExpressions.Regex.Split(a["body"]?.ToString() ?? "", @"(https?://[^\s]+)"))
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(part, @"^https?://"))
            {
                // Trim trailing punctuation so "…/notes." still opens the right page.
                var trimmed = System.Text.RegularExpressions.Regex.Replace(part, @"[.,;:!?)]*$", "");
                var link = new Hyperlink(new Run(trimmed)) { Foreground = Hex("#FF8A3D"), TextDecorations = null, Cursor = Cursors.Hand };
                // UseShellExecute hands the URL to the default handler; launch failures are
                // swallowed.
                link.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(trimmed) { UseShellExecute = true }); } catch { } };
                body.Inlines.Add(link);
                body.Inlines.Add(new Run(part[trimmed.Length..]));
            }
            else
            {
                body.Inlines.Add(new Run(part));
            }
        }
        col.Children.Add(body);

        if (!read)
        {
            // While the id is in marking, the card shows a disabled "Marking…" button; this is
            // what the re-render at the start of MarkRead displays.
            var mark = new Button
            {
                Style = (Style)Application.Current.Resources["PrimaryButton"],
                MinHeight = 38,
                Padding = new Thickness(16, 0, 16, 0),
                FontSize = 13.4,
                Content = marking.Contains(id) ? "Marking…" : "Mark as read",
                IsEnabled = !marking.Contains(id),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            mark.Click += async (_, _) => await MarkRead(id);
            col.Children.Add(mark);
        }

        return new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BorderBrush = read ? Hex("#0FFFFFFF") : Hex("#2EF26B1F"),
            Background = read ? Hex("#04FFFFFF") : Hex("#0AF26B1F"),
            Padding = new Thickness(22, 20, 22, 20),
            Margin = new Thickness(0, 0, 0, 14),
            Child = col
        };
    }

    private async Task MarkRead(string id)
    {
        // Empty ids are never sent. HashSet.Add returns false for an id already present, so a
        // double click makes only one call.
        if (id.Length == 0 || !marking.Add(id))
        {
            return;
        }
        // Re-render before awaiting, so the busy button appears while the request is in flight.
        Render();
        try
        {
            await melratix.MarkAnnouncementReadAsync(id);
            // Patches every object carrying this id, not just the first, so duplicates in the list
            // all turn read.
            foreach (var a in announcements.Where(a => a?["announcement_id"]?.ToString() == id))
            {
                a!["is_read"] = true;
                a["read_at"] ??= DateTime.UtcNow.ToString("o");
            }
            // Clamped at zero so a counter already out of step with the list never goes negative.
            announcementUnread = Math.Max(announcementUnread - 1, 0);
            MarkedRead?.Invoke(id);
        }
        catch { }
        finally
        {
            // Runs on success and failure alike, so a failed call re-enables the button and leaves
            // the card unread.
            marking.Remove(id);
            Render();
        }
    }

    private static string FormatTimestamp(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        // Strings without an offset are taken as UTC, then converted to local time and formatted
        // with the short "g" pattern; unparseable values are shown as given.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : value;
    }

    private static Uri? ImageUrl(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        // Absolute paths replace the origin entirely and relative ones are joined to it; TryCreate
        // returns false rather than throwing when they cannot be combined.
        return Uri.TryCreate(new Uri(MelratixClient.PortalOrigin), path, out var uri) ? uri : null;
    }

    private void OnOpenSupport(object sender, RoutedEventArgs e) => completion.TrySetResult(true);
    private void OnClose(object sender, RoutedEventArgs e) => completion.TrySetResult(false);
    private void OnBackdrop(object sender, MouseButtonEventArgs e) => completion.TrySetResult(false);
    private void OnPanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
