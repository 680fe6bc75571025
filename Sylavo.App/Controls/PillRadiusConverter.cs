using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Sylavo.App.Controls;

/// <summary>Maps a control's height to a pill CornerRadius: every pill-shaped control
/// rounds to exactly half its height.</summary>
public sealed class PillRadiusConverter : IValueConverter
{
    /// <summary>
    /// NaN, zero, negative, or non-double input gives square corners; for example, a height of 36
    /// gives a radius of 18.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double height and > 0 && !double.IsNaN(height)
            ? new CornerRadius(height / 2)
            : new CornerRadius(0);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
