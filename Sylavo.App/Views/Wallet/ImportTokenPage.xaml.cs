using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Wallet;

/// <summary>Import a custom ERC-20 token on the active network by its contract address.</summary>
public partial class ImportTokenPage : UserControl
{
    private readonly AppSession session;
    private readonly ChainInfo network;
    private Token? preview;
    private bool busy;

    public ImportTokenPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        network = session.ActiveNetwork();
        NetworkText.Text = network.Name;
        Loaded += (_, _) => AddressBox.Focus();
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();

    /// <summary>
    /// A valid address fetches the token's details for preview; an answer for an address that is no
    /// longer in the box is dropped.
    /// </summary>
    private async void OnAddressChanged(object sender, TextChangedEventArgs e)
    {
        var address = AddressBox.Text.Trim();
        AddressPlaceholder.Visibility = AddressBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        preview = null;
        PreviewPanel.Visibility = Visibility.Collapsed;
        UpdateButton();
        if (address.Length == 0)
        {
            ShowStatus(null);
            return;
        }
        if (!network.IsEvm || !Addr.IsEvmAddress(address))
        {
            ShowStatus(network.IsEvm ? "Enter a valid token contract address." : "Tokens can only be imported on EVM networks.");
            return;
        }

        ShowStatus("Loading token details...");
        var token = await session.Tokens(network).GetTokenDetailsAsync(address);
        if (AddressBox.Text.Trim() != address) return;
        // A failed lookup returns a blank token.
        if (token.Symbol.Length == 0)
        {
            ShowStatus("No token found at this address on " + network.Name + ".");
            return;
        }

        preview = token;
        ShowStatus(null);
        NameText.Text = token.Name;
        SymbolText.Text = token.Symbol;
        DecimalsText.Text = token.Decimals.ToString(CultureInfo.InvariantCulture);
        BalanceText.Text = Format.TokenBalance(token.Balance);
        PreviewPanel.Visibility = Visibility.Visible;
        UpdateButton();
    }

    private async void OnImport(object sender, RoutedEventArgs e)
    {
        if (busy || preview is null) return;
        SetBusy(true);
        var address = preview.TokenAddress;
        try
        {
            await session.Tokens(network).ImportTokenAsync(address);
            await DialogHost.Success("Token Imported", preview.Symbol + " was added to your tokens.");
            // A new Home page lists the catalogue again, now with the imported token.
            session.Content.Reset(new HomePage(session));
        }
        catch (Exception ex)
        {
            Log.Error("import token failed: " + ex.Message);
            SetBusy(false);
            await DialogHost.Error("Error", "Failed to import token.");
        }
    }

    private void ShowStatus(string? text)
    {
        StatusText.Text = text ?? "";
        StatusText.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetBusy(bool value)
    {
        busy = value;
        ImportButton.Content = value ? "Importing..." : "Import Token";
        UpdateButton();
    }

    private void UpdateButton() => ImportButton.IsEnabled = !busy && preview is not null;
}
