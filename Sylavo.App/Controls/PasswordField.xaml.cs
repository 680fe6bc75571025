/*
 * A password input with a show/hide toggle: a PasswordBox and a plain TextBox hold the same value,
 * and only the one matching the Eye toggle is visible. Toggling copies the value across while
 * syncing is set, so the copy does not raise Changed. Edits in either box refresh the placeholder
 * hint and raise Changed, and Enter raises Submitted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sylavo.App.Controls;

public partial class PasswordField : UserControl
{
    /// <summary>
    /// Changing Placeholder refreshes the hint text immediately.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(PasswordField),
            new PropertyMetadata("", (d, _) => ((PasswordField)d).UpdateHint()));

    public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }

    /// <summary>Current value, whichever of the two fields is showing.</summary>
    public string Password => Eye.IsChecked == true ? Plain.Text : Pwd.Password;

    public event EventHandler? Changed;
    public event EventHandler? Submitted;

    private bool syncing;

    public PasswordField()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateHint();
    }

    public void Focus()
    {
        // Focus goes to whichever box is currently visible.
        if (Eye.IsChecked == true) Plain.Focus(); else Pwd.Focus();
    }

    /// <summary>Empties both fields.</summary>
    public void Clear()
    {
        Pwd.Clear();
        Plain.Clear();
    }

    private void OnPwdChanged(object sender, RoutedEventArgs e)
    {
        if (syncing) return;
        UpdateHint();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnPlainChanged(object sender, TextChangedEventArgs e)
    {
        if (syncing) return;
        UpdateHint();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        // Set while one box's value is copied into the other, so both change handlers ignore that
        // edit. The hint is refreshed once after it clears.
        syncing = true;
        if (Eye.IsChecked == true)
        {
            Plain.Text = Pwd.Password;
            Pwd.Visibility = Visibility.Collapsed;
            Plain.Visibility = Visibility.Visible;
            // Puts the caret at the end so typing continues after the revealed text.
            Plain.CaretIndex = Plain.Text.Length;
            Plain.Focus();
        }
        else
        {
            Pwd.Password = Plain.Text;
            Plain.Visibility = Visibility.Collapsed;
            Pwd.Visibility = Visibility.Visible;
            Pwd.Focus();
        }
        syncing = false;
        UpdateHint();
    }

    private void UpdateHint()
    {
        Hint.Text = Placeholder;
        // Password reads the visible box, so the hint follows whichever one is showing.
        Hint.Visibility = string.IsNullOrEmpty(Password) ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter raises Submitted after base handling, so a key press in either inner box reaches
        // here.
        if (e.Key == Key.Enter) Submitted?.Invoke(this, EventArgs.Empty);
    }
}
