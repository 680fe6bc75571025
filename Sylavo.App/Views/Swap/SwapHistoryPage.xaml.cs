/*
 * Shows the swap history of the wallet's first EVM account. On load it fetches page one from the
 * backend; when that comes back empty or fails, it reads the swaps stored locally instead. Render
 * then sorts the loaded items into day-age groups of Row view models, which supply the icons,
 * labels, status colours and explorer links. The fields items, total and page carry the paging
 * state: load-more appends the next page and resets total, and Render shows the button only while
 * items.Count is below it. Export writes only the items loaded so far, as quoted CSV.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.App.Views.Wallet;

namespace Sylavo.App.Views.Swap;

// Swap history: past swaps grouped by day, loaded page by page behind the
// load-more button, and exportable as CSV.
public partial class SwapHistoryPage : UserControl
{
    /// <summary>
    /// Used both as the request limit and to turn a page number into an offset, so page 3 starts at
    /// offset 40.
    /// </summary>
    private const int PageSize = 20;
    private const string ApiBase = "https://v2-api.swapservice.example";
    /// <summary>
    /// Keyed by chain id. A chain missing here passes an empty base to ExplorerMenu.TxUrl.
    /// </summary>
    private static readonly Dictionary<int, string> ExplorerTxUrls = new()
    {
        [1] = "https://etherscan.io/tx/",
        [10] = "https://optimistic.etherscan.io/tx/",
        [56] = "https://bscscan.com/tx/",
        [137] = "https://polygonscan.com/tx/",
        [8453] = "https://basescan.org/tx/",
        [42161] = "https://arbiscan.io/tx/",
        [43114] = "https://snowtrace.io/tx/",
        [1066] = "https://explorer.chainscan.example/tx/",
    };
    /// <summary>
    /// Used by TokenIcon as the network symbol when a leg carries none, and for the badge fallback.
    /// </summary>
    private static readonly Dictionary<int, string> ChainSymbols = new()
    {
        [1] = "ETH",
        [10] = "OP",
        [56] = "BNB",
        [137] = "MATIC",
        [8453] = "BASE",
        [42161] = "ARB",
        [43114] = "AVAX",
        [1066] = "ZALNEVIA",
    };
    /// <summary>
    /// Used for route labels and as the network symbol of local rows. Unknown ids become "Chain
    /// {id}".
    /// </summary>
    private static readonly Dictionary<int, string> ChainNames = new()
    {
        [1] = "Ethereum",
        [10] = "Optimism",
        [56] = "BSC",
        [137] = "Polygon",
        [8453] = "Base",
        [42161] = "Arbitrum",
        [43114] = "Avalanche",
        [1066] = "ZALNEVIA",
    };

    /// <summary>
    /// Freezing makes each brush immutable, so the static instances below can be shared by every
    /// row and across threads.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Pending = Frozen("#F59E0B");
    private static readonly Brush Completed = Frozen("#22C55E");
    private static readonly Brush Failed = Frozen("#EF4444");

    // One flow column: the token disc with its network corner badge. Null when
    // neither a token nor a network icon exists for the leg.
    public sealed class IconVm
    {
        public required string Letter { get; init; }
        public ImageSource? Icon { get; init; }
        public ImageSource? Badge { get; init; }
        /// <summary>
        /// The corner badge is collapsed when no network icon was found, leaving the bare token
        /// disc.
        /// </summary>
        public Visibility BadgeVisibility => Badge == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Built either from the backend's JSON (FromApi) or from stored transactions (LocalHistory).
    /// Status is 1 for completed, 2 for cancelled, 3 for failed, and anything else is pending.
    /// </summary>
    public sealed record HistoryItem(long Id, string OrderId, string TxHash, int SrcChainId, int DstChainId,
        string SrcNetworkSymbol, string DstNetworkSymbol, string SrcTokenSymbol, string SrcTokenAddress,
        string SrcAmount, string DstTokenSymbol, string DstTokenAddress, string DstEstimatedAmount,
        int Status, string? FulfilledTxHash, DateTimeOffset CreatedAt);

    /// <summary>
    /// Binding model for one swap card. Every text and visibility is computed from Item on each
    /// read, so a row never has to be rebuilt after creation.
    /// </summary>
    public sealed class Row
    {
        public required HistoryItem Item { get; init; }
        public Thickness RowMargin { get; init; }
        public IconVm? Source { get; init; }
        public IconVm? Dest { get; init; }
        public IconVm? Single { get; init; }
        /// <summary>
        /// Both icons are needed for the two-column flow. When only one exists, SingleVisibility
        /// shows that one alone.
        /// </summary>
        public Visibility PairVisibility =>
            Source == null || Dest == null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility SingleVisibility =>
            PairVisibility == Visibility.Collapsed && Single != null ? Visibility.Visible : Visibility.Collapsed;

        public string SrcSymbol => Item.SrcTokenSymbol;
        public string DstSymbol => Item.DstTokenSymbol;
        public string Route => NetworkLabel(Item.SrcNetworkSymbol, Item.SrcChainId) + " to "
                               + NetworkLabel(Item.DstNetworkSymbol, Item.DstChainId);
        public string AmountText => Fixed4(Item.SrcAmount) + " " + Item.SrcTokenSymbol;
        public string ReceiveText => Fixed4(Item.DstEstimatedAmount) + " " + Item.DstTokenSymbol;
        /// <summary>
        /// Once a fulfilled hash exists it is preferred, and TxChainId switches to the destination
        /// chain with it, so the link and the label stay consistent.
        /// </summary>
        public string TxHash => string.IsNullOrEmpty(Item.FulfilledTxHash) ? Item.TxHash : Item.FulfilledTxHash!;
        public int TxChainId => string.IsNullOrEmpty(Item.FulfilledTxHash) ? Item.SrcChainId : Item.DstChainId;
        public string HashLabel => string.IsNullOrEmpty(Item.FulfilledTxHash)
            ? "TRANSACTION HASH"
            : "DESTINATION TX";
        public string HashText => Format.Truncate(TxHash, 10, 8);
        public Visibility HashVisibility => string.IsNullOrEmpty(TxHash) ? Visibility.Collapsed : Visibility.Visible;
        public ContextMenu? HashMenu => string.IsNullOrEmpty(TxHash)
            ? null
            : ExplorerMenu.Hash(TxHash, ExplorerMenu.TxUrl(ExplorerTxUrls.GetValueOrDefault(TxChainId, ""), TxHash));

        public string StatusLabel => Item.Status switch
        {
            1 => "Completed", 2 => "Cancelled", 3 => "Failed", _ => "Pending",
        };
        public Brush StatusBrush => Item.Status switch
        {
            1 => Completed, 2 or 3 => Failed, _ => Pending,
        };

        public string ExplorerUrl => string.IsNullOrEmpty(TxHash) ? ""
            : ExplorerMenu.TxUrl(ExplorerTxUrls.GetValueOrDefault(TxChainId, ""), TxHash);
        public Visibility ExplorerVisibility => ExplorerUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public string RelativeTime => Sylavo.App.Views.Swap.SwapHistoryPage.RelativeTime(Item.CreatedAt);
        /// <summary>
        /// Appears only when both hashes are present and differ. Local confirmed rows reuse the
        /// source hash as the fulfilled hash, so they never show it.
        /// </summary>
        public string Footnote => string.IsNullOrEmpty(Item.FulfilledTxHash) ||
            string.IsNullOrEmpty(Item.TxHash) || Item.FulfilledTxHash == Item.TxHash
            ? ""
            : "Source tx: " + Format.Truncate(Item.TxHash, 8, 6);
    }

    /// <summary>
    /// One day-age bucket. Only the first group in the list gets the larger top margin.
    /// </summary>
    public sealed class Group
    {
        public required string Title { get; init; }
        public required List<Row> Entries { get; init; }
        public Thickness GroupMargin { get; init; }
    }

    // The network symbol as given; without one, the chain's name, else its id.
    private static string NetworkLabel(string symbol, int chainId) =>
        string.IsNullOrEmpty(symbol) ? ChainNames.GetValueOrDefault(chainId, $"Chain {chainId}") : symbol;

    /// <summary>
    /// Parses with the invariant culture and always prints four decimals, so "1.23456" becomes
    /// "1.2346". Unparsable text becomes "0.0000".
    /// </summary>
    private static string Fixed4(string value) => (double.TryParse(value,
        NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0).ToString("0.0000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Falls back from the given network symbol to the one mapped from the chain id. The badge is
    /// looked up the same way. Returns null when no icon is found at all, which hides the flow
    /// icons on the row.
    /// </summary>
    internal static IconVm? TokenIcon(string symbol, string? address, int chainId, string networkSymbol)
    {
        var chain = ChainSymbols.GetValueOrDefault(chainId);
        var network = string.IsNullOrEmpty(networkSymbol) ? chain : networkSymbol;
        var icon = ChainIcons.Token(symbol, address, string.IsNullOrEmpty(address),
            null, network) ?? (network == null ? null : ChainIcons.Chain(network));
        if (icon == null)
            return null;
        return new IconVm
        {
            Letter = symbol.Length > 0 ? symbol[..1].ToUpperInvariant() : "?",
            Icon = icon,
            Badge = ChainIcons.Chain(networkSymbol) ?? (chain == null ? null : ChainIcons.Chain(chain)),
        };
    }
    /// <summary>
    /// items holds every loaded swap in fetch order. total is the count the load-more button
    /// compares against, and page is the last page number requested.
    /// </summary>
    private readonly AppSession session;
    private List<HistoryItem> items = [];
    private int total;
    private int page = 1;
    /// <summary>
    /// Set for the whole load-more await, so repeated clicks cannot start overlapping fetches for
    /// the same page.
    /// </summary>
    private bool loadingMore;
    private string walletAddress = "";

    public SwapHistoryPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// WPF can raise Loaded again when the control is re-attached, and each time this refetches
    /// page one and resets the paging state.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Takes the first account of type "EVM". With none, the address is empty and the query
        // still runs with that empty value.
        var account = session.Wallets.All()
            .FirstOrDefault(a => a.Type == "EVM");
        walletAddress = account?.PublicKey ?? "";
        // Render runs only after this fetch, so the loading card stays until the first page, empty
        // or not, has arrived; a failed or empty fetch falls back to the swaps stored locally.
        var (list, count) = await FetchAsync(walletAddress, 1);
        if (list.Count == 0)
        {
            list = LocalHistory(walletAddress);
            // The local count equals the list length, so the load-more button stays hidden for
            // local history.
            count = list.Count;
        }
        items = list;
        total = count;
        page = 1;
        Render();
    }

    private async void OnLoadMore(object sender, RoutedEventArgs e)
    {
        if (loadingMore || items.Count >= total)
            return;
        loadingMore = true;
        LoadMoreButton.IsEnabled = false;
        LoadMoreButton.Content = "Loading...";
        // The page counter moves forward even when the fetch returns nothing. A failed fetch
        // returns a zero count, so Render then hides the button.
        var next = page + 1;
        var (list, count) = await FetchAsync(walletAddress, next);
        total = count;
        items = [.. items, .. list];
        page = next;
        loadingMore = false;
        LoadMoreButton.IsEnabled = true;
        LoadMoreButton.Content = "Load More";
        Render();
    }

    // One page of swaps from the backend; when every row of it is already shown,
    // the following page instead. Any failure yields an empty page.
    private async Task<(List<HistoryItem>, int)> FetchAsync(string address, int pageNumber)
    {
        try
        {
            using var http = new HttpClient();
            // The address is inserted without escaping. Offsets come from the page number, so page
            // 2 asks for rows 20 to 39.
            var url = $"{ApiBase}/swaps?walletAddress={address}&offset={(pageNumber - 1) * PageSize}&limit={PageSize}";
            var response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return ([], 0);
            var array = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonArray;
            if (array == null || array.Count == 0)
                return ([], 0);

            // Elements that are not JSON objects are skipped rather than failing the whole page.
            var fetched = array.OfType<JsonObject>().Select(FromApi).ToList();

            // Rows already shown are skipped, keyed by order id, else by hash.
            var seen = new HashSet<string>(items.Select(i => string.IsNullOrEmpty(i.OrderId) ? i.TxHash : i.OrderId));
            // seen.Add returns false for a key already present, so this also drops repeats within
            // the same batch.
            var merged = fetched.Where(i => seen.Add(string.IsNullOrEmpty(i.OrderId) ? i.TxHash : i.OrderId)).ToList();
            if (fetched.Count > 0 && merged.Count == 0)
            {
                // Requests the page after the requested one: for page 2 that is offset 40. If it
                // also fails or is empty, merged stays empty.
                var nextResponse = await http.GetAsync(
                    $"{ApiBase}/swaps?walletAddress={address}&offset={pageNumber * PageSize}&limit={PageSize}");
                if (nextResponse.IsSuccessStatusCode
                    && JsonNode.Parse(await nextResponse.Content.ReadAsStringAsync()) is JsonArray next && next.Count > 0)
                {
                    fetched = next.OfType<JsonObject>().Select(FromApi).ToList();
                    merged = fetched.Where(i => seen.Add(string.IsNullOrEmpty(i.OrderId) ? i.TxHash : i.OrderId)).ToList();
                }
            }
            // The second value is the count held once these rows are appended, plus one while the
            // backend returned a full page; callers store it as the total, so the load-more button
            // stays visible while a further page may exist.
            return (merged, items.Count + merged.Count + (fetched.Count >= PageSize ? 1 : 0));
        }
        catch
        {
            // Network errors, JSON parse errors and conversion errors all end up as an empty page
            // with a zero count.
            return ([], 0);
        }
    }

    /// <summary>
    /// A string value is returned as is. Numbers and other nodes come back as their JSON text, and
    /// a missing key gives "".
    /// </summary>
    private static string Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToString() ?? "";

    /// <summary>
    /// Reads the PascalCase keys of the backend objects. Numeric fields go through
    /// MelratixHelpers.ToNumber and are then cast.
    /// </summary>
    private static HistoryItem FromApi(JsonObject o) => new(
        (long)MelratixHelpers.ToNumber(o["Id"]),
        Str(o["OrderId"]),
        Str(o["TxHash"]),
        (int)MelratixHelpers.ToNumber(o["SrcChainId"]),
        (int)MelratixHelpers.ToNumber(o["DstChainId"]),
        Str(o["SrcNetworkSymbol"]),
        Str(o["DstNetworkSymbol"]),
        Str(o["SrcTokenSymbol"]),
        Str(o["SrcTokenAddress"]),
        Str(o["SrcAmount"]),
        Str(o["DstTokenSymbol"]),
        Str(o["DstTokenAddress"]),
        Str(o["DstEstimatedAmount"]),
        (int)MelratixHelpers.ToNumber(o["Status"]),
        o["FulfilledTxHash"] == null ? null : Str(o["FulfilledTxHash"]),
        DateTimeOffset.TryParse(Str(o["CreatedAt"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTimeOffset.UnixEpoch);

    // Fallback from locally-stored swap transactions.
    private List<HistoryItem> LocalHistory(string address)
    {
        // A missing or non-array "transactions" node is treated as an empty list.
        var all = session.Storage.App.GetNode("transactions") as JsonArray ?? [];
        return all.OfType<JsonObject>()
            .Where(t => Str(t["type"]) == "swap"
                && string.Equals(Str(t["from"]), address, StringComparison.OrdinalIgnoreCase))
            .Select(t =>
            {
                // The order id, else the hash, else the stored id.
                var status = Str(t["txStatus"]);
                var hash = Str(t["hash"]);
                var orderId = Str(t["orderId"]);
                var src = (int)MelratixHelpers.ToNumber(t["fromChainId"]);
                var dst = (int)MelratixHelpers.ToNumber(t["toChainId"]);
                // Only the last 12 digits of the millisecond timestamp become the id, so
                // 1700000000123 gives 700000000123.
                var timestamp = ((long)MelratixHelpers.ToNumber(t["timestamp"])).ToString(CultureInfo.InvariantCulture);
                return new HistoryItem(
                    long.Parse(timestamp.Length > 12 ? timestamp[^12..] : timestamp, CultureInfo.InvariantCulture),
                    orderId.Length > 0 ? orderId : hash.Length > 0 ? hash : Str(t["id"]),
                    hash,
                    src,
                    dst,
                    ChainNames.GetValueOrDefault(src, $"Chain {src}"),
                    ChainNames.GetValueOrDefault(dst, $"Chain {dst}"),
                    Str(t["fromSymbol"]),
                    "",
                    Str(t["fromAmount"]),
                    Str(t["toSymbol"]),
                    "",
                    Str(t["toAmount"]),
                    status == "confirmed" ? 1 : status == "failed" ? 3 : 0,
                    status == "confirmed" && hash.Length > 0 ? hash : null,
                    DateTimeOffset.FromUnixTimeMilliseconds((long)MelratixHelpers.ToNumber(t["timestamp"])));
            })
            .OrderByDescending(i => i.CreatedAt)
            .ToList();
    }

    private void Render()
    {
        LoadingCard.Visibility = Visibility.Collapsed;
        EmptyCard.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        GroupList.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The button shows only while some items are loaded and the total still exceeds them.
        LoadMoreButton.Visibility = items.Count > 0 && items.Count < total ? Visibility.Visible : Visibility.Collapsed;

        var groups = new List<Group>();
        foreach (var item in items)
        {
            var title = DateGroup(item.CreatedAt);
            // Groups are matched by title, not by position, so rows with the same age label merge
            // into one group even when they are not adjacent in items.
            var group = groups.FirstOrDefault(g => g.Title == title);
            if (group == null)
            {
                group = new Group
                {
                    Title = title,
                    Entries = [],
                    GroupMargin = new Thickness(0, groups.Count == 0 ? 24 : 14, 0, 0),
                };
                groups.Add(group);
            }
            // The first row of each group gets no top margin, and every later row gets 14.
            group.Entries.Add(ToRow(item, group.Entries.Count == 0));
        }
        GroupList.ItemsSource = groups;
    }

    private static Row ToRow(HistoryItem item, bool first)
    {
        var source = TokenIcon(item.SrcTokenSymbol, item.SrcTokenAddress, item.SrcChainId, item.SrcNetworkSymbol);
        var dest = TokenIcon(item.DstTokenSymbol, item.DstTokenAddress, item.DstChainId, item.DstNetworkSymbol);
        return new Row
        {
            Item = item,
            RowMargin = new Thickness(0, first ? 0 : 14, 0, 0),
            Source = source,
            Dest = dest,
            Single = source ?? dest,
        };
    }

    private static string DateGroup(DateTimeOffset at)
    {
        // Whole elapsed days, floored. 10 days gives "1 WEEKS AGO", 20 gives "2 WEEKS AGO", and 65
        // gives "2 MONTHS AGO".
        var days = (int)Math.Floor((DateTimeOffset.Now - at).TotalDays);
        return days == 0
            ? "TODAY"
            : days == 1 ? "YESTERDAY" : days < 7 ? $"{days} DAYS AGO" : days < 30 ? $"{days / 7} WEEKS AGO" : $"{days / 30} MONTHS AGO";
    }

    // Age labels: just now, minutes, hours, days, then a date.
    private static string RelativeTime(DateTimeOffset at)
    {
        var age = DateTimeOffset.Now - at;
        int minutes = (int)Math.Floor(age.TotalMinutes);
        int hours = (int)Math.Floor(age.TotalHours);
        int days = (int)Math.Floor(age.TotalDays);
        // Each unit is floored, so 90 minutes reads "1h ago". After 7 days the local date is shown
        // in the current culture's short format.
        return minutes < 1 ? "Just now"
            : minutes < 60 ? $"{minutes}m ago"
            : hours < 24 ? $"{hours}h ago"
            : days < 7 ? $"{days}d ago"
            : at.LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
    }

    private void OnExplorer(object sender, RoutedEventArgs e)
    {
        // The URL is read from the sender's Tag, and an empty Tag does nothing.
        if (((FrameworkElement)sender).Tag is string url && url.Length > 0)
            ExplorerMenu.Open(url);
    }

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        if (items.Count == 0)
        {
            await DialogHost.Info("No Swaps", "There is no swap history to export.");
            return;
        }
        // The header cells are quoted too, and every line ends with a bare LF.
        string[] header = ["id", "orderId", "status", "sourceSymbol", "sourceAmount", "sourceChainId",
            "destinationSymbol", "destinationChainId", "createdAt"];
        var lines = new System.Text.StringBuilder(string.Join(',', header.Select(Cell))).Append('\n');
        foreach (var item in items)
            lines.Append(string.Join(',', new object[]
            {
                item.Id, item.OrderId, item.Status, item.SrcTokenSymbol, item.SrcAmount, item.SrcChainId,
                item.DstTokenSymbol, item.DstChainId,
                item.CreatedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            }.Select(Cell))).Append('\n');

        var dialog = new SaveFileDialog { FileName = "swap-history.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // Only IO and access errors are caught below and reported in a dialog.
            await File.WriteAllTextAsync(dialog.FileName, lines.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await DialogHost.Error("Export Failed", "The CSV file could not be saved.");
            return;
        }
        await DialogHost.Success("Export Complete", "Swap history CSV saved.");
    }

    /// <summary>
    /// Wraps each value in quotes and doubles any inner quote, so a"b becomes "a""b". A null
    /// becomes an empty quoted cell.
    /// </summary>
    internal static string Cell(object? value) => $"\"{(value?.ToString() ?? "").Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Replaces the page content with a new swap page, so this page's loaded state is dropped.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Reset(new SwapPage(session));
}
