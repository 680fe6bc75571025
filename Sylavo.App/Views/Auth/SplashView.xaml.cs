/*
 * Code-behind that only loads the view's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sylavo.App.Views.Auth;

public partial class SplashView : UserControl
{
    public SplashView() => InitializeComponent();
}
