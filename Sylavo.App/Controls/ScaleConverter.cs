using System;
using System.Globalization;
using System.Windows.Data;

namespace Sylavo.App.Controls;

/// <summary>
/// Multiplies a bound size by Factor so a panel can be laid out at a smaller actual size.
/// Input that is not a finite double yields positive infinity.
/// </summary>
public sealed class ScaleConverter : IValueConverter
{
    /// <summary>
    /// Defaults to 1 so an unset Factor passes the bound size through unchanged, e.g. 300 stays
    /// 300; 0.5 turns 300 into 150.
    /// </summary>
    public double Factor { get; set; } = 1;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Infinity leaves the size unconstrained when the binding has no usable number yet.
        if (value is not double d || double.IsNaN(d) || double.IsInfinity(d)) return double.PositiveInfinity;
        return d * Factor;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
