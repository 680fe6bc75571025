using System.Windows.Controls;

namespace Sylavo.App.Views.Settings;

/// <summary>Settings -> Rewards hub: routes to Eligibility or KGen, or back to the address book.</summary>
public partial class RewardsPage : UserControl
{
    /// <summary>
    /// Receives a SettingsPage item id and selects that entry in the side menu.
    /// </summary>
    private readonly Action<string> open;

    public RewardsPage(Action<string> open)
    {
        InitializeComponent();
        this.open = open;
    }

    /// <summary>
    /// Ids must match SettingsPage.Sections; an unmatched id does nothing.
    /// </summary>
    private void OnEligibility(object sender, System.Windows.RoutedEventArgs e) => open("rewards-eligibility");
    private void OnKgen(object sender, System.Windows.RoutedEventArgs e) => open("rewards-kgen");
    private void OnBack(object sender, System.Windows.RoutedEventArgs e) => open("address-book");
}
