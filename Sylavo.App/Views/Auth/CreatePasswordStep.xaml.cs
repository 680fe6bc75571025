/*
 * Collects a new password in two boxes and hands it to the owner through Continued once both are
 * non-empty and equal. Enter in the first box moves focus to the second; Enter in the second tries
 * to continue. The owner calls SetBusy while it works, which blocks further attempts and relabels
 * the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Sylavo.App.Views.Auth;

/// <summary>
/// First sign-up step: the password is typed twice and must match.
/// </summary>
public partial class CreatePasswordStep : UserControl
{
    /// <summary>
    /// Changed only through SetBusy; while true, neither the button nor Enter continues.
    /// </summary>
    private bool busy;

    public CreatePasswordStep()
    {
        InitializeComponent();
        Password.Changed += (_, _) => OnEdited();
        Confirm.Changed += (_, _) => OnEdited();
        Password.Submitted += (_, _) => Confirm.Focus();
        Confirm.Submitted += (_, _) => TryContinue();
        Loaded += (_, _) => Password.Focus();
    }

    public event Action? BackRequested;
    public event Action<string>? Continued;

    private bool Filled => Password.Password.Length > 0 && Confirm.Password.Length > 0;

    private void OnEdited()
    {
        // Any edit hides a stale mismatch error.
        ErrorText.Visibility = Visibility.Collapsed;
        ContinueButton.IsEnabled = !busy && Filled;
    }

    private void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    private void OnContinue(object sender, RoutedEventArgs e) => TryContinue();

    private void TryContinue()
    {
        // Enter in the confirm box reaches here without going through the disabled button.
        if (busy || !Filled) return;
        string pw = Password.Password;
        if (pw != Confirm.Password)
        {
            ErrorText.Text = "Passwords do not match.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // The password goes out as plain text; the step stays as it is until the owner calls
        // SetBusy.
        Continued?.Invoke(pw);
    }

    public void SetBusy(bool value)
    {
        busy = value;
        ContinueButton.IsEnabled = !value && Filled;
        ContinueButton.Content = value ? "Creating password..." : "Continue";
    }
}
