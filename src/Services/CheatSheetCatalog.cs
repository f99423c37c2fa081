namespace Evvibex.Host.Services;

/// <summary>
/// One row of the keyboard-shortcut cheat sheet.
/// </summary>
public sealed record ShortcutRow(
    string Action,
    IReadOnlyList<string> Keys,
    bool Paired = false,
    string? Note = null)
{
    /// <summary>Each entry of <c>Keys</c> split on "+" into its parts.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Chords =>
        Keys.Select(k => (IReadOnlyList<string>)k.Split('+')).ToList();
}

/// <summary>A titled group of shortcut rows.</summary>
public sealed record ShortcutSection(string Title, IReadOnlyList<ShortcutRow> Rows);
