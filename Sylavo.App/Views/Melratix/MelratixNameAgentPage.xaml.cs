/*
 * Lets the user choose an agent name. Each edit restarts an 800 ms debounce timer, after which the
 * name is checked remotely, and UpdateStatus turns the result into status icons, helper text and
 * the submit button's state. The nullable available field is the shared state: null means unknown,
 * and every edit resets it, so submitting stays disabled until a fresh check confirms the name.
 * Saving writes the name for the active account and resets the content area to the portfolio page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

public partial class MelratixNameAgentPage : UserControl
{
    private readonly AppSession session;
    private readonly System.Windows.Threading.DispatcherTimer debounce;
    private bool? available;
    private bool checking;
    private bool submitting;

    public MelratixNameAgentPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The tick stops the timer first, so one pause in typing triggers one check.
        debounce.Tick += async (_, _) => { debounce.Stop(); await CheckAvailability(); };
        Unloaded += (_, _) => debounce.Stop();
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        NamePlaceholder.Visibility = NameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        available = null;
        ErrorText.Visibility = Visibility.Collapsed;
        UpdateStatus();
        // Stopping and restarting resets the interval, so the check fires 800 ms after the last
        // keystroke.
        debounce.Stop();
        debounce.Start();
    }

    private async Task CheckAvailability()
    {
        string name = NameBox.Text.Trim();
        // Names under two characters are never sent, which matches the two-character minimum
        // UpdateStatus requires for submitting.
        if (name.Length < 2)
        {
            available = null;
            checking = false;
            UpdateStatus();
            return;
        }

        checking = true;
        UpdateStatus();
        try
        {
            bool result = await session.Melratix.CheckAgentNameAsync(name);
            // The result is kept only if the text has not changed during the await, so a late
            // reply cannot mark a newer name.
            if (NameBox.Text.Trim() == name)
                available = result;
        }
        catch
        {
            // A failed check leaves availability unknown, which keeps submit disabled.
            available = null;
        }
        finally
        {
            checking = false;
            UpdateStatus();
        }
    }

    private void UpdateStatus()
    {
        CheckingIcon.Visibility = checking ? Visibility.Visible : Visibility.Collapsed;
        AvailableIcon.Visibility = !checking && available == true ? Visibility.Visible : Visibility.Collapsed;
        TakenIcon.Visibility = !checking && available == false ? Visibility.Visible : Visibility.Collapsed;
        HelperLabel.Text = available.HasValue
            ? (available.Value ? "Name is available." : "This name is already taken. Try another.")
            : "This name will be used for all MELRATIX interactions.";
        // The helper text is green for available, red for taken and the secondary brush while
        // unknown, looked up by key in the application resources.
        HelperLabel.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[
            available.HasValue ? (available.Value ? "GreenBrush" : "RedBrush") : "TextSecondaryBrush"];
        SubmitButton.IsEnabled = NameBox.Text.Trim().Length >= 2 && available == true && !checking && !submitting;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // Re-checks availability and requires an active account, since the name is saved against
        // that account's public key.
        if (name.Length == 0 || available != true || session.Active is not { } account) return;

        submitting = true;
        SubmitSpinner.Visibility = Visibility.Visible;
        SubmitLabel.Text = "Saving...";
        ErrorText.Visibility = Visibility.Collapsed;
        UpdateStatus();
        try
        {
            await session.Melratix.UpdateAgentNameAsync(account.PublicKey, name);
            session.Content.Reset(new MelratixPortfolioPage(session));
        }
        catch (Exception ex)
        {
            // Falls back to a generic message when the exception carries an empty one.
            ErrorText.Text = ex.Message.Length > 0 ? ex.Message : "Failed to save agent name.";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            submitting = false;
            SubmitSpinner.Visibility = Visibility.Collapsed;
            // Restores the button whether saving succeeded or failed.
            SubmitLabel.Text = "Initiate Identity";
            UpdateStatus();
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) =>
        session.NavigateArea?.Invoke("Wallet");
}
