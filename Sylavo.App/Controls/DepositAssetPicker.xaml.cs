/*
 * Lets the user choose a deposit asset from a searchable list and returns the choice through an
 * awaitable task. Callers build it with the asset list and the current selection, then await
 * Result. Result completes with the picked asset, or with null when Escape is pressed or the
 * backdrop is clicked. Every search edit rebuilds the rows through FilterPickerRows, and each Row
 * exposes display-ready values for binding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sylavo.App.Services;

namespace Sylavo.App.Controls;

public partial class DepositAssetPicker : UserControl
{
    /// <summary>
    /// Completed with TrySetResult everywhere, so only the first pick or dismissal counts and later
    /// ones are ignored.
    /// </summary>
    private readonly TaskCompletionSource<MelratixDepositModel.DepositAsset?> completion = new();
    private readonly IReadOnlyList<MelratixDepositModel.DepositAsset> assets;
    private readonly MelratixDepositModel.DepositAsset selected;

    public Task<MelratixDepositModel.DepositAsset?> Result => completion.Task;

    public DepositAssetPicker(IReadOnlyList<MelratixDepositModel.DepositAsset> assets, MelratixDepositModel.DepositAsset selected)
    {
        InitializeComponent();
        this.assets = assets;
        this.selected = selected;
        Render();
        Loaded += (_, _) => SearchBox.Focus();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) completion.TrySetResult(null);
        };
    }

    private void Render()
    {
        // Shows the placeholder only while the search text is empty.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The current selection is marked by matching both token ID and network ID, so the same
        // token on another network is not highlighted.
        var rows = MelratixDepositModel.FilterPickerRows(assets, SearchBox.Text)
            .Select(a => new Row
            {
                Asset = a,
                IsSelected = a.TokenId == selected.TokenId && a.Network.Id == selected.Network.Id,
            })
            .ToList();
        Rows.ItemsSource = rows;
        NoMatches.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => Render();

    private void OnPick(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must hold its Row; a tag of any other type is ignored.
        if (((FrameworkElement)sender).Tag is Row row) completion.TrySetResult(row.Asset);
    }

    private void OnBackdrop(object sender, MouseButtonEventArgs e) => completion.TrySetResult(null);
    /// <summary>
    /// Marks mouse-down inside the panel as handled, so the event stops routing further up the
    /// element tree.
    /// </summary>
    private void OnPanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;

    public sealed class Row
    {
        public required MelratixDepositModel.DepositAsset Asset { get; init; }
        public required bool IsSelected { get; init; }
        public string Symbol => Asset.Token.Symbol;
        public string NetworkLabel => "· " + Asset.Network.Name;
        public string TokenColor => Asset.Token.Color;
        public string TokenLetter => Asset.Token.Symbol.Length > 0 ? Asset.Token.Symbol[..1] : "?";
        public string NetworkColor => Asset.Network.Color;
        public string NetworkLetter => Asset.Network.Short.Length > 0 ? Asset.Network.Short[..1] : "?";
        public string Address => Asset.Address;

        /// <summary>
        /// Addresses longer than 10 characters are shortened to their first 6 and last 4 characters
        /// around an ellipsis. A 42-character address shows 11 characters; shorter or empty
        /// addresses show the token name instead.
        /// </summary>
        public string SubLine => Asset.Address.Length > 10
            ? Asset.Address[..6] + "…" + Asset.Address[^4..]
            : Asset.Token.Name;

        /// <summary>
        /// Uses the same length rule as SubLine, so shortened addresses get the monospace font and
        /// token names the app font.
        /// </summary>
        public FontFamily SubFont => (FontFamily)System.Windows.Application.Current.Resources[Asset.Address.Length > 10 ? "MonoFont" : "AppFont"];
        public string BalanceText => MelratixDepositModel.FmtTokenDisplay(Asset.Balance, Asset.IsStable);

        public Brush BalanceBrush => (Brush)System.Windows.Application.Current.Resources[
            Asset.Balance > 0 ? "PortalText" : "PortalText3"];

        public string Hint => Asset.Balance > 0 ? "Available" : "—";
    }
}
