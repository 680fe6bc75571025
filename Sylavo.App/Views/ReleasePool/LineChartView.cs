using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Sylavo.App.Views.ReleasePool;

/// <summary>
/// A Grafana-style line chart: "nice" round tick values on a left axis, a light grid,
/// labels along the bottom, a smooth curve per series, and a hover tooltip listing
/// every series at once. Everything is painted directly in OnRender rather than built
/// from a WPF element per point.
/// </summary>
internal sealed class LineChartView : FrameworkElement
{
    /// <summary>
    /// Values are indexed by label position; a series shorter than the labels simply stops early.
    /// </summary>
    public sealed record Series(string Label, Color Color, double[] Values);

    private static readonly Brush TickBrush = DlrlFormat.Brush("#73F0F2F8");
    private static readonly Pen GridPen = ChartDraw.Frozen(new Pen(DlrlFormat.Brush("#0DFFFFFF"), 1));

    private string[] labels = [];
    private IReadOnlyList<Series> series = [];
    private double[] xs = [];
    private Rect area;       // the plot area the axes and curves were laid out in
    private int? hover;

    public LineChartView()
    {
        MouseMove += OnMove;
        MouseLeave += (_, _) => SetHover(null);
    }

    public void SetData(string[] labels, IReadOnlyList<Series> series)
    {
        this.labels = labels;
        this.series = series;
        hover = null;
        InvalidateVisual();
    }

    private void SetHover(int? index)
    {
        if (hover == index) return;
        hover = index;
        InvalidateVisual();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        // xs stays empty until a render has laid out points, so moves before then do nothing.
        if (xs.Length == 0) return;
        var p = e.GetPosition(this);
        // Moving away from the plot area (beyond a small margin) clears the hover.
        if (p.X < area.Left - 10 || p.X > area.Right + 10 || p.Y < area.Top - 10 || p.Y > area.Bottom + 10)
        {
            SetHover(null);
            return;
        }
        // Picks the nearest column by x alone; on a tie the earlier index wins.
        var best = 0;
        for (var i = 1; i < xs.Length; i++)
            if (Math.Abs(xs[i] - p.X) < Math.Abs(xs[best] - p.X)) best = i;
        SetHover(best);
    }

    /// <summary>
    /// Rounds <paramref name="range"/> up to a "nice" 1, 2, 5 or 10 times a power of ten.
    /// A range within a thousandth of a whole number is snapped to it first, so a
    /// floating-point wobble doesn't pick the next step up.
    /// </summary>
    private static double NiceNum(double range)
    {
        var nice = Math.Round(range);
        // The tolerance scales with the range: 4.0003 snaps to 4, while 4.01 does not.
        if (Math.Abs(range - nice) <= range / 1000) range = nice;
        // range must be positive; Log10 of zero or a negative gives a non-finite exponent.
        // Example: 37 gives an exponent of 10, f = 3.7, and a result of 50.
        var exponent = Math.Pow(10, Math.Floor(Math.Log10(range)));
        var f = range / exponent;
        return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * exponent;
    }

    /// <summary>
    /// Decimal places needed to express <paramref name="x"/> exactly - the smallest scale
    /// where it round-trips through <see cref="Math.Round(double, int)"/>, at most 15. Used by
    /// <see cref="Ticks"/> to size its rounding precision to the tick step and the lowest tick.
    /// </summary>
    private static int DecimalPlaces(double x)
    {
        if (!double.IsFinite(x)) return 0;
        double factor = 1;
        var dp = 0;
        // Multiplying by ten each pass accumulates float error, so the 15-place cap keeps values
        // such as 0.1 * 3 from looping forever.
        while (Math.Round(x * factor) / factor != x && dp < 15) { factor *= 10; dp++; }
        return dp;
    }

