/*
 * Runs a support ticket screen that toggles one of three panels (list, create, detail), with every
 * action going through session.Melratix. LoadList fetches tickets and fills the list or an
 * empty/error card. Creating a ticket returns to a reloaded list. Opening a ticket stores its id
 * in detailTicketId, which LoadDetail, OnSend and OnCloseTicket all read; sending or closing then
 * reloads the detail view.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Support;

/// <summary>MELRATIX.Support Ticket channel — list/open/create/reply/close support tickets.</summary>
public partial class SupportChannelPage : UserControl
{
    /// <summary>
    /// Wraps a raw ticket JSON object; each property is recomputed on every read, with defaults for
    /// missing fields.
    /// </summary>
    public sealed class TicketRow
    {
        public required JsonObject Ticket { get; init; }
        public long TicketId => (long)MelratixHelpers.ToNumber(Ticket["ticket_id"]);
        public string Subject => Ticket["subject"]?.GetValue<string>() ?? "(no subject)";
        /// <summary>
        /// A missing status falls back to "open" before title-casing.
        /// </summary>
        public string Status => MelratixHelpers.TitleCase(Ticket["status"]?.GetValue<string>() ?? "open");
        /// <summary>
        /// When yields an empty string for missing or unparsable timestamps, leaving just "Updated
        /// ".
        /// </summary>
        public string Sub => "Updated " + When(Ticket["last_activity_at"]);
    }

    public sealed record MessageRow(string Who, string Body, HorizontalAlignment Align);

    readonly AppSession session;
    public SupportChannelPage(AppSession session) { InitializeComponent(); this.session = session; LoadList(); }

    /// <summary>
    /// A null node passes null to TryParse, which fails and returns ""; a parsed value is converted
    /// to local time and shown in the culture's short date plus short time form.
    /// </summary>
    static string When(JsonNode? node) => DateTimeOffset.TryParse(node?.GetValue<string>(), out var d) ? d.LocalDateTime.ToString("g", CultureInfo.CurrentCulture) : "";

    /// <summary>
    /// Exactly one of the three panels stays visible; the other two are collapsed.
    /// </summary>
    void Show(UIElement panel)
    {
        ListPanel.Visibility = panel == ListPanel ? Visibility.Visible : Visibility.Collapsed;
        CreatePanel.Visibility = panel == CreatePanel ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = panel == DetailPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Exceptions are caught inside, so callers start this without awaiting it.
    /// </summary>
    async void LoadList()
    {
        Show(ListPanel);
        LoadingText.Visibility = Visibility.Visible;
        try
        {
            var list = (await session.Melratix.SupportTicketsAsync()).OfType<JsonObject>().Select(t => new TicketRow { Ticket = t }).ToList();
            TicketList.ItemsSource = list;
            TicketCountText.Text = $"{list.Count} ticket{(list.Count == 1 ? "" : "s")}";
            // These are restored on success because a previous failure collapsed them and replaced
            // the text.
            EmptyText.Text = "Start a new conversation with the MELRATIX support team.";
            EmptyTitle.Visibility = EmptyNewButton.Visibility = EmptyIcon.Visibility = Visibility.Visible;
            EmptyCard.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // A whitelist exception gets a connect prompt; any other failure gets a generic
            // message, and the new-ticket button is hidden in both cases.
            EmptyText.Text = ex is MelratixWhitelistException ? "Connect to MELRATIX to use support." : "Couldn't load tickets.";
            EmptyTitle.Visibility = EmptyNewButton.Visibility = EmptyIcon.Visibility = Visibility.Collapsed;
            EmptyCard.Visibility = Visibility.Visible;
        }
        finally { LoadingText.Visibility = Visibility.Collapsed; }
    }

    void OnNew(object sender, RoutedEventArgs e) { SubjectBox.Text = ""; DescriptionBox.Text = ""; CreateError.Visibility = Visibility.Collapsed; SubmitButton.IsEnabled = false; Show(CreatePanel); }
    /// <summary>
    /// Submit is enabled only when both subject and description contain non-whitespace text.
    /// </summary>
    void OnCreateChanged(object sender, TextChangedEventArgs e) => SubmitButton.IsEnabled = SubjectBox.Text.Trim().Length > 0 && DescriptionBox.Text.Trim().Length > 0;
    async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // Disabling before the await blocks repeat submissions while the request is in flight.
        SubmitButton.IsEnabled = false; SubmitButton.Content = "Submitting…";
        // On success LoadList switches back to the list panel; on failure the button is re-enabled
        // so the user can retry.
        try { await session.Melratix.CreateSupportTicketAsync(SubjectBox.Text.Trim(), DescriptionBox.Text.Trim()); LoadList(); }
        catch (Exception ex) { CreateError.Text = ex.Message.Length > 0 ? ex.Message : "Couldn't create the ticket."; CreateError.Visibility = Visibility.Visible; SubmitButton.IsEnabled = true; }
        finally { SubmitButton.Content = "Submit"; }
    }
    void OnCancelCreate(object sender, RoutedEventArgs e) => Show(ListPanel);

    /// <summary>
    /// Id of the ticket shown in the detail panel; every detail action uses it.
    /// </summary>
    long detailTicketId;
    /// <summary>
    /// The row's Tag carries its TicketRow, which supplies the id and subject.
    /// </summary>
    void OnOpenTicket(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is TicketRow r) { detailTicketId = r.TicketId; DetailSubject.Text = r.Subject; LoadDetail(); } }

    async void LoadDetail()
    {
        Show(DetailPanel);
        try
        {
            var detail = await session.Melratix.SupportTicketAsync(detailTicketId) as JsonObject;
            // A missing ticket or status counts as "open", so the close button stays visible.
            var status = detail?["ticket"]?["status"]?.GetValue<string>() ?? "open";
            CloseTicketButton.Visibility = status == "closed" ? Visibility.Collapsed : Visibility.Visible;
            var rows = (detail?["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(m =>
            {
                // Only sender_kind "user" is right-aligned as "You"; any other value is shown as
                // Support.
                var user = m["sender_kind"]?.GetValue<string>() == "user";
                return new MessageRow(user ? "You" : "Support", m["body"]?.GetValue<string>() ?? "", user ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }).ToList();
            MessageList.ItemsSource = rows;
        }
        catch (Exception ex) { MessageList.ItemsSource = new[] { new MessageRow("Support", ex.Message, HorizontalAlignment.Left) }; }
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        var text = ReplyBox.Text.Trim();
        if (text.Length == 0) return;
        // The box is cleared before the request is awaited.
        ReplyBox.Text = "";
        try { await session.Melratix.CreateSupportMessageAsync(detailTicketId, text); LoadDetail(); }
        catch (Exception ex) { await DialogHost.Error("Message Failed", ex.Message); }
    }

    async void OnCloseTicket(object sender, RoutedEventArgs e)
    {
        var choice = await DialogHost.Alert("Close Ticket", "Close this support ticket?", AlertType.Confirm,
            new AlertButton("Keep Open", AlertButtonKind.Secondary), new AlertButton("Close", AlertButtonKind.Primary));
        // Only the "Close" button proceeds; "Keep Open" or any other result leaves the ticket
        // untouched.
        if (choice != "Close") return;
        try { await session.Melratix.CloseSupportTicketAsync(detailTicketId); LoadDetail(); }
        catch (Exception ex) { await DialogHost.Error("Close Failed", ex.Message); }
    }
    /// <summary>
    /// Going back reloads the list, so status and activity changes show up.
    /// </summary>
    void OnBackToList(object sender, RoutedEventArgs e) => LoadList();
}
