/*
 * Reads and writes the live fee counter flag in the settings of the active EVM account's MELRATIX
 * profile. A missing key or any value other than JSON false counts as enabled. On load, a profile
 * without the key has that default saved back in the background. A toggle shows the new state at
 * once, sends a cloned draft, then adopts the server's returned settings or falls back to the last
 * confirmed ones. Render derives the copy text, toggle state and status label from the loading,
 * saving, available and enabled flags.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls.Primitives;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Settings;

public partial class LiveFeeCounterPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Page for the portal-backed live fee counter, stored as live_fee_counter_enabled inside the
    /// MELRATIX profile's settings_json.
    /// </summary>
    private readonly AppSession session;
    /// <summary>
    /// Holds the last settings confirmed by load or save; edits go to clones so a failed save
    /// leaves this copy intact.
    /// </summary>
    private JsonObject settings = new();
    private bool loading = true;
    private bool available;
    /// <summary>
    /// Starts true to match the default used when the key is absent.
    /// </summary>
    private bool enabled = true;
    private bool saving;

    public LiveFeeCounterPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        Loaded += async (_, _) => await LoadAsync();
    }

    private static JsonObject Normalize(JsonNode? raw)
    {
        var obj = MelratixClient.ParsePortalSettings(raw);
        // Examples: absent key gives true, false stays false, and a string such as "no" gives
        // true, because only JSON false disables.
        obj["live_fee_counter_enabled"] = obj["live_fee_counter_enabled"] is not { } v
                                          || v.GetValueKind() != JsonValueKind.False;
        return obj;
    }

    /// <summary>
    /// Applies the same rule as Normalize without writing the key.
    /// </summary>
    private static bool CounterOn(JsonObject s) =>
        s["live_fee_counter_enabled"] is not { } v || v.GetValueKind() != JsonValueKind.False;

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            // Only an active EVM account has an MELRATIX profile; any other type leaves the page marked
            // unavailable.
            var address = session.Active is { Type: "EVM", PublicKey: var k } ? k : null;
            var profile = address is null
                ? null
                : await session.Melratix.GetValidatedProfileAsync(address);
            if (profile is not null)
            {
                var raw = profile["settings_json"];
                // The key is checked on a fresh parse before Normalize fills it in; otherwise the
                // default would never look missing.
                var hadKey = MelratixClient.ParsePortalSettings(raw).ContainsKey("live_fee_counter_enabled");
                settings = Normalize(raw);
                enabled = CounterOn(settings);
                available = true;
                // Not awaited; PersistDefaultAsync swallows its own exceptions and re-renders when
                // done.
                if (!hadKey) _ = PersistDefaultAsync();
            }
        }
        catch { available = false; }
        finally
        {
            // Clearing loading here ensures a failed load still stops showing "Loading..." and
            // renders the unavailable state.
            loading = false;
            Render();
        }
    }

    private async System.Threading.Tasks.Task PersistDefaultAsync()
    {
        try
        {
            var saved = await session.Melratix.UpdateProfileSettingsAsync(
                (JsonObject)settings.DeepClone());
            // If the response carries no settings_json, the local settings are normalized and
            // kept.
            settings = Normalize(saved?["settings_json"] ?? settings);
            enabled = CounterOn(settings);
            Render();
        }
        catch { }
    }

    private void Render()
    {
        CopyText.Text = available
            ? "Use the same live-accruing fee counter behavior as the web portal on the MELRATIX portfolio page."
            : "Connect and authenticate an EVM wallet in MELRATIX to manage this portal-backed setting.";
        Toggle.IsChecked = enabled;
        // Locking the toggle while saving prevents overlapping saves that could return out of
        // order.
        Toggle.IsEnabled = !loading && !saving && available;
        StateText.Text = loading ? "Loading..." : saving ? "Saving..." : enabled ? "Enabled" : "Disabled";
    }

    private async void OnToggle(object sender, RoutedEventArgs e)
    {
        // IsChecked already holds the value the user just clicked.
        var next = Toggle.IsChecked == true;
        var draft = (JsonObject)settings.DeepClone();
        draft["live_fee_counter_enabled"] = next;
        saving = true;
        enabled = next;
        Render();
        try
        {
            var r = await session.Melratix.UpdateProfileSettingsAsync(draft);
            settings = Normalize(r?["settings_json"] ?? draft);
            enabled = CounterOn(settings);
        }
        catch
        {
            // Reverts to the last confirmed value; Render in finally then resets the checkbox to
            // match.
            enabled = CounterOn(settings);
        }
        finally
        {
            saving = false;
            Render();
        }
    }
}
