/*
 * Modal lock screen that checks the typed PIN against the stored hash and salt, setting Unlocked
 * and closing on success. A wrong PIN shows the error, clears the box and keeps the window open,
 * and so does a missing stored PIN. The forgot path instead clears stored secrets and the PIN,
 * saves both, and restarts the process.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

using Evvibex.Host.Native;
using Evvibex.Host.Services;

namespace Evvibex.Host.Views;

public partial class PinPromptWindow : Window
{
    private readonly SettingsService _settings;

    public bool Unlocked { get; private set; }

    public PinPromptWindow(SettingsService settings)
    {
        InitializeComponent();
        DwmMica.ApplyDarkTitleBar(this);
        _settings = settings;

        Loaded += (_, _) => PinBox.Focus();
    }

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            TryUnlock();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => TryUnlock();

    private void TryUnlock()
    {
        var pin = PinBox.Password;
        var hash = _settings.Settings.PinHash;
        var salt = _settings.Settings.PinSalt;

        // A missing hash or salt counts as failure, so no typed PIN unlocks when none is stored.
        if (hash is null || salt is null || !PinService.Verify(pin, hash, salt))
        {
            ErrorText.Visibility = Visibility.Visible;
            PinBox.Clear();
            PinBox.Focus();
            return;
        }

        Unlocked = true;
        Close();
    }

    /// <summary>
    /// "Forgot PIN" path: wipes PIN material and credentials, then restarts so the user
    /// lands on the fresh login screen.
    /// </summary>
    private void ForgotPin_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "This will sign you out and clear your PIN — you'll need to log in again.\n\nContinue?",
            "Forgot PIN", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        // Secrets and settings are both written to storage here, before the process exits below.
        _settings.ResetSecrets();
        _settings.SaveSecrets();
        _settings.Settings.PinHash = null;
        _settings.Settings.PinSalt = null;
        _settings.SaveSettings();

        // Starts a new copy of this executable, then ends the current process with exit code 0.
        var exePath = Process.GetCurrentProcess().MainModule!.FileName;
        Process.Start(exePath);
        Environment.Exit(0);
    }
}
