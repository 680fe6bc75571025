using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Auth;

/// <summary>
/// Root of the no-account flow: each route is pushed onto the auth navigator, so Back from its
/// first step returns here.
/// </summary>
public partial class AccountCreationView : UserControl
{
    private readonly AuthService auth;
    private readonly AppStorage storage;
    private readonly Navigator flow;

    public AccountCreationView(AuthService auth, AppStorage storage, Navigator flow)
    {
        InitializeComponent();
        this.auth = auth;
        this.storage = storage;
        this.flow = flow;
    }

    private void OnCreate(object sender, RoutedEventArgs e) =>
        flow.Navigate(new SignUpView(auth, storage, flow, SignUpMode.Create));

    private void OnImport(object sender, RoutedEventArgs e) =>
        flow.Navigate(new SignUpView(auth, storage, flow, SignUpMode.Import));

    private void OnSync(object sender, RoutedEventArgs e) =>
        flow.Navigate(new SyncInfoView(auth, storage, flow));
}
