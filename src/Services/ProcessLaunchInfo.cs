using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Evvibex.Host.Services;

/// Records how this process was started, so the log can tell a normal launch apart from a
/// Velopack update restart, which shows up as a process started by something else or by a parent
/// that has already exited. Nothing here is load-bearing for normal operation; it only costs one
/// process snapshot (NativeProcessSnapshot) and a few log lines per launch.
internal static class ProcessLaunchInfo
{
    /// Set when Velopack's first-run / restarted hooks fire; null if they never did.
    public static string? VelopackFirstRunVersion;
    public static string? VelopackRestartedFromVersion;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetCommandLineW();

    public static void Log(ILogger logger)
    {
        string exe = Environment.ProcessPath ?? "(unknown)";
        string version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "(unknown)";
        logger.LogInformation(
            "Evvibex {Version} starting: pid {Pid}, exe {Exe}, started {StartTime:yyyy-MM-dd HH:mm:ss.fff}.",
            version, Environment.ProcessId, exe, StartTime());
        logger.LogInformation("Launch: command line {CommandLine}", OsCommandLine());
        logger.LogInformation("Launched by: {Parent}", Describe(NativeProcessSnapshot.ParentOf(Environment.ProcessId)));
        logger.LogInformation("Velopack: install root {IsInstalled}, first-run hook {FirstRun}, restarted-from hook {Restarted}.",
            IsVelopackInstall(exe) ? "yes" : "no (dev or portable run)",
            VelopackFirstRunVersion ?? "(did not fire)",
            VelopackRestartedFromVersion ?? "(did not fire)");
        // Enough to tell a support conversation which machine/build produced this log without asking.
        logger.LogInformation("Environment: {Os}, .NET {Runtime}, machine {Machine}, user {User}, logs {LogDir}.",
            Environment.OSVersion.VersionString, Environment.Version,
            Environment.MachineName, Environment.UserName, HostProfile.Desktop.LogDir);
    }

    /// GetCommandLineW (kernel32) is the OS's own view of how this process was launched - recorded
    /// as-is, not re-derived, since already-parsed string arrays could disagree with what was
    /// actually passed (quoting, etc.). Documented to remain valid for the process's lifetime.
    private static string OsCommandLine()
    {
        IntPtr ptr = GetCommandLineW();
        return ptr == IntPtr.Zero ? Environment.CommandLine : Marshal.PtrToStringUni(ptr) ?? Environment.CommandLine;
    }

    private static string Describe((int Pid, string? Name)? parent) => parent switch
    {
        null => "unknown (no process snapshot)",
        { Name: { } name } => $"{name} (pid {parent.Value.Pid})",
        _ => $"pid {parent.Value.Pid}, already exited (consistent with a Velopack update restart)",
    };

    /// Best-effort (Process.GetCurrentProcess().StartTime is the OS's own process-creation time,
    /// not Environment.TickCount-derived, so it's reliable across any length of run).
    private static DateTime StartTime()
    {
        try
        {
            return Process.GetCurrentProcess().StartTime;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return default; // sentinel - logs as DateTime.MinValue rather than crashing startup
        }
    }

    /// True only when the exe is running out of a directory named "current" (<root>/current/),
    /// i.e. a normally-installed copy that Velopack is expected to update - a dev checkout or file
    /// copied somewhere arbitrary will always be False.
    private static bool IsVelopackInstall(string exePath)
    {
        var dir = Path.GetDirectoryName(exePath);
        return dir is not null && Path.GetFileName(dir).Equals("current", StringComparison.OrdinalIgnoreCase);
    }
}
