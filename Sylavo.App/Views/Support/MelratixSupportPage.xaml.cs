/*
 * Hosts a tab switcher that swaps between the support ticket page and the feedback page, both
 * sharing the same session.
 */
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Support;

/// <summary>MELRATIX.Account Support — Support/Feedback channel tabs hosting the live sub-pages.</summary>
public partial class MelratixSupportPage : UserControl
{
    readonly AppSession session;
    public MelratixSupportPage(AppSession session) { InitializeComponent(); this.session = session; Host.Content = new SupportChannelPage(session); }
    /// <summary>
    /// Host can still be null if a tab's checked event fires while InitializeComponent is building
    /// the tree; each switch builds a fresh page, so that page reloads its data.
    /// </summary>
    void OnTab(object sender, RoutedEventArgs e) { if (Host is null) return; Host.Content = SupportTab.IsChecked == true ? new SupportChannelPage(session) : new FeedbackChannelPage(session); }
}
