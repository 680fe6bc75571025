/*
 * Shows the stored wallet accounts as a filtered list and lets the user switch, rename, copy, hide
 * or delete them. Every change funnels into Rebuild, which reads the hidden-key set from app
 * storage, filters session.Wallets.All() by the hidden toggle and the search text, and binds fresh
 * Row objects to the list. Hidden state lives only in storage as a JSON array of public keys, so
 * each edit reads the whole set through HiddenKeys, changes it and writes it back through
 * SaveHidden. ShowDialog closes any earlier overlay before opening one, and CloseDialog disposes
 * its handle on cancel, navigation and unload. Rename and delete call into session.Wallet, then
 * session.Reload before Rebuild, so the list shows the new state.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>
/// Lists the stored wallet accounts with search, a hidden-wallet toggle, a per-row context menu
/// (rename/copy/hide/delete), and the Add / Edit dialogs. Deleting confirms first; renaming requires a
/// non-empty name that no other account uses.
/// </summary>
public partial class WalletListPage : UserControl
{
    private readonly AppSession session;

    /// <summary>
    /// When true the list shows only hidden wallets, not every wallet; Rebuild's filter excludes
    /// one group or the other.
    /// </summary>
    private bool showHidden;

    /// <summary>
    /// Handle returned by DialogHost.Open for the overlay now open, or null; CloseDialog disposes
    /// it to dismiss the overlay.
    /// </summary>
    private IDisposable? openDialog;

    /// <summary>
    /// Account the rename dialog is editing, set by OpenRename; OnRenameSave does nothing while it
    /// is null.
    /// </summary>
    private WalletAccount? renaming;

    public WalletListPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // Start with both dialogs detached; they're re-added only while open, so a closed dialog neither traps
        // keyboard focus nor paints into this page after it is replaced.
        RootGrid.Children.Remove(AddOverlay);
        RootGrid.Children.Remove(RenameOverlay);
        // Disposing on unload keeps an overlay opened through DialogHost from outliving this page
        // after navigation.
        Unloaded += (_, _) => CloseDialog();
        // Rebuild reads SearchBox.Text, so it must run after InitializeComponent has created the
        // controls.
        Rebuild();
    }

    /// <summary>
    /// A frozen brush can't change, which lets one static instance be shared by every row.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // ------------------------------------------------------------------ Data

    private HashSet<string> HiddenKeys()
    {
        var keys = new HashSet<string>();
        // A missing key or a non-array value yields an empty set; non-string entries are skipped
        // and duplicates collapse into one.
        if (session.Storage.App.GetNode(AppStorage.HiddenWalletsKey) is JsonArray array)
        {
            foreach (var node in array)
            {
                if (node is JsonValue value && value.TryGetValue<string>(out var key))
                {
                    keys.Add(key);
                }
            }
        }

        return keys;
    }

    private void SaveHidden(HashSet<string> keys)
    {
        // Overwrites the stored array with the whole set, in the set's enumeration order.
        session.Storage.App.SetJson(AppStorage.HiddenWalletsKey, new JsonArray(keys.Select(k => (JsonNode)k).ToArray()).ToJsonString());
    }

    private void Rebuild()
    {
        var hidden = HiddenKeys();
        var search = SearchBox.Text;
        var activeKey = session.Active?.PublicKey;
        // With hidden = {K1}, showHidden false lists every account except K1, and true lists only
        // K1. The search matches the name or the full public key, ignoring case, and an empty
        // search matches all. The Select index counts only filtered rows, so the first visible row
        // gets no top margin and each later row gets 14.
        var rows = session.Wallets.All()
            .Where(a => showHidden ? hidden.Contains(a.PublicKey) : !hidden.Contains(a.PublicKey))
            .Where(a => search.Length == 0
                || a.AccountName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || a.PublicKey.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select((a, i) => new Row
            {
                PublicKey = a.PublicKey,
                Name = a.AccountName,
                ShortAddress = Format.Truncate(a.PublicKey, 8, 6),
                Avatar = a.AccountName.Length > 0 ? a.AccountName.Substring(0, 1).ToUpperInvariant() : string.Empty,
                IsActive = a.PublicKey == activeKey,
                IsHidden = hidden.Contains(a.PublicKey),
                RowMargin = new Thickness(0, i == 0 ? 0 : 14, 0, 0),
            })
            .ToList();

        // Row has no change notification, so assigning a new list is what makes any change appear.
        List.ItemsSource = rows;
        // The empty card also shows when the search filters out every row, or when showHidden is
        // on and nothing is hidden.
        EmptyCard.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Only the active row carries a tint; the rest use the app's card brushes.</summary>
    private static readonly Brush ActiveBackground = Frozen(Color.FromRgb(0x25, 0x1B, 0x1D));

    private static readonly Brush ActiveBorder = Frozen(Color.FromArgb(0x4D, 0xFF, 0x67, 0x23));

    /// <summary>
    /// One wallet row as bound by the list's item template. The tints are shared frozen brushes rather than
    /// being allocated per row.
    /// </summary>
    public sealed class Row
    {
        /// <summary>The badge and both tints depend only on the one flag, so they derive instead of being duplicated.</summary>
        public Visibility BadgeVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Rows that are not active resolve the shared card brush from application resources each
        /// time the binding reads it.
        /// </summary>
        public Brush RowBackground => IsActive
            ? ActiveBackground
            : (Brush)Application.Current.Resources["CardBgBrush"];

        public Brush RowBorder => IsActive
            ? ActiveBorder
            : (Brush)Application.Current.Resources["CardBorderBrush"];

        /// <summary>
        /// The public key is the row's identity for the active and hidden checks.
        /// </summary>
        public required string PublicKey { get; init; }

        public required string Name { get; init; }

        public required string ShortAddress { get; init; }

        /// <summary>First letter of the account name, shown as the avatar.</summary>
        public required string Avatar { get; init; }

        public required bool IsActive { get; init; }

        public required bool IsHidden { get; init; }

        /// <summary>
        /// Set by position in Rebuild, not by the account.
        /// </summary>
        public Thickness RowMargin { get; init; }
    }

    // ------------------------------------------------------------------ Handlers

    private static string TagOf(object sender) => (string)((FrameworkElement)sender).Tag;

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    private void OnSearch(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty; whitespace counts as text.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Rebuild();
    }

    private void OnToggleHidden(object sender, RoutedEventArgs e)
    {
        showHidden = !showHidden;
        // The label and icon name what the next click will do.
        HiddenLabel.Text = showHidden ? "Hide Hidden" : "Show Hidden";
        HiddenIcon.Kind = showHidden ? "eye-off" : "eye";
        Rebuild();
    }

    private void OnSelect(object sender, RoutedEventArgs e)
    {
        // No Rebuild is needed because the page is left right after the active account changes.
        session.SetActiveAccount(TagOf(sender));
        session.Content.Back();
    }

    /// <summary>
    /// A new menu is built on each call, so the hide label matches current storage and each action
    /// captures this row's key.
    /// </summary>
    private void OnRowContextMenu(object sender, MouseButtonEventArgs e)
    {
        var key = TagOf(sender);
        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            PlacementTarget = (UIElement)sender,
            Style = (Style)FindResource("RowMenu"),
        };
        AddMenuItem(menu, "Edit Account Name", () => OpenRename(key));
        AddMenuItem(menu, "Copy Address", () => CopyAddress(key));
        AddMenuItem(menu, HiddenKeys().Contains(key) ? "Unhide Wallet" : "Hide Wallet", () => ToggleHidden(key));
        AddMenuItem(menu, "Delete Wallet", () => Delete(key), danger: true);
        menu.IsOpen = true;
        // Marking the event handled stops it from routing further up the tree.
        e.Handled = true;
    }

    /// <summary>
    /// Adds a menu item that runs the given action when clicked; the actions act on a key captured from the row.
    /// </summary>
    private MenuItem AddMenuItem(ContextMenu menu, string header, Action action, bool danger = false)
    {
        var item = new MenuItem
        {
            Header = header,
            Style = (Style)FindResource(danger ? "RowMenuItemDanger" : "RowMenuItem"),
        };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
        return item;
    }

    private void ToggleHidden(string key)
    {
        var keys = HiddenKeys();
        // HashSet.Add returns false when the key is already present, so one call flips membership:
        // an absent key is added, a present one is removed.
        if (!keys.Add(key))
        {
            keys.Remove(key);
        }

        SaveHidden(keys);
        Rebuild();
    }

    private void OnEdit(object sender, RoutedEventArgs e) => OpenRename(TagOf(sender));

    private void OpenRename(string publicKey)
    {
        // If no account has this key, nothing opens and renaming stays null.
        renaming = session.Wallets.FindByPublicKey(publicKey);
        if (renaming == null)
        {
            return;
        }

        // Prefilling with the current name and selecting it all lets typing replace the old name
        // at once.
        RenameBox.Text = renaming.AccountName;
        RenameSave.Content = "Save";
        ShowDialog(RenameOverlay);
        RenameBox.Focus();
        RenameBox.SelectAll();
    }

    private void OnRenameChanged(object sender, TextChangedEventArgs e)
    {
        RenamePlaceholder.Visibility = RenameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A name made only of whitespace trims to empty, so Save is disabled.
        RenameSave.IsEnabled = RenameBox.Text.Trim().Length > 0;
    }

    private void OnRenameKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter takes the same path as the button, so it does nothing while Save is disabled.
            OnRenameSave(sender, e);
        }
        else if (e.Key == Key.Escape)
        {
            CloseDialog();
        }
    }

    private void OnRenameCancel(object sender, RoutedEventArgs e) => CloseDialog();

    private async void OnRenameSave(object sender, RoutedEventArgs e)
    {
        if (renaming == null || !RenameSave.IsEnabled)
        {
            return;
        }

        var nextName = RenameBox.Text.Trim();
        if (nextName.Length == 0)
        {
            await DialogHost.Error("Error", "Account name cannot be empty.");
            return;
        }

        // The check skips the account being renamed and compares trimmed names ignoring case: if
        // another account is named "Main", then "main" is rejected, while changing only the case
        // of this account's own name passes.
        if (session.Wallets.All().Any(w => w.PublicKey != renaming.PublicKey
            && string.Equals(w.AccountName.Trim(), nextName, StringComparison.OrdinalIgnoreCase)))
        {
            await DialogHost.Error("Error", "Another account already uses that name.");
            return;
        }

        // Disabling Save stops a second save from starting while this one awaits.
        RenameSave.IsEnabled = false;
        RenameSave.Content = "Saving...";

        try
        {
            session.Wallet.Rename(renaming.PublicKey, nextName);
            // Rebuild reads session.Wallets, so the session must reload first or the old name
            // would still show.
            session.Reload();
            Rebuild();
            // The overlay closes before the success message, so the two never show together.
            CloseDialog();
            await DialogHost.Success("Success", "Account name updated.");
        }
        catch (WalletException ex)
        {
            // Only WalletException is caught; the rename dialog stays open with the typed name so
            // the user can try again.
            await DialogHost.Error("Error", ex.Message);
        }
        finally
        {
            RenameSave.Content = "Save";
            // Save's state is recomputed from the current text, matching the rule in
            // OnRenameChanged.
            RenameSave.IsEnabled = RenameBox.Text.Trim().Length > 0;
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e) => CopyAddress(TagOf(sender));

    private async void CopyAddress(string key)
    {
        try
        {
            Clipboard.SetText(key);
        }
        catch
        {
        }

        await DialogHost.Success("Copied", "Wallet address copied to clipboard.");
    }

    private void OnDelete(object sender, RoutedEventArgs e) => Delete(TagOf(sender));

    private async void Delete(string key)
    {
        var account = session.Wallets.FindByPublicKey(key);
        if (account == null)
        {
            return;
        }

        var result = await DialogHost.Alert(
            "Delete Account",
            $"This removes \"{account.AccountName}\" from this device. Make sure you have backed up its private key or recovery phrase.",
            AlertType.Confirm,
            new AlertButton("Cancel", AlertButtonKind.Secondary),
            new AlertButton("Delete", AlertButtonKind.Destructive));

        // Any result other than "Delete", Cancel included, leaves the account untouched.
        if (result != "Delete")
        {
            return;
        }

        session.Wallet.Delete(account.PublicKey);
        // Drops the deleted key from the hidden set, writing storage only if the key was in it.
        var keys = HiddenKeys();
        if (keys.Remove(account.PublicKey))
        {
            SaveHidden(keys);
        }

        session.Reload();
        Rebuild();
    }

    // ------------------------------------------------------------------ Add dialog

    private void OnAdd(object sender, RoutedEventArgs e) => ShowDialog(AddOverlay);

    /// <summary>
    /// The overlay closes before navigating so it doesn't stay open over the next page.
    /// </summary>
    private void OnCreateAccount(object sender, RoutedEventArgs e)
    {
        CloseDialog();
        session.Content.Navigate(new CreateAccountPage(session));
    }

    private void OnImportKey(object sender, RoutedEventArgs e)
    {
        CloseDialog();
        session.Content.Navigate(new ImportPrivateKeyPage(session));
    }

    private void ShowDialog(UIElement overlay)
    {
        // Closing first means opening one overlay dismisses any overlay this page already has
        // open.
        CloseDialog();
        openDialog = DialogHost.Open(overlay);
    }

    private void CloseDialog()
    {
        openDialog?.Dispose();
        // Clearing the field makes a second CloseDialog call do nothing.
        openDialog = null;
    }

    private void OnOverlayBackdrop(object sender, MouseButtonEventArgs e) => CloseDialog();

    /// <summary>
    /// Marks the click handled so it stops bubbling to the elements that contain the panel.
    /// </summary>
    private void OnPanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
