using System.Windows;

namespace Sylavo.App;

/// <summary>
/// The WPF application object. It only carries the shared resources in App.xaml; start-up,
/// single instance and shutdown are handled in Program.
/// </summary>
public partial class App : Application
{
}
