/*
 * Resolves logo images for networks and tokens, falling back through remote logo URLs, bundled PNG
 * resources and vector discs drawn in code. Network and Token decide the order in which sources
 * are tried. Remote loads an image from a URL, and Chain maps an uppercased symbol to artwork.
 * Both store their result in one shared concurrent cache under a "url:" or "chain:" key prefix, so
 * later lookups reuse it. Null results from failed loads are cached too, so a failed load is not
 * retried. The drawn icons share a 64-unit square canvas built through Circle, Disc and Freeze.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sylavo.App.Models;
using Sylavo.Core.Keys;

namespace Sylavo.App.Controls;

/// <summary>
/// Chain and token logo artwork — drawn vector discs, bundled PNGs or remote logo images.
/// Each icon is built once and cached by key.
/// </summary>
public static class ChainIcons
{
    /// <summary>
    /// The ordinal comparer is case-sensitive. Chain uppercases symbols before lookup, but URLs
    /// that differ only in case get separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Maps a network symbol to the folder name used in the GitHub asset path built in Token,
    /// ignoring case; tokens on networks not listed here skip that step.
    /// </summary>
    private static readonly Dictionary<string, string> TrustWalletChains = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["ARB"] = "arbitrum",
        ["AVAX"] = "avalanchec",
        ["BASE"] = "base",
        ["BNB"] = "smartchain",
        ["ETH"] = "ethereum",
        ["MATIC"] = "polygon",
        ["OP"] = "optimism",
    };

    /// <summary>
    /// Maps a token symbol to the Chain key whose artwork it reuses, ignoring case; for example
    /// "BUSD" shows the "BNB" disc and "WL1X" the "ZALNEVIA" image.
    /// </summary>
    private static readonly Dictionary<string, string> GenericTokenIcons = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["BNB"] = "BNB",
        ["BUSD"] = "BNB",
        ["ETH"] = "ETH",
        ["ZALNEVIA"] = "ZALNEVIA",
        ["MATIC"] = "MATIC",
        ["WL1X"] = "ZALNEVIA",
    };

    /// <summary>
    /// Chain IDs for which Network always uses local artwork and ignores the network's logo URI.
    /// </summary>
    private static readonly HashSet<int> BuiltInChainIds =
    [
        1066, // ZALNEVIA
        1, // Ethereum
        10, // Optimism
        56, // BNB Chain
        137, // Polygon
        8453, // Base
        42161, // Arbitrum
        43114, // Avalanche
    ];

    /// <summary>Per-network logo — built-in chains use local artwork, others their logo URI first.</summary>
    public static ImageSource? Network(SwapNetwork network)
    {
        // The conditional operator binds more loosely than ??, so the ?? fallback applies only to
        // the else branch. A chain not listed above tries its logo URI, then drawn artwork for its
        // symbol, and yields null if neither exists.
        return BuiltInChainIds.Contains(network.ChainId)
            ? Chain(network.Symbol)
            : (!string.IsNullOrEmpty(network.LogoUri) ? Remote(network.LogoUri!) : null) ?? Chain(network.Symbol);
    }

    public static ImageSource? Token(string symbol, string tokenAddress, bool isNative, string? logoUri,
        string networkSymbol)
    {
        // Wrapped ZALNEVIA is matched before the native check so it shows the ZALNEVIA artwork whether or
        // not it is flagged native.
        if (symbol.Equals("WL1X", System.StringComparison.OrdinalIgnoreCase)) return Chain("WL1X");
        // For native coins, a generic mapping wins first, then the network's own artwork, then the
        // raw symbol. For example, native "BUSD" gives Chain("BNB") before the network symbol is
        // consulted.
        if (isNative)
            return (GenericTokenIcons.TryGetValue(symbol, out var nativeIcon) ? Chain(nativeIcon) : null)
                   ?? Chain(networkSymbol) ?? Chain(symbol);
        // A logo URI that fails to load yields null from Remote, so the code moves on instead of
        // returning nothing.
        if (!string.IsNullOrEmpty(logoUri) && Remote(logoUri!) is { } remote) return remote;
        // Tries the GitHub asset path only for networks with a folder mapping and a non-empty
        // token address.
        if (networkSymbol != null && TrustWalletChains.TryGetValue(networkSymbol, out var slug)
                                  && !string.IsNullOrEmpty(tokenAddress))
            try
            {
                // Any exception from Accounts.Checksum or the load is swallowed here, so the
                // generic fallback below still runs.
                if (Remote($"https://raw.githubusercontent.com/trustwallet/assets/master/blockchains/{slug}/assets/{Accounts.Checksum(tokenAddress)}/logo.png") is { } trust)
                    return trust;
            }
            catch
            {
            }

        // Last resort for non-native tokens: the mapped artwork, else artwork for the symbol
        // itself, which may be null.
        return GenericTokenIcons.TryGetValue(symbol, out var icon) ? Chain(icon) : Chain(symbol);
    }

    public static ImageSource? Remote(string url)
        => Cache.GetOrAdd("url:" + url, static u =>
        {
            // Strips the four-character "url:" prefix to recover the URL. A string that is not an
            // absolute URI caches null.
            if (!System.Uri.TryCreate(u[4..], System.UriKind.Absolute, out var uri)) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // HTTP and HTTPS images are downloaded synchronously into memory through the
                // shared client. Any other scheme, such as file or pack, is left for BitmapImage
                // to open itself.
                if (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps)
                    image.StreamSource = new System.IO.MemoryStream(Sylavo.App.Services.Http.Client.GetByteArrayAsync(uri).GetAwaiter().GetResult());
                else
                    image.UriSource = uri;
                // Decodes at 80 pixels wide, with the height scaled to keep the aspect ratio.
                image.DecodePixelWidth = 80;
                // OnLoad reads all the image data during EndInit, so the memory stream is not
                // needed after this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
            catch
            {
                // A download or decode failure caches null for this URL.
                return null;
            }
        });

    public static ImageSource? Chain(string symbol)
    {
        // A null symbol becomes an empty key, which matches no case and caches null. Uppercasing
        // lets "eth" and "ETH" share one entry.
        var key = (symbol ?? "").ToUpperInvariant();
        return Cache.GetOrAdd("chain:" + key, _ => key switch
        {
            "ETH" or "EVM" => Ethereum(),
            "BNB" => Disc("#F3BA2F", ("M32 18L37.6 23.6L34.4 26.8L32 24.4L29.6 26.8L26.4 23.6L32 18ZM18 32L21.2 28.8L24.4 32L21.2 35.2L18 32ZM32 46L26.4 40.4L29.6 37.2L32 39.6L34.4 37.2L37.6 40.4L32 46ZM39.6 32L42.8 28.8L46 32L42.8 35.2L39.6 32ZM35.2 32L32 28.8L28.8 32L32 35.2L35.2 32Z", 1.0)),
            "MATIC" => Disc("#8247E5",
                ("M42.4 25.6C41.6 25.2 40.6 25.2 39.8 25.6L34.2 29L30.4 31.2L24.8 34.6C24 35 23 35 22.2 34.6L17.8 32C17 31.6 16.4 30.6 16.4 29.6V24.6C16.4 23.6 16.8 22.8 17.8 22.2L22.2 19.8C23 19.4 24 19.4 24.8 19.8L29.2 22.2C30 22.6 30.6 23.6 30.6 24.6V28L34.4 25.6V21.6C34.4 20.6 34 19.8 33 19.2L25 14.6C24.2 14.2 23.2 14.2 22.4 14.6L14.2 19.4C13.2 19.8 12.8 20.8 12.8 21.8V31C12.8 32 13.2 32.8 14.2 33.4L22.2 38C23 38.4 24 38.4 24.8 38L30.4 34.8L34.2 32.4L39.8 29.2C40.6 28.8 41.6 28.8 42.4 29.2L46.8 31.6C47.6 32 48.2 33 48.2 34V39C48.2 40 47.8 40.8 46.8 41.4L42.4 43.8C41.6 44.2 40.6 44.2 39.8 43.8L35.4 41.4C34.6 41 34 40 34 39V35.6L30.2 38V42C30.2 43 30.6 43.8 31.6 44.4L39.6 49C40.4 49.4 41.4 49.4 42.2 49L50.2 44.4C51 44 51.6 43 51.6 42V32.6C51.6 31.6 51.2 30.8 50.2 30.2L42.4 25.6Z", 1.0)),
            "AVAX" => Disc("#E84142", ("M44 44H38.4L32 31.2L25.6 44H20L32 20L44 44Z", 1.0)),
            "OP" => Optimism(),
            "BASE" => Base(),
            "ARB" => Png("arbitrum.png"),
            "SOL" or "NON-EVM" => Png("solana.png"),
            "ZALNEVIA" or "WL1X" => Png("zalnevia.png"),
            _ => null,
        });
    }

    private static ImageSource? Png(string name)
    {
        try
        {
            // Pack URI pointing at an image resource compiled into the SYLAVO assembly.
            var image = new BitmapImage(new System.Uri("pack://application:,,,/SYLAVO;component/Assets/chains/" + name));
            // Freezing makes the image read-only, so the cached instance can be used from any
            // thread.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    private static Brush Hex(string hex, double opacity = 1)
    {
        // Parses a string such as "#F3BA2F" into a colour; opacity is applied to the brush, not
        // baked into the colour.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Starts every drawn icon with a filled circle centred on the 64 by 64 canvas; the default
    /// radius 32 touches all four edges.
    /// </summary>
    private static DrawingGroup Circle(string fill, double r = 32)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Hex(fill), null, new EllipseGeometry(new Point(32, 32), r, r)));
        return group;
    }

    private static ImageSource Freeze(DrawingGroup group)
    {
        // The clip fixes the drawing bounds to the full 64 by 64 square, so every icon scales the
        // same way wherever it is shown.
        group.ClipGeometry = new RectangleGeometry(new Rect(0, 0, 64, 64));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Draws each path in white at its own opacity over the coloured disc, in order, so later paths
    /// paint over earlier ones.
    /// </summary>
    private static ImageSource Disc(string fill, params (string Path, double Opacity)[] paths)
    {
        var group = Circle(fill, 32);
        foreach (var (d, opacity) in paths)
            group.Children.Add(new GeometryDrawing(Hex("#FFFFFF", opacity), null, Geometry.Parse(d)));
        return Freeze(group);
    }

    /// <summary>Base mark — white ring on a blue disc.</summary>
    private static ImageSource Base()
    {
        var group = Circle("#0052FF", 32);
        // The white circle of radius 18, overdrawn by a blue circle of radius 12, leaves a white
        // ring 6 units wide.
        group.Children.Add(new GeometryDrawing(Hex("#FFFFFF"), null, new EllipseGeometry(new Point(32, 32), 18, 18)));
        group.Children.Add(new GeometryDrawing(Hex("#0052FF"), null, new EllipseGeometry(new Point(32, 32), 12, 12)));
        return Freeze(group);
    }

    /// <summary>Optimism mark — white "OP" lettering on a red disc.</summary>
    private static ImageSource Optimism()
    {
        var group = Circle("#FF0420", 32);
        var typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var text = new FormattedText("OP", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, 20, Brushes.White, 1);
        // Centres the text horizontally at x = 32 and places its baseline at y = 38, because the
        // geometry origin is the text's top-left corner.
        var origin = new Point(32 - text.Width / 2, 38 - text.Baseline);
        group.Children.Add(new GeometryDrawing(Brushes.White, null, text.BuildGeometry(origin)));
        return Freeze(group);
    }

    /// <summary>
    /// Six facets in white at opacities from 0.2 to 1.0, so the mark shows light and dark sides.
    /// </summary>
    private static ImageSource Ethereum() => Disc("#627EEA",
        ("M32 8L32 26.4L46.4 32.8L32 8Z", 0.6),
        ("M32 8L17.6 32.8L32 26.4L32 8Z", 1.0),
        ("M32 43.2L32 56L46.4 35.2L32 43.2Z", 0.6),
        ("M32 56L32 43.2L17.6 35.2L32 56Z", 1.0),
        ("M32 40.8L46.4 32.8L32 26.4L32 40.8Z", 0.2),
        ("M17.6 32.8L32 40.8L32 26.4L17.6 32.8Z", 0.6));
}
