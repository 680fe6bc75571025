/*
 * A header bar whose bell shows one combined unread count for announcements and support updates
 * for the active wallet address. Init has to run before Loaded fires, because StartBell returns
 * early without a session and address, and then polling never starts. StartBell validates the
 * profile and shows the bell only if that succeeds, then fetches once and starts a 30-second poll.
 * Each refresh fetches both sources concurrently and records announcement ids in a seen set kept
 * in app storage. It raises tray notifications only for ids first seen after the initial fetch,
 * then redraws the badge. Opening the bell shows a dialog that can mark items read and may lead to
 * the support area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using Sylavo.App.Services;
using Sylavo.App.Views.Melratix;

namespace Sylavo.App.Controls;

/// <summary>
/// The MELRATIX tab-bar header (MelratixTopNav.jsx): MELRATIX | Portfolio | Explorer | Pools ............. 🔔 00nlo
/// The bell opens announcements and support updates; the wallet button opens the wallet menu.
/// </summary>
public partial class MelratixTopNav : UserControl
{
    private AppSession? session;
    /// <summary>
    /// Started only after a successful StartBell. It stops on Unloaded, or when both fetches report
    /// an authentication failure.
    /// </summary>
    private readonly DispatcherTimer pollTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Kept sorted newest first, and handed to the dialog as is.
    /// </summary>
    private List<JsonObject> announcements = [];
    private const string SeenStorageKey = "melratix_announcement_seen_ids";
    /// <summary>
    /// PersistSeen writes only the last 200 ids in the set's enumeration order.
    /// </summary>
    private const int MaxSeenIds = 200;
    private int announcementUnread;
    private int supportUnread;
    private bool authenticated;
    /// <summary>
    /// Held in memory only, so each new control instance seeds again without notifying.
    /// </summary>
    private bool seeded;
    private HashSet<string>? seenIds;
    /// <summary>
    /// Non-null while a dialog is open, so a second bell click or tray click does not stack another
    /// dialog.
    /// </summary>
    private AnnouncementsDialog? openDialog;
    private string address = "";

    public MelratixTopNav()
    {
        InitializeComponent();
        // DispatcherTimer ticks on the UI thread, so the refresh can touch BellHost and the badge
        // directly.
        pollTimer.Tick += async (_, _) => await RefreshAnnouncements();
        Loaded += async (_, _) => await StartBell();
        // Loaded runs StartBell again, which revalidates the profile before restarting the timer.
        Unloaded += (_, _) => pollTimer.Stop();
    }

    private async Task StartBell()
    {
        if (session is null || address.Length == 0) return;
        // Any exception during validation counts as not authenticated and hides the bell.
        try { authenticated = await session.Melratix.GetValidatedProfileAsync(address) is not null; }
        catch { authenticated = false; }
        BellHost.Visibility = authenticated ? Visibility.Visible : Visibility.Collapsed;
        if (!authenticated) return;
        await RefreshAnnouncements();
        pollTimer.Start();
    }

    private HashSet<string> SeenIds()
    {
        // Loaded from storage once. Later additions change only this in-memory set until
        // PersistSeen writes it.
        if (seenIds is not null) return seenIds;
        seenIds = [];
        try
        {
            // A missing key or a non-array value gives an empty set. Empty entries are skipped,
            // and a storage exception keeps whatever ids were already added.
            if (session?.Storage.App.GetNode(SeenStorageKey) is JsonArray arr)
                foreach (var item in arr)
                {
                    var id = item?.ToString();
                    if (!string.IsNullOrEmpty(id))
                        seenIds.Add(id);
                }
        }
        catch { }
        return seenIds;
    }

    private void PersistSeen()
    {
        try
        {
            // With 250 ids, only the last 200 enumerated are written, while the in-memory set
            // keeps all 250. Storage errors are swallowed so a failed write cannot break a
            // refresh.
            var ids = SeenIds().TakeLast(MaxSeenIds).Select(i => (JsonNode?)JsonValue.Create(i)).ToArray();
            session?.Storage.App.SetJson(SeenStorageKey, new JsonArray(ids).ToJsonString());
        }
        catch { }
    }

    private async Task RefreshAnnouncements()
    {
        if (session is null) return;
        var melratix = session.Melratix;
        // Both requests start before either is awaited, so they run concurrently. Each await
        // captures its own exception, so one failure does not hide the other result.
        var announcementsTask = melratix.FetchAnnouncementsAsync();
        var supportTask = melratix.FetchSupportUnreadCountAsync();
        Exception? announcementsFailure = null;
        Exception? supportFailure = null;
        try { await announcementsTask; }
        catch (Exception e) { announcementsFailure = e; }
        try { await supportTask; }
        catch (Exception e) { supportFailure = e; }
        // Result is read only for a task that did not fault, because Result on a faulted task
        // throws. A non-object response keeps the previous list and count.
        if (announcementsFailure is null && announcementsTask.Result is JsonObject obj)
        {
            // Each entry is cloned because a JsonNode can have only one parent. Missing or
            // unparsable published_at sorts last as MinValue. Non-object elements are dropped, and
            // a missing array gives an empty list.
            var list = (obj["announcements"] as JsonArray)?.OfType<JsonObject>().Select(a => (JsonObject)a.DeepClone())
                .OrderByDescending(a => DateTimeOffset.TryParse(a["published_at"]?.ToString(), out var d) ? d : DateTimeOffset.MinValue).ToList()
                ?? [];
            var seen = SeenIds();
            // The first successful fetch only marks every current id as seen, so announcements
            // that already exist do not pop up as tray notifications.
            if (!seeded)
            {
                foreach (var a in list)
                    if (a["announcement_id"]?.ToString() is { Length: > 0 } id) seen.Add(id);
                seeded = true;
            }
            else
            {
                foreach (var a in list)
                {
                    // Entries the server already reports as read are skipped without notifying.
                    if (a["is_read"] is { } readNode && readNode.GetValueKind() == System.Text.Json.JsonValueKind.True) continue;
                    var id = a["announcement_id"]?.ToString() ?? "";
                    // HashSet.Add returns false for a known id, so each id notifies at most once.
                    // An empty id never notifies.
                    if (id.Length > 0 && seen.Add(id))
                    {
                        var body = a["body"]?.ToString() ?? "";
                        // Body is cut to 220 characters; the click callback marshals to the UI
                        // thread and brings the window (maybe hidden to the tray) up before
                        // opening the dialog.
                        TrayIcon.Current?.Notify(a["title"]?.ToString() is { Length: > 0 } t ? t : "MELRATIX Announcement", body.Length > 220 ? body[..220] : body,
                            () => Dispatcher.Invoke(() => { (Application.Current.MainWindow as ShellWindow)?.BringToFront(); OnBell(this, new RoutedEventArgs()); }));
                    }
                }
            }
            PersistSeen();
            announcements = list;
            // A missing or non-numeric unread_count counts as 0.
            announcementUnread = (int)MelratixHelpers.ToNumber(obj["unread_count"]);
        }
        // If the support fetch failed, its previous count stays.
        if (supportFailure is null)
            supportUnread = supportTask.Result;
        // Both failures must be authentication errors. If only one is, or either fails for another
        // reason, polling continues and the badge is redrawn.
        if (IsUnauthenticated(announcementsFailure) && IsUnauthenticated(supportFailure))
        {
            authenticated = false;
            pollTimer.Stop();
            BellHost.Visibility = Visibility.Collapsed;
            return;
        }
        RenderBadge();
    }

    internal static bool IsUnauthenticated(Exception? e)
        => e is not null && (e.Message.Contains("401") || e.Message.Contains("403") || e.Message.Contains("Session token required") || e is MelratixApiException { Status: 401 or 403 });

    private void RenderBadge()
    {
        // For example, 120 announcements plus 3 support gives the badge "99+" and the tooltip "123
        // unread updates". A total of 1 reads "1 unread update", and 0 hides the badge.
        var total = announcementUnread + supportUnread;
        BellBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
        BellBadgeText.Text = total > 99 ? "99+" : total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        BellButton.ToolTip = total > 0 ? $"{total} unread update{(total == 1 ? "" : "s")}" : "Announcements";
    }

    public void Init(AppSession session, string active)
    {
        this.session = session;
        // Shows "@" plus the agent name when the active account has a non-empty one, otherwise
        // "MELRATIX".
        BrandLabel.Text = (session.Active is { } a ? session.Melratix.GetAgentName(a.PublicKey) : null) is { Length: > 0 } name ? "@" + name : "MELRATIX";
        address = session.Active?.PublicKey ?? "";
        // An address of 10 or more characters shows its first 6 and last 4 characters, so
        // "abcdefghijkl" becomes "abcdef…ijkl". Shorter addresses show whole, and an empty one
        // shows "—".
        WalletText.Text = address.Length >= 10 ? address[..6] + "…" + address[^4..] : address.Length > 0 ? address : "—";
    }

    private async void OnBell(object sender, RoutedEventArgs e)
    {
        if (session is null || openDialog is not null) return;
        var dialog = new AnnouncementsDialog(session.Melratix, announcements, announcementUnread, supportUnread);
        // Each read mark is saved at once, and the announcement count drops by one but never below
        // zero.
        dialog.MarkedRead += id =>
        {
            SeenIds().Add(id);
            PersistSeen();
            announcementUnread = Math.Max(announcementUnread - 1, 0);
            RenderBadge();
        };
        openDialog = dialog;
        bool openSupport;
        // The handle from DialogHost.Open is disposed once Result completes. True means the user
        // asked for support.
        using (DialogHost.Open(dialog))
            openSupport = await dialog.Result;
        openDialog = null;
        if (openSupport) session.NavigateArea?.Invoke("MELRATIX Support");
    }

    private void OnWalletMenu(object sender, RoutedEventArgs e)
    {
        // A fresh menu is built on every click.
        var menu = new ContextMenu { PlacementTarget = WalletButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var copy = new MenuItem { Header = "Copy address" };
        copy.Click += (_, _) => { if (address.Length > 0) Clipboard.SetText(address); };
        var settings = new MenuItem { Header = "Settings" };
        settings.Click += (_, _) => session?.NavigateArea?.Invoke("Settings");
        var change = new MenuItem { Header = "Change Wallet" };
        change.Click += (_, _) => session?.NavigateArea?.Invoke("Wallet");
        menu.Items.Add(copy);
        menu.Items.Add(settings);
        menu.Items.Add(change);
        menu.IsOpen = true;
    }

    private void OnPortfolio(object sender, RoutedEventArgs e) => session?.Content.Reset(new MelratixPortfolioPage(session));
    private void OnExplorer(object sender, RoutedEventArgs e) => session?.Content.Reset(new ExplorerPage(session, "overview"));
    private void OnPools(object sender, RoutedEventArgs e) => session?.Content.Reset(new ExplorerPage(session, "pools"));
}
