using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Evvibex.Host.Api;
using Evvibex.Host.Models;
using Evvibex.Host.Native;
using Evvibex.Host.Services;
using Evvibex.Host.Views;

namespace Evvibex.Host;

/// <summary>
/// The UI shell: the tab list, the active tab's terminal, and the way into every other window.
/// The sessions belong to the app, so hiding or minimising this window leaves them running.
/// </summary>
public partial class MainWindow : Window
{
    private readonly TerminalSessionManager _sessions;
    private readonly SettingsService _settings;
    private readonly CybeliaAuthService _auth;
    private readonly ThemeService _theme;
    private readonly EvvibexApiClient _api;
    private readonly EvvibexHubClient _hub;
    private readonly Task<CoreWebView2Environment> _webViewEnvTask;
    private readonly ImagePasteService _imagePaste;
    private readonly TrayService _tray;
    private readonly List<EvvibexTab> _tabs = [];
    private readonly Dictionary<Guid, TerminalView> _views = new();
    private readonly List<Window> _hiddenByLock = [];
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private GettingStartedView? _welcome;
    private bool _locked;
    private bool _quitting;

    public MainWindow(
        TerminalSessionManager sessions,
        SettingsService settings,
        CybeliaAuthService auth,
        ThemeService theme,
        EvvibexApiClient api,
        EvvibexHubClient hub,
        Task<CoreWebView2Environment> webViewEnvTask)
    {
        InitializeComponent();
        _sessions = sessions;
        _settings = settings;
        _auth = auth;
        _theme = theme;
        _api = api;
        _hub = hub;
        _webViewEnvTask = webViewEnvTask;
        _imagePaste = ((App)Application.Current).AppHost.Services.GetRequiredService<ImagePasteService>();
        _tray = new TrayService(this, settings, auth);
        DwmMica.ApplyDarkTitleBar(this, theme.IsDark);

        _sessions.Output += (tab, data) => _views.GetValueOrDefault(tab.Id)?.Post(new { type = "output", data });
        _sessions.TabClosed += RemoveTab;
        _sessions.CommandFinished += _tray.ShowCommandFinished;
        _sessions.Broadcast.Changed += (_, _) => RefreshTabList();
        _settings.TerminalOptionsChanged += PushOptionsToAll;
        _theme.ThemeChanged += dark =>
        {
            DwmMica.SetImmersiveDarkMode(new WindowInteropHelper(this).Handle, dark);
            PushOptionsToAll();
        };
        _hub.StateChanged += ShowHubState;
        ShowHubState();

        // A command finishing is worth a notice only in a tab the user can't see.
        Activated += (_, _) => UpdateInView();
        Deactivated += (_, _) => UpdateInView();
        StateChanged += (_, _) => UpdateInView();
        IsVisibleChanged += (_, _) => UpdateInView();
        _idleTimer.Tick += (_, _) =>
        {
            if (AutoLock.IsDue(_settings.Settings.AutoLockMinutes, AutoLock.IdleTime()))
            {
                Lock();
            }
        };
        _idleTimer.Start();
        RefreshTabList();
    }

    private EvvibexTab? SelectedTab => (TabList.SelectedItem as ListBoxItem)?.Tag as EvvibexTab;

    public void RestoreFromTray()
    {
        if (_locked)
        {
            PromptUnlock();
            return;
        }
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// Hides every window of the app behind the PIN prompt; without a PIN there is nothing to
    /// unlock with, so it does nothing.
    public void Lock()
    {
        if (_locked || _settings.Settings.PinHash is null)
        {
            return;
        }
        _locked = true;
        foreach (Window window in Application.Current.Windows)
        {
            if (window.IsVisible)
            {
                _hiddenByLock.Add(window);
                window.Hide();
            }
        }
        PromptUnlock();
    }

    /// Ends every session and the app.
    public void Quit()
    {
        _quitting = true;
        _tray.Dispose();
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_quitting)
        {
            return;
        }
        e.Cancel = true;
        var choice = CloseBehaviorRule.Decide(_settings, () =>
        {
            var dialog = new CloseBehaviorDialog { Owner = this };
            dialog.ShowDialog();
            return (dialog.Minimize, dialog.Remember);
        });
        switch (choice)
        {
            case WindowCloseBehavior.MinimiseToTaskbar:
                WindowState = WindowState.Minimized;
                break;
            case WindowCloseBehavior.HideToTray:
                Hide();
                break;
            default:
                // Not from inside Closing: shutting down closes this window again.
                Dispatcher.BeginInvoke(Quit);
                break;
        }
    }

    // Closing the prompt without the PIN leaves the app locked; Open in the tray asks again.
    private void PromptUnlock()
    {
        var prompt = new PinPromptWindow(_settings);
        prompt.ShowDialog();
        if (!prompt.Unlocked)
        {
            return;
        }
        _locked = false;
        _hiddenByLock.ForEach(w => w.Show());
        _hiddenByLock.Clear();
        Activate();
    }

