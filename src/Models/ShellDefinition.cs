namespace Evvibex.Host.Models;

/// A shell a tab can run: the executable and the arguments it starts with.
public sealed record ShellDefinition(string Id, string DisplayName, string Executable, string[]? Arguments = null)
{
    public static ShellDefinition Cmd { get; } = new("cmd", "Command Prompt", "cmd.exe");

    // The combo boxes show their items by ToString().
    public override string ToString() => DisplayName;
}
