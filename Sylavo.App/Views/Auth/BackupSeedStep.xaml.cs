using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Sylavo.App.Views.Auth;

/// <summary>
/// Second step of Create: shows the new phrase as numbered words for the user to write down.
/// </summary>
public partial class BackupSeedStep : UserControl
{
    public BackupSeedStep(string mnemonic)
    {
        InitializeComponent();
        WordsList.ItemsSource = mnemonic.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select((word, i) => new WordRow((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), word))
            .ToList();
    }

    public event Action? BackRequested;
    public event Action? Confirmed;

    private void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    private void OnContinue(object sender, RoutedEventArgs e) => Confirmed?.Invoke();

    /// <summary>One numbered cell of the phrase grid.</summary>
    public sealed record WordRow(string Number, string Word);
}