    private async Task NewTabAsync()
    {
        var dialog = new NewTabDialog(_settings.Settings.DefaultShellId, _tabs, _theme.IsDark) { Owner = this };
        dialog.ShowDialog();
        if (!dialog.Confirmed)
        {
            return;
        }
        EvvibexTab tab;
        try
        {
            tab = await _sessions.StartAsync(dialog.TabTitle, dialog.SelectedShell, dialog.WorkingDirectory, dialog.StartupCommand);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't start the shell: " + ex.Message, "Evvibex Terminal Host",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var view = new TerminalView(_webViewEnvTask);
        view.MessageReceived += message => OnPageMessage(tab, view, message);
        _views[tab.Id] = view;
        TerminalHost.Children.Add(view);
        _tabs.Add(tab);
        PushOptions(tab, view);
        RefreshTabList();
        TabList.SelectedIndex = _tabs.Count - 1;
    }

    private void OnPageMessage(EvvibexTab tab, TerminalView view, JsonElement message)
    {
        switch (message.GetProperty("type").GetString())
        {
            case "input":
                _sessions.Write(tab.Id, message.GetProperty("data").GetString()!);
                break;
            case "ready":
            case "resize":
                _sessions.Resize(tab.Id, message.GetProperty("cols").GetInt32(), message.GetProperty("rows").GetInt32());
                break;
            case "zoom":
                if (TerminalZoom.Apply(tab.FontSize, message.GetProperty("step").GetString()!) is { } size)
                {
                    tab.FontSize = size;
                    PushOptions(tab, view);
                }
                break;
            case "paste-image":
                string path = _imagePaste.Save(Convert.FromBase64String(message.GetProperty("data").GetString()!));
                // Quoted: the temp folder can sit under a user name with a space in it.
                _sessions.Write(tab.Id, $"\"{path}\"");
                break;
            case "help":
                OpenHelp();
                break;
            case "shortcuts":
                new ShortcutsWindow { Owner = this }.ShowDialog();
                break;
        }
    }

    private void PushOptions(EvvibexTab tab, TerminalView view)
    {
        HostSettings s = _settings.Settings;
        ThemeService.Palette palette = _theme.Current;
        view.Post(new
        {
            type = "options",
            theme = new { background = palette.BgBase, foreground = palette.TextPrimary, accent = palette.AccentBase, selection = palette.AccentSubtleBg },
            tint = s.BackgroundTint,
            cursorStyle = s.CursorStyle.ToString().ToLowerInvariant(),
            cursorBlink = s.Motion != MotionMode.Reduced,
            screenReaderMode = s.ScreenReaderMode,
            fontSize = tab.FontSize,
            shellIntegration = s.ShellIntegrationEnabled,
            commandBlocks = s.CommandBlocksUi,
        });
    }

    private void PushOptionsToAll() => _tabs.ForEach(tab => PushOptions(tab, _views[tab.Id]));

    private void RemoveTab(EvvibexTab tab)
    {
        if (_views.Remove(tab.Id, out TerminalView? view))
        {
            TerminalHost.Children.Remove(view);
        }
        _tabs.Remove(tab);
        RefreshTabList();
    }

    private void RefreshTabList()
    {
        EvvibexTab? selected = SelectedTab;
        TabList.Items.Clear();
        _tabs.ForEach(tab => TabList.Items.Add(BuildTabItem(tab)));
        TabList.SelectedIndex = selected is not null && _tabs.Contains(selected) ? _tabs.IndexOf(selected) : _tabs.Count - 1;
        ShowActive();
    }

    private ListBoxItem BuildTabItem(EvvibexTab tab)
    {
        var broadcast = new ClickToggleButton
        {
            Content = "⇶",
            IsChecked = _sessions.Broadcast.Contains(tab.Id),
            ToolTip = "Broadcast: what you type here also goes to the other grouped tabs",
            Padding = new Thickness(6, 0, 6, 0),
        };
        AutomationProperties.SetName(broadcast, "Broadcast");
        broadcast.Click += (_, _) => _sessions.Broadcast.Toggle(tab.Id);
        DockPanel.SetDock(broadcast, Dock.Right);
        var row = new DockPanel();
        row.Children.Add(broadcast);
        row.Children.Add(new TextBlock { Text = tab.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

        var item = new ListBoxItem { Content = row, Tag = tab, Padding = new Thickness(6, 4, 6, 4) };
        Popup menu = BuildTabMenu(tab, item);
        item.MouseRightButtonUp += (_, e) =>
        {
            menu.IsOpen = true;
            e.Handled = true;
        };
        item.KeyDown += (_, e) =>
        {
            // Shift+F10 arrives as a system key, F10 being the menu bar's.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Apps || (key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
            {
                menu.IsOpen = true;
                e.Handled = true;
            }
            else if (key == Key.F2)
            {
                BeginRename(tab, row);
                e.Handled = true;
            }
        };
        return item;
    }

    private Popup BuildTabMenu(EvvibexTab tab, ListBoxItem opener)
    {
        var rename = new MenuItem { Header = "Rename" };
        var broadcast = new ClickToggleMenuItem { Header = "Broadcast", IsChecked = _sessions.Broadcast.Contains(tab.Id) };
        var close = new MenuItem { Header = "Close" };
        var panel = new StackPanel { MinWidth = 160 };
        panel.Children.Add(rename);
        panel.Children.Add(broadcast);
        panel.Children.Add(close);
        var border = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(2), Child = panel };
        border.SetResourceReference(Border.BackgroundProperty, "VyColorBgSurface");
        border.SetResourceReference(Border.BorderBrushProperty, "VyColorBorderSubtle");
        var popup = new Popup { Child = border, PlacementTarget = opener, Placement = PlacementMode.Bottom, StaysOpen = false };
        rename.Click += (_, _) =>
        {
            popup.IsOpen = false;
            BeginRename(tab, (DockPanel)opener.Content);
        };
        broadcast.Click += (_, _) =>
        {
            popup.IsOpen = false;
            _sessions.Broadcast.Toggle(tab.Id);
        };
        close.Click += (_, _) =>
        {
            popup.IsOpen = false;
            _sessions.Close(tab);
        };
        PopupMenuKeyboard.Attach(popup, opener);
        return popup;
    }

    // The title turns into a text box in place: Enter keeps the new name, Esc the old one.
    private void BeginRename(EvvibexTab tab, DockPanel row)
    {
        var title = row.Children.OfType<TextBlock>().First();
        var box = new TextBox { Text = tab.Title };
        row.Children.Remove(title);
        row.Children.Add(box);
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(box.Text))
            {
                tab.Title = box.Text.Trim();
            }
            if (e.Key is Key.Enter or Key.Escape)
            {
                e.Handled = true;
                RefreshTabList();
            }
        };
        box.LostKeyboardFocus += (_, _) => RefreshTabList();
        box.SelectAll();
        box.Focus();
    }

