/*
 * Lets the user pick an EVM wallet that holds both keys, sign in to the P2P service with it, and
 * review that account's positions before moving on to the P2P home page. Init builds the account
 * rows and loads the P2P config in the background. OnPick and OnConnect share the lowercased
 * `selected` address, and ShowPositions swaps the chooser panel for the positions panel. OnFinish
 * stores the config's terms version and resets navigation. P2PFormat turns loosely typed JSON into
 * numbers, strings and en-US display text, and supplies shared brushes and a transaction-link
 * element.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

public partial class P2PConnectPage : UserControl
{
    private readonly AppSession session;
    /// <summary>
    /// Rows bound to AccountList; OnConnect looks up the chosen address here, so a selection with
    /// no matching row does nothing.
    /// </summary>
    private List<AccountRow> accounts = [];
    /// <summary>
    /// Stays null if ConfigAsync throws or returns something other than a JSON object; OnFinish
    /// then records no terms version.
    /// </summary>
    private JsonObject? config;
    /// <summary>
    /// Lowercased address, null until one is auto-selected or picked; it is compared against
    /// AccountRow.Address.
    /// </summary>
    private string? selected;

    public sealed class AccountRow
    {
        public required string Name { get; init; }
        public required string Address { get; init; }
        public required string PublicKey { get; init; }
        public bool IsSelected { get; init; }
        public Thickness RowMargin { get; init; }
    }

    public sealed class PositionRow
    {
        public required JsonObject Row { get; init; }
        public Thickness RowMargin { get; init; }
        /// <summary>
        /// Category 1 shows "A"; any other value, including a missing one that Num turns into 0,
        /// shows "B".
        /// </summary>
        public string Label => $"Category {((int)P2PFormat.Num(Row["category"]) == 1 ? "A" : "B")} · Phase {P2PFormat.Str(Row["phase"])}";
        public string Unsold => P2PFormat.ZALNEVIA(Row["unsoldZALNEVIA"], 4);
        public string Free => $"{P2PFormat.ZALNEVIA(Row["freeToListZALNEVIA"], 4)} free";
    }

    public P2PConnectPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // Init is async void, so the constructor returns before the config arrives.
        Init();
    }

    private async void Init()
    {
        // Only EVM wallets that hold a key can sign the P2P session.
        var evm = session.Wallets.All()
            .Where(a => a.Type == "EVM" && !string.IsNullOrEmpty(a.PrivateKey) && !string.IsNullOrEmpty(a.PublicKey)).ToList();
        // Only when exactly one wallet qualifies is it preselected, which enables Connect at once;
        // with several, the user must pick.
        if (evm.Count == 1) selected = evm[0].PublicKey!.ToLowerInvariant();
        // Address is lowercased to match `selected`, while PublicKey keeps its casing for
        // SetActiveAccount; every row after the first gets a 10-unit top margin.
        accounts = evm.Select((a, i) => new AccountRow
        {
            Name = string.IsNullOrEmpty(a.AccountName) ? $"Account {i + 1}" : a.AccountName!,
            Address = a.PublicKey!.ToLowerInvariant(),
            PublicKey = a.PublicKey!,
            IsSelected = a.PublicKey!.ToLowerInvariant() == selected,
            RowMargin = new(0, i == 0 ? 0 : 10, 0, 0),
        }).ToList();
        AccountList.ItemsSource = accounts;
        NoAccountsNote.Visibility = accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.IsEnabled = selected != null;

        // A config failure is swallowed so that it never blocks connecting.
        try { config = await session.P2p.ConfigAsync() as JsonObject; } catch { config = null; }
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        // The radio button's Tag is taken as the address; OnConnect then needs it to equal some
        // AccountRow.Address.
        selected = (string)((RadioButton)sender).Tag!;
        ConnectButton.IsEnabled = true;
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        // Returns silently when nothing is selected or no row matches.
        if (selected == null || accounts.FirstOrDefault(a => a.Address == selected) is not { } account) return;
        ErrorNotice.Visibility = Visibility.Collapsed;
        SetBusy(true);
        try
        {
            // Sign with the same account that connected.
            if (!string.Equals(session.Active?.PublicKey, account.PublicKey, StringComparison.OrdinalIgnoreCase))
                session.SetActiveAccount(account.PublicKey);
            // Login runs after the active account switch, so signing uses the chosen account; the
            // comparison above ignores case so that the same key in different casing causes no
            // switch.
            await session.P2p.LoginAsync(account.Address);

            JsonObject? position = null;
            // A failed or non-object position result leaves position null, and ShowPositions then
            // keeps the chooser visible without showing an error.
            try { position = await session.P2p.PositionAsync() as JsonObject; } catch { position = null; }
            ShowPositions(position, account.Address);
        }
        catch (Exception ex)
        {
            // An empty exception message falls back to fixed text.
            ErrorText.Text = ex.Message.Length > 0 ? ex.Message : "Couldn't connect to P2P.";
            ErrorNotice.Visibility = Visibility.Visible;
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        // Unbusying re-enables Connect only if an address is still selected.
        ConnectButton.IsEnabled = !busy && selected != null;
        ConnectSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ConnectLabel.Text = busy ? "Signing…" : "Connect & Sign";
    }

    private void ShowPositions(JsonObject? position, string address)
    {
        if (position == null) return;
        ChoosePanel.Visibility = Visibility.Collapsed;
        PositionsPanel.Visibility = Visibility.Visible;

        // Prefers a non-empty address reported by the server over the connected one, then shortens
        // it.
        PositionsTitle.Text = $"Positions for {P2PFormat.ShortAddr(P2PFormat.Str(position["address"]) is { Length: > 0 } s ? s : address)}";
        // A missing or non-array "positions" counts as empty, and entries that are not objects are
        // dropped.
        var list = (position["positions"] as JsonArray) ?? new JsonArray();
        var rows = list.OfType<JsonObject>().ToList();
        NoPositionNote.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PositionRows.ItemsSource = rows.Select((r, i) => new PositionRow { Row = r, RowMargin = new(0, i == 0 ? 0 : 8, 0, 0) }).ToList();
    }

    private void OnFinish(object sender, RoutedEventArgs e)
    {
        // The terms version is stored only when the config loaded and has a non-empty
        // termsVersion; the content host is then reset to a new P2P home page.
        if (P2PFormat.Str(config?["termsVersion"]) is { Length: > 0 } terms) session.P2p.AcceptedTermsVersion = terms;
        session.Content.Reset(new P2PHomePage(session));
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}

/// <summary>Value coercion and display helpers shared across the P2P pages.</summary>
public static class P2PFormat
{
    public const string ZALNEVIAExplorerTx = "https://explorer.l1xapp.com/tx/";

    /// <summary>
    /// Non-finite results such as NaN or infinity become 0.
    /// </summary>
    public static double Num(JsonNode? node)
    {
        var n = MelratixHelpers.ToNumber(node);
        return double.IsFinite(n) ? n : 0;
    }
    /// <summary>
    /// Parses with the invariant culture; null, unparseable or non-finite input gives 0.
    /// </summary>
    public static double Num(string? value) => double.TryParse(value, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : 0;
    /// <summary>
    /// A JSON string comes back as-is, any other node through ToString (the number 5 gives "5"),
    /// and null gives "".
    /// </summary>
    public static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToString() ?? "";
    /// <summary>
    /// Only a real JSON true counts; the string "true" gives false.
    /// </summary>
    public static bool Bool(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Cuts toward zero rather than rounding: 1.23456 at 4 decimals gives 1.2345.
    /// </summary>
    private static double Trunc(double n, int decimals)
    {
        var scale = Math.Pow(10, decimals);
        return Math.Truncate(n * scale) / scale;
    }

    /// <summary>
    /// Optional digits drop trailing zeros: 2.5 at 4 decimals prints "2.5 ZALNEVIA" and 1234 prints
    /// "1,234 ZALNEVIA".
    /// </summary>
    public static string ZALNEVIA(double n, int decimals = 4) =>
        Trunc(n, decimals).ToString("#,0." + new string('#', decimals), En) + " ZALNEVIA";
    public static string ZALNEVIA(JsonNode? node, int decimals = 4) => ZALNEVIA(Num(node), decimals);
    /// <summary>
    /// Always shows at least two decimals and up to `decimals`; at 6 the format is "#,0.00####", so
    /// 1.5 gives "$1.50" and 0.1234567 gives "$0.123456".
    /// </summary>
    public static string Usd(double n, int decimals = 6) =>
        "$" + Trunc(n, decimals).ToString("#,0.00" + new string('#', Math.Max(0, decimals - 2)), En);
    public static string Usd(JsonNode? node, int decimals = 6) => Usd(Num(node), decimals);

    /// <summary>Drops trailing zeros from a decimal string so a rate shows as 1.501 rather than 1.5010.</summary>
    public static string TrimZeros(string value) => value.Contains('.') ? value.TrimEnd('0').TrimEnd('.') : value;

    /// <summary>
    /// Addresses of up to 12 characters pass unchanged; longer ones keep the first six and last
    /// four, joined by an ellipsis.
    /// </summary>
    public static string ShortAddr(string? address) => string.IsNullOrEmpty(address) ? "—"
        : address.Length <= 12 ? address : $"{address[..6]}…{address[^4..]}";
    /// <summary>
    /// Zero or negative shows a dash; otherwise a local date with an en-US month abbreviation.
    /// </summary>
    public static string Date(double unixSeconds) => unixSeconds <= 0 ? "—"
        : System.DateTimeOffset.FromUnixTimeSeconds((long)unixSeconds).LocalDateTime.ToString("MMM dd, yyyy", En);

    /// <summary>
    /// Units are whole and truncated: 5400 seconds gives "1h" and 59 gives "0m"; future timestamps
    /// clamp to 0 and give "0m".
    /// </summary>
    public static string TimeAgo(double unixSeconds)
    {
        if (unixSeconds <= 0) return "—";
        var secs = Math.Max(0, System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)unixSeconds);
        if (secs < 3600) return $"{secs / 60}m";
        if (secs < 86400) return $"{secs / 3600}h";
        return $"{secs / 86400}d";
    }

    /// <summary>An on-chain wei amount (decimal string) as a token amount.</summary>
    public static string Wei(JsonNode? node, int places = 2) =>
        P2pMath.FormatWei(System.Numerics.BigInteger.TryParse(P2PFormat.Str(node), out var w) ? w : 0, places);

    /// <summary>
    /// A fixed culture keeps separators and month names the same whatever the user's locale.
    /// </summary>
    public static readonly System.Globalization.CultureInfo En =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");
    public static System.Windows.Media.Brush Muted => (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextMutedBrush"];

    /// <summary>
    /// Frozen brushes cannot be changed and can be used across threads, which lets the static
    /// fields below be shared.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Soft-tinted status colors.</summary>
    public static readonly System.Windows.Media.Brush GreenFill = Frozen("#242DD47B"), GreenText = Frozen("#2DD47B");
    public static readonly System.Windows.Media.Brush BlueFill = Frozen("#245C8CFF"), BlueText = Frozen("#5C8CFF");
    public static readonly System.Windows.Media.Brush ClosedFill = Frozen("#0FFFFFFF");
    public static readonly System.Windows.Media.Brush SmallFill = Frozen("#1FFF3B5C"), SmallText = Frozen("#FF8098");

    /// <summary>A truncated transaction hash that opens the ZALNEVIA explorer on click.</summary>
    public static System.Windows.UIElement TxLink(string? hash, string? label = null)
    {
        // An empty hash gives a muted dash instead of a link.
        if (string.IsNullOrEmpty(hash))
            return new System.Windows.Controls.TextBlock { Text = "—", FontSize = 12, Foreground = Muted, VerticalAlignment = System.Windows.VerticalAlignment.Center };

        var orange = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OrangeBrush"];
        var text = new System.Windows.Controls.TextBlock { Text = label ?? ShortAddr(hash), Foreground = orange, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        panel.Children.Add(text);
        panel.Children.Add(new Sylavo.App.Controls.LucideIcon { Kind = "external-link", Width = 12, Height = 12, Stroke = orange, Margin = new System.Windows.Thickness(4, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // Underlines the label while the pointer is over the panel.
        panel.MouseEnter += (_, _) => text.TextDecorations = System.Windows.TextDecorations.Underline;
        panel.MouseLeave += (_, _) => text.TextDecorations = null;
        // A click passes the explorer transaction base with the raw hash appended to
        // ExplorerMenu.Open.
        panel.MouseLeftButtonUp += (_, _) => Sylavo.App.Views.Wallet.ExplorerMenu.Open(ZALNEVIAExplorerTx + hash);
        return panel;
    }
}
