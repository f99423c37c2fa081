namespace Evvibex.Host.Models;

/// One terminal tab: the shell it runs and the live state its session keeps. The tab's id is
/// also its session id on the Evvibex server.
public sealed class EvvibexTab(string title, ShellDefinition shell, string? workingDirectory, string? startupCommand)
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Title { get; set; } = title;
    public ShellDefinition Shell { get; } = shell;
    public string? WorkingDirectory { get; } = workingDirectory;
    public string? StartupCommand { get; } = startupCommand;

    /// The shell's process id once it runs; the activity monitor looks for its children.
    public int? ShellPid { get; set; }

    /// Set by the main window: a command that ends in a tab out of view is worth a notice.
    public bool InView { get; set; }

    public int FontSize { get; set; } = Services.TerminalZoom.Default;
}
