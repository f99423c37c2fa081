using System.Windows;
using Evvibex.Host.Native;

namespace Evvibex.Host.Views;

/// <summary>
/// X click → ask: explicit "Minimize"/"Quit". Nothing here persists the
/// Remember flag: the caller reads it after the dialog closes.
/// </summary>
public partial class CloseBehaviorDialog : Window
{
    /// <summary>
    /// Stays false if the window is closed without either button, so that close reads as Quit.
    /// </summary>
    public bool Minimize { get; private set; }
    /// <summary>
    /// Only a definite check counts; the unchecked or indeterminate states read as false.
    /// </summary>
    public bool Remember => RememberCheck.IsChecked == true;

    public CloseBehaviorDialog()
    {
        InitializeComponent();
        DwmMica.ApplyDarkTitleBar(this, true); // same dark chrome as every window
    }

    void Minimize_Click(object sender, RoutedEventArgs e)
    {
        Minimize = true;
        Close();
    }

    void Quit_Click(object sender, RoutedEventArgs e)
    {
        Minimize = false;
        Close();
    }
}
