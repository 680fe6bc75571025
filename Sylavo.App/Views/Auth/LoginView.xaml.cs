/*
 * Unlocks the wallet with a password through AuthService, and keeps the button state and a lockout
 * banner in step with the service's lockout time. A one-second timer calls RefreshLockout while
 * the view is loaded, so the countdown text updates live. The `unlocking` flag blocks repeat
 * submissions and stops timer ticks from re-enabling the button mid-attempt. The forgot-password
 * path confirms through a dialog and then resets the wallet.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.Auth
{
    // Unlock screen: password field, lockout banner + countdown,
    // forgot-password reset.
    public partial class LoginView : UserControl
    {
        private readonly AuthService auth;
        private readonly DispatcherTimer countdown;
        private bool unlocking;

        public LoginView(AuthService auth)
        {
            InitializeComponent();
            this.auth = auth;

            Password.Submitted += delegate { TryUnlock(); };
            countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick re-reads the remaining lockout, so the banner and button change back on
            // their own when the lockout ends.
            countdown.Tick += delegate { RefreshLockout(); };

            Loaded += delegate
            {
                RefreshLockout();
                countdown.Start();
                Password.Focus();
            };
            // Stopping the timer on unload ends polling while the view is not shown. Loaded starts
            // it again.
            Unloaded += delegate { countdown.Stop(); };
        }

        private static string FormatLockout(long ms)
        {
            // Rounds up, so any remainder counts as a full second. For example, 61500 ms gives 62
            // s, shown as "1m 2s", and 300 ms shows "1s".
            int totalSeconds = (int)Math.Ceiling(ms / 1000.0);
            if (totalSeconds < 60) return totalSeconds + "s";
            return (totalSeconds / 60) + "m " + (totalSeconds % 60) + "s";
        }

        private void RefreshLockout()
        {
            long remaining = auth.LockoutRemainingMs();
            if (remaining > 0)
            {
                LockoutBanner.Visibility = Visibility.Visible;
                LockoutText.Text = "Too many attempts. Try again in " + FormatLockout(remaining) + ".";
                UnlockButton.IsEnabled = false;
                UnlockLabel.Text = "Locked (" + FormatLockout(remaining) + ")";
                UnlockArrow.Visibility = Visibility.Visible;
            }
            else
            {
                LockoutBanner.Visibility = Visibility.Collapsed;
                // Keeps the "Unlocking..." state in place when a tick lands during an unlock in
                // progress.
                if (!unlocking)
                {
                    UnlockButton.IsEnabled = true;
                    UnlockLabel.Text = "Unlock";
                    UnlockArrow.Visibility = Visibility.Visible;
                }
            }
        }

        private void OnUnlock(object sender, RoutedEventArgs e) => TryUnlock();

        private async void TryUnlock()
        {
            // Ignores repeat submits, attempts during a lockout, and empty passwords.
            if (unlocking || auth.LockoutRemainingMs() > 0 || Password.Password.Length == 0) return;

            unlocking = true;
            UnlockButton.IsEnabled = false;
            UnlockLabel.Text = "Unlocking...";
            UnlockArrow.Visibility = Visibility.Collapsed;

            string pw = Password.Password;
            // Runs the unlock off the UI thread. The code after the await resumes on the UI
            // thread, so it can touch controls.
            AuthService.UnlockResult result = await Task.Run(() => auth.Unlock(pw));
            unlocking = false;

            // On success the button is left disabled and no further UI update happens here.
            if (result == AuthService.UnlockResult.Success) return;

            // Either re-enables the button or shows a lockout the failed attempt may have started.
            RefreshLockout();
            if (result == AuthService.UnlockResult.WrongPassword || result == AuthService.UnlockResult.NoPassword)
            {
                await DialogHost.Error("Error", "Incorrect password.");
            }
        }

        private async void OnForgot(object sender, RoutedEventArgs e)
        {
            ResetWalletDialog dialog = new();
            using (DialogHost.Open(dialog))
            {
                if (await dialog.Result)
                {
                    try
                    {
                        auth.ResetWallet();
                    }
                    catch (Exception ex)
                    {
                        // Uses a fallback text when the exception message is empty.
                        await DialogHost.Error("Error", ex.Message.Length > 0 ? ex.Message : "Failed to reset wallet.");
                    }
                }
            }
        }
    }
}
