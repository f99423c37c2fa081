using System.IO;
using Evvibex.Host.Models;

namespace Evvibex.Host.Services;

/// The shells installed on this computer.
public interface IShellCatalog
{
    IReadOnlyList<ShellDefinition> Enumerate();
}

/// Looks for cmd, Windows PowerShell, PowerShell 7, Git Bash and WSL where Windows puts them.
public sealed class WindowsShellCatalog : IShellCatalog
{
    public IReadOnlyList<ShellDefinition> Enumerate()
    {
        string system = Environment.SystemDirectory;
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        ShellDefinition[] candidates =
        [
            ShellDefinition.Cmd with { Executable = Path.Combine(system, "cmd.exe") },
            new("powershell", "Windows PowerShell", Path.Combine(system, @"WindowsPowerShell\v1.0\powershell.exe"), ["-NoLogo"]),
            new("pwsh", "PowerShell", Path.Combine(programFiles, @"PowerShell\7\pwsh.exe"), ["-NoLogo"]),
            new("git-bash", "Git Bash", Path.Combine(programFiles, @"Git\bin\bash.exe"), ["--login", "-i"]),
            new("wsl", "WSL", Path.Combine(system, "wsl.exe")),
        ];
        return candidates.Where(s => File.Exists(s.Executable)).ToList();
    }
}

/// The detected shells, found once: looking on disk is too slow for a dialog's constructor.
public static class ShellCatalog
{
    private static readonly Lazy<IReadOnlyList<ShellDefinition>> _shells = new(() => new WindowsShellCatalog().Enumerate());

    /// Fills the cache off the UI thread, before the first dialog asks.
    public static void Prewarm() => Task.Run(() => _shells.Value);

    public static IReadOnlyList<ShellDefinition> Enumerate() => _shells.Value;
}