    /// <summary>
    /// Nice, round tick values covering min to max, aiming for at most maxTicks of them
    /// including both ends. A range too small for a usable spacing gets just its own
    /// min and max as ticks.
    /// </summary>
    private static List<double> Ticks(double min, double max, int maxTicks)
    {
        var maxDivisions = maxTicks - 1;
        // maxTicks must be at least 2, otherwise this divides by zero. Example: 0 to 97 with 6
        // ticks gives 97 / 5 = 19.4, so a spacing of 20.
        var spacing = NiceNum((max - min) / maxDivisions);
        // A spacing this close to zero is noise rather than a real range: emit the range's
        // own endpoints instead of feeding it to the floor/ceiling arithmetic below.
        if (spacing < 1e-14)
            return [min, max];
        var steps = Math.Ceiling(max / spacing) - Math.Floor(min / spacing);
        // If the floored and ceiled ends need more steps than allowed, a coarser spacing is chosen
        // once. It is not re-checked afterwards.
        if (steps > maxDivisions) spacing = NiceNum(steps * spacing / maxDivisions);
        var lowTick = Math.Floor(min / spacing) * spacing;
        var highTick = Math.Ceiling(max / spacing) * spacing;
        var ticks = (highTick - lowTick) / spacing;
        // Float error in the division (4.9999999999999991, say) must not change how many
        // ticks a range gets.
        ticks = Math.Abs(ticks - Math.Round(ticks)) < spacing / 1000 ? Math.Round(ticks) : Math.Ceiling(ticks);
        // Rounding every tick to the precision of the step and of the lowest tick removes float
        // tails such as 0.30000000000000004.
        var rounding = Math.Pow(10, Math.Max(DecimalPlaces(spacing), DecimalPlaces(lowTick)));
        lowTick = Math.Round(lowTick * rounding) / rounding;
        highTick = Math.Round(highTick * rounding) / rounding;
        var result = new List<double>();
        // Only the first ticks (a whole count) values come from the loop; highTick is always
        // appended last, so the list has ticks + 1 entries, ending exactly at highTick.
        for (var i = 0; i < ticks; i++)
            result.Add(Math.Round((lowTick + i * spacing) * rounding) / rounding);
        result.Add(highTick);
        return result;
    }

