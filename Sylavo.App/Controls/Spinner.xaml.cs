using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sylavo.App.Controls;

/// <summary>
/// Buffering spinner: a 75% arc spinning once per second.
/// </summary>
public partial class Spinner : UserControl
{
    public Spinner()
    {
        InitializeComponent();
        // The rotation runs only while the control is loaded.
        var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
            { RepeatBehavior = RepeatBehavior.Forever };
        // The animation object is built once and reused each time the control is loaded again.
        Loaded += (_, _) => Rot.BeginAnimation(RotateTransform.AngleProperty, spin);
        // Passing null removes the animation clock so a hidden spinner keeps no timer running.
        Unloaded += (_, _) => Rot.BeginAnimation(RotateTransform.AngleProperty, null);
    }
}
