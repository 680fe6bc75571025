/*
 * Builds a floating WPF widget that starts as a small capsule and can be toggled into a larger
 * card. The pending flag, fixed at construction, chooses one of two content pairs: maturity and
 * APR figures, or a deposit and pool-selection status. The constructor stacks a blurred bloom, a
 * glass panel, a rim and both content layers into one shell and builds everything up front.
 * SetExpanded animates the shell size and crossfades the two layers, while SetHover re-derives
 * lift and glow from the shared expanded and hover flags. A per-frame handler then moves a dot and
 * a clipped wave along the expanded card's spine.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Sylavo.App.Views.Melratix;

// The agent's vitals, rendered as a floating glass widget: a pill showing maturity that
// expands into a card with the age, AVG APR, and the Top APR; while the deposit is
// pending it shows pool selection instead.
internal sealed class NeuralMaturityWidget : Grid
{
    /// <summary>
    /// A collapsed height of 38 pairs with the collapsed radius of 19, half the height, so the pill
    /// has fully round ends.
    /// </summary>
    const double PillWidth = 336, PillHeight = 38;
    const double ExpandedWidth = 660, ExpandedHeight = 174;

    static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };
    static readonly Brush Text = Argb(255, 232, 236, 242), Eyebrow = Argb(255, 199, 204, 214), Muted = Argb(255, 107, 115, 133),
                          Soft = Argb(255, 165, 174, 189), Green = Argb(255, 74, 222, 128);

    /// <summary>
    /// The displayed values are read only while the content is built in the constructor, so the
    /// widget never refreshes them; a new instance is needed to show new figures.
    /// </summary>
    readonly double ageDays, avgApr, topApr;
    readonly bool pending;
    /// <summary>
    /// Called on every expand, not stored, so the expanded width follows the host frame's width at
    /// that moment.
    /// </summary>
    readonly Func<double> frameWidth;

    readonly Grid shell;
    readonly Border bloom, rim, glass;
    readonly FrameworkElement collapsedContent, expandedContent;
    readonly TranslateTransform lift;
    /// <summary>
    /// Shared by both SpinBrush instances as their RelativeTransform, so one angle animation turns
    /// the bloom and rim gradients together about the brush centre.
    /// </summary>
    readonly RotateTransform gradientSpin = new(0, .5, .5);
    /// <summary>
    /// Assigned only by WaveSpine, which runs only for the non-pending card; in the pending variant
    /// these stay null and OnFrame returns early.
    /// </summary>
    Canvas? waveCanvas;
    Ellipse? waveDot;
    RectangleGeometry? waveClip;
    /// <summary>
    /// Anchors the wave cycle in OnFrame, so the dot's phase counts from construction rather than
    /// from the moment of expanding.
    /// </summary>
    readonly DateTime started = DateTime.UtcNow;
    bool expanded, hover;

    public NeuralMaturityWidget(double ageDays, double avgApr, bool pending, double topApr, Func<double> frameWidth)
    {
        this.ageDays = ageDays; this.avgApr = avgApr; this.pending = pending; this.topApr = topApr; this.frameWidth = frameWidth;
        // Starts invisible and 16 px low; the Loaded handler animates both to their rest values,
        // giving a fade-and-rise entrance.
        Opacity = 0;
        RenderTransform = lift = new TranslateTransform(0, 16);

        shell = new Grid { ClipToBounds = false, Width = PillWidth, Height = PillHeight };
        shell.SizeChanged += (_, _) => UpdateClip();

        bloom = new Border { Background = SpinBrush(0.95, 0.7, 0.7), Margin = new Thickness(-16), Effect = new BlurEffect { Radius = 22 }, Opacity = pending ? 0 : 0.14 };
        rim = new Border { BorderBrush = SpinBrush(0.9, 0.7, 0.6), BorderThickness = new Thickness(1), Opacity = pending ? 0.22 : 0.32 };
        glass = new Border { Background = new SolidColorBrush(Color.FromArgb(240, 14, 16, 22)), BorderBrush = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), BorderThickness = new Thickness(1) };

        collapsedContent = pending ? PendingCollapsed() : Collapsed();
        expandedContent = pending ? PendingExpanded() : Expanded();
        // The expanded layer sits above the collapsed one, so it must also be hidden from hit
        // testing, or its invisible buttons would catch the pill's clicks.
        expandedContent.Opacity = 0;
        expandedContent.IsHitTestVisible = false;

        // Insertion order is z-order: bloom at the back, glass over it, rim over the glass, then
        // the two content layers on top.
        shell.Children.Add(bloom);
        shell.Children.Add(glass);
        shell.Children.Add(rim);
        shell.Children.Add(collapsedContent);
        shell.Children.Add(expandedContent);
        Children.Add(shell);
        // Sets the collapsed radius on the three borders before the first layout; UpdateClip
        // returns early here because the shell has no actual size yet.
        UpdateRadius();

        MouseEnter += (_, _) => SetHover(true);
        MouseLeave += (_, _) => SetHover(false);
        Loaded += (_, _) =>
        {
            gradientSpin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(6)) { RepeatBehavior = RepeatBehavior.Forever });
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(520)) { EasingFunction = Ease });
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(520)) { EasingFunction = Ease });
            // Per-frame work is attached only while the widget is in the visual tree and removed
            // on Unloaded, so a detached widget leaves no Rendering handler behind.
            CompositionTarget.Rendering += OnFrame;
        };
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>
    /// Each argument scales the alpha of one colour stop (1.0 gives 255). The first and last stops
    /// are identical, so the gradient has no seam while the brush spins.
    /// </summary>
    Brush SpinBrush(double orange, double blue, double green) => new LinearGradientBrush
    {
        StartPoint = new Point(0, 0), EndPoint = new Point(1, 1), RelativeTransform = gradientSpin,
        GradientStops =
        {
            new GradientStop(Color.FromArgb((byte)(orange * 255), 242, 107, 31), 0.0),
            new GradientStop(Color.FromArgb((byte)(blue * 255), 110, 168, 254), 0.33),
            new GradientStop(Color.FromArgb((byte)(green * 255), 74, 222, 128), 0.66),
            new GradientStop(Color.FromArgb((byte)(orange * 255), 242, 107, 31), 1.0),
        },
    };

    /// <summary>
    /// 19 when collapsed, 26 when expanded; UpdateRadius and UpdateClip both read it, so setting
    /// expanded first is what switches them.
    /// </summary>
    double Radius => expanded ? 26 : 19;

    void UpdateRadius()
    {
        var radius = new CornerRadius(Radius);
        bloom.CornerRadius = rim.CornerRadius = glass.CornerRadius = radius;
        UpdateClip();
    }

    /// <summary>
    /// Runs on each SizeChanged of the shell, which fires repeatedly while the width and height
    /// animations run, so the rounded clip keeps up with the growing or shrinking shell.
    /// </summary>
    void UpdateClip()
    {
        var width = double.IsNaN(shell.Width) ? shell.ActualWidth : shell.ActualWidth;
        var height = shell.ActualHeight;
        // Before the first layout the actual size is zero, and no clip is set until a real size
        // arrives.
        if (width <= 0 || height <= 0) return;
        // Capping at half the height keeps the clip a valid capsule during a collapse; at height
        // 38 with radius 26, for example, 19 is used.
        var radius = Math.Min(Radius, height / 2);
        shell.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
    }

    /// <summary>
    /// Opacities follow the current expanded state: collapsed 0.14/0.22 bloom and 0.32/0.50 rim
    /// (rest/hover), expanded 0.28/0.40 and 0.55/0.85. In the pending variant the bloom is never
    /// faded and stays at 0, and the rim takes 0.22 or 0.32 regardless of hover.
    /// </summary>
    void SetHover(bool value)
    {
        hover = value;
        lift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(value ? -2 : 0, TimeSpan.FromMilliseconds(520)) { EasingFunction = Ease });
        if (!pending) Fade(bloom, expanded ? (hover ? 0.40 : 0.28) : (hover ? 0.22 : 0.14), 520);
        Fade(rim, pending ? (expanded ? 0.32 : 0.22) : (expanded ? (hover ? 0.85 : 0.55) : (hover ? 0.50 : 0.32)), 520);
    }

    void SetExpanded(bool value)
    {
        expanded = value;
        // The width is 92% of the frame, kept between the pill width and 660. A 500 px frame gives
        // 460; a 300 px frame gives 276, which is raised to 336.
        var width = value ? Math.Min(ExpandedWidth, Math.Max(PillWidth, frameWidth() * 0.92)) : PillWidth;
        var move = TimeSpan.FromMilliseconds(560);

        // A To-only animation starts from the current animated value, so a toggle during a running
        // transition continues smoothly from where the shell is.
        shell.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(width, move) { EasingFunction = Ease });
        shell.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(value ? ExpandedHeight : PillHeight, move) { EasingFunction = Ease });
        bloom.Margin = new Thickness(value ? -28 : -16);
        ((BlurEffect)bloom.Effect).Radius = value ? 32 : 22;
        UpdateRadius();

        Fade(collapsedContent, value ? 0 : 1, 360);
        collapsedContent.IsHitTestVisible = !value;
        // On expand, the card content waits 180 ms so the shell has begun to grow before it fades
        // in; on collapse it fades out at once.
        expandedContent.BeginAnimation(OpacityProperty, new DoubleAnimation(value ? 1 : 0, TimeSpan.FromMilliseconds(420))
        { BeginTime = value ? TimeSpan.FromMilliseconds(180) : TimeSpan.Zero });
        expandedContent.IsHitTestVisible = value;

        // Reapplies the current hover state so bloom and rim move to the opacity targets of the
        // new expanded state.
        SetHover(hover);
    }

    /// <summary>
    /// Uses no easing function, so these fades are linear, unlike the eased size and lift
    /// animations.
    /// </summary>
    static void Fade(UIElement element, double to, int ms) =>
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)));

    /// <summary>
    /// Creates a new brush on each call, so callers never share a brush instance.
    /// </summary>
    static Brush Argb(byte a, byte r, byte g, byte b) => new SolidColorBrush(Color.FromArgb(a, r, g, b));

    static TextBlock MakeText(string text, double size, Brush brush, FontWeight? weight = null) => new()
    {
        Text = text, FontSize = size, Foreground = brush, FontWeight = weight ?? FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // An outlined icon drawn from a vector path ("stroke-only" with round caps), optionally
    // over a soft circle, rotated in place.
    static FrameworkElement Glyph(string data, double size, Brush stroke, double thickness, bool circle, double angle = 0)
    {
        var artboard = new Canvas { Width = 24, Height = 24 };
        if (circle)
        {
            var ring = new Ellipse { Width = 18, Height = 18, Stroke = stroke, StrokeThickness = thickness };
            Canvas.SetLeft(ring, 3); Canvas.SetTop(ring, 3);
            artboard.Children.Add(ring);
        }
        artboard.Children.Add(new Path
        {
            Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        return new Viewbox
        {
            Width = size, Height = size, Child = artboard, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(angle),
        };
    }

    static FrameworkElement Clock(double size) => Glyph("M12 7.5 V12 L15 14", size, Soft, 1.4, true);

    static FrameworkElement Check(double size) => Glyph("M8 12.5 L11 15.5 L16 9.5", size, Green, 1.6, true);

    static Border Divider() => new()
    {
        Width = 1, Height = 14, Background = Argb(20, 255, 255, 255), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A 22 px round face that brightens its background on hover. Passing up rotates the same path
    /// 180°, so the expand and collapse buttons share one drawing.
    /// </summary>
    Button IconButton(bool up, Action onClick)
    {
        var face = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Argb(6, 255, 255, 255), BorderBrush = Argb(18, 255, 255, 255), BorderThickness = new Thickness(1),
            Child = Glyph("M6 9 L12 15 L18 9", 12, Soft, 1.4, false, up ? 180 : 0),
        };
        face.MouseEnter += (_, _) => face.Background = Argb(20, 255, 255, 255);
        face.MouseLeave += (_, _) => face.Background = Argb(6, 255, 255, 255);
        // A template holding only a ContentPresenter removes the default button chrome, so just
        // the face is drawn while the Click event still fires.
        var bare = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
            "<ContentPresenter /></ControlTemplate>");
        var button = new Button { Content = face, Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Template = bare };
        button.Click += (_, _) => onClick();
        return button;
    }

    // Capsule label + glyph: what "Deposit received" / "N days" look like on the card.
    static Border Chip(FrameworkElement icon, string text, Brush bg, Brush border, Brush fg)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(icon);
        var label = MakeText(text, 11, fg);
        label.Margin = new Thickness(6, 0, 0, 0);
        row.Children.Add(label);
        return new Border
        {
            Background = bg, BorderBrush = border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 4, 10, 4),
            Child = row, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // Three dots bouncing out of phase — the card's "still going" indicator.
    static FrameworkElement Dots()
    {
        // Each dot repeats a 1200 ms cycle (0 to −3 px at 600 ms, back at 1200 ms). The three dots
        // start 0, 150 and 300 ms apart, so the bounces stay out of step. Each animation starts on
        // the dot's own Loaded event.
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 3; i++)
        {
            var dot = new Ellipse { Width = 3, Height = 3, Fill = Argb(242, 199, 204, 214), Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0), RenderTransform = new TranslateTransform() };
            var bounce = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(150 * i), Duration = TimeSpan.FromMilliseconds(1200) };
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(-3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600))));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))));
            dot.Loaded += (_, _) => dot.RenderTransform.BeginAnimation(TranslateTransform.YProperty, bounce);
            row.Children.Add(dot);
        }
        return row;
    }

    /// <summary>
    /// Two percentage points per day of age, clamped to 0–100: 30 days gives 60, 50 or more days
    /// gives 100, and a negative age gives 0.
    /// </summary>
    double MaturityPct => Math.Max(0, Math.Min(100, ageDays * 2));
    /// <summary>
    /// Shows "Dynamic" when the top APR is below the average; otherwise it shows two decimals with
    /// the invariant culture, so 12.5 becomes "12.50%" with a dot separator in every locale.
    /// </summary>
    string TopLabel => topApr < avgApr ? "Dynamic" : topApr.ToString("0.00", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Adds 10 px to the existing left margin of every FrameworkElement after the first, changing
    /// the passed elements in place; items of other types get no extra gap.
    /// </summary>
    static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 12, 0) };
        foreach (var item in items)
        {
            if (item is FrameworkElement element && row.Children.Count > 0)
                element.Margin = new Thickness(element.Margin.Left + 10, element.Margin.Top, element.Margin.Right, element.Margin.Bottom);
            row.Children.Add(item);
        }
        return row;
    }

    FrameworkElement Collapsed()
    {
        var age = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        age.Children.Add(Clock(11));
        var days = MakeText(ageDays.ToString("0", CultureInfo.InvariantCulture) + "d", 11.5, Soft);
        days.Margin = new Thickness(5, 0, 0, 0);
        age.Children.Add(days);

        var expand = IconButton(true, () => SetExpanded(true));
        // Row adds its 10 px to this, so the expand button ends up 14 px from the item before it.
        expand.Margin = new Thickness(4, 0, 0, 0);

        return Row(MakeText("MATURITY", 10.5, Eyebrow, FontWeights.SemiBold),
            MakeText(Math.Round(MaturityPct).ToString(CultureInfo.InvariantCulture) + "%", 12.5, Text, FontWeights.SemiBold),
            Divider(),
            MakeText("TOP", 10.5, Muted, FontWeights.SemiBold),
            MakeText(TopLabel, 12.5, Green, FontWeights.SemiBold),
            Divider(), age, expand);
    }

    FrameworkElement PendingCollapsed()
    {
        var grid = new Grid { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };

        var statusText = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        statusText.Children.Add(MakeText("Selecting pools", 12, Argb(242, 199, 204, 214)));
        statusText.Children.Add(Dots());

        var status = Row(Check(11), MakeText("DEPOSIT RECEIVED", 10.5, Eyebrow, FontWeights.SemiBold), Divider(), statusText);
        // Row's own 14/12 side margins are cleared here because the surrounding grid already
        // supplies them.
        status.Margin = new Thickness(0);
        grid.Children.Add(status);

        var expand = IconButton(true, () => SetExpanded(true));
        // Sharing the grid cell with the status row, the button is pushed to the right edge by
        // alignment alone; it is not placed in a separate column.
        expand.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        grid.Children.Add(expand);
        return grid;
    }

    /// <summary>
    /// The title and the right-aligned chip-plus-collapse group occupy the same grid cell and are
    /// separated only by their horizontal alignment.
    /// </summary>
    Grid CardHeader(FrameworkElement chip)
    {
        var head = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(MakeText("AGENT NEURAL MATURITY", 11, Eyebrow, FontWeights.SemiBold));

        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        right.Children.Add(chip);
        var collapse = IconButton(false, () => SetExpanded(false));
        collapse.Margin = new Thickness(8, 0, 0, 0);
        right.Children.Add(collapse);
        head.Children.Add(right);
        return head;
    }

    // The orange haze behind the panel and the hairline along its top edge.
    static FrameworkElement InnerLight(double strength)
    {
        var glow = new Grid { IsHitTestVisible = false };
        glow.Children.Add(new Border { Background = new RadialGradientBrush
        {
            Center = new Point(.15, -.1), GradientOrigin = new Point(.15, -.1), RadiusX = .9, RadiusY = 1.15,
            GradientStops = { new GradientStop(Color.FromArgb((byte)(strength * 255), 242, 107, 31), 0), new GradientStop(Color.FromArgb(0, 242, 107, 31), .55) },
        } });
        // A 1 px highlight, inset 20 px at each side, that is transparent at both ends and
        // brightest in the middle.
        glow.Children.Add(new Border
        {
            Height = 1, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(20, 0, 20, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops = { new GradientStop(Color.FromArgb(0, 255, 255, 255), 0), new GradientStop(Color.FromArgb(36, 255, 255, 255), .5), new GradientStop(Color.FromArgb(0, 255, 255, 255), 1) },
            },
        });
        return glow;
    }

    // One side of the stats row: an uppercase label over a number or text value.
    static FrameworkElement AnchorStat(string label, string value, bool destination, bool right, bool isText)
    {
        var wrap = new StackPanel { MinWidth = 96, HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left };
        var name = MakeText(label, 10, Muted, FontWeights.SemiBold);
        name.HorizontalAlignment = wrap.HorizontalAlignment;
        wrap.Children.Add(name);

        // A fixed block line height keeps the figure the same height even though the value run and
        // the smaller "%" run have different font sizes.
        var figure = new TextBlock { Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = name.HorizontalAlignment, LineHeight = isText ? 20 : 27, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        figure.Inlines.Add(new Run(value)
        {
            FontSize = isText ? 18 : 26, FontWeight = FontWeights.SemiBold,
            Foreground = destination ? Green : Argb(255, 245, 247, 250),
        });
        // Numeric values get a smaller, dimmer "%" suffix; in text mode no suffix is added.
        if (!isText) figure.Inlines.Add(new Run("%") { FontSize = 13, FontWeight = FontWeights.Medium, Foreground = destination ? Argb(140, 74, 222, 128) : Argb(115, 245, 247, 250) });
        wrap.Children.Add(figure);
        return wrap;
    }

    FrameworkElement Expanded()
    {
        var stack = new Grid();
        stack.Children.Add(InnerLight(0.10));

        var content = new StackPanel { Margin = new Thickness(26, 18, 26, 0) };
        // The singular "day" is used only when ageDays is exactly 1; any other value, including
        // fractions rounded for display, reads "days".
        content.Children.Add(CardHeader(Chip(Clock(11), ageDays.ToString("0", CultureInfo.InvariantCulture) + " " + (ageDays == 1 ? "day" : "days"), Argb(10, 255, 255, 255), Argb(18, 255, 255, 255), Soft)));

        var spine = new Grid();
        // The columns are auto, star and auto, so the stats take their natural widths and the wave
        // spine fills whatever width the card has left between them.
        spine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        spine.ColumnDefinitions.Add(new ColumnDefinition());
        spine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        spine.Children.Add(AnchorStat("AVG APR", avgApr.ToString("0.00", CultureInfo.InvariantCulture), false, false, false));

        var wave = WaveSpine();
        wave.Margin = new Thickness(24, 0, 24, 0);
        Grid.SetColumn(wave, 1);
        spine.Children.Add(wave);

        // Uses the same test as TopLabel, so the collapsed pill and the expanded card agree on
        // when "Dynamic" is shown.
        var showDynamic = topApr < avgApr;
        // The "Dynamic" label is drawn at text size without "%".
        var top = AnchorStat("TOP APR", showDynamic ? "Dynamic" : topApr.ToString("0.00", CultureInfo.InvariantCulture), true, true, showDynamic);
        Grid.SetColumn(top, 2);
        spine.Children.Add(top);
        content.Children.Add(spine);

        var story = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        story.Children.Add(MakeText("Your agent matures over time", 12.5, Argb(184, 232, 236, 242)));
        var label = new TextBlock { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        label.Inlines.Add(new Run("MATURITY  ") { FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Muted });
        label.Inlines.Add(new Run(Math.Round(MaturityPct).ToString(CultureInfo.InvariantCulture)) { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Argb(255, 245, 247, 250) });
        label.Inlines.Add(new Run(" %") { FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Argb(128, 245, 247, 250) });
        story.Children.Add(label);
        content.Children.Add(story);

        stack.Children.Add(content);
        return stack;
    }

    FrameworkElement PendingExpanded()
    {
        var stack = new Grid();
        stack.Children.Add(InnerLight(0.06));

        var content = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        content.Children.Add(CardHeader(Chip(Check(11), "Deposit received", Argb(15, 74, 222, 128), Argb(56, 74, 222, 128), Argb(255, 165, 214, 176))));

        var center = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        var line = MakeText("Your agent is selecting pools", 15, Argb(255, 245, 247, 250), FontWeights.SemiBold);
        line.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        center.Children.Add(line);

        // The sweeping heat line under the sentence.
        var sweep = new Grid { Height = 2, Width = 380, Margin = new Thickness(0, 12, 0, 0), ClipToBounds = true, Background = Argb(13, 255, 255, 255) };
        var heat = new Border
        {
            Width = 114, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                GradientStops = { new GradientStop(Color.FromArgb(0, 242, 107, 31), 0), new GradientStop(Color.FromArgb(217, 242, 107, 31), .5), new GradientStop(Color.FromArgb(0, 242, 107, 31), 1) },
            },
        };
        heat.RenderTransform = new TranslateTransform();
        // The 114 px bar travels from −114 to 380, fully left of the 380 px track to fully past
        // it. ClipToBounds hides the overflow, and the sine easing slows it at both ends.
        heat.Loaded += (_, _) => heat.RenderTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-114, 380, TimeSpan.FromMilliseconds(2200)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
        sweep.Children.Add(heat);
        center.Children.Add(sweep);

        var statusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        statusRow.Children.Add(MakeText("Analyzing risk-adjusted yield across 25,000+ pools", 12.5, Argb(242, 199, 204, 214), FontWeights.Medium));
        statusRow.Children.Add(Dots());
        center.Children.Add(statusRow);

        var eta = MakeText("ETA  •  48–72 HOURS TO SET UP YOUR AGENT FOR THE FIRST TIME", 11, Argb(217, 165, 174, 189), FontWeights.SemiBold);
        eta.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        eta.Margin = new Thickness(0, 16, 0, 0);
        center.Children.Add(eta);

        content.Children.Add(center);
        stack.Children.Add(content);
        return stack;
    }

    // The hairline spine between the APR numbers, with an orange wave revealed around a
    // glowing dot that travels back and forth along it.
    FrameworkElement WaveSpine()
    {
        var row = new Grid { Height = 60 };
        row.Children.Add(new Border { Height = 1, Background = Argb(20, 255, 255, 255), VerticalAlignment = VerticalAlignment.Center });

        waveCanvas = new Canvas { Height = 28, VerticalAlignment = VerticalAlignment.Center, ClipToBounds = false };
        var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), MappingMode = BrushMappingMode.RelativeToBoundingBox };
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 242, 107, 31), 0));
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(140, 242, 107, 31), .25));
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(255, 242, 107, 31), 1));
        // The path geometry spans x 0–600. With Stretch.Fill and a width matched to the canvas on
        // each SizeChanged, that span always maps onto the canvas's full width.
        var wave = new Path
        {
            Stroke = gradient, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.Fill, Height = 16,
            Data = Geometry.Parse("M0,14 Q 15,6 30,14 T 60,14 T 90,14 T 120,14 T 150,14 T 180,14 T 210,14 T 240,14 T 270,14 T 300,14 T 330,14 T 360,14 T 390,14 T 420,14 T 450,14 T 480,14 T 510,14 T 540,14 T 570,14 T 600,14"),
            Effect = new DropShadowEffect { Color = Color.FromRgb(242, 107, 31), BlurRadius = 8, ShadowDepth = 0, Opacity = 0.5 },
        };
        Canvas.SetTop(wave, 6);
        // Starts with zero width, so no wave shows until OnFrame sets the window.
        waveClip = new RectangleGeometry(new Rect(0, 0, 0, 28));
        wave.Clip = waveClip;

        waveCanvas.Children.Add(wave);

        waveCanvas.SizeChanged += (_, _) => wave.Width = waveCanvas.ActualWidth;
        row.Children.Add(waveCanvas);

        waveDot = new Ellipse
        {
            Width = 6, Height = 6, Fill = Argb(255, 255, 215, 178),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { Color = Color.FromRgb(242, 107, 31), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9 },
        };
        // Left-aligned with a zero margin, so OnFrame's left margin alone sets its horizontal
        // position.
        row.Children.Add(waveDot);
        return row;
    }

    /// <summary>
    /// Runs on every render frame while loaded but does nothing when collapsed or when the wave
    /// parts were never built.
    /// </summary>
    void OnFrame(object? sender, EventArgs e)
    {
        if (!expanded || waveCanvas is null || waveDot is null || waveClip is null) return;
        // The phase wraps every 5200 ms; at 1300 ms t is 0.25, and at 2600 ms t is 0.5.
        var t = (DateTime.UtcNow - started).TotalMilliseconds / 5200 % 1;
        // The cosine maps t 0, 0.25, 0.5 and 0.75 to 0, 0.5, 1 and 0.5, so the dot eases out and
        // back without a jump at the wrap.
        var progress = .5 - .5 * Math.Cos(t * Math.PI * 2); // 0 → 1 → 0, seamless.
        var width = waveCanvas.ActualWidth;
        var x = progress * width;
        // Subtracting 3, half the dot's width, centres the dot on x.
        waveDot.Margin = new Thickness(x - 3, 0, 0, 0);

        // The window is 260/600 of the canvas width and ends at the dot, so the wave trails it.
        // For a 400 px canvas at progress 0.5, the window is about 173 px and runs from about 27
        // to 200. Near the left end the start is held at 0 while the width stays the same, so the
        // window reaches past the dot.
        var revealed = width * 260 / 600;
        waveClip.Rect = new Rect(Math.Max(0, x - revealed), 0, revealed, 28);
    }
}
