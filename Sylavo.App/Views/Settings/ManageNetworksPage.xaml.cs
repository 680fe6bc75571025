/*
 * Lists the user's custom networks and the built-in ones from a NetworkStore over session storage.
 * Add and edit open AddEditNetworkPage, and only custom networks can be removed, after a
 * confirmation dialog. Rebuild wraps each chain in a Row for the list templates and hides the
 * custom section when it is empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Settings;

public partial class ManageNetworksPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Read-only view model over a ChainInfo that exposes the display strings bound by the list
    /// item templates.
    /// </summary>
    public sealed class Row
    {
        public required Models.ChainInfo Chain { get; init; }
        public required bool HasOverride { get; init; }
        public int ChainId => Chain.ChainId;
        public string Name => Chain.Name;
        /// <summary>
        /// Uses the symbol's first character uppercased, e.g. "eth" gives "E"; an empty symbol
        /// gives "?".
        /// </summary>
        public string Avatar => (Chain.Symbol.Length > 0 ? Chain.Symbol[0] : '?').ToString().ToUpperInvariant();
        /// <summary>
        /// Example: symbol "ETH" with chain id 137 gives "ETH · Chain ID 137", formatted with the
        /// invariant culture.
        /// </summary>
        public string Sub => $"{Chain.Symbol} · Chain ID {Chain.ChainId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        public Visibility OverrideBadgeVisibility => HasOverride ? Visibility.Visible : Visibility.Collapsed;
    }

    private readonly AppSession session;
    private readonly Navigator nav;
    private readonly NetworkStore networks;

    public ManageNetworksPage(AppSession session, Navigator nav)
    {
        InitializeComponent();
        this.session = session;
        this.nav = nav;
        networks = new NetworkStore(session.Storage);
        // On every load: the add/edit page saves and goes Back to this same instance.
        Loaded += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        // Custom rows never show the override badge; only built-in rows are checked for an
        // override.
        var custom = networks.CustomNetworks()
            .Select(c => new Row { Chain = c, HasOverride = false }).ToList();
        CustomList.ItemsSource = custom;
        CustomSection.Visibility = custom.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BuiltInList.ItemsSource = networks.BuiltInNetworks()
            .Select(c => new Row { Chain = c, HasOverride = networks.HasOverride(c.ChainId) }).ToList();
    }

    /// <summary>
    /// A null chain id opens the page in add mode.
    /// </summary>
    private void OnAdd(object sender, RoutedEventArgs e) => nav.Navigate(new AddEditNetworkPage(session, nav, null));
    /// <summary>
    /// The clicked element's Tag must hold a boxed int chain id, or the cast throws.
    /// </summary>
    private void OnEdit(object sender, RoutedEventArgs e)
        => nav.Navigate(new AddEditNetworkPage(session, nav, (int)((FrameworkElement)sender).Tag));

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        var chainId = (int)((FrameworkElement)sender).Tag;
        var chain = networks.Find(chainId);
        // Does nothing if the id no longer matches a network.
        if (chain is null) return;
        var label = await DialogHost.Alert(
            "Remove Network",
            "This will remove " + chain.Name + " from your wallet.",
            AlertType.Confirm,
            new AlertButton("Cancel", AlertButtonKind.Secondary),
            new AlertButton("Remove", AlertButtonKind.Destructive));
        // Only the "Remove" button proceeds; Cancel or closing the dialog leaves the network in
        // place.
        if (label == "Remove")
        {
            networks.DeleteCustom(chainId);
            // Called directly because no Loaded event fires while the page stays shown.
            Rebuild();
        }
    }
}
