/*
 * Holds the shortcut reference data shown in the keyboard shortcuts overlay, the chord test for
 * opening that overlay, and the terminal font-size zoom rules. Sections is a fixed list of titled
 * groups, each entry giving a label, one or more key texts and optionally a flag and a note.
 * TerminalZoom.Apply turns a named step into a new pixel size.
 */
using System.Windows.Input;
using Key = System.Windows.Input.Key;

namespace Evvibex.Host.Services;

public static class KeyboardShortcuts
{
    /// Ctrl+Shift+/ - opens the keyboard shortcuts overlay.
    public static bool IsPanelChord(Key key, ModifierKeys modifiers) =>
        key == Key.OemQuestion && modifiers == (ModifierKeys.Control | ModifierKeys.Shift);

    /// <summary>
    /// The "Ctrl+Shift+/" text here and the check in IsPanelChord are written separately, so
    /// changing the overlay chord means editing both.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutSection> Sections =
    [
        new("General",
        [
            new("Command palette", ["Ctrl+K"]),
            new("Keyboard shortcuts", ["Ctrl+Shift+/"]),
            new("Close a dialog or panel", ["Esc"]),
        ]),

        new("Tab list",
        [
            new("Rename the focused tab", ["F2"]),
            new("Tab menu", ["Shift+F10", "Menu"]),
            new("Move the focused tab up / down", ["Alt+↑", "Alt+↓"], true, "Or drag it"),
        ]),

        new("Terminal",
        [
            new("Copy selection", ["Ctrl+Shift+C"]),
            new("Paste", ["Ctrl+V", "Ctrl+Shift+V"]),
            new("Find in terminal", ["Ctrl+Shift+F"]),
            new("Next / previous match", ["Enter", "Shift+Enter"], true, "In the find bar"),
            new("Previous / next prompt", ["Ctrl+↑", "Ctrl+↓"], true, "Needs shell integration"),
            new("Open a link", ["Ctrl+Click"]),
            new("Zoom in / out", ["Ctrl+=", "Ctrl+-"], true, "Or Ctrl+mouse wheel"),
            new("Reset zoom", ["Ctrl+0"]),
        ]),

        new("Multi-line paste warning",
        [
            new("Paste anyway", ["Ctrl+Enter"]),
            new("Cancel", ["Esc"]),
        ]),

        new("Compose bar",
        [
            new("Send", ["Enter"], false, "When “Enter to send” is on"),
            new("New line", ["Shift+Enter"]),
        ]),
    ];
}

/// Terminal zoom helpers - font sizes in pixels, kept between Min and Max.
public static class TerminalZoom
{
    public const int Min = 8;
    public const int Max = 24;
    public const int Default = 13;

    /// <summary>
    /// For example, Apply(24, "in") gives 25, clamped to 24, and Apply(30, "out") gives 29, clamped
    /// to 24; "reset" returns Default unclamped, so Default must stay within Min and Max.
    /// </summary>
    public static int Clamp(int fontSizePx) => Math.Clamp(fontSizePx, Min, Max);

    /// The new font size for a zoom step ("in", "out", "reset"), or null if the step isn't
    /// recognized.
    public static int? Apply(int currentPx, string step) => step switch
    {
        "in" => Clamp(currentPx + 1),
        "out" => Clamp(currentPx - 1),
        "reset" => Default,
        _ => null,
    };
}
