/*
 * Modal dialog that collects the settings for a new terminal tab: shell, title, working directory
 * and startup command. It suggests a title from the existing tabs and the chosen shell. When the
 * shell changes, it replaces that suggestion only if the user hasn't edited it. The caller reads
 * the results from properties after the dialog closes; Confirmed tells whether Create was used.
 */
using System.Linq;
using System.Windows;

using Evvibex.Host.Models;
using Evvibex.Host.Native;
using Evvibex.Host.Services;

namespace Evvibex.Host.Views;

public partial class NewTabDialog : Window
{
    private readonly IReadOnlyList<EvvibexTab> _existingTabs;

    public ShellDefinition SelectedShell { get; private set; } = ShellDefinition.Cmd;
    public string TabTitle { get; private set; } = "";
    public string? WorkingDirectory { get; private set; }
    public string? StartupCommand { get; private set; }
    public bool Confirmed { get; private set; }

    /// <summary>Whatever TabNaming last wrote into TitleBox — lets shell re-pick swap the suggestion without trampling a name the user actually typed.</summary>
    private string _lastSuggested = "";

    public NewTabDialog(string? defaultShellId, IReadOnlyList<EvvibexTab> existingTabs, bool isDark = true)
    {
        InitializeComponent();
        _existingTabs = existingTabs;
        DwmMica.ApplyDarkTitleBar(this, isDark);

        var shells = ShellCatalog.Enumerate();
        ShellCombo.ItemsSource = shells;
        // Falls back to the first catalog shell when no id matches or defaultShellId is null; with
        // an empty catalog nothing is selected and no title is suggested.
        ShellCombo.SelectedItem = shells.FirstOrDefault(s => s.Id == defaultShellId) ?? shells.FirstOrDefault();

        if (ShellCombo.SelectedItem is ShellDefinition initial)
            TitleBox.Text = TabNaming.NextDefaultTitle(_existingTabs, initial);

        ShellCombo.SelectionChanged += (_, _) =>
        {
            if (ShellCombo.SelectedItem is not ShellDefinition shell)
                return;

            // Only swap the suggestion while the title is still exactly what we auto-suggested.
            if (TitleBox.Text == _lastSuggested)
                TitleBox.Text = _lastSuggested = TabNaming.NextDefaultTitle(_existingTabs, shell);
        };

        // Baseline for the handler above: if the user types "Build", the text no longer equals the
        // suggestion and later shell changes leave it alone.
        _lastSuggested = TitleBox.Text;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only title becomes "Terminal".
        TabTitle = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Terminal" : TitleBox.Text.Trim();
        // Falls back to Cmd when nothing is selected.
        SelectedShell = ShellCombo.SelectedItem as ShellDefinition ?? ShellDefinition.Cmd;
        WorkingDirectory = string.IsNullOrWhiteSpace(CwdBox.Text) ? null : CwdBox.Text.Trim();
        StartupCommand = string.IsNullOrWhiteSpace(StartupCommandBox.Text) ? null : StartupCommandBox.Text.Trim();
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
