/*
 * Rotates the logo's RotateTransform through a full turn every 14 seconds while Spin is true, and
 * stops the rotation and resets it to 0 degrees when Spin is false. Both the Spin change callback
 * and Loaded go through Apply, which does nothing until the control is loaded. Unloaded clears the
 * animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sylavo.App.Controls;

/// <summary>
/// Animated SYLAVO brand mark that slowly rotates while Spin is set.
/// </summary>
public partial class BrandLogo : UserControl
{
    public static readonly DependencyProperty SpinProperty =
        DependencyProperty.Register(nameof(Spin), typeof(bool), typeof(BrandLogo),
            new PropertyMetadata(true, OnSpinChanged));

    /// <summary>
    /// Created once and reused, so turning Spin back on restarts from 0 with the same timeline.
    /// </summary>
    private DoubleAnimation? animation;

    public BrandLogo()
    {
        InitializeComponent();
        Loaded += (_, _) => Apply();
        Unloaded += (_, _) => Rotation.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    public bool Spin
    {
        get => (bool)GetValue(SpinProperty);
        set => SetValue(SpinProperty, value);
    }

    private static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BrandLogo)d).Apply();
    }

    private void Apply()
    {
        if (!IsLoaded)
        {
            return;
        }

        if (Spin)
        {
            animation ??= new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(14)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            Rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
        else
        {
            Rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            // Removing the animation leaves the base value in place, so setting it to 0 snaps the
            // mark upright.
            Rotation.Angle = 0;
        }
    }
}
