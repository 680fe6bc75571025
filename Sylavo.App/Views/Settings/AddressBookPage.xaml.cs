/*
 * Shows the stored contacts as a filterable list and routes add, edit and delete actions from it.
 * Rebuild reads every contact from the ContactStore, keeps those whose name or address contains
 * the trimmed search text, wraps each in a Row for display and toggles the empty card and the
 * search placeholder. Edit and delete buttons carry the contact id in their Tag. A delete asks for
 * confirmation first and rebuilds the list afterwards.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Settings;

// Address Book — a searchable contact list (name / wallet address) with
// Edit / Delete per row and an "add" affordance, backed by the local
// ContactStore.
public partial class AddressBookPage : System.Windows.Controls.UserControl
{
    private readonly AppSession session;
    private readonly Navigator nav;
    private readonly ContactStore contacts;

    public AddressBookPage(AppSession session, Navigator nav)
    {
        InitializeComponent();
        this.session = session;
        this.nav = nav;
        contacts = new ContactStore(session.Storage);
        // On every load: the add/edit page saves and goes Back to this same instance.
        Loaded += (_, _) => Rebuild();
    }

    /// <summary>
    /// Display wrapper around one Contact; every property is derived from it when read, so the XAML
    /// binds to Row rather than to Contact directly.
    /// </summary>
    public sealed class Row
    {
        public required Contact Contact { get; init; }
        public string Id => Contact.Id;
        public string Name => Contact.Name;
        /// <summary>
        /// Uppercased first character of the name, or "?" for an empty name.
        /// </summary>
        public string Avatar =>
            (Contact.Name.Length > 0 ? Contact.Name[0] : '?').ToString().ToUpperInvariant();
        public string ChainBadge => Contact.ChainType ?? "Unknown";
        public string ShortAddress => Truncate(Contact.Address);
    }

    /// <summary>
    /// Addresses up to 18 characters are shown whole; longer ones keep the first 8 and the last 6,
    /// so a 42-character address becomes 17 characters.
    /// </summary>
    private static string Truncate(string value) =>
        value.Length <= 18 ? value : value[..8] + "..." + value[^6..];

    private void Rebuild()
    {
        var query = SearchBox.Text.Trim();
        // An empty query keeps every contact. Otherwise the name or the address must contain it,
        // ignoring case.
        var rows = contacts.ReadAll()
            .Where(c => query.Length == 0 ||
                        c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        c.Address.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(c => new Row { Contact = c })
            .ToList();

        List.ItemsSource = rows;
        EmptyCard.Visibility = rows.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The empty card's wording depends on whether the list is empty because of the search or
        // because no contacts exist.
        EmptyTitle.Text = query.Length > 0 ? "No contacts found" : "No contacts yet";
        EmptyBody.Text = query.Length > 0
            ? "Try a different search term."
            : "Add your first contact to save a wallet address.";
        // Checks the untrimmed text, so a box holding only spaces hides the placeholder even
        // though it filters nothing.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => Rebuild();

    /// <summary>
    /// Resets navigation to a fresh instance of this page rather than going back.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) =>
        nav.Reset(new AddressBookPage(session, nav));

    private void OnAdd(object sender, RoutedEventArgs e) =>
        nav.Navigate(new AddEditContactPage(session, nav, null));

    private void OnEdit(object sender, RoutedEventArgs e) =>
        nav.Navigate(new AddEditContactPage(session, nav, (string)((FrameworkElement)sender).Tag));

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the contact id set by the row template.
        var id = (string)((FrameworkElement)sender).Tag;
        var contact = contacts.FindById(id);
        // The contact is fetched again, so a stale id leaves without asking.
        if (contact is null) return;
        var choice = await DialogHost.Alert(
            "Delete Contact",
            "Remove \"" + contact.Name + "\" from your address book?",
            AlertType.Confirm,
            new[]
            {
                new AlertButton("Cancel", AlertButtonKind.Secondary),
                new AlertButton("Delete", AlertButtonKind.Destructive),
            });
        // The result is the label of the pressed button, so this string must match the "Delete"
        // button above.
        if (choice == "Delete")
        {
            contacts.Delete(id);
            Rebuild();
        }
    }
}
