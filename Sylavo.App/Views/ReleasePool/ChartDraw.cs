using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Sylavo.App.Views.ReleasePool;

/// <summary>
/// Small drawing helpers shared by the release-pool charts. Everything a chart draws
/// itself (axis ticks, the hover tooltip) is painted here rather than building a WPF
/// visual element per point.
/// </summary>
internal static class ChartDraw
{
    /// <summary>
    /// Both faces share the Arial family and differ only in weight, so bold tooltip titles line up
    /// with the regular tick and row text.
    /// </summary>
    public static readonly Typeface Tick = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public static readonly Typeface TickBold = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>The tooltip's dark translucent rounded panel and frosted border.</summary>
    private static readonly Brush TooltipBg = DlrlFormat.Brush("#F20C0E14");
    private static readonly Pen TooltipBorder = Frozen(new Pen(DlrlFormat.Brush("#1AFFFFFF"), 1));

    /// <summary>
    /// Thousands separators and the decimal point in tick and tooltip numbers come from this fixed
    /// culture, so they read the same on every machine locale.
    /// </summary>
    public static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Glyph shaping uses the invariant culture; only the number formatting callers do beforehand
    /// depends on a culture.
    /// </summary>
    public static FormattedText Text(string text, Typeface face, double size, Brush brush, double dpi) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, dpi);

    /// <summary>
    /// The 1px white border drawn around a series marker's colour fill.
    /// </summary>
    private static readonly Pen BoxBorder = Frozen(new Pen(Brushes.White, 1));

    /// <summary>
    /// Freezing a pen lets WPF share it between renders and threads; the same instance is returned
    /// so the call can wrap a constructor inline.
    /// </summary>
    public static Pen Frozen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// A single hover tooltip: a panel with rounded corners and a small arrow toward the
    /// hovered point. Drawn at absolute pixel size (same rule as the tick labels) so every
    /// chart shows one identical tooltip. The title and each series line share the one
    /// panel, like a Grafana multi-series tooltip.
    /// </summary>
    public static void Tooltip(DrawingContext dc, Size bounds, Point anchor, string title,
                               IReadOnlyList<(Color Color, string Text)> lines, double dpi)
    {
        // Sizes are in device-independent pixels and never scale with the chart, so every chart's
        // tooltip looks identical.
        const double fontSize = 12, pad = 10, lineGap = 2, markerSize = 12;
        const double lineHeight = fontSize * 1.2, corner = 6;

        var titleText = string.IsNullOrEmpty(title) ? null : Text(title, TickBold, fontSize, Brushes.White, dpi);
        var texts = lines.Select(l => Text(l.Text, Tick, fontSize, Brushes.White, dpi)).ToList();

        // A series row is its text plus the 12px marker and a 2px gap; the title has no marker.
        // With no rows and no title the width is zero, leaving a panel of just the padding.
        var textWidth = Math.Max(titleText?.Width ?? 0, texts.Count == 0 ? 0 : texts.Max(t => t.Width) + markerSize + 2);
        // The title takes a full row plus 6px of extra space; rows are separated by lineGap, with
        // none after the last. Two rows and a title give 14.4 + 6 + 2 * 14.4 + 2 = 51.2 before
        // padding.
        var contentHeight = (titleText == null ? 0 : lineHeight + 6) + texts.Count * lineHeight + Math.Max(0, texts.Count - 1) * lineGap;
        var width = textWidth + pad * 2;
        var height = contentHeight + pad * 2;

        // Flip to the left of the cursor rather than clip at the chart's right edge.
        var flip = anchor.X + 5 + width > bounds.Width;
        var left = flip ? anchor.X - 5 - width : anchor.X + 5;
        // Centred vertically on the anchor but kept inside the bounds; if the panel is taller than
        // the chart, the upper clamp limit becomes 0 and the top edge wins.
        var top = Math.Clamp(anchor.Y - height / 2, 0, Math.Max(0, bounds.Height - height));
        var box = new Rect(left, top, width, height);

        // A rounded panel with a small arrow pointing at the hovered point. Swapping the
        // arrow to the other side when the box flips keeps it pointing at the point either way.
        var teardrop = new StreamGeometry();
        using (var cx = teardrop.Open())
        {
            // When the box is tall enough, the arrow's centre stays at least corner + 5 from the top
            // and bottom of the box, so its 10px base never overlaps a rounded corner; otherwise it
            // sits at the box's vertical centre.
            var arrowY = box.Height < 2 * (corner + 5) ? box.Top + box.Height / 2 : Math.Clamp(anchor.Y, box.Top + corner + 5, box.Bottom - corner - 5);
            cx.BeginFigure(new Point(box.Left + corner, box.Top), isFilled: true, isClosed: true);
            cx.LineTo(new Point(box.Right - corner, box.Top), true, true);
            cx.ArcTo(new Point(box.Right, box.Top + corner), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, true);
            // When flipped, the arrow comes out of the right edge on the way down; otherwise it is
            // drawn on the left edge on the way up, since the outline runs clockwise.
            if (flip) { cx.LineTo(new Point(box.Right, arrowY - 5), true, true); cx.LineTo(new Point(box.Right + 5, arrowY), true, true); cx.LineTo(new Point(box.Right, arrowY + 5), true, true); }
            cx.LineTo(new Point(box.Right, box.Bottom - corner), true, true);
            cx.ArcTo(new Point(box.Right - corner, box.Bottom), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, true);
            cx.LineTo(new Point(box.Left + corner, box.Bottom), true, true);
            cx.ArcTo(new Point(box.Left, box.Bottom - corner), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, true);
            if (!flip) { cx.LineTo(new Point(box.Left, arrowY + 5), true, true); cx.LineTo(new Point(box.Left - 5, arrowY), true, true); cx.LineTo(new Point(box.Left, arrowY - 5), true, true); }
            cx.LineTo(new Point(box.Left, box.Top + corner), true, true);
            cx.ArcTo(new Point(box.Left + corner, box.Top), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, true);
        }
        teardrop.Freeze();
        dc.DrawGeometry(TooltipBg, TooltipBorder, teardrop);

        // y tracks the top of the next row; each line's text is centred within its row.
        var y = box.Top + pad;
        if (titleText != null)
        {
            // Each line is centred inside a row of fontSize * 1.2, so the text and the 12px marker
            // share a centre line.
            dc.DrawText(titleText, new Point(box.Left + pad, y + (lineHeight - titleText.Height) / 2));
            y += lineHeight + 6;
        }
        for (var i = 0; i < texts.Count; i++)
        {
            // A 12x12 white box holding the series colour inside a 1px white border.
            var marker = new Rect(box.Left + pad, y + (lineHeight - markerSize) / 2, markerSize, markerSize);
            dc.DrawRectangle(Brushes.White, null, marker);
            // Offsetting by half a pixel and shrinking by one keeps the 1px border inside the
            // marker's 12x12 cell.
            dc.DrawRectangle(DlrlFormat.Brush(lines[i].Color), BoxBorder, new Rect(marker.X + 0.5, marker.Y + 0.5, markerSize - 1, markerSize - 1));

            dc.DrawText(texts[i], new Point(marker.Right + 2, y + (lineHeight - texts[i].Height) / 2));
            y += lineHeight + lineGap;
        }
    }
}
