/*
 * Adds a custom EVM network or edits a stored one. A network counts as edited only if the given
 * chain id resolves in NetworkStore. For built-in networks the name and symbol are locked and only
 * RPC and explorer overrides are saved. Testing an RPC asks the endpoint for its chain id and
 * records both the id and the URL. Save re-tests whenever the RPC text differs from the last
 * validated URL. If the edited network is the active one, the session is switched to the reloaded
 * record.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Network;

namespace Sylavo.App.Views.Settings;

// Pushed onto the Settings stack. chainId null = add, otherwise edit that network.
public partial class AddEditNetworkPage : UserControl
{
    private readonly AppSession session;
    private readonly Navigator nav;
    private readonly NetworkStore networks;
    /// <summary>
    /// Kept as passed in. A non-null id that Find cannot resolve leaves isEdit false, so the page
    /// acts as an add page.
    /// </summary>
    private readonly int? chainId;
    private readonly bool isEdit;
    private readonly bool isBuiltIn;
    /// <summary>
    /// The reset target for the RPC field. It stays empty in add mode.
    /// </summary>
    private readonly string defaultRpc = "";
    /// <summary>
    /// Set from the loaded network or from the last successful test. Empty in add mode means no
    /// test has passed yet.
    /// </summary>
    private string detectedChainId = "";
    /// <summary>
    /// The last RPC that passed a test or was reset. Save skips the test when the trimmed text
    /// equals it.
    /// </summary>
    private string validatedRpc = "";

    public AddEditNetworkPage(AppSession session, Navigator nav, int? chainId)
    {
        InitializeComponent();
        this.session = session;
        this.nav = nav;
        this.chainId = chainId;
        networks = new NetworkStore(session.Storage);
        var existing = chainId.HasValue ? networks.Find(chainId.Value) : null;
        isEdit = existing is not null;
        isBuiltIn = isEdit && networks.IsBuiltIn(existing!.ChainId);

        if (isEdit)
        {
            TitleText.Text = "Edit Network";
            SaveButton.Content = "Save Changes";
            NameBox.Text = existing!.Name;
            SymbolBox.Text = existing.Symbol;
            RpcBox.Text = existing.Rpc;
            ChainIdBox.Text = existing.ChainId.ToString(CultureInfo.InvariantCulture);
            ExplorerBox.Text = NetworkStore.StripTxSuffix(existing.ExplorerTxBase);
            detectedChainId = existing.ChainId.ToString(CultureInfo.InvariantCulture);
            validatedRpc = existing.Rpc;
            // The registry RPC is the default when the chain is listed there. Otherwise the saved
            // RPC is used, so the reset button stays hidden until the text changes.
            defaultRpc = ChainRegistry.EvmChains.FirstOrDefault(c => c.ChainId == existing.ChainId)?.Rpc
                ?? existing.Rpc;
            NameBox.IsEnabled = !isBuiltIn;
            SymbolBox.IsEnabled = !isBuiltIn;
            UpdateResetVisibility();
        }
        else ChainIdBox.Text = "";
    }

    private void OnRpcChanged(object sender, TextChangedEventArgs e)
    {
        // Hides the status of an earlier test. validatedRpc is left as is, because the comparison
        // at save time catches the edit.
        RpcStatus.Visibility = Visibility.Collapsed;
        UpdateResetVisibility();
    }

    private void UpdateResetVisibility()
    {
        ResetButton.Visibility = isEdit && RpcBox.Text.Trim() != defaultRpc
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        RpcBox.Text = defaultRpc;
        // Marks the default as validated, so saving it needs no test.
        validatedRpc = defaultRpc;
        RpcStatus.Visibility = Visibility.Collapsed;
        UpdateResetVisibility();
    }

    private async void OnTest(object sender, RoutedEventArgs e) => await TestAsync();

    private async Task<bool> TestAsync()
    {
        string rpc = RpcBox.Text.Trim();
        if (rpc.Length == 0)
        {
            await DialogHost.Error("Missing RPC URL", "Enter an RPC URL to test.");
            return false;
        }
        if (!Uri.TryCreate(rpc, UriKind.Absolute, out var uri))
        {
            SetStatus("Invalid RPC URL.", true);
            return false;
        }

        // Disabled while the request runs, so tests cannot overlap. The finally block restores the
        // button on every exit.
        TestButton.IsEnabled = false;
        TestButton.Content = "Testing…";
        try
        {
            var client = new EvmClient(uri, 0, Http.Client);
            ulong fetched = await client.ChainIdAsync();
            // Only edit mode requires a match. For example, expected 1 but fetched 137 fails, and
            // both detectedChainId and validatedRpc keep their old values.
            if (isEdit && chainId.HasValue && (long)fetched != chainId.Value)
            {
                SetStatus($"Chain ID mismatch: expected {chainId.Value}, received {fetched}.", true);
                return false;
            }
            detectedChainId = fetched.ToString(CultureInfo.InvariantCulture);
            ChainIdBox.Text = detectedChainId;
            validatedRpc = rpc;
            SetStatus($"Connected. Chain ID {detectedChainId}.", false);
            return true;
        }
        catch
        {
            SetStatus("Failed to connect to the RPC endpoint. Check the URL and try again.", true);
            return false;
        }
        finally
        {
            TestButton.IsEnabled = true;
            TestButton.Content = "Test";
        }
    }

    private void SetStatus(string message, bool error)
    {
        RpcStatus.Text = message;
        RpcStatus.Foreground = error
            ? (Brush)System.Windows.Application.Current.Resources["RedBrush"]
            : (Brush)System.Windows.Application.Current.Resources["GreenBrush"];
        RpcStatus.Visibility = Visibility.Visible;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        string rpc = RpcBox.Text.Trim();
        string name = NameBox.Text.Trim();
        string symbol = SymbolBox.Text.Trim().ToUpperInvariant();
        // The explorer text is converted with ToTxUrl. On load, the stored value goes through
        // StripTxSuffix before it is shown.
        string explorerTxUrl = NetworkStore.ToTxUrl(ExplorerBox.Text);

        if (rpc.Length == 0) { await DialogHost.Error("Missing RPC URL", "Enter an RPC URL."); return; }
        // In edit mode only the RPC is required here.
        if (!isEdit && (name.Length == 0 || symbol.Length == 0 || detectedChainId.Length == 0))
        {
            await DialogHost.Error("Missing Fields", "Enter the network name and symbol, and test the RPC to detect the chain ID.");
            return;
        }
        // TestAsync shows its own error, so a failed test just aborts the save.
        if (rpc != validatedRpc && !await TestAsync()) return;

        if (isEdit && isBuiltIn && chainId.HasValue)
        {
            // If the RPC is back to the default and no explorer is set, the override is removed
            // instead of being saved.
            if (rpc == defaultRpc && explorerTxUrl.Length == 0)
                networks.DeleteOverride(chainId.Value);
            else networks.SaveOverride(chainId.Value, rpc, explorerTxUrl);
        }
        else if (isEdit && chainId.HasValue)
            networks.UpdateCustom(chainId.Value, name, symbol, rpc, explorerTxUrl);
        else
        {
            // The id came from a ulong. Anything above int.MaxValue, such as 3000000000, fails to
            // parse and is reported as unsupported.
            if (!int.TryParse(detectedChainId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int nextChainId))
            {
                await DialogHost.Error("Unsupported Chain ID", $"Chain ID {detectedChainId} is not supported.");
                return;
            }
            if (networks.All().Any(c => c.ChainId == nextChainId))
            {
                await DialogHost.Alert("Duplicate Chain ID", $"Chain ID {nextChainId} already exists.", AlertType.Warning);
                return;
            }
            networks.AddCustom(name, symbol, nextChainId, rpc, explorerTxUrl);
        }

        // Reloads the saved record so the active session picks up the new RPC and explorer.
        if (isEdit && chainId.HasValue && session.ActiveNetwork().ChainId == chainId.Value)
        {
            var updated = networks.Find(chainId.Value);
            if (updated is not null) session.ChangeActiveNetwork(updated);
        }
        nav.Back();
    }

    private void OnBack(object sender, RoutedEventArgs e) => nav.Back();
}
