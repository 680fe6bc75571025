/*
 * Asks the user to confirm closing one strategy position and calls the backend to exit it. After
 * success the page moves to a new portfolio page; after failure it stays open and shows the error.
 * The confirm button is disabled while the request runs, so it cannot be pressed twice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Melratix;

/// <summary>Confirm closing a strategy position and return the funds to the embedded wallet.</summary>
public partial class MelratixExitPositionPage : UserControl
{
    private readonly AppSession session;
    private readonly string positionId;

    public MelratixExitPositionPage(AppSession session, string positionId)
    {
        InitializeComponent();
        this.session = session;
        this.positionId = positionId;
        TitleText.Text = "Close Position #" + positionId;
    }

    /// <summary>
    /// On success the page navigates away, and the finally block still re-enables the button; on
    /// failure the exception message is shown, with a fixed fallback when the message is empty.
    /// </summary>
    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        SetSubmitting(true);
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            await session.Melratix.ExitPositionAsync(positionId);
            session.Content.Reset(new MelratixPortfolioPage(session));
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message.Length > 0 ? ex.Message : "Failed to exit position.";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally { SetSubmitting(false); }
    }

    /// <summary>
    /// Disables the button and shows the spinner together with a busy label, and reverses all three
    /// when called with false.
    /// </summary>
    private void SetSubmitting(bool submitting)
    {
        ConfirmButton.IsEnabled = !submitting;
        ConfirmSpinner.Visibility = submitting ? Visibility.Visible : Visibility.Collapsed;
        ConfirmLabel.Text = submitting ? "Exiting..." : "Confirm Exit";
    }

    private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
