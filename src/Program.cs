using Velopack;
using Velopack.Locators;
using Evvibex.Host.Native;
using Evvibex.Host.Services;

namespace Evvibex.Host;

public static class Program
{
    /// <summary>
    /// Single explicit bootstrap: Velopack's lifecycle hooks (install/update
    /// handling — MUST run first so we never hijack the installer process),
    /// then the process identity, then the WPF app.
    /// Read-only Velopack accessors (IsFirstRun/RestartedAtVersion) come from
    /// the OnFirstRun/OnRestarted hooks.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack hooks run before anything else; install and update invocations may exit here,
        // so no window or identity setup may precede this call.
        VelopackApp.Build()
            .OnFirstRun(v => ProcessLaunchInfo.VelopackFirstRunVersion = v?.ToString())
            .OnRestarted(v => ProcessLaunchInfo.VelopackRestartedFromVersion = v?.ToString())
            .Run();
        // Process AppUserModelID BEFORE any window exists.
        AppIdentity.Apply();
        // The App is built only after the identity is applied, so its windows pick up that
        // identity.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
