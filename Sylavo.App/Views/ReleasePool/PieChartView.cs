/*
 * Draws a pie chart of named values clockwise from the top. Each slice gets a leader line and
 * amount label, and the slice under the mouse gets a tooltip. SetData replaces the slices and
 * clears the hover. OnRender lays out the circle and stores its centre and radius in fields. The
 * mouse handlers use those stored values in HitSlice, so hit testing follows the most recent
 * render. Slices of 2% or less of the total get no label, and nothing is drawn when the total is
 * not positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Sylavo.App.Views.ReleasePool;

/// <summary>Pie chart with a leader line and ZALNEVIA label per slice, hover tooltip.</summary>
internal sealed class PieChartView : FrameworkElement
{
    /// <summary>
    /// Thin translucent outline drawn around every slice, so neighbouring slices are visibly
    /// separated.
    /// </summary>
    private static readonly Pen SlicePen =
        ChartDraw.Frozen(new Pen(DlrlFormat.Brush("#9908090E"), 1.5) { LineJoin = PenLineJoin.Bevel });
    private static readonly Brush LabelBrush = DlrlFormat.Brush("#E8EAF0");
    private static readonly Typeface LabelFace = new(new FontFamily("Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public sealed record Slice(string Label, Color Color, double Value);

    private IReadOnlyList<Slice> slices = Array.Empty<Slice>();
    /// <summary>
    /// Index into slices of the slice under the mouse, or null.
    /// </summary>
    private int? hover;
    /// <summary>
    /// Set by OnRender and read by HitSlice; the radius stays 0 until the first render, so no hit
    /// is reported before then.
    /// </summary>
    private Point center;
    private double radius;

    public PieChartView()
    {
        MouseMove += (_, e) => SetHover(HitSlice(e.GetPosition(this)));
        MouseLeave += (_, _) => SetHover(null);
    }

    public void SetData(IReadOnlyList<Slice> slices)
    {
        this.slices = slices;
        // An old index may not exist in the new list, so the hover is cleared.
        hover = null;
        InvalidateVisual();
    }

    private void SetHover(int? index)
    {
        // Redraws only when the hovered slice changes, not on every mouse move.
        if (hover != index) { hover = index; InvalidateVisual(); }
    }

    /// <summary>
    /// Recomputed on every access, including each pass of HitSlice's loop.
    /// </summary>
    private double Total => slices.Sum(s => s.Value);

    private int? HitSlice(Point p)
    {
        var v = p - center;
        if (radius <= 0 || v.Length > radius || Total <= 0) return null;
        // With Y pointing down, Atan2 grows clockwise from the right; adding π/2 moves zero to the
        // top, where rendering starts. A point straight above the centre gives -π/2 + π/2 = 0, so
        // it falls in the first slice.
        var angle = Math.Atan2(v.Y, v.X) + Math.PI / 2;
        if (angle < 0) angle += Math.PI * 2;
        double start = 0;
        for (var i = 0; i < slices.Count; i++)
        {
            start += slices[i].Value / Total * Math.PI * 2;
            if (angle <= start) return i;
        }
        // Catches an angle just past the last cumulative boundary because of floating-point
        // rounding.
        return slices.Count - 1;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        // The transparent fill makes the whole area hit-testable, so MouseMove and MouseLeave also
        // fire outside the pie.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));
        var total = Total;
        if (slices.Count == 0 || total <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Leaves 86 px each side for labels and 24 px top and bottom. A 500×300 view gives a
        // 328×252 area, radius 126, and centre (250,150).
        var area = new Rect(86, 24, Math.Max(0, size.Width - 172), Math.Max(0, size.Height - 48));
        radius = Math.Max(Math.Min(area.Width, area.Height) / 2, 0);
        center = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);

        double start = -Math.PI / 2;
        var spans = new List<(double Start, double End)>();
        for (var i = 0; i < slices.Count; i++)
        {
            var sweep = slices[i].Value / total * Math.PI * 2;
            var end = start + sweep;
            spans.Add((start, end));
            var fill = DlrlFormat.Brush(Color.FromArgb(242, slices[i].Color.R, slices[i].Color.G, slices[i].Color.B));

            // A slice covering the whole circle would be an arc whose start and end points are the
            // same, which draws nothing, so it is drawn as an ellipse.
            if (sweep >= Math.PI * 2 - 1e-9)
            {
                dc.DrawEllipse(fill, SlicePen, center, radius, radius);
            }
            else
            {
                var geo = new StreamGeometry();
                using (var g = geo.Open())
                {
                    g.BeginFigure(center, true, true);
                    g.LineTo(PointAt(start, radius), true, true);
                    // The large-arc flag is needed once the sweep passes half a turn.
                    g.ArcTo(PointAt(end, radius), new Size(radius, radius), 0,
                        sweep > Math.PI, SweepDirection.Clockwise, true, true);
                }
                geo.Freeze();
                dc.DrawGeometry(fill, SlicePen, geo);
            }

            start = end;
        }

        for (var i = 0; i < slices.Count; i++)
        {
            var value = slices[i].Value;
            if (value <= 0 || value / total < 0.02) continue;
            var mid = (spans[i].Start + spans[i].End) / 2;
            var cos = Math.Cos(mid);
            var sin = Math.Sin(mid);
            // The leader runs from just inside the rim to 14 px outside it, then 6 px sideways.
            var from = new Point(center.X + cos * (radius - 2), center.Y + sin * (radius - 2));
            var to = new Point(center.X + cos * (radius + 14), center.Y + sin * (radius + 14));
            var right = cos >= 0;
            var lineEnd = to.X + (right ? 6 : -6);

            var dash = new Pen(DlrlFormat.Brush(slices[i].Color), 1.25);
            dash.Freeze();
            var leader = new StreamGeometry();
            using (var lg = leader.Open())
            {
                lg.BeginFigure(from, false, false);
                lg.LineTo(to, true, false);
                lg.LineTo(new Point(lineEnd, to.Y), true, false);
            }
            leader.Freeze();
            dc.DrawGeometry(null, dash, leader);

            var label = ChartDraw.Text(DlrlFormat.Amount(value) + " ZALNEVIA", LabelFace, 11, LabelBrush, dpi);
            // On the left half the label ends at the line, so the text extends away from the pie.
            var x = right ? lineEnd + 3 : lineEnd - 3 - label.Width;
            dc.DrawText(label, new Point(x, to.Y - label.Height / 2));
        }

        // Guards against a hover index outside the current slice list.
        if (hover is int hi && hi < slices.Count)
        {
            var mid = (spans[hi].Start + spans[hi].End) / 2;
            // The tooltip is anchored halfway out along the slice's middle angle.
            var tip = PointAt(mid, radius / 2);
            ChartDraw.Tooltip(dc, size, tip, null,
                [(slices[hi].Color, slices[hi].Label + ": " + DlrlFormat.Amount(slices[hi].Value) + " ZALNEVIA")], dpi);
        }
    }

    private Point PointAt(double angle, double r) =>
        new(center.X + Math.Cos(angle) * r, center.Y + Math.Sin(angle) * r);
}
