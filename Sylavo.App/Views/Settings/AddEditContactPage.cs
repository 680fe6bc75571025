/*
 * Lets the user add a wallet contact or edit an existing one, working against a ContactStore built
 * over the session's storage. In edit mode the constructor loads the saved name and address, or
 * goes straight back if the id no longer resolves. Address edits refresh a chain-type label. Save
 * runs its checks in order and stops at the first failure, otherwise it adds or updates the
 * contact and pops the page.
 */
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Settings;

// Pushed onto the Settings stack. editId null = add new, otherwise edit the
// contact with that id.
public partial class AddEditContactPage : UserControl
{
    private readonly AppSession session;
    private readonly Navigator nav;
    private readonly ContactStore contacts;
    private readonly string? editId;

    public AddEditContactPage(AppSession session, Navigator nav, string? contactId)
    {
        InitializeComponent();
        this.session = session;
        this.nav = nav;
        contacts = new ContactStore(session.Storage);
        editId = contactId;
        if (editId is not null)
        {
            var existing = contacts.FindById(editId);
            // A stale id means the contact is gone; the page pops itself and returns before any
            // field is filled.
            if (existing is null) { nav.Back(); return; }
            TitleText.Text = "Edit Contact";
            SaveButton.Content = "Save Changes";
            NameBox.Text = existing.Name;
            AddressBox.Text = existing.Address;
            // Called directly so the label matches the loaded address.
            UpdateDetected();
        }
    }

    private void OnAddressChanged(object sender, TextChangedEventArgs e) => UpdateDetected();

    private void UpdateDetected()
    {
        // Detection runs on trimmed text. A non-null result outside the two known labels gets
        // empty text but still turns visible.
        string? detected = Addr.DetectChainType(AddressBox.Text.Trim());
        DetectedText.Text = detected switch
        {
            "EVM" => "EVM Address",
            "NON-EVM" => "Solana Address",
            _ => "",
        };
        DetectedText.Visibility = detected is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnPaste(object sender, RoutedEventArgs e)
    {
        // Any exception from the clipboard read shows the error dialog.
        try { AddressBox.Text = Clipboard.GetText().Trim(); }
        catch { await DialogHost.Error("Paste Failed", "Failed to read from clipboard."); }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string address = AddressBox.Text.Trim();
        if (name.Length == 0)
        {
            await DialogHost.Error("Missing Name", "Enter a name for this contact.");
            return;
        }
        if (address.Length == 0)
        {
            await DialogHost.Error("Missing Address", "Enter a wallet address.");
            return;
        }
        string? chainType = Addr.DetectChainType(address);
        if (chainType is null)
        {
            await DialogHost.Error("Invalid Address", "Enter a valid EVM or Solana address.");
            return;
        }
        // The editing id goes along with the address. A non-null result is the conflicting
        // contact, whose name is shown.
        if (contacts.FindDuplicate(address, editId) is { } duplicate)
        {
            await DialogHost.Alert("Duplicate Address",
                $"This address is already saved as \"{duplicate.Name}\".", AlertType.Warning);
            return;
        }
        // The detected chain type is stored with the contact.
        if (editId is not null) contacts.Update(editId, name, address, chainType);
        else contacts.Add(name, address, chainType);
        nav.Back();
    }

    private void OnBack(object sender, RoutedEventArgs e) => nav.Back();
}
