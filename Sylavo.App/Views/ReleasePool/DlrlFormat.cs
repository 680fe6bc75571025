/*
 * Formats numbers, amounts, addresses and server dates as display text, and builds the brushes,
 * swatches, column layouts and text measurements used by the Release Pool views. The amount
 * methods all funnel into the numeric Amount, which truncates to a fixed count of decimals. The
 * date helpers share ParseServerDate, so DateDMY shows "—" whenever parsing fails. DexLabel and
 * DexColor use case-insensitive lookups on exchange names. Names with no entry keep their own
 * text, and their colour comes from a fallback palette chosen by the caller's index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using Sylavo.App.Services;

namespace Sylavo.App.Views.ReleasePool;

/// <summary>Value/date/dex formatting shared by the Release Pool views.
/// Decimals are truncated, not rounded.</summary>
internal static class DlrlFormat
{
    /// <summary>
    /// Fixed en-US culture so the output always uses comma thousands separators and a dot decimal
    /// point, whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    private static readonly Dictionary<string, string> DexLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PANCAKESWAP"] = "PancakeSwap",
        ["RAYDIUM"] = "Raydium",
        ["UNISWAP"] = "Uniswap",
        ["SWAPFEE"] = "Swap Fee",
        ["BITMART"] = "Bitmart",
        ["LBANK"] = "LBank",
    };

    /// <summary>Per-DEX chart colours.</summary>
    private static readonly Dictionary<string, string> DexColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PANCAKESWAP"] = "#3FB8C0",
        ["RAYDIUM"] = "#7B7FE0",
        ["UNISWAP"] = "#E06AA0",
        ["SWAPFEE"] = "#55B082",
        ["BITMART"] = "#98A0B0",
        ["LBANK"] = "#E0BC5A",
    };

    /// <summary>
    /// Palette for exchange names with no fixed colour, picked in turn by index.
    /// </summary>
    private static readonly string[] FallbackColors =
    {
        "#F97316", "#38BDF8", "#A855F7", "#34D399", "#FBBF24", "#F472B6", "#60A5FA",
    };

    public static double Num(JsonNode? node) => MelratixHelpers.ToNumber(node);

    /// <summary>Truncating N-dp value (2 by default).</summary>
    public static string Amount(double value, int decimals = 2)
    {
        // NaN and infinities would otherwise produce odd text, so they print as zero.
        if (!double.IsFinite(value)) value = 0;
        var factor = Math.Pow(10, decimals);
        // Truncates toward zero instead of rounding: 1234.567 at 2 decimals gives 123456.7, then
        // 123456, then 1234.56, shown as "1,234.56"; -1.239 gives -1.23.
        var truncated = Math.Truncate(value * factor) / factor;
        return truncated.ToString("N" + decimals, EnUs);
    }

    public static string Amount(JsonNode? node, int decimals = 2) => Amount(Num(node), decimals);

    public static string ZALNEVIA(JsonNode? node, int decimals = 2) => Amount(node, decimals) + " ZALNEVIA";

    public static string Usd(JsonNode? node, int decimals = 2) => "$" + Amount(node, decimals);

    /// <summary>First 6 + last 4 of an address; addresses of ≤12 chars unchanged.</summary>
    public static string ShortAddress(string? address)
    {
        if (string.IsNullOrEmpty(address)) return "—";
        // A longer address keeps its first 6 and last 4 characters around an ellipsis, giving 11
        // characters in all.
        return address.Length <= 12 ? address : address[..6] + "…" + address[^4..];
    }

    /// <summary>Parses the server's naive UTC date-time text as UTC instant.</summary>
    public static DateTime? ParseServerDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Text without a 'T' is read as a space-separated date and time: the space becomes 'T' and
        // a 'Z' marks it as UTC. Text that already has a 'T' goes through unchanged, and
        // AssumeUniversal treats it as UTC if it carries no offset.
        var text = raw.Contains('T') ? raw : raw.Replace(' ', 'T') + "Z";
        // Returns null when the text cannot be parsed. AdjustToUniversal converts any explicit
        // offset to UTC.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)
            ? dt.UtcDateTime
            : (DateTime?)null;
    }

    /// <summary>DD-MM-YYYY in UTC.</summary>
    public static string DateDMY(string? raw)
    {
        var dt = ParseServerDate(raw);
        return dt?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? "—";
    }

    /// <summary>
    /// Unknown names come back unchanged, and null becomes an empty string.
    /// </summary>
    public static string DexLabel(string? name) =>
        DexLabels.TryGetValue(name ?? "", out var label) ? label : name ?? "";

    public static Color DexColor(string? name, int index = 0)
    {
        // The index only matters for unlisted names: index 9 gives 9 % 7 = 2, the third fallback
        // colour.
        var hex = DexColors.TryGetValue(name ?? "", out var c) ? c : FallbackColors[index % FallbackColors.Length];
        return (Color)ColorConverter.ConvertFromString(hex)!;
    }

    public static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be changed and can be shared between drawings and threads.
        brush.Freeze();
        return brush;
    }

    public static SolidColorBrush Brush(string hex) => Brush((Color)ColorConverter.ConvertFromString(hex)!);

    /// <summary>Small round swatch.</summary>
    public static FrameworkElement Dot(Color color, double size = 9) => new Ellipse
    {
        Width = size, Height = size,
        Fill = Brush(color),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };

    /// <summary>
    /// Proportional pixel columns: like HTML tables, column boundaries scale linearly with the viewport
    /// (star-sized columns), never dropping below the minimum the header+content needs.
    /// </summary>
    public static void ProportionalColumns(Grid grid, params double[] contentWidths)
    {
        // Replaces any earlier columns, so the method can be called again when widths change.
        grid.ColumnDefinitions.Clear();
        foreach (var width in contentWidths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(Math.Max(1, width), GridUnitType.Star),
                MinWidth = width,
            });
    }

    /// <summary>Pixel width of <paramref name="text"/> in <paramref name="family"/> at <paramref name="size"/> (layout sizing).</summary>
    public static double TextWidth(string text, double size, FontWeight weight,
        Visual? visual = null, string family = "Segoe UI")
    {
        // Without a visual, 1.0 pixels per dip is assumed, which is the 96-DPI scale.
        var ppd = visual is null ? 1.0 : VisualTreeHelper.GetDpi(visual).PixelsPerDip;
        var ft = new FormattedText(text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Normal, weight, FontStretches.Normal),
            size, System.Windows.Media.Brushes.White, ppd);
        // The result includes trailing spaces, unlike Width.
        return ft.WidthIncludingTrailingWhitespace;
    }
}
