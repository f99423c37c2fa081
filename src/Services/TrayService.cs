using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Evvibex.Host.Models;

namespace Evvibex.Host.Services;

/// The tray icon: the way back to a window hidden to the tray, and the app's own menu.
public sealed class TrayService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _lockItem;

    public TrayService(MainWindow window, SettingsService settings, CybeliaAuthService auth)
    {
        _settings = settings;
        _lockItem = new ToolStripMenuItem("Lock", null, (_, _) => window.Lock());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => window.RestoreFromTray());
        menu.Items.Add(_lockItem);
        menu.Items.Add("Sign out", null, (_, _) =>
        {
            auth.SignOut();
            // The new instance finds no Host Key and opens the login window.
            Process.Start(Environment.ProcessPath!);
            Environment.Exit(0);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => window.Quit());
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = "Evvibex Terminal Host",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => window.RestoreFromTray();
        RefreshLockAvailability();
    }

    /// Lock needs a PIN to unlock with.
    public void RefreshLockAvailability() => _lockItem.Enabled = _settings.Settings.PinHash is not null;

    public void ShowCommandFinished(EvvibexTab tab) =>
        _icon.ShowBalloonTip(5000, "Command finished", $"A command finished in “{tab.Title}”.", ToolTipIcon.Info);

    public void Dispose() => _icon.Dispose();
}
