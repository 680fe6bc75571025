/*
 * Lets the user paste, pick or drop a multi-part BC-UR text export, feeds its parts to a
 * BcUrDecoder and, once the message is complete, moves on to SyncPasswordView with the decoded
 * bytes. Paste, file pick, drop and the decode button all end in Decode, which counts the parts
 * again, draws progress as a star-sized bar, and shows an inline error for data that is missing,
 * cannot be decoded or is incomplete. Each Decode builds a new decoder, so progress never carries
 * over between tries; the auth service, storage and navigator are only passed on to the next view.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;

namespace Sylavo.App.Views.Auth;

public partial class SyncScanView : UserControl
{
    private readonly AuthService auth;
    private readonly AppStorage storage;
    private readonly Navigator flow;

    public SyncScanView(AuthService auth, AppStorage storage, Navigator flow)
    {
        InitializeComponent();
        this.auth = auth;
        this.storage = storage;
        this.flow = flow;
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing only updates the part count; decoding waits for the decode button or a paste or
        // file import.
        IReadOnlyList<string> parts = BcUrDecoder.ExtractUrParts(Input.Text);
        PartsText.Text = $"{parts.Count} part(s) detected";
    }

    private void OnBack(object sender, RoutedEventArgs e) => flow.Back();

    private async void OnPaste(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw; that case shows a dialog, whereas the file routes use
            // the inline error text.
            Input.Text = Clipboard.GetText() ?? "";
            Decode();
        }
        catch
        {
            await DialogHost.Error("Error", "Failed to read clipboard contents.");
        }
    }

    private void OnDecode(object sender, RoutedEventArgs e) => Decode();

    private void OnPickFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Sync export (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*",
        };
        // ShowDialog returns false or null on cancel, so anything but true leaves the input as it
        // was.
        if (dialog.ShowDialog() != true) return;
        try
        {
            Input.Text = File.ReadAllText(dialog.FileName);
            Decode();
        }
        catch
        {
            ShowError("Failed to read the selected file.");
        }
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            Dropzone.Background = new SolidColorBrush(Color.FromArgb(20, 255, 103, 35));
            Dropzone.BorderBrush = (Brush)Application.Current.Resources["OrangeBrush"];
        }
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        Dropzone.Background = new SolidColorBrush(Color.FromArgb(8, 255, 255, 255));
        Dropzone.BorderBrush = (Brush)Application.Current.Resources["GlassBorderHoverBrush"];
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Called first so the highlight set in OnDragEnter is cleared even when the drop holds no
        // files.
        OnDragLeave(sender, e);
        // Only the first dropped file is read; any others are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length <= 0) return;
        try
        {
            Input.Text = File.ReadAllText(files[0]);
            Decode();
        }
        catch
        {
            ShowError("Failed to read the dropped file.");
        }
    }

    private void Decode()
    {
        // Clears the error from an earlier try before the input is checked again.
        ErrorText.Visibility = Visibility.Collapsed;
        IReadOnlyList<string> parts = BcUrDecoder.ExtractUrParts(Input.Text);
        PartsText.Text = $"{parts.Count} part(s) detected";
        if (parts.Count == 0)
        {
            SetProgress(0);
            ShowError("No BC-UR data found. Paste or import the sync payload from XWallet.");
            return;
        }

        var decoder = new BcUrDecoder();
        try
        {
            foreach (string part in parts)
            {
                decoder.ReceivePart(part);
                // Stops once the message is whole, so any parts after that point are never fed to
                // the decoder.
                if (decoder.IsComplete) break;
            }
        }
        catch
        {
            SetProgress(0);
            ShowError("Failed to decode BC-UR sync data.");
            return;
        }

        if (!decoder.IsComplete)
        {
            // Progress is a fraction from the decoder; for example 0.456 is shown as 46%.
            int percent = (int)Math.Round(decoder.Progress * 100);
            SetProgress(decoder.Progress);
            ShowError($"Incomplete BC-UR payload. Loaded {parts.Count} part(s), progress {percent}%.");
            return;
        }

        SetProgress(1);
        byte[] payload = decoder.Message();
        flow.Navigate(new SyncPasswordView(auth, storage, flow, payload));
    }

    private void SetProgress(double value)
    {
        // Clamped so neither star width goes negative; with 0.25 the filled column gets 0.25* and
        // the rest 0.75*, so a quarter of the bar is filled.
        value = Math.Clamp(value, 0, 1);
        FillColumn.Width = new GridLength(value, GridUnitType.Star);
        RestColumn.Width = new GridLength(1 - value, GridUnitType.Star);
        PercentText.Text = $"{(int)Math.Round(value * 100)}% decoded";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
