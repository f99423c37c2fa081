/*
 * Backs a settings window. The constructor copies the stored settings into the controls while
 * `_initializing` is true, so the change handlers ignore those assignments. After that, each
 * change handler writes one setting back through SettingsService or ThemeService. The window also
 * lists the account's computers from the API and can revoke any computer other than the current
 * one. It sets, changes and removes the lock PIN behind verification prompts, keeps the DWM title
 * bar in step with the theme, and keeps the window within the monitor's work area.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Evvibex.Host.Api;
using Evvibex.Host.Models;
using Evvibex.Host.Native;
using Evvibex.Host.Services;

namespace Evvibex.Host.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsService _settings;
    private readonly ThemeService _theme;
    private readonly TrayService _tray;
    private readonly EvvibexApiClient _api;
    private readonly Guid? _currentDeviceId;
    /// <summary>
    /// Field initializers run before the constructor body, so this flag is already true during
    /// InitializeComponent and while the constructor fills in controls. Checked, SelectionChanged
    /// and ValueChanged events raised in that time are therefore not written back to settings.
    /// </summary>
    private bool _initializing = true;

    public SettingsWindow(SettingsService settings, ThemeService theme, TrayService tray, EvvibexApiClient api, Guid? currentDeviceId)
    {
        InitializeComponent();
        _settings = settings;
        _theme = theme;
        _tray = tray;
        _api = api;
        _currentDeviceId = currentDeviceId;
        SourceInitialized += (_, _) =>
        {
            // The title bar is DWM-drawn, so its dark mode is set on the HWND once it exists.
            DwmMica.SetImmersiveDarkMode(new WindowInteropHelper(this).Handle, _theme.IsDark);
            // Uses the owner's monitor when there is an owner. Capping MaxHeight to the work-area
            // height lets the Loaded clamp below always fit the window.
            var area = MonitorWorkArea.ForWindow(Owner ?? this);
            if (area.HasValue) MaxHeight = area.Value.Height;
        };
        Loaded += (_, _) =>
        {
            // Keep the window inside the monitor's work area.
            var area = MonitorWorkArea.ForWindow(this);
            if (area == null) return;
            // For example, with a work-area bottom of 1040, Top 800 and ActualHeight 400, Top
            // becomes 640. The top-edge check runs second so that the title bar wins if both edges
            // would overflow.
            if (Top + ActualHeight > area.Value.Bottom) Top = area.Value.Bottom - ActualHeight;
            if (Top < area.Value.Top) Top = area.Value.Top;
        };
        // Unsubscribed on close so reopening the window doesn't stack duplicate handlers.
        _theme.ThemeChanged += ApplyTitleBarTheme;
        Closed += (_, _) => _theme.ThemeChanged -= ApplyTitleBarTheme;

        var shells = ShellCatalog.Enumerate();
        DefaultShellCombo.ItemsSource = shells;
        // Falls back to the first shell when the stored id no longer matches a catalogued shell.
        // The selection is null if the catalog is empty.
        DefaultShellCombo.SelectedItem = shells.FirstOrDefault(s => s.Id == settings.Settings.DefaultShellId) ?? shells.FirstOrDefault();

        switch (settings.Settings.Theme)
        {
            case Models.ThemeMode.Light: ThemeLightRadio.IsChecked = true; break;
            case Models.ThemeMode.Dark: ThemeDarkRadio.IsChecked = true; break;
            default: ThemeSystemRadio.IsChecked = true; break;
        }
        switch (settings.Settings.Contrast)
        {
            case ContrastMode.High: ContrastHighRadio.IsChecked = true; break;
            case ContrastMode.Standard: ContrastStandardRadio.IsChecked = true; break;
            default: ContrastAutoRadio.IsChecked = true; break;
        }
        ReduceMotionCheck.IsChecked = settings.Settings.Motion == MotionMode.Reduced;
        ScreenReaderCheck.IsChecked = settings.Settings.ScreenReaderMode;
        // These indexes must mirror the mapping in CloseBehaviorCombo_SelectionChanged, where
        // index 0 means MinimiseToTaskbar.
        CloseBehaviorCombo.SelectedIndex = settings.Settings.CloseBehavior switch
        {
            WindowCloseBehavior.CloseSession => 1,
            WindowCloseBehavior.HideToTray => 2,
            _ => 0
        };
        // Only 5, 10, 15 and 30 have entries. Null or any other stored value shows Off, but the
        // stored value stays untouched because the handler is suppressed here. Keep this in step
        // with AutoLockCombo_SelectionChanged.
        AutoLockCombo.SelectedIndex = settings.Settings.AutoLockMinutes switch
        {
            5 => 1,
            10 => 2,
            15 => 3,
            30 => 4,
            _ => 0 // Off
        };
        switch (settings.Settings.CursorStyle)
        {
            case CursorStyle.Underline: CursorUnderlineRadio.IsChecked = true; break;
            case CursorStyle.Bar: CursorBarRadio.IsChecked = true; break;
            default: CursorBlockRadio.IsChecked = true; break;
        }
        BackgroundTintSlider.Value = settings.Settings.BackgroundTint;
        // Set directly because ValueChanged does not fire if the stored tint equals the slider's
        // initial value.
        BackgroundTintValueText.Text = $"{settings.Settings.BackgroundTint}%";
        ShellIntegrationCheck.IsChecked = settings.Settings.ShellIntegrationEnabled;
        CommandBlocksCheck.IsChecked = settings.Settings.CommandBlocksUi;
        RefreshPinButtons();
        // The flag is cleared before the computer list loads, and the load is not awaited.
        // LoadComputersAsync catches its own exceptions, so discarding the task is deliberate.
        _initializing = false;
        _ = LoadComputersAsync();
    }

    /// <summary>
    /// Shows "Loading…", then fills ComputersList with rows. The current device comes first, then
    /// devices by most recent LastSeenAt, falling back to CreatedAt. On failure the list is emptied
    /// and the error message is shown.
    /// </summary>
    private async Task LoadComputersAsync()
    {
        ComputersStatusText.Text = "Loading…";
        ComputersStatusText.Visibility = Visibility.Visible;
        try
        {
            var list = await _api.ListDevicesAsync();
            // Ordering descending by a bool puts true first, so the current device leads.
            var rows = list.HostDevices
                .OrderByDescending(d => d.Id == _currentDeviceId)
                .ThenByDescending(d => d.LastSeenAt ?? d.CreatedAt)
                .Select(d => new ComputerRow
                {
                    Id = d.Id,
                    Name = d.Name,
                    Detail = BuildDetail(d),
                    IsCurrent = d.Id == _currentDeviceId,
                    IsOnline = d.IsOnline
                })
                .ToList();
            ComputersList.ItemsSource = rows;
            // The status text stays visible only when there are no rows. Its text is replaced
            // after the visibility is decided.
            ComputersStatusText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ComputersStatusText.Text = "No computers registered yet.";
        }
        catch (Exception ex)
        {
            ComputersList.ItemsSource = null;
            ComputersStatusText.Visibility = Visibility.Visible;
            ComputersStatusText.Text = "Couldn't load computers: " + ex.Message;
        }
    }

    /// <summary>
    /// Row shape consumed by ComputersList. RemoveComputer_Click expects the clicked button's Tag
    /// to be a Guid equal to a row's Id.
    /// </summary>
    private sealed class ComputerRow
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public string Detail { get; init; } = "";
        public bool IsCurrent { get; init; }
        public bool IsOnline { get; init; }
        public Brush StatusBrush => IsOnline ? Brushes.MediumSeaGreen : Brushes.Gray;
        public Visibility CurrentChipVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>A computer can't be removed from within itself.</summary>
        public Visibility RemoveButtonVisibility => IsCurrent ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string BuildDetail(HostDeviceDto d)
    {
        // The subtraction from DateTime.UtcNow assumes LastSeenAt is UTC. For example, LastSeenAt
        // 90 minutes ago gives "Windows · last seen 1 h ago" when Platform is "Windows".
        var seen = d.LastSeenAt is { } lastSeen
            ? "last seen " + FriendlyAge(DateTime.UtcNow - lastSeen)
            : "never connected";
        return d.Platform + " · " + seen;
    }

    private static string FriendlyAge(TimeSpan age)
    {
        // Whole units are truncated: 45 min gives "45 min ago", 90 min gives "1 h ago" and 50 h
        // gives "2 d ago". A negative age from clock skew falls under 2 minutes and shows "just
        // now".
        return age.TotalMinutes < 2 ? "just now"
            : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes} min ago"
            : age.TotalHours < 24 ? $"{(int)age.TotalHours} h ago"
            : $"{(int)age.TotalDays} d ago";
    }

    /// <summary>
    /// Being an async void handler, it must catch its own failures. The try block covers the revoke
    /// call, and the list reloads only after a successful revoke.
    /// </summary>
    private async void RemoveComputer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id }) return;
        // ItemsSource is null after a failed load, so the name falls back to "this computer".
        var name = (ComputersList.ItemsSource as IEnumerable<ComputerRow>)?.FirstOrDefault(r => r.Id == id)?.Name ?? "this computer";
        if (MessageBox.Show($"Remove “{name}” from your account? Its terminals will stop syncing until it signs in again.",
                "Remove computer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await _api.RevokeHostDeviceAsync(id);
            await LoadComputersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't remove that computer: " + ex.Message, "Remove computer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Whether PinHash is set decides which buttons show: Set appears only without a PIN, and
    /// Change and Remove only with one.
    /// </summary>
    private void RefreshPinButtons()
    {
        var hasPin = _settings.Settings.PinHash is not null;
        SetPinButton.Visibility = hasPin ? Visibility.Collapsed : Visibility.Visible;
        ChangePinButton.Visibility = hasPin ? Visibility.Visible : Visibility.Collapsed;
        RemovePinButton.Visibility = hasPin ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// If the dialog is cancelled, ConfirmedPin is null and nothing changes. Hash and salt are
    /// saved together before the tray refreshes, so the tray sees the new PIN state.
    /// </summary>
    private void SetPin_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new SetPinWindow { Owner = this };
        prompt.ShowDialog();
        if (prompt.ConfirmedPin is not { } pin) return;
        var (hash, salt) = PinService.Hash(pin);
        _settings.Settings.PinHash = hash;
        _settings.Settings.PinSalt = salt;
        _settings.SaveSettings();
        _tray.RefreshLockAvailability();
        RefreshPinButtons();
    }

    /// <summary>
    /// Reuses the set flow once the current PIN is verified. Cancelling the new-PIN dialog leaves
    /// the old PIN in place.
    /// </summary>
    private void ChangePin_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyCurrentPin()) return;
        SetPin_Click(sender, e);
    }

    /// <summary>
    /// Auto-lock is cleared along with the PIN. Resetting the combo to Off afterwards raises
    /// AutoLockCombo_SelectionChanged when the index actually changes, which writes null and saves
    /// again.
    /// </summary>
    private void RemovePin_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyCurrentPin()) return;
        _settings.Settings.PinHash = null;
        _settings.Settings.PinSalt = null;
        _settings.Settings.AutoLockMinutes = null;
        _settings.SaveSettings();
        _tray.RefreshLockAvailability();
        AutoLockCombo.SelectedIndex = 0;
        RefreshPinButtons();
    }

    /// <summary>
    /// Returns the prompt's Unlocked flag, so a dismissed prompt counts as failed verification.
    /// </summary>
    private bool VerifyCurrentPin()
    {
        var prompt = new PinPromptWindow(_settings) { Owner = this };
        prompt.ShowDialog();
        return prompt.Unlocked;
    }

    private void AutoLockCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Inverse of the constructor mapping. Index 0, or any index outside 1 to 4, turns
        // auto-lock off.
        _settings.Settings.AutoLockMinutes = AutoLockCombo.SelectedIndex switch
        {
            1 => 5,
            2 => 10,
            3 => 15,
            4 => 30,
            _ => null
        };
        _settings.SaveSettings();
    }

    /// <summary>
    /// Keeps the DWM-drawn title bar in step with the current theme.
    /// </summary>
    private void ApplyTitleBarTheme(bool isDark)
    {
        DwmMica.SetImmersiveDarkMode(new WindowInteropHelper(this).Handle, isDark);
    }

    private void ThemeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // The mode is chosen by comparing the sender with the Dark and Light radios. Any other
        // radio wired here maps to System.
        var mode = sender == ThemeDarkRadio ? Models.ThemeMode.Dark : sender == ThemeLightRadio ? Models.ThemeMode.Light : Models.ThemeMode.System;
        _theme.SetTheme(mode);
    }

    private void ContrastRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // As with theme, a sender that is neither High nor Standard means Auto.
        var mode = sender == ContrastHighRadio ? ContrastMode.High : sender == ContrastStandardRadio ? ContrastMode.Standard : ContrastMode.Auto;
        _theme.SetContrast(mode);
    }

    private void ReduceMotionCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _theme.SetMotion(ReduceMotionCheck.IsChecked == true ? MotionMode.Reduced : MotionMode.Standard);
    }

    private void ScreenReaderCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _theme.SetScreenReaderMode(ScreenReaderCheck.IsChecked == true);
    }

    private void CursorRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // A sender that is neither Bar nor Underline selects Block.
        var style = sender == CursorBarRadio ? CursorStyle.Bar : sender == CursorUnderlineRadio ? CursorStyle.Underline : CursorStyle.Block;
        _settings.SetCursorStyle(style);
    }

    private void BackgroundTintSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the flag check so it tracks the slider even during
        // initialization. The value is truncated, so 37.8 shows and stores 37.
        BackgroundTintValueText.Text = $"{(int)BackgroundTintSlider.Value}%";
        if (_initializing) return;
        _settings.SetBackgroundTint((int)BackgroundTintSlider.Value);
    }

    private void DefaultShellCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Ignores a cleared selection, for example while ItemsSource is being replaced.
        if (DefaultShellCombo.SelectedItem is not ShellDefinition shell) return;
        _settings.Settings.DefaultShellId = shell.Id;
        _settings.SaveSettings();
    }

    private void ShellIntegrationCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _settings.SetShellIntegrationEnabled(ShellIntegrationCheck.IsChecked == true);
    }

    private void CommandBlocksCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _settings.SetCommandBlocksUi(CommandBlocksCheck.IsChecked == true);
    }

    private void CloseBehaviorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        // Must mirror the constructor's index mapping. Index 0 or any unknown index saves
        // MinimiseToTaskbar.
        _settings.Settings.CloseBehavior = CloseBehaviorCombo.SelectedIndex switch
        {
            1 => WindowCloseBehavior.CloseSession,
            2 => WindowCloseBehavior.HideToTray,
            _ => WindowCloseBehavior.MinimiseToTaskbar
        };
        _settings.SaveSettings();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
