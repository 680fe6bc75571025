using System.ComponentModel;
using System.Windows.Controls;

namespace Sylavo.App.Services;

/// <summary>
/// Page stack behind one content area (the auth flow, the main content pane, the Settings pane).
/// Hosts copy <see cref="Current"/> into a ContentControl when it changes; going back shows the
/// same page instance again, so pages keep their state.
/// </summary>
public sealed class Navigator : INotifyPropertyChanged
{
    private readonly List<Control> stack = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Top of the stack, or null before the first page.</summary>
    public Control? Current => stack.Count > 0 ? stack[^1] : null;

    /// <summary>True when a page sits below the current one.</summary>
    public bool CanGoBack => stack.Count > 1;

    /// <summary>Pushes <paramref name="page"/> on top of the current one.</summary>
    public void Navigate(Control page)
    {
        stack.Add(page);
        Changed();
    }

    /// <summary>Pops the current page; at the root nothing happens.</summary>
    public void Back()
    {
        if (!CanGoBack) return;
        stack.RemoveAt(stack.Count - 1);
        Changed();
    }

    /// <summary>Swaps the current page for <paramref name="page"/>, so Back skips the old one.</summary>
    public void Replace(Control page)
    {
        if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
        stack.Add(page);
        Changed();
    }

    /// <summary>Clears the stack and makes <paramref name="root"/> its only page.</summary>
    public void Reset(Control root)
    {
        stack.Clear();
        stack.Add(root);
        Changed();
    }

    private void Changed()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
    }
}