    /// <summary>
    /// Formats a tick with as many decimals as the spacing between ticks needs
    /// (between 0 and 20), with thousands separators.
    /// </summary>
    private static string FormatTick(double value, IReadOnlyList<double> ticks)
    {
        // The spacing between neighbouring ticks decides the precision; a single tick uses
        // its own value. A large spacing with a fractional tick falls back to that tick's
        // fractional part so the fraction isn't rounded away.
        var spacing = ticks.Count > 2 ? ticks[2] - ticks[1] : ticks.Count > 1 ? ticks[1] - ticks[0] : value;
        if (Math.Abs(spacing) > 1 && value != Math.Floor(value)) spacing = value - Math.Floor(value);
        // Example: a spacing of 0.25 gives -floor(log10 0.25) = 1 decimal, and a spacing of 20
        // gives a negative result that is clamped to 0.
        var dp = (int)Math.Max(Math.Min(-Math.Floor(Math.Log10(Math.Abs(spacing == 0 ? 1 : spacing))), 20), 0);
        return value.ToString("N" + dp, ChartDraw.EnUs);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        // A transparent full-size background, so the whole element is hit-testable
        // for hover, not just the drawn curve.
        dc.DrawRectangle(Brushes.Transparent, null, new(size));

        // Reset on every render so a skipped render leaves no stale hover columns from earlier
        // data.
        xs = [];
        if (labels.Length <= 0 || size.Width <= 0 || size.Height <= 0) return;

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // All-zero series still render as a flat line rather than a blank chart.
        var allValues = series.SelectMany(s => s.Values).Where(double.IsFinite).ToList();
        var min = allValues.Count > 0 ? allValues.Min() : 0;
        var max = allValues.Count > 0 ? allValues.Max() : 1;
        // A flat series gets a band of 5% of its value on each side, or ±1 at zero, so Ticks never
        // sees a zero range.
        if (min == max) { var pad = max == 0 ? 1 : Math.Abs(max * 0.05); max += pad; min -= pad; }

        const double bottomMargin = 25.4;   // room for the bottom labels
        const double topPad = 7.2;
        var plotH = Math.Max(10, size.Height - topPad - bottomMargin);
        const double tickSize = 12;
        const double tickLineHeight = tickSize * 1.2;
        // About one tick per text line of plot height, between 2 and 11.
        var tickCount = Math.Max(2, Math.Min(11, (int)Math.Ceiling(plotH / tickLineHeight)));

        var valueTicks = Ticks(min, max, tickCount);
        // The axis is stretched to the outer ticks so the top and bottom grid lines sit at the
        // plot edges.
        min = valueTicks[0];
        max = valueTicks[^1];
        var tickTexts = valueTicks.Select(t => ChartDraw.Text(FormatTick(t, valueTicks), ChartDraw.Tick, tickSize, TickBrush, dpi)).ToList();
        var axisX = 11 + tickTexts.Max(t => t.Width);

        var xLabelTexts = labels.Select(l => ChartDraw.Text(l, ChartDraw.Tick, tickSize, TickBrush, dpi)).ToArray();
        var xLabelWidth = xLabelTexts.Max(t => t.Width) + 3;
        var left = axisX;
        var right = size.Width;

        // As many bottom labels as fit side by side, between one and eight.
        var fit = (int)Math.Floor(Math.Min(Math.Max(10, right - left) / xLabelWidth + 1, size.Width / xLabelWidth));
        var maxXTicks = Math.Max(1, Math.Min(8, fit));
        var xTickIndices = new List<int>();
        if (labels.Length <= maxXTicks)
            xTickIndices.AddRange(Enumerable.Range(0, labels.Length));
        else
        {
            // Labels are thinned to every step-th index, starting at the first one.
            var step = (int)Math.Ceiling(Math.Max((double)labels.Length / maxXTicks, 1));
            for (var i = 0; i < labels.Length; i += step) xTickIndices.Add(i);
        }

        // Shrink the plot so the last displayed bottom label, centred on its point, doesn't
        // run past the element's right edge.
        if (xTickIndices.Count > 0)
        {
            var last = xTickIndices[^1];
            var lastWidth = xLabelTexts[last].Width;
            var divisor = Math.Max(1, labels.Length - 1);
            var fraction = labels.Length == 1 ? 0.5 : (double)last / divisor;
            var overshoot = left + fraction * (right - left) + lastWidth / 2 - size.Width;
            if (overshoot > 0 && fraction > 0)
                right -= overshoot / fraction;
        }

        area = new Rect(left, topPad, Math.Max(1, right - left), plotH);

        // A single label is centred; otherwise labels are spread evenly from the left edge to the
        // right edge.
        xs = Enumerable.Range(0, labels.Length).Select(i => labels.Length == 1
            ? area.Left + area.Width / 2
            : area.Left + area.Width * i / (labels.Length - 1)).ToArray();
        double ValueToY(double v) => area.Bottom - (v - min) / (max - min) * area.Height;

        // Grid + ticks.
        for (var i = 0; i < valueTicks.Count; i++)
        {
            var v = valueTicks[i];
            // Rounding and then adding 0.5 puts a 1px line on a pixel centre so it renders crisp.
            var y = Math.Round(ValueToY(v)) + 0.5;
            dc.DrawLine(GridPen, new Point(area.Left - 8, y), new Point(area.Right, y));
            var t = tickTexts[i];
            dc.DrawText(t, new Point(area.Left - 8 - 3 - t.Width, y - t.Height / 2));
        }

        foreach (var i in xTickIndices)
        {
            var t = xLabelTexts[i];
            dc.DrawText(t, new Point(xs[i] - t.Width / 2, area.Bottom + 8 + 3 + (tickLineHeight - t.Height) / 2));
        }

        // The clip has a 1px margin so a 2px stroke along the top or bottom tick isn't cut in
        // half.
        dc.PushClip(new RectangleGeometry(new Rect(area.Left - 1, area.Top - 1, area.Width + 2, area.Height + 2)));

        foreach (var s in series)
        {
            // Values beyond the label count are dropped so xs[j] stays in range.
            var pts = s.Values.Take(labels.Length).Select((v, j) => new Point(xs[j], ValueToY(v))).ToArray();
            if (pts.Length == 0) continue;
            var geometry = new StreamGeometry();
            using (var cx = geometry.Open())
            {
                cx.BeginFigure(pts[0], isFilled: false, isClosed: false);
                // A tension of 0.4 sets how far each control point reaches toward its neighbours.
                var cps = ControlPoints(pts, 0.4);
                for (var i = 1; i < pts.Length; i++)
                    cx.BezierTo(cps[i - 1].Cp2, cps[i].Cp1, pts[i], isStroked: true, isSmoothJoin: true);
            }
            geometry.Freeze();
            // A 2 px stroke in the series colour.
            var pen = ChartDraw.Frozen(new Pen(DlrlFormat.Brush(s.Color), 2) { LineJoin = PenLineJoin.Miter });
            dc.DrawGeometry(null, pen, geometry);
        }

        dc.Pop();

        // Points first, tooltip after, so the tooltip panel always renders on top of
        // the points under it.
        if (hover is { } idx && idx < labels.Length && series.Count > 0)
        {
            // One point per series at the hovered day, then a single shared tooltip.
            var rows = new List<(Color, string)>();
            // The tooltip is anchored at the average y of the visible dots.
            double yDot = 0;
            var n = 0;
            foreach (var s in series)
            {
                if (idx >= s.Values.Length) continue;
                var dot = new Point(xs[idx], ValueToY(s.Values[idx]));
                var brush = DlrlFormat.Brush(s.Color);
                dc.DrawEllipse(brush, ChartDraw.Frozen(new Pen(brush, 1)), dot, 6, 6);
                rows.Add((s.Color, s.Label + ": " + s.Values[idx].ToString("#,0.###", ChartDraw.EnUs)));
                yDot += dot.Y;
                n++;
            }
            if (n > 0)
                ChartDraw.Tooltip(dc, size, new Point(xs[idx], yDot / n), labels[idx], rows, dpi);
        }
    }


