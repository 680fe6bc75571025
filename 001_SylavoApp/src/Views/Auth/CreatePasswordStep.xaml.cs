using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Sylavo.App.Views.Auth;

/// <summary>
/// First sign-up step: the password is typed twice and checked here, because the wallet service
/// only hashes what it is given.
/// </summary>
public partial class CreatePasswordStep : UserControl
{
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

    /// <summary>
    /// Returns the first rule the password breaks, or null when it meets all of them.
    /// </summary>
    private static string? RuleError(string pw)
    {
        if (pw.Length < 8) return "Password must be at least 8 characters.";
        if (!pw.Any(char.IsUpper)) return "Password must contain an uppercase letter.";
        if (!pw.Any(char.IsLower)) return "Password must contain a lowercase letter.";
        if (!pw.Any(char.IsDigit)) return "Password must contain a number.";
        if (pw.All(char.IsLetterOrDigit)) return "Password must contain a symbol.";
        return null;
    }

    private void OnEdited()
    {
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
        string? error = RuleError(pw);
        if (error == null && pw != Confirm.Password) error = "Passwords do not match.";
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Continued?.Invoke(pw);
    }

    public void SetBusy(bool value)
    {
        busy = value;
        ContinueButton.IsEnabled = !value && Filled;
        ContinueButton.Content = value ? "Creating password..." : "Continue";
    }
}
