/*
 * Shared wiring for the host tests: in-memory versions of the UI dispatcher and the secret store,
 * factories for settings, configuration, hub clients and session managers aimed at a given base
 * URL, a polling wait, and the fixture that runs the server. Every settings object gets a random
 * profile folder under the temp path and its own MemorySecretStore, so tests don't share saved
 * state. BaseUrl stays empty until StubFixture's InitializeAsync has started the server.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Evvibex.Host.Services;
using Evvibex.Stubs;

namespace Evvibex.Host.Tests;

/// Runs UI-thread callbacks at once: the tests have no UI thread.
public sealed class InlineUi : IUiDispatcher
{
    public void Post(Action action) => action();
}

/// <summary>
/// Holds the saved secrets only in memory; Load returns null until Save has been called once.
/// </summary>
public sealed class MemorySecretStore : ISecretStore
{
    public string? Contents { get; private set; }

    public string? Load() => Contents;

    public void Save(string contents) => Contents = contents;
}

public static class Support
{
    public static HostProfile TempProfile() =>
        new(Path.Combine(Path.GetTempPath(), "evvibex-tests", Guid.NewGuid().ToString("N")));

    /// <summary>
    /// The core, API and hub URLs all point at the same server, with the hub at a path under it.
    /// </summary>
    public static IConfiguration Config(string baseUrl) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Evvibex:CybeliaCoreBaseUrl"] = baseUrl,
            ["Evvibex:ApiBaseUrl"] = baseUrl,
            ["Evvibex:HubUrl"] = baseUrl + "/hubs/host",
            ["Evvibex:OAuthClientId"] = "evvibex-desktop",
            ["Evvibex:OAuthRedirectUri"] = "http://localhost/oauth/desktop-callback",
        })
        .Build();

    /// A session manager wired as App wires it, its hub pointed at <paramref name="baseUrl"/>.
    public static TerminalSessionManager Sessions(SettingsService settings, string baseUrl = "http://127.0.0.1:9") =>
        Sessions(Hub(settings, baseUrl));

    public static TerminalSessionManager Sessions(EvvibexHubClient hub) =>
        new(hub, new InlineUi(), NullLogger<TerminalSessionManager>.Instance);

    /// <summary>
    /// Hub and session manager both use InlineUi, so their callbacks run on whatever thread raises
    /// them.
    /// </summary>
    public static EvvibexHubClient Hub(SettingsService settings, string baseUrl) =>
        new(Config(baseUrl), settings, new InlineUi(), NullLogger<EvvibexHubClient>.Instance);

    public static SettingsService Settings() => new(TempProfile(), new MemorySecretStore());

    /// <summary>
    /// Checks the condition every 50 ms and throws TimeoutException naming what was awaited once
    /// the deadline has passed. The last check can fall up to one delay past the deadline.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, string what, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Timed out waiting for " + what);
            }
            await Task.Delay(50);
        }
    }
}

/// The stand-in server from stubs/, on a free loopback port for one test class.
public sealed class StubFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The real port is known only from Urls after
        // StartAsync, which is why BaseUrl is set afterwards.
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
