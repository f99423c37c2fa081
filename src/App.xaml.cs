using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Evvibex.Host.Api;
using Evvibex.Host.Services;
using Evvibex.Host.Views;

namespace Evvibex.Host;

/// <summary>
/// The Evvibex Terminal Host process: a tray app that owns every terminal, its
/// backend session, and its live connection. It outlives every window — the
/// main window is its UI shell and can be closed to the tray without touching
/// a session.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The application host. Singleton services (the terminal sessions, the
    /// hub connection) live here, so they survive the main window opening,
    /// closing, and reopening.
    /// </summary>
    public IHost AppHost { get; private set; } = null!;

    /// <summary>
    /// async void: every await below returns control to WPF mid-startup, so all failures must be
    /// caught here; an exception escaping an async void method would crash the process instead of
    /// reaching FailStartup.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // One process at a time: a second launch asks this one to come
        // forward instead of fighting over connections and tray icons.
        if (!SingleInstance.TryAcquire(ActivateExistingInstance))
        {
            Shutdown();
            return;
        }

        SettingsService settings;
        try
        {
            settings = await StartHostAsync();
        }
        catch (Exception ex)
        {
            FailStartup(ex);
            return;
        }

        // WebView2's runtime environment, created eagerly so the first
        // terminal tab opens quickly. Fixed UserDataFolder: the default
        // location next to the exe is unwritable under a per-machine install,
        // which would break every terminal tab.
        var webViewUserData = Path.Combine(Path.GetTempPath(), "EvvibexHost");
        // Not awaited here. Creation runs alongside sign-in, the PIN prompt and the connect
        // retries, and the task is handed to MainWindow to await when a tab needs it.
        var webViewEnvTask = CoreWebView2Environment.CreateAsync(userDataFolder: webViewUserData);

        try
        {
            // First run only: sign in to Cybelia. A host with a saved token
            // launches straight through.
            var auth = AppHost.Services.GetRequiredService<CybeliaAuthService>();
            // Interactive sign-in runs only when not provisioned; a false result ends the app.
            if (!auth.IsProvisioned && !await auth.SignInInteractivelyAsync())
            {
                Shutdown();
                return;
            }

            // Opt-in PIN lock: the lock screen comes before the main window.
            if (settings.Settings.PinHash is not null)
            {
                var lockScreen = new PinPromptWindow(settings);
                // Blocks until the prompt closes; closing it without unlocking shuts down.
                lockScreen.ShowDialog();
                if (!lockScreen.Unlocked)
                {
                    Shutdown();
                    return;
                }
            }

            var sessions = AppHost.Services.GetRequiredService<TerminalSessionManager>();
            if (!await ConnectWithRetryAsync(sessions))
            {
                return;     // user chose Quit while Evvibex was unreachable
            }

            var window = new MainWindow(
                sessions,
                AppHost.Services.GetRequiredService<SettingsService>(),
                auth,
                AppHost.Services.GetRequiredService<ThemeService>(),
                AppHost.Services.GetRequiredService<EvvibexApiClient>(),
                AppHost.Services.GetRequiredService<EvvibexHubClient>(),
                webViewEnvTask);
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            FailStartup(ex);
        }
    }

    /// <summary>
    /// Builds and starts the host (configuration, logging, DI), installs the
    /// crash hooks, and runs the startup housekeeping.
    /// </summary>
    private async Task<SettingsService> StartHostAsync()
    {
        AppHost = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(cfg => cfg
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false))
            .ConfigureLogging(logging => logging
                .AddEvvibexFileLogger(HostProfile.Desktop.LogDir)
                .AddSimpleConsole(o => o.TimestampFormat = "HH:mm:ss.fff ")
                // HttpClient's informational chatter is noise; only its
                // warnings and errors are logged.
                .AddFilter("System.Net.Http.HttpClient", LogLevel.Warning))
            .ConfigureServices((_, services) => AddHostServices(services))
            .Build();

        ProcessLaunchInfo.Log(AppHost.Services.GetRequiredService<ILogger<App>>());

        // Returned so OnStartup can read PinHash; it is the same singleton that is resolved later
        // for MainWindow.
        var settings = AppHost.Services.GetRequiredService<SettingsService>();
        InstallCrashLogging(settings);
        ImagePasteService.WipeTempDirOnStartup();
        // Prewarm the shell catalog before any tab exists.
        ShellCatalog.Prewarm();
        AppHost.Services.GetRequiredService<ThemeService>().Initialize();

        // The hosted services, including UpdateService and ProcessActivityMonitor, start here,
        // before sign-in and the connect retries.
        await AppHost.StartAsync();   // starts the hosted services
        return settings;
    }

    /// <summary>
    /// Reconnects until Evvibex answers. The host can come up before Evvibex on
    /// startup. Each failed attempt shows the retry window with the error,
    /// the attempt count, the wait before the next try, and Quit. Returns
    /// false if the user quits.
    /// </summary>
    private async Task<bool> ConnectWithRetryAsync(TerminalSessionManager sessions)
    {
        var logger = AppHost.Services.GetRequiredService<ILogger<App>>();
        var quit = new CancellationTokenSource();
        ConnectingWindow? retryWindow = null;
        try
        {
            await StartupRetry.RunAsync(
                async _ =>
                {
                    // The attempt itself is given CancellationToken.None, not the quit token.
                    await sessions.InitializeAsync(CancellationToken.None);
                    await sessions.ReapStaleActiveSessionsAsync(CancellationToken.None);
                },
                onRetry: (ex, attempt, wait) =>
                {
                    logger.LogWarning(ex, "Startup: attempt {Attempt} could not reach Evvibex; retrying in {Delay}s.",
                        attempt, wait.TotalSeconds);
                    // Created lazily on the first failure and reused afterwards, so a first-try
                    // connection never shows it.
                    if (retryWindow is null)
                    {
                        retryWindow = new ConnectingWindow();
                        retryWindow.QuitRequested += (_, _) =>
                        {
                            logger.LogInformation("Startup: quit from the retry window.");
                            quit.Cancel();
                            Shutdown();     // exit tears the host down (StopAsync)
                        };
                    }
                    retryWindow.ShowRetry(StartupRetry.Describe(ex), attempt, wait);
                },
                quit.Token);
            // If Quit was pressed but RunAsync returned without throwing, this still reports false
            // so startup does not go on to open the main window.
            return !quit.IsCancellationRequested;
        }
        catch (OperationCanceledException) when (quit.IsCancellationRequested)
        {
            return false;   // the quit handler already asked for Shutdown
        }
        finally
        {
            // Close only on success; on quit the message pump is already gone.
            if (!quit.IsCancellationRequested)
            {
                // Null when the first attempt succeeded.
                retryWindow?.CloseQuietly();
            }
        }
    }

    private void FailStartup(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(HostProfile.Desktop.LogDir);
            // Fixed file name: each failed start overwrites the previous one, so only the latest
            // failure is kept.
            File.WriteAllText(Path.Combine(HostProfile.Desktop.LogDir, "startup-crash.log"), ex.ToString());
        }
        catch
        {
            // Crash logging is best-effort; never masks the real failure.
        }
        MessageBox.Show(
            "Evvibex Terminal Host failed to start: " + ex.Message,
            "Evvibex Terminal Host",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        Shutdown();
    }

    /// <summary>
    /// The desktop host's service wiring.
    /// </summary>
    internal static void AddHostServices(IServiceCollection services)
    {
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton(HostProfile.Desktop);
        // Registered with a factory because the store is constructed with the secrets file path.
        services.AddSingleton<ISecretStore>(_ => new DpapiSecretStore(HostProfile.Desktop.SecretsFile));
        services.AddSingleton<IShellCatalog, WindowsShellCatalog>();
        services.AddSingleton<IProcessSnapshot, WindowsProcessSnapshot>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<CryptoService>();
        services.AddSingleton<NotificationRuleEvaluator>();
        services.AddSingleton<ImagePasteService>();
        services.AddSingleton<EvvibexHubClient>();
        services.AddSingleton<TerminalSessionManager>();
        services.AddHttpClient<EvvibexApiClient>()
            .ConfigurePrimaryHttpMessageHandler(HappyEyeballs.CreateHandler);
        services.AddSingleton<IAuthorizationCodeSource, LoginWindowCodeSource>();
        services.AddHttpClient<CybeliaAuthService>()
            .ConfigurePrimaryHttpMessageHandler(HappyEyeballs.CreateHandler);
        services.AddHostedService<UpdateService>();
        services.AddHostedService<ProcessActivityMonitor>();
    }

    /// <summary>
    /// A second launch handed over to us (SingleInstance). Bring the existing
    /// process forward.
    /// </summary>
    private void ActivateExistingInstance()
    {
        // A second launch can arrive before the host is built, hence the null-conditional lookups
        // rather than GetRequiredService.
        AppHost?.Services.GetService<ILogger<App>>()?.LogInformation(
            "Single-instance: a second launch handed over to this process; bringing the window forward.");
        // MainWindow is assigned only after the connection succeeds, so during sign-in, the PIN
        // prompt or retries this falls through to whichever window is visible.
        if (MainWindow is MainWindow main)
        {
            main.RestoreFromTray();
        }
        else
        {
            // The visible window mid-startup is the lock screen or login
            // window — activate it; the startup path continues from there.
            foreach (Window w in Windows)
            {
                if (w.IsVisible)
                {
                    w.Activate();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Dump unhandled exceptions to the log directory.
    /// </summary>
    private static void InstallCrashLogging(SettingsService settings)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            File.WriteAllText(
                Path.Combine(HostProfile.Desktop.LogDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.log"),
                args.ExceptionObject.ToString());

        Current.DispatcherUnhandledException += (_, args) =>
        {
            File.WriteAllText(
                Path.Combine(HostProfile.Desktop.LogDir, $"dispatcher-crash-{DateTime.Now:yyyyMMdd-HHmmss}.log"),
                args.Exception.ToString());
            // Marking it handled keeps the app running after a UI-thread exception; the AppDomain
            // hook above can only log, not prevent termination.
            args.Handled = true;
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // AppHost is still null when the single-instance check fails or StartHostAsync throws
        // before assigning it, despite the null! initializer.
        if (AppHost is not null)
        {
            // base.OnExit runs only after the host's services have stopped and been disposed: this
            // blocks, as an await would hand back to WPF, which ends the process meanwhile. Nothing
            // in the stop needs the UI thread (hosted services run on the thread pool).
            AppHost.StopAsync().GetAwaiter().GetResult();
            AppHost.Dispose();
        }
        base.OnExit(e);
    }
}
