/*
 * Collects a new PIN typed twice and exposes it as ConfirmedPin once it is exactly four digits and
 * both entries match; closing any other way leaves ConfirmedPin null.
 */
using System.Windows;
using System.Windows.Input;

using Evvibex.Host.Native;

namespace Evvibex.Host.Views;

public partial class SetPinWindow : Window
{
    /// <summary>The agreed-upon new PIN, or null if the window was closed without confirming one.</summary>
    public string? ConfirmedPin { get; private set; }

    public SetPinWindow()
    {
        InitializeComponent();
        DwmMica.ApplyDarkTitleBar(this);
        Loaded += (_, _) => NewPinBox.Focus();
    }

    private void ConfirmPinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            TrySet();
    }

    private void SetPin_Click(object sender, RoutedEventArgs e) => TrySet();

    private void TrySet()
    {
        var pin = NewPinBox.Password;

        // char.IsDigit accepts any Unicode decimal digit, so digits from other scripts pass as
        // well as 0–9.
        if (pin.Length != 4 || !pin.All(char.IsDigit))
        {
            ShowError("PIN must be exactly 4 digits.");
            return;
        }

        // Format is checked first, so bad input in both boxes reports the format error, not a
        // mismatch.
        if (pin != ConfirmPinBox.Password)
        {
            ShowError("PINs don't match.");
            return;
        }

        ConfirmedPin = pin;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        // Only the confirmation box is cleared; the first entry stays for the retry.
        ConfirmPinBox.Clear();
        ConfirmPinBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
