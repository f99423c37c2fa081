using System.Windows;
using System.Windows.Threading;
using Evvibex.Host.Native;
using Evvibex.Host.Services;

namespace Evvibex.Host.Views;

/// <summary>
/// Shown while the app is NOT connected: the reason, a countdown to the next
/// attempt, and a way out. Closing the window (other than through
/// <see cref="CloseQuietly"/>) raises <see cref="QuitRequested"/>.
/// </summary>
public partial class ConnectingWindow : Window
{
    public event EventHandler QuitRequested;

    readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    DateTime _nextAttemptAt;
    bool _closingQuietly;

    public ConnectingWindow()
    {
        InitializeComponent();
        DwmMica.ApplyDarkTitleBar(this, true);
        _countdown.Tick += (_, _) => UpdateStatus();
        // Every close, including the Quit button and the title-bar X, raises QuitRequested unless
        // CloseQuietly set the flag first.
        Closed += (_, _) =>
        {
            _countdown.Stop();
            if (!_closingQuietly) QuitRequested?.Invoke(this, EventArgs.Empty);
        };
    }

    public void ShowRetry(string reason, int attempt, TimeSpan wait)
    {
        ReasonText.Text = reason;
        // Stored as an absolute UTC deadline so each tick recomputes the remainder instead of
        // decrementing a counter that could drift.
        _nextAttemptAt = DateTime.UtcNow + wait;
        Title = $"Evvibex Terminal Host — retry {attempt}";
        UpdateStatus();
        _countdown.Start();
        // Repeated retries reuse one visible window; Show is only called the first time.
        if (!IsVisible) Show();
    }

    /// <summary>Dismisses the window WITHOUT raising
    /// <see cref="QuitRequested"/>.</summary>
    public void CloseQuietly()
    {
        // The flag must be set before Close, because the Closed handler reads it.
        _closingQuietly = true;
        Close();
    }

    void UpdateStatus()
    {
        // Ceiling keeps the display from reaching 0 early: 2.3 s left shows "3 s", and 0.4 s shows
        // "1 s".
        var seconds = (int)Math.Ceiling((_nextAttemptAt - DateTime.UtcNow).TotalSeconds);
        StatusText.Text = seconds > 0
            ? $"Retrying in {seconds} s…"
            : "Connecting…";
    }

    void Quit_Click(object sender, RoutedEventArgs e) => Close();
}
