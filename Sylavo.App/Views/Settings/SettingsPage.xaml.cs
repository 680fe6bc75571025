/*
 * Builds a settings screen whose left column is generated from titled sections, each holding items
 * that pair an id, label and icon with a factory for their page. Each item becomes a button.
 * Clicking it marks that button active and resets the shared Navigator to a newly built page, and
 * a Navigator PropertyChanged handler puts the current page into SettingsHost. Child pages get
 * either the Navigator or OpenById, which lets them jump to another item by id and keep the
 * sidebar selection in step.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sylavo.App.Views.Settings;

/// <summary>Settings hub: grouped section nav with a content navigator.</summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Open is called on every activation, so revisiting an item builds a fresh page rather than
    /// reusing one.
    /// </summary>
    private sealed record Item(string Id, string Label, string Icon, Func<Control> Open);
    private sealed record Section(string Title, Item[] Items);

    private readonly Sylavo.App.Services.AppSession session;
    private readonly Sylavo.App.Services.Navigator nav = new();
    /// <summary>
    /// Buttons are stored in the same flattened order as the section items, and OpenById depends on
    /// that order matching.
    /// </summary>
    private readonly List<Button> navButtons = [];
    private Button? selected;

    public SettingsPage(Sylavo.App.Services.AppSession session)
    {
        InitializeComponent();
        this.session = session;
        // Subscribed before BuildNav, because BuildNav activates the first item and that page
        // would otherwise not reach SettingsHost.
        nav.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Sylavo.App.Services.Navigator.Current)) SettingsHost.Content = nav.Current;
        };
        BuildNav();
    }

    /// <summary>
    /// This is a property, not a field, so each read rebuilds the records and lambdas. Across reads
    /// only the order and ids must stay the same.
    /// </summary>
    private Section[] Sections => [
        new("Wallet", [
            new("address-book", "Address Book", "book-user", () => new AddressBookPage(session, nav)),
            new("networks", "Networks", "waves", () => new ManageNetworksPage(session, nav))
        ]),
        new("Security", [
            new("private-key", "Show Private Key", "key-round", () => new ShowPrivateKeyPage(session, nav)),
            new("recovery-phrase", "Show Recovery Phrase", "shield", () => new ShowRecoveryPhrasePage(session, nav))
        ]),
        new("Rewards & Support", [
            new("rewards", "Rewards", "gift", () => new RewardsPage(OpenById)),
            new("rewards-eligibility", "Airdrop Eligibility", "sparkles", () => new AirdropEligibilityPage(session, OpenById)),
            new("rewards-kgen", "KGen Rewards", "trophy", () => new KGenRewardsPage(session, OpenById)),
            new("help", "Help Center", "circle-help", () => new HelpCenterPage(OpenById)),
            new("live-fee-counter", "Live Fee Counter", "radio", () => new LiveFeeCounterPage(session))
        ]),
        new("Application", [
            new("updates", "App Updates", "download", () => new AppUpdatesPage(session))
        ])
    ];

    private void BuildNav()
    {
        var first = true;
        foreach (var section in Sections)
        {
            // Section heading. The first one gets no top margin and later ones get 12 to separate
            // the groups.
            NavSections.Children.Add(new TextBlock
            {
                Text = section.Title.ToUpperInvariant(),
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextSecondaryBrush"],
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, first ? 0 : 12, 0, 10)
            });
            first = false;
            foreach (var item in section.Items)
            {
                var button = BuildItem(item);
                navButtons.Add(button);
                NavSections.Children.Add(button);
            }
        }
        // Selects Wallet's first item at startup, which requires at least one section holding one
        // item.
        Activate(navButtons[0], Sections[0].Items[0]);
    }

    private Button BuildItem(Item item)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Round 30x30 badge filled with white at alpha 15 of 255, a faint translucent circle
        // behind the 16px icon.
        var avatar = new System.Windows.Controls.Border
        {
            Width = 30, Height = 30,
            CornerRadius = new System.Windows.CornerRadius(15),
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(15, 255, 255, 255)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 10, 0)
        };
        avatar.Child = new Sylavo.App.Controls.LucideIcon
        {
            Kind = item.Icon, Width = 16, Height = 16,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        content.Children.Add(avatar);
        content.Children.Add(new TextBlock { Text = item.Label, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 16 });

        // Tag holds the string active or inactive, which Activate swaps. The look comes from this
        // page's SettingsNavTemplate resource.
        var button = new Button
        {
            Content = content,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
            Tag = "inactive",
            Template = (System.Windows.Controls.ControlTemplate)Resources["SettingsNavTemplate"]
        };
        button.Click += (_, _) => Activate(button, item);
        return button;
    }

    private void Activate(Button button, Item item)
    {
        // Only one button is active at a time: the previous selection is reset before the new one
        // is marked.
        if (selected is not null) selected.Tag = "inactive";
        button.Tag = "active";
        selected = button;
        nav.Reset(item.Open());
    }

    private void OpenById(string id)
    {
        var items = Sections.SelectMany(s => s.Items).ToList();
        var index = items.FindIndex(i => i.Id == id);
        // For example, "rewards-kgen" is the seventh item overall (index 6), so the seventh button
        // is activated. An unknown id gives -1 and nothing happens.
        if (index >= 0 && index < navButtons.Count) Activate(navButtons[index], items[index]);
    }
}
