/*
 * Hosts the main area. It builds sidebar buttons from the Nav table, and selecting one resets the
 * session's content navigator to that area's root page. ContentHost shows whatever the navigator
 * reports as Current. An area can be selected by a button click, by session.NavigateArea, or by a
 * DeepLink callback. The label strings double as keys: FindNav and GoToArea match the button's
 * text, and RootFor switches on the same strings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sylavo.App.Controls;
using Sylavo.App.Services;
using Sylavo.App.Views.Melratix;
using Sylavo.App.Views.ReleasePool;
using Sylavo.App.Views.Settings;
using Sylavo.App.Views.Support;
using Sylavo.App.Views.Swap;
using Sylavo.App.Views.Wallet;

namespace Sylavo.App.Views.Shell;

// The primary area. It owns a nested navigation stack for navigation inside
// the selected sidebar item.
public partial class MainShell : UserControl
{
    /// <summary>
    /// The labels are lookup keys. Renaming one means changing the matching RootFor case, or that
    /// area falls through to Placeholder.
    /// </summary>
    private static readonly (string Icon, string Label)[] Nav =
    {
        ("bar-chart-3", "MELRATIX"),
        ("wallet", "Wallet"),
        ("arrow-left-right", "Swap"),
        ("currency-exchange", "Release Pool"),
        ("settings", "Settings"),
        ("life-buoy", "MELRATIX Support"),
    };

    private readonly AppSession session;
    /// <summary>
    /// The button currently marked by Tag "active". Every other button carries "inactive".
    /// </summary>
    private Button? selected;

    public MainShell(AuthService auth, AppStorage storage)
    {
        InitializeComponent();
        session = new AppSession(auth, storage);
        // Subscribed before BuildNav and the first Select, so content set there is not missed.
        session.Content.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Navigator.Current)) ContentHost.Content = session.Content.Current;
        };
        // Goes through FindNav, which throws for an unknown label. GoToArea instead ignores
        // unknown labels.
        session.NavigateArea = area => Select(FindNav(area), area);
        BuildNav();
        Select(FindNav("Wallet"), "Wallet");
        DeepLink.AttachNavigator(GoToArea);
        // Detaches on Unloaded so DeepLink stops calling into this shell.
        Unloaded += (_, _) => DeepLink.DetachNavigator(GoToArea);
    }

    private void GoToArea(string area)
    {
        // The label is the last TextBlock in the button's StackPanel, after the icon.
        if (NavItems.Children.OfType<Button>().FirstOrDefault(b =>
                ((StackPanel)b.Content).Children.OfType<TextBlock>().Last().Text == area) is { } button)
            Select(button, area);
    }

    private void BuildNav()
    {
        foreach (var item in Nav)
        {
            var button = new Button
            {
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                FocusVisualStyle = null,
                Margin = new Thickness(0, 0, 0, 8),
                Tag = "inactive",
                Template = (ControlTemplate)Resources["NavItemTemplate"],
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new LucideIcon { Kind = item.Icon, Width = 18, Height = 18,
                            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) },
                        new TextBlock { Text = item.Label, VerticalAlignment = VerticalAlignment.Center, FontSize = 16 },
                    },
                },
            };
            // Each iteration captures its own button and item, so every click selects its own
            // area.
            button.Click += (_, _) => Select(button, item.Label);
            NavItems.Children.Add(button);
        }
    }

    /// <summary>
    /// First throws InvalidOperationException when no button has that label.
    /// </summary>
    private Button FindNav(string label) =>
        NavItems.Children.OfType<Button>().First(b =>
            ((StackPanel)b.Content).Children.OfType<TextBlock>().Last().Text == label);

    private void Select(Button button, string label)
    {
        if (selected is not null) selected.Tag = "inactive";
        button.Tag = "active";
        selected = button;
        // Replaces the whole stack with a fresh root, so reselecting the current area rebuilds its
        // page too.
        session.Content.Reset(RootFor(label));
    }

    /// <summary>
    /// Builds a new page on every selection, so no page state survives switching areas.
    /// </summary>
    private System.Windows.Controls.Control RootFor(string area) => area switch
    {
        "Wallet" => new HomePage(session),
        "Settings" => new SettingsPage(session),
        "MELRATIX" => new MelratixWelcomePage(session),
        "Swap" => new SwapPage(session),
        "Release Pool" => new ReleasePoolPage(session),
        "MELRATIX Support" => new MelratixSupportPage(session),
        _ => Placeholder(area),
    };

    private static System.Windows.Controls.Control Placeholder(string area)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(38) };
        stack.Children.Add(new TextBlock { Text = area, FontSize = 30, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = "This area is built in a later phase of the native port.",
            Style = (Style)System.Windows.Application.Current.Resources["HelperText"],
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            MaxWidth = 440, Margin = new Thickness(0, 8, 0, 0) });
        return new ContentControl { Content = stack };
    }

    private void OnLock(object sender, RoutedEventArgs e) => session.Auth.Lock();

    private async void OnAddAccount(object sender, RoutedEventArgs e)
    {
        // Alert returns the label of the pressed button. Any other result navigates nowhere.
        string choice = await DialogHost.Alert("Add Wallet", "Choose whether to create a new account or import an existing private key.",
            AlertType.Confirm, new[]
            {
                new AlertButton("Import Private Key", AlertButtonKind.Secondary),
                new AlertButton("Create Account", AlertButtonKind.Primary),
            });
        // Navigate pushes onto the current area's stack rather than resetting it.
        if (choice == "Create Account") session.Content.Navigate(new CreateAccountPage(session));
        else if (choice == "Import Private Key") session.Content.Navigate(new ImportPrivateKeyPage(session));
    }
}
