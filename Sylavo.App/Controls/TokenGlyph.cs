using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sylavo.App.Controls;

/// <summary>
/// Token or network avatar: a circle filled with <see cref="Color"/> (hex) and the
/// <see cref="Letter"/> centred on it in bold white, sized to the control.
/// </summary>
public class TokenGlyph : Control
{
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(string), typeof(TokenGlyph),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LetterProperty = DependencyProperty.Register(
        nameof(Letter), typeof(string), typeof(TokenGlyph),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public string Color
    {
        get => (string)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public string Letter
    {
        get => (string)GetValue(LetterProperty);
        set => SetValue(LetterProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        // A colour that does not parse leaves the circle unfilled; the letter is still drawn.
        Brush? fill = null;
        if (!string.IsNullOrEmpty(Color))
        {
            try { fill = (Brush?)new BrushConverter().ConvertFromInvariantString(Color); }
            catch (FormatException) { }
        }
        dc.DrawEllipse(fill, null, center, side / 2, side / 2);

        if (string.IsNullOrEmpty(Letter)) return;
        var text = new FormattedText(Letter, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            side / 2, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }
}