    /// <summary>
    /// Bezier control points through a series' points, clamped to the plot area so the
    /// curve never bulges outside it.
    /// </summary>
    private (Point Cp1, Point Cp2)[] ControlPoints(Point[] pts, double tension)
    {
        var r = new (Point, Point)[pts.Length];
        for (var i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            var prev = i > 0 ? pts[i - 1] : p;
            var next = i < pts.Length - 1 ? pts[i + 1] : p;
            var da = (p - prev).Length;
            var db = (next - p).Length;
            // At the ends one distance is zero, and two coincident points give 0/0 = NaN, which is
            // treated as no pull.
            var fa = da / (da + db);
            var fb = db / (da + db);
            if (double.IsNaN(fa)) fa = 0;
            if (double.IsNaN(fb)) fb = 0;
            var sa = tension * fa;
            var sb = tension * fb;
            r[i] = (Cap(new Point(p.X - sa * (next.X - prev.X), p.Y - sa * (next.Y - prev.Y))),
                    Cap(new Point(p.X + sb * (next.X - prev.X), p.Y + sb * (next.Y - prev.Y))));
        }
        return r;
    }

    /// <summary>
    /// Uses the current area, so it must run after the layout in OnRender.
    /// </summary>
    private Point Cap(Point p) => new(Math.Clamp(p.X, area.Left, area.Right), Math.Clamp(p.Y, area.Top, area.Bottom));
}
