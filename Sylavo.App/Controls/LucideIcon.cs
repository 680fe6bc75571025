using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sylavo.App.Controls;

/// <summary>
/// Line icon in the Lucide manner: stroked outlines (width 2, round caps and joins, no fill)
/// drawn on a 24×24 grid and scaled to the control's size. <see cref="Kind"/> names the icon; a
/// name not in the set draws nothing. <see cref="Stroke"/> falls back to Foreground.
/// </summary>
public class LucideIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(LucideIcon),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(LucideIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>Size taken when neither Width nor Height is set.</summary>
    private const double DefaultSize = 16;

    /// <summary>Outline of each icon on the 24×24 grid, in path markup; dots are zero-length
    /// strokes that the round caps turn into points.</summary>
    private static readonly Dictionary<string, Geometry> Icons = Build(new()
    {
        ["arrow"] = "M5 12h14 M13 6l6 6-6 6",
        ["arrow-left"] = "M19 12H5 M11 6l-6 6 6 6",
        ["arrow-left-right"] = "M8 3L4 7l4 4 M4 7h16 M16 13l4 4-4 4 M20 17H4",
        ["bar-chart-3"] = "M3 3v18h18 M8 17v-5 M13 17V7 M18 17v-9",
        ["bell"] = "M6 16v-6a6 6 0 0 1 12 0v6l2 2H4z M10 21h4",
        ["book-user"] = "M6 3h14v18H6a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z" + Circle(12, 9, 2.5) + " M8 16a4 4 0 0 1 8 0",
        ["check"] = "M5 12l5 5L20 7",
        ["chevron-down"] = "M6 9l6 6 6-6",
        ["chevron-left"] = "M15 6l-6 6 6 6",
        ["chevron-right"] = "M9 6l6 6-6 6",
        ["circle-check"] = Circle(12, 12, 10) + " M8 12l3 3 5-6",
        ["circle-help"] = Circle(12, 12, 10) + " M9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-0.6 0.3-1 0.8-1 1.5V14 M12 17.5h.01",
        ["clock"] = Circle(12, 12, 10) + " M12 7v5l3 2",
        ["copy"] = "M9 9h11v11H9z M5 15H4V4h11v1",
        ["currency-exchange"] = "M4 10a8 8 0 0 1 14-4.5 M20 14a8 8 0 0 1-14 4.5 M18 2v4h-4 M6 22v-4h4" + Circle(12, 12, 2.5),
        ["download"] = "M12 3v12 M7 10l5 5 5-5 M4 17v3h16v-3",
        ["external-link"] = "M14 4h6v6 M20 4l-9 9 M18 14v6H4V6h6",
        ["eye"] = "M2 12Q12 1 22 12Q12 23 2 12z" + Circle(12, 12, 3),
        ["eye-off"] = "M2 12Q12 1 22 12Q12 23 2 12z" + Circle(12, 12, 3) + " M3 3l18 18",
        ["gift"] = "M4 11h16v10H4z M3 7h18v4H3z M12 7v14 M12 7C10 3 7 4 7 5.5S9 7 12 7 M12 7c2-4 5-3 5-1.5S15 7 12 7",
        ["info"] = Circle(12, 12, 10) + " M12 16v-5 M12 8h.01",
        ["key-round"] = Circle(8, 16, 4.5) + " M11.2 12.8L20 4 M17 7l3 3 M14.5 9.5l2 2",
        ["layers"] = "M12 2l10 5-10 5L2 7z M2 12l10 5 10-5 M2 17l10 5 10-5",
        ["life-buoy"] = Circle(12, 12, 10) + Circle(12, 12, 4)
            + " M4.9 4.9l4.3 4.3 M14.8 14.8l4.3 4.3 M14.8 9.2l4.3-4.3 M4.9 19.1l4.3-4.3",
        ["loader"] = "M12 2v4 M12 18v4 M2 12h4 M18 12h4 M4.9 4.9l2.8 2.8 M16.3 16.3l2.8 2.8 M4.9 19.1l2.8-2.8 M16.3 7.7l2.8-2.8",
        ["loader-circle"] = "M21 12a9 9 0 1 1-9-9",
        ["lock"] = "M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4",
        ["message-circle"] = "M7.5 19.8A9 9 0 1 0 4.2 16.5L3 21z",
        ["pencil"] = "M16 3l5 5L8 21H3v-5z M13 6l5 5",
        ["plus"] = "M12 5v14 M5 12h14",
        ["radio"] = Circle(12, 12, 2)
            + " M8.5 8.5a5 5 0 0 0 0 7 M15.5 8.5a5 5 0 0 1 0 7 M5.6 5.6a9 9 0 0 0 0 12.8 M18.4 5.6a9 9 0 0 1 0 12.8",
        ["refresh-cw"] = "M20 12a8 8 0 0 1-14 5.3 M4 12a8 8 0 0 1 14-5.3 M18 3v4h-4 M6 21v-4h4",
        ["settings"] = Circle(12, 12, 3) + Circle(12, 12, 7)
            + " M12 2v3 M12 19v3 M2 12h3 M19 12h3 M4.9 4.9L7 7 M17 17l2.1 2.1 M4.9 19.1L7 17 M17 7l2.1-2.1",
        ["shield"] = "M12 2l8 3v6c0 5-3.5 9-8 11-4.5-2-8-6-8-11V5z",
        ["shopping-cart"] = "M2 3h3l2.5 12h11L21 7H6" + Circle(9, 20, 1) + Circle(18, 20, 1),
        ["sparkles"] = "M12 3l2 5 5 2-5 2-2 5-2-5-5-2 5-2z M19 16v4 M17 18h4 M5 3v4 M3 5h4",
        ["trash-2"] = "M3 6h18 M8 6V3h8v3 M6 6l1 15h10l1-15 M10 11v6 M14 11v6",
        ["triangle-alert"] = "M12 3L2 21h20z M12 10v5 M12 18h.01",
        ["trophy"] = "M7 3h10v6a5 5 0 0 1-10 0z M7 5H4v2a3 3 0 0 0 3 3 M17 5h3v2a3 3 0 0 1-3 3 M12 14v7 M8 21h8",
        ["wallet"] = "M3 7h18v13H3z M5 7l11-4v4 M17 13.5h.01",
        ["waves"] = "M2 6q2.5-3 5 0q2.5 3 5 0q2.5-3 5 0q2.5 3 5 0 M2 12q2.5-3 5 0q2.5 3 5 0q2.5-3 5 0q2.5 3 5 0"
            + " M2 18q2.5-3 5 0q2.5 3 5 0q2.5-3 5 0q2.5 3 5 0",
        ["x"] = "M6 6l12 12 M18 6L6 18",
    });

    // Names that differ from the drawing they share.
    static LucideIcon()
    {
        Icons["reload"] = Icons["refresh-cw"];
    }

    /// <summary>A full circle as two half arcs, in path markup.</summary>
    private static string Circle(double cx, double cy, double r) =>
        FormattableString.Invariant($" M{cx - r} {cy}a{r} {r} 0 1 0 {2 * r} 0a{r} {r} 0 1 0 {-2 * r} 0");

    private static Dictionary<string, Geometry> Build(Dictionary<string, string> markup)
    {
        var icons = new Dictionary<string, Geometry>(StringComparer.Ordinal);
        foreach (var (name, data) in markup)
        {
            var geometry = Geometry.Parse(data.Trim());
            geometry.Freeze();
            icons[name] = geometry;
        }
        return icons;
    }

    protected override Size MeasureOverride(Size constraint) =>
        new(Math.Min(DefaultSize, constraint.Width), Math.Min(DefaultSize, constraint.Height));

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Foreground is the stroke whenever Stroke is unset, so a change of it (often inherited)
        // has to redraw too.
        if (e.Property == ForegroundProperty) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Kind is null || !Icons.TryGetValue(Kind, out var geometry)) return;
        var brush = Stroke ?? Foreground;
        var side = Math.Min(ActualWidth, ActualHeight);
        // With no size of its own the icon keeps the default size even in a stretched slot.
        if (double.IsNaN(Width) && double.IsNaN(Height)) side = Math.Min(side, DefaultSize);
        if (brush is null || side <= 0) return;

        // Square 24×24 grid, centred in whatever box the layout gave the icon.
        var scale = side / 24;
        var pen = new Pen(brush, 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        dc.PushTransform(new TranslateTransform((ActualWidth - side) / 2, (ActualHeight - side) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(null, pen, geometry);
        dc.Pop();
        dc.Pop();
    }
}
