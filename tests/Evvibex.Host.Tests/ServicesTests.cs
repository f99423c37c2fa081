/*
 * Service tests that check effects outside the object: files in a temp profile, an in-memory
 * secret store, the log directory, retries and cancellation, and process lists. Each test drives
 * the service, then reads the result back through a new instance, the file system or recorded
 * callbacks. The activity-monitor test starts an sh session through Support.Sessions and feeds
 * ListSnapshot hand-made process lists, so a command's start and end can be set to exact times.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Evvibex.Host.Api;
using Evvibex.Host.Models;
using Evvibex.Host.Services;

namespace Evvibex.Host.Tests;

public class ServicesTests
{
    [Fact]
    public void SettingsAndSecretsSurviveARestartAndResetClearsSecrets()
    {
        var profile = Support.TempProfile();
        var store = new MemorySecretStore();
        var settings = new SettingsService(profile, store);
        int told = 0;
        // Counts TerminalOptionsChanged events; the theme save and the cursor change together must
        // raise it exactly once.
        settings.TerminalOptionsChanged += () => told++;
        settings.Settings.Theme = ThemeMode.Dark;
        settings.SaveSettings();
        settings.SetCursorStyle(CursorStyle.Bar);
        settings.Secrets.HostKeyToken = "host-key";
        settings.SaveSecrets();

        var reloaded = new SettingsService(profile, store);
        Assert.Equal(ThemeMode.Dark, reloaded.Settings.Theme);
        Assert.Equal(CursorStyle.Bar, reloaded.Settings.CursorStyle);
        Assert.True(reloaded.IsProvisioned);
        Assert.Equal(1, told);
        // The host key is a secret, so it goes to the store and must not appear in the plain
        // settings file.
        Assert.DoesNotContain("host-key", File.ReadAllText(profile.SettingsFile));

        // ResetSecrets followed by SaveSecrets must leave the store unprovisioned for any later
        // instance.
        reloaded.ResetSecrets();
        reloaded.SaveSecrets();
        Assert.False(new SettingsService(profile, store).IsProvisioned);
    }

    [Fact]
    public async Task StartupRetryRetriesUntilItSucceeds()
    {
        var attempts = new List<int>();
        // The first call throws and the second succeeds. So the failure callback runs once, with
        // attempt 1, and is not called after the success.
        await StartupRetry.RunAsync(
            _ => attempts.Count < 1 ? throw new HttpRequestException("down") : Task.CompletedTask,
            (_, attempt, _) => attempts.Add(attempt),
            CancellationToken.None);
        Assert.Equal([1], attempts);
    }

    [Fact]
    public async Task StartupRetryStopsWhenCancelled()
    {
        using var quit = new CancellationTokenSource();
        int tries = 0;
        // The failure callback cancels the token, so RunAsync must end with an
        // OperationCanceledException after one try instead of retrying.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => StartupRetry.RunAsync(
            _ =>
            {
                tries++;
                throw new HttpRequestException("down");
            },
            (_, _, _) => quit.Cancel(),
            quit.Token));
        Assert.Equal(1, tries);
    }

    [Fact]
    public void StartupRetryDescribesEachKindOfFailure()
    {
        // Status 401 and a 403 EvvibexApiException both read as a refused key. 502 reads as a
        // server error. A SocketException inside reads as unreachable.
        Assert.Contains("refused this computer's key",
            StartupRetry.Describe(new HttpRequestException("x", null, HttpStatusCode.Unauthorized)));
        Assert.Contains("refused this computer's key",
            StartupRetry.Describe(new EvvibexApiException(HttpStatusCode.Forbidden, "x", null)));
        Assert.Contains("server error", StartupRetry.Describe(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.Contains("can't be reached", StartupRetry.Describe(new HttpRequestException("x", new SocketException())));
    }

    [Fact]
    public void ImagePasteSavesThePngAndStartupWipesIt()
    {
        // The four bytes must land unchanged in a file under TempDir, and the startup wipe must
        // remove that file.
        string path = new ImagePasteService().Save([0x89, 0x50, 0x4E, 0x47]);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], File.ReadAllBytes(path));
        Assert.StartsWith(ImagePasteService.TempDir, path);
        ImagePasteService.WipeTempDirOnStartup();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void FileLoggerWritesTheDaysFile()
    {
        string dir = Support.TempProfile().LogDir;
        // The log file is read only after the factory is disposed at the end of this block. Its
        // name carries the local date, and the line the level, category and filled template.
        using (var factory = LoggerFactory.Create(b => b.AddEvvibexFileLogger(dir)))
        {
            factory.CreateLogger("Test").LogWarning("disk {Percent}% full", 93);
        }
        string line = File.ReadAllText(Path.Combine(dir, $"evvibex-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("[Warning] Test: disk 93% full", line);
    }

    [Fact]
    public async Task ProcessActivityMonitorReportsACommandFinishedOutOfView()
    {
        using var sessions = Support.Sessions(Support.Settings());
        EvvibexTab tab = await sessions.StartAsync("sh", LinuxShell.Sh, null, null);
        var snapshot = new ListSnapshot();
        var monitor = new ProcessActivityMonitor(snapshot, sessions, new NotificationRuleEvaluator(), new InlineUi());
        var finished = new List<EvvibexTab>();
        sessions.CommandFinished += finished.Add;
        var t0 = DateTime.UtcNow;

        // First poll at t0: the shell has a child make process 9999. Second poll 30 seconds later:
        // only the shell is left, so a 30-second command ended out of view, and CommandFinished
        // fires once for this tab.
        snapshot.Processes = [new(tab.ShellPid!.Value, 1, "sh"), new(9999, tab.ShellPid.Value, "make")];
        monitor.Poll(t0);
        snapshot.Processes = [new(tab.ShellPid.Value, 1, "sh")];
        monitor.Poll(t0 + TimeSpan.FromSeconds(30));
        Assert.Equal([tab], finished);

        // The same in view is not worth a notice.
        tab.InView = true;
        snapshot.Processes = [new(tab.ShellPid.Value, 1, "sh"), new(9999, tab.ShellPid.Value, "make")];
        monitor.Poll(t0);
        snapshot.Processes = [new(tab.ShellPid.Value, 1, "sh")];
        monitor.Poll(t0 + TimeSpan.FromSeconds(30));
        Assert.Single(finished);
    }

    /// <summary>
    /// Take returns whatever Processes holds right now, so the test can swap the process list
    /// between polls.
    /// </summary>
    private sealed class ListSnapshot : IProcessSnapshot
    {
        public IReadOnlyList<ProcessEntry> Processes { get; set; } = [];

        public IReadOnlyList<ProcessEntry>? Take() => Processes;
    }
}