    private void ShowActive()
    {
        EvvibexTab? active = SelectedTab;
        foreach (var (id, view) in _views)
        {
            view.Visibility = active?.Id == id ? Visibility.Visible : Visibility.Collapsed;
        }
        bool welcome = _tabs.Count == 0 && !_settings.Settings.WelcomeDismissed;
        if (welcome && _welcome is null)
        {
            _welcome = new GettingStartedView(GettingStartedVariant.Welcome, _settings, Checklist());
            _welcome.NewTerminalRequested += () => _ = NewTabAsync();
            _welcome.HowItWorksRequested += () => OpenHelp("basics", "how-it-works");
            _welcome.Dismissed += ShowActive;
            WelcomeHost.Content = _welcome;
        }
        _welcome?.Update(Checklist());
        WelcomeHost.Visibility = welcome ? Visibility.Visible : Visibility.Collapsed;
        UpdateInView();
    }

    private ChecklistState Checklist() => new(_auth.IsProvisioned, _tabs.Count > 0, _settings.Settings.PinHash is not null);

    private void UpdateInView()
    {
        EvvibexTab? active = SelectedTab;
        bool seen = IsVisible && IsActive && WindowState != WindowState.Minimized;
        _tabs.ForEach(tab => tab.InView = seen && tab == active);
    }

    private void ShowHubState() => HubStatusText.Text = _hub.State switch
    {
        HubConnectionState.Connected => "Connected to Evvibex",
        HubConnectionState.Reconnecting => "Reconnecting to Evvibex…",
        HubConnectionState.Connecting => "Connecting to Evvibex…",
        _ => "Not connected to Evvibex",
    };

    private void OpenHelp(string? tab = null, string? focusItem = null)
    {
        var help = new HelpWindow(_settings, _theme.IsDark, Checklist(), tab, focusItem) { Owner = this };
        help.NewTerminalRequested += () => _ = NewTabAsync();
        // Its checklist can change whether the welcome shows.
        help.Closed += (_, _) => ShowActive();
        help.Show();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            e.Handled = true;
            OpenHelp();
        }
        else if (KeyboardShortcuts.IsPanelChord(e.Key, Keyboard.Modifiers))
        {
            e.Handled = true;
            new ShortcutsWindow { Owner = this }.ShowDialog();
        }
    }

    private void TabList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowActive();
        if (SelectedTab is { } tab)
        {
            _views[tab.Id].FocusTerminal();
        }
    }

    private void NewTab_Click(object sender, RoutedEventArgs e) => _ = NewTabAsync();

    private void SavedCommands_Click(object sender, RoutedEventArgs e) =>
        new ManageSavedCommandsWindow(_api) { Owner = this }.ShowDialog();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(_settings, _theme, _tray, _api, _hub.DeviceId) { Owner = this }.ShowDialog();
        // A PIN set there ticks the checklist.
        ShowActive();
    }

    private void Help_Click(object sender, RoutedEventArgs e) => OpenHelp();
}
