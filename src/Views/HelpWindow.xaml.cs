using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Evvibex.Host.Native;
using Evvibex.Host.Services;

namespace Evvibex.Host.Views;

/// <summary>The single Help window: the Getting started checklist (embedded) plus tabbed explanations.
/// Opens on the tab and scrolls to the item the chip / Welcome link asked about.</summary>
public partial class HelpWindow : Window
{
    private readonly string? _focusItem;
    private readonly Dictionary<string, FrameworkElement> _items = new();

    /// <summary>Raised when "open a new terminal" is clicked in the checklist, so the caller can create one.</summary>
    public event Action? NewTerminalRequested;

    public HelpWindow(SettingsService settings, bool isDark, ChecklistState state, string? tab = null, string? focusItem = null)
    {
        InitializeComponent();
        _focusItem = focusItem;
        // The same checklist cards as the welcome screen, minus the three-step glance and the footer.
        var checklist = new GettingStartedView(GettingStartedVariant.Help, settings, state);
        // Closes before raising the event, so the new terminal is not left behind this window.
        checklist.NewTerminalRequested += () => { Close(); NewTerminalRequested?.Invoke(); };
        StartHost.Content = checklist;
        var h = HelpContent.Current;
        // Single throws if a section id is missing or appears twice, so the content must hold
        // exactly one of each.
        Fill(BasicsPanel, h.Sections.Single(s => s.Id == "basics"));
        Fill(TipsPanel, h.Sections.Single(s => s.Id == "tips"));
        Fill(TroubleshootingPanel, h.Sections.Single(s => s.Id == "troubleshooting"));
        ShortcutsWindow.AddSections(ShortcutsPanel);
        BuildAbout(h);

        // Land on the requested section, then frame the matching item.
        string? tabId = focusItem is not null ? h.FindItem(focusItem)?.Section.Id : null;
        // A focus item decides the tab over the explicit tab argument; tab is only used when no
        // item matches.
        tabId ??= tab;
        // A tab is chosen by its XAML Tag; an unknown or null id falls back to the first tab,
        // Getting started.
        SectionTabs.SelectedItem = SectionTabs.Items.OfType<TabItem>().FirstOrDefault(t => (string?)t.Tag == tabId)
                                   ?? SectionTabs.Items[0];
        SourceInitialized += (_, _) =>
        {
            DwmMica.SetImmersiveDarkMode(new System.Windows.Interop.WindowInteropHelper(this).Handle, isDark);
            // Never taller than the monitor's work area, so the window's top and bottom edges are
            // always reachable whatever the display scaling; the sections scroll inside it.
            if (MonitorWorkArea.ForWindow(Owner ?? this) is { } wa) MaxHeight = wa.Height;
        };
        Loaded += (_, _) =>
        {
            (SectionTabs.SelectedItem as TabItem)?.Focus();
            // Only items built by Fill are registered, so a focus id from the checklist or
            // Shortcuts tab is ignored here.
            if (_focusItem is not null && _items.TryGetValue(_focusItem, out var el))
            {
                el.SetResourceReference(Border.BackgroundProperty, "VyColorAccentSubtleBg");
                // Deferred to Loaded priority so the selected tab's content has been laid out;
                // called directly, the card may not be realized yet and nothing scrolls.
                Dispatcher.BeginInvoke(() => el.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };
    }

    private void Fill(Panel panel, HelpSection section)
    {
        foreach (var item in section.DesktopItems)
        {
            var stack = new StackPanel();
            var title = GettingStartedView.Text(item.Title.Desktop, 13, "VyColorTextPrimary");
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(0, 0, 0, 4);
            // Headings, so a screen reader can jump between the answers.
            System.Windows.Automation.AutomationProperties.SetHeadingLevel(title, System.Windows.Automation.AutomationHeadingLevel.Level2);
            stack.Children.Add(title);
            foreach (var body in item.Body)
            {
                var p = GettingStartedView.Text(body.Desktop, 12, "VyColorTextSecondary");
                p.Margin = new Thickness(0, 0, 0, 5);
                p.LineHeight = 18;
                stack.Children.Add(p);
            }
            if (item.Link is { } link) stack.Children.Add(LinkText(link.Label, link.Url));
            var card = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(10, 12, 10, 12),
                CornerRadius = new CornerRadius(6), Child = stack,
            };
            card.SetResourceReference(Border.BorderBrushProperty, "VyColorBorderSubtle");
            panel.Children.Add(card);
            // Keyed by item id; a repeated id overwrites, so only the last card with that id is
            // highlighted and scrolled to.
            _items[item.Id] = card;
        }
    }

    private void BuildAbout(HelpContentModel content)
    {
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var plus = version.IndexOf('+');
        // Drops build metadata after '+', e.g. "1.4.2+abc123" becomes "1.4.2"; a leading '+'
        // (index 0) is kept as is.
        if (plus > 0) version = version[..plus];
        // Trim removes the trailing space when no version attribute is found.
        var title = GettingStartedView.Text($"Evvibex for Windows {version}".Trim(), 14, "VyColorTextPrimary");
        title.FontWeight = FontWeights.SemiBold;
        AboutPanel.Children.Add(title);
        var blurb = GettingStartedView.Text("Evvibex runs your terminals on your own computers and lets you reach them from anywhere. Made by Cybelia.", 12, "VyColorTextSecondary");
        blurb.Margin = new Thickness(0, 6, 0, 12);
        AboutPanel.Children.Add(blurb);

        foreach (var link in content.Links)
        {
            var t = LinkText(link.Label, link.Url);
            t.Margin = new Thickness(0, 0, 0, 8);
            AboutPanel.Children.Add(t);
        }

        // The logs folder: for bug reports. Explorer opens the folder itself.
        var logs = new Button { Content = "Open the logs folder", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        logs.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the folder path; without it Process.Start would
            // try to run the folder as a program.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HostProfile.Desktop.LogDir) { UseShellExecute = true }); }
            catch { /* best effort */ }
        };
        AboutPanel.Children.Add(logs);
    }

    private static TextBlock LinkText(string label, string url)
    {
        // new Uri throws on a relative or malformed url, which would stop the window from being
        // built.
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(label)) { NavigateUri = new Uri(url) };
        link.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "VyColorAccentBase");
        // Marked handled so WPF does not also try to navigate the hyperlink itself.
        link.RequestNavigate += (_, e) => { GettingStartedView.OpenUrl(e.Uri.ToString()); e.Handled = true; };
        return new TextBlock(link) { FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // F1 closes the window.
        if (e.Key == System.Windows.Input.Key.F1)
        {
            // Handled stops the F1 press from also reaching whatever would open Help again.
            e.Handled = true;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
