using System.Runtime.InteropServices;

namespace Evvibex.Host.Native;

/// The process AppUserModelID: the taskbar groups, pins and attributes notifications by it, so it
/// must be set before the first window exists.
public static class AppIdentity
{
    public const string AppUserModelId = "Evvibex.TerminalHost";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);

    public static void Apply() => SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
}
