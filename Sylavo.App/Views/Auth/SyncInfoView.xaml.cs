/*
 * Shows numbered instructions for exporting sync data as cards built in code from StepRows, and
 * lets the user go back or continue to SyncScanView. The auth service, storage and navigator are
 * only held so they can be passed on to the scan view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Auth;

public partial class SyncInfoView : UserControl
{
    /// <summary>
    /// Each tuple becomes one card, with Title as the bold heading and Sub as helper text beneath
    /// it.
    /// </summary>
    private static readonly (string Title, string Sub)[] StepRows =
    [
        ("Open XWallet Extension", "Open the XWallet browser extension on your desktop."),
        ("Go to Sync", "Navigate to Settings → Sync to Mobile."),
        ("Export the QR data", "Paste or import the BC-UR sync payload into this desktop app."),
    ];

    private readonly AuthService auth;
    private readonly AppStorage storage;
    private readonly Navigator flow;

    public SyncInfoView(AuthService auth, AppStorage storage, Navigator flow) : base()
    {
        InitializeComponent();
        this.auth = auth;
        this.storage = storage;
        this.flow = flow;
        BuildSteps();
    }

    private void BuildSteps()
    {
        // Cards are numbered from 1, so the third row gets a dot labeled 3.
        for (var i = 0; i < StepRows.Length; i++)
        {
            // Brushes are read from application resources once, when the card is built, so later
            // replacement of those resource entries does not update existing cards.
            var card = new Border
            {
                BorderBrush = (Brush)Application.Current.Resources["GlassBorderBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Background = (Brush)Application.Current.Resources["InputBgBrush"],
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10),
            };
            var grid = new Grid();
            // The Auto column sizes to the number dot, and the star column gives all remaining
            // width to the text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(999),
                Background = (Brush)Application.Current.Resources["OrangeBrush"],
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    Foreground = (Brush)Application.Current.Resources["OrangeInkBrush"],
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Grid.SetColumn(dot, 0);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = StepRows[i].Title, FontSize = 15.7, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = StepRows[i].Sub, Style = (Style)Application.Current.Resources["HelperText"], Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(text, 1);
            grid.Children.Add(dot);
            grid.Children.Add(text);
            card.Child = grid;
            // Cards are appended in StepRows order to the Steps panel declared in XAML.
            Steps.Children.Add(card);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => flow.Back();

    /// <summary>
    /// Each Continue creates a fresh scan view that shares the same services and navigator.
    /// </summary>
    private void OnContinue(object sender, RoutedEventArgs e) =>
        flow.Navigate(new SyncScanView(auth, storage, flow));
}
