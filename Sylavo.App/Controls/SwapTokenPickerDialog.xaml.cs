/*
 * Shows a rail of chains and a searchable token list, and resolves with the picked pair. The
 * constructor first paints the synchronous network list and starts a token load for the starting
 * network. It then refreshes the rail asynchronously. Each token load bumps loadGeneration, and
 * every await checks it, so results for a network the user has left are dropped. Balances are
 * fetched from the network's RPC in parallel batches, with a re-render after each batch. Render
 * filters, sorts holdings first and caps the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;
using Sylavo.Core.Network;

namespace Sylavo.App.Controls;

/// <summary>
/// Token picker sheet: left rail of the supported EVM chains, a search box, and
/// balances only for the viewed network (loaded after the local list paints, failures
/// treated as zero). Result is the chosen (network, token) pair, resolving with null
/// on cancel or close.
/// </summary>
public partial class SwapTokenPickerDialog : UserControl
{
    public sealed class NetworkRow
    {
        public required SwapNetwork Network { get; init; }
        public required bool IsActive { get; init; }
        public string Name => SwapCatalog.PickerName(Network);
        /// <summary>
        /// An empty symbol shows "?" instead of throwing on the range slice.
        /// </summary>
        public string Letter => Network.Symbol.Length > 0 ? Network.Symbol[..1] : "?";
        public ImageSource? Icon => ChainIcons.Network(Network);
    }

    public sealed class TokenRow
    {
        public required SwapToken Token { get; init; }
        public required SwapNetwork Network { get; init; }
        public required double Balance { get; init; }
        public string Symbol => Token.Symbol;
        public string Name => Token.Name;
        public string Letter => Token.Symbol.Length > 0 ? Token.Symbol[..1] : "?";
        public string NetworkSymbol => Network.Symbol;

        public string BalanceText => Balance.ToString("0.0000", CultureInfo.InvariantCulture);

        public ImageSource? Icon => ChainIcons.Token(
            Token.Symbol, Token.TokenAddress, Token.IsNative, Token.LogoUri, Network.Symbol);

        public ImageSource? NetworkIcon => ChainIcons.Network(Network);
    }

    private readonly AppSession session;
    /// <summary>
    /// Together with excludeSymbol, this hides tokens of that symbol only while the viewed network
    /// has this chain id; on other chains they stay listed.
    /// </summary>
    private readonly int? excludeChainId;
    private readonly string? excludeSymbol;
    private readonly TaskCompletionSource<(SwapNetwork Network, SwapToken Token)?> completion = new();
    private List<SwapNetwork> networks;
    private List<SwapToken> tokens = [];
    private SwapNetwork network = null!;
    /// <summary>
    /// Keyed by Key(token), and case-insensitive, so address spellings that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, double> balances = new(StringComparer.OrdinalIgnoreCase);
    private int loadGeneration;

    public Task<(SwapNetwork Network, SwapToken Token)?> Result => completion.Task;

    public SwapTokenPickerDialog(
        AppSession session,
        SwapNetwork initial,
        bool payingSide,
        int? excludeChainId = null,
        string? excludeSymbol = null)
    {
        InitializeComponent();
        this.session = session;
        this.excludeChainId = excludeChainId;
        this.excludeSymbol = excludeSymbol;
        networks = SwapCatalog.PickerNetworks(session.Storage);
        // If the starting network is not in the list, it is still used as given.
        network = networks.FirstOrDefault(n => n.ChainId == initial.ChainId) ?? initial;
        RenderNetworks();
        LoadTokens();
        LoadNetworks(payingSide);
    }

    private async void LoadNetworks(bool payingSide)
    {
        List<SwapNetwork> list;
        // A failed or empty refresh keeps the synchronous list already shown.
        try { list = await SwapCatalog.PickerNetworksAsync(session.Swap, session.Storage, payingSide); }
        catch { return; }
        if (list.Count == 0) return;
        networks = list;
        var active = networks.FirstOrDefault(n => n.ChainId == network.ChainId);
        // When the viewed network is no longer offered, the first one is selected and its tokens
        // are reloaded; otherwise only the highlight is redrawn.
        if (active is null)
        {
            network = networks[0];
            RenderNetworks();
            LoadTokens();
            return;
        }
        network = active;
        RenderNetworks();
    }

    private void RenderNetworks()
        => NetworkList.ItemsSource = networks
            .Select(n => new NetworkRow { Network = n, IsActive = n.ChainId == network.ChainId })
            .ToList();

    private async void LoadTokens()
    {
        // Balances and tokens are cleared before the await so the previous network's rows never
        // appear under the new one.
        var generation = ++loadGeneration;
        balances.Clear();
        tokens = [];
        Render();
        LoadingText.Visibility = Visibility.Visible;
        EmptyCard.Visibility = Visibility.Collapsed;

        List<SwapToken> loaded;
        try { loaded = await SwapCatalog.TokensAsync(session.Swap, session.Storage, network); }
        catch { loaded = []; }
        // A newer LoadTokens started during the await owns the list now, so this stale result is
        // discarded.
        if (generation != loadGeneration) return;

        tokens = loaded;
        LoadingText.Visibility = Visibility.Collapsed;
        Render();
        // Only tokens matching the search text at this moment get balances fetched; tokens hidden
        // by the search keep showing 0.
        await LoadBalances(generation);
    }

    private async Task LoadBalances(int generation)
    {
        var owner = session.Active?.PublicKey;
        // With no active account, no balances are fetched and every row shows 0.0000.
        if (string.IsNullOrEmpty(owner)) return;
        // The network is captured so the client and its chain id stay matched even if the user
        // switches during the fetch.
        var snapshot = network;
        if (snapshot.Rpc.Length == 0) return;

        var evm = new EvmClient(new Uri(snapshot.Rpc), (ulong)snapshot.ChainId, Http.Client);
        var visible = Visible().ToList();
        const int BatchSize = 12;
        // For example, 30 tokens give batches 0–11, 12–23 and 24–29. Each batch runs in parallel,
        // and the list repaints as soon as that batch lands.
        for (var start = 0; start < visible.Count; start += BatchSize)
        {
            var batch = visible.Skip(start).Take(BatchSize).ToList();
            var results = await Task.WhenAll(batch.Select(async token =>
            {
                try
                {
                    BigInteger raw = token.IsNative
                        ? await evm.BalanceAsync(owner)
                        : await evm.TokenBalanceAsync(token.TokenAddress, owner);
                    // Converts the raw integer amount into a double using the token's decimals.
                    return (Key(token), Units.FormatUnitsToDouble(raw, token.Decimals));
                }
                catch { return (Key(token), (double?)null); }
            }));
            // Rechecked after each batch, since a network switch can happen between batches.
            if (generation != loadGeneration) return;
            foreach (var (key, value) in results)
                balances[key] = value ?? 0;
            Render();
        }
    }

    /// <summary>
    /// Native tokens have no address and fall back to their symbol as the key.
    /// </summary>
    private static string Key(SwapToken token) =>
        token.TokenAddress.Length > 0 ? token.TokenAddress : token.Symbol;

    private IEnumerable<SwapToken> Visible()
    {
        var query = SearchBox.Text.Trim();
        return tokens
            .Where(t => !(excludeChainId == network.ChainId && string.Equals(t.Symbol, excludeSymbol, StringComparison.OrdinalIgnoreCase)))
            .Where(t => query.Length == 0
                || t.Symbol.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private void Render()
    {
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Sorts held tokens first, then by balance descending, then by symbol. For example,
        // balances 0, 2.5 and 10 order as 10, 2.5, then the zero rows alphabetically. At most 200
        // rows are kept.
        var rows = Visible()
            .Select(t => new TokenRow { Token = t, Network = network, Balance = balances.GetValueOrDefault(Key(t)) })
            .OrderByDescending(r => r.Balance > 0)
            .ThenByDescending(r => r.Balance)
            .ThenBy(r => r.Symbol, StringComparer.Ordinal)
            .Take(200)
            .ToList();
        TokenList.ItemsSource = rows;
        // The empty card stays hidden while loading, so "no tokens" is not flashed before the load
        // finishes.
        EmptyCard.Visibility = rows.Count == 0 && LoadingText.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => Render();

    private void OnNetwork(object sender, RoutedEventArgs e)
    {
        // Clicking the network already shown does nothing, which avoids a needless reload.
        if (((FrameworkElement)sender).Tag is NetworkRow row && row.Network.ChainId != network.ChainId)
        {
            network = row.Network;
            RenderNetworks();
            LoadTokens();
        }
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is TokenRow row)
            completion.TrySetResult((network, row.Token));
    }

    private void OnCancel(object sender, RoutedEventArgs e) => completion.TrySetResult(null);

    private void OnBackdrop(object sender, MouseButtonEventArgs e) => completion.TrySetResult(null);

    /// <summary>
    /// Marks presses inside the panel handled so they do not reach the backdrop and close the
    /// picker.
    /// </summary>
    private void OnPanelClick(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
