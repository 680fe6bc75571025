/*
 * A help page whose link buttons open the URL stored in their Tag, and whose back button sends
 * "address-book" to the host's open callback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Sylavo.App.Views.Settings;

public partial class HelpCenterPage : UserControl
{
    private readonly Action<string> open;

    public HelpCenterPage(Action<string> open)
    {
        InitializeComponent();
        this.open = open;
    }

    private void OnLink(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a string react. UseShellExecute lets the operating system
        // choose the handler for the URL.
        if (sender is Button { Tag: string url })
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => open("address-book");
}
