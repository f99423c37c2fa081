/*
 * Runs the host's sign-in, REST client, hub client and session manager against an in-process
 * server that StubFixture starts once for the class. SignInAsync goes through the OAuth code flow
 * using BrowserCodeSource and returns fresh settings holding the host key, which every client
 * built from those settings then uses. ActiveSessions calls the server directly with that key to
 * see which sessions it counts as active, so tests can check what the hub announced or reaped.
 * Each test signs in on its own, and some sign in twice to act as a second party.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using Evvibex.Host.Api;
using Evvibex.Host.Models;
using Evvibex.Host.Services;

namespace Evvibex.Host.Tests;

/// The host's client code (sign-in, API client, hub, sessions) run against the stand-in server.
public class StandInServerTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// Each call makes new in-memory settings, and the test fails at once if the interactive
    /// sign-in reports false.
    /// </summary>
    private async Task<SettingsService> SignInAsync()
    {
        var settings = Support.Settings();
        var auth = new CybeliaAuthService(Support.Config(stub.BaseUrl), settings, new CryptoService(), new HttpClient(), new BrowserCodeSource());
        Assert.True(await auth.SignInInteractivelyAsync());
        return settings;
    }

    /// <summary>
    /// Each client gets its own HttpClient but reads its credentials from the given settings.
    /// </summary>
    private EvvibexApiClient Api(SettingsService settings) => new(new HttpClient(), Support.Config(stub.BaseUrl), settings);

    [Fact]
    public async Task SavedCommandsRoundTripAndErrorsCarryTheServersCode()
    {
        var api = Api(await SignInAsync());
        SavedCommandDto created = (await api.CreateSavedCommandAsync("build", "dotnet build"))!;
        await api.UpdateSavedCommandAsync(created.Id, "build", "dotnet build -c Release");
        Assert.Contains(new SavedCommandDto(created.Id, "build", "dotnet build -c Release"), await api.ListSavedCommandsAsync());

        await api.DeleteSavedCommandAsync(created.Id);
        Assert.DoesNotContain(await api.ListSavedCommandsAsync(), c => c.Id == created.Id);
        // Deleting the same id a second time must fail, and the exception must carry the HTTP
        // status together with the server's error code and message.
        var missing = await Assert.ThrowsAsync<EvvibexApiException>(() => api.DeleteSavedCommandAsync(created.Id));
        Assert.Equal((HttpStatusCode.NotFound, "not_found", "No such saved command."), (missing.StatusCode, missing.Code, missing.Message));
    }

    [Fact]
    public async Task TheHubHandsInputInAndOutputOutAndShowsTheComputerOnline()
    {
        SettingsService settings = await SignInAsync();
        EvvibexHubClient hub = Support.Hub(settings, stub.BaseUrl);
        using var sessions = Support.Sessions(hub);
        await sessions.InitializeAsync(CancellationToken.None);
        EvvibexTab tab = await sessions.StartAsync("remote", LinuxShell.Sh, null, null);
        // Starting a tab makes the manager announce it through the hub; the wait polls the server
        // until the tab's id is listed as active.
        await Support.WaitFor(() => ActiveSessions(settings).Contains(tab.Id), "the session to be announced");

        using var other = new HttpClient();
        // A second client holding the same host key sends input through the server, which has to
        // relay it over the hub to the tab.
        other.DefaultRequestHeaders.Authorization = new("Bearer", settings.Secrets.HostKeyToken);
        // The split quotes again ensure that only the shell's output, not the echoed input,
        // contains "from-afar".
        var input = await other.PostAsJsonAsync($"{stub.BaseUrl}/api/sessions/{tab.Id}/input", new { data = "echo from-''afar\r" });
        Assert.Equal(HttpStatusCode.NoContent, input.StatusCode);
        // .Result blocks inside the predicate because WaitFor takes a synchronous condition.
        await Support.WaitFor(() => other.GetStringAsync($"{stub.BaseUrl}/api/sessions/{tab.Id}/output").Result.Contains("from-afar"),
            "the output to reach the server");

        HostDeviceDto device = Assert.Single((await Api(settings).ListDevicesAsync()).HostDevices, d => d.Id == hub.DeviceId);
        // The device must report the machine name, the platform string "Windows" and an online
        // status.
        Assert.Equal((Environment.MachineName, "Windows", true), (device.Name, device.Platform, device.IsOnline));
    }

    [Fact]
    public async Task StartupReapsSessionsLeftActiveByAnEarlierRun()
    {
        SettingsService settings = await SignInAsync();
        // Both managers share one settings object, so they connect as the same computer, and the
        // later one must reap the earlier one's session.
        using var earlier = Support.Sessions(settings, stub.BaseUrl);
        await earlier.InitializeAsync(CancellationToken.None);
        EvvibexTab left = await earlier.StartAsync("left", LinuxShell.Sh, null, null);

        using var now = Support.Sessions(settings, stub.BaseUrl);
        await now.InitializeAsync(CancellationToken.None);
        // Waiting until the session is registered first means the assertion below can't pass just
        // because the session never became active.
        await Support.WaitFor(() => ActiveSessions(settings).Contains(left.Id), "the earlier session to register");
        await now.ReapStaleActiveSessionsAsync(CancellationToken.None);
        Assert.DoesNotContain(left.Id, ActiveSessions(settings));
    }

    [Fact]
    public async Task ARevokedComputerIsRefusedWithAPlainReason()
    {
        SettingsService settings = await SignInAsync();
        EvvibexHubClient hub = Support.Hub(settings, stub.BaseUrl);
        await hub.ConnectAsync(CancellationToken.None);
        // The revocation goes through a second sign-in and targets the device id that ConnectAsync
        // assigned, which invalidates the key in the first settings.
        await Api(await SignInAsync()).RevokeHostDeviceAsync(hub.DeviceId!.Value);

        var refused = await Assert.ThrowsAsync<EvvibexApiException>(() => Api(settings).ListSavedCommandsAsync());
        Assert.Equal("invalid_host_key", refused.Code);
        using var again = Support.Sessions(settings, stub.BaseUrl);
        // Any exception type is accepted; only the message that StartupRetry.Describe builds from
        // it is checked.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => again.InitializeAsync(CancellationToken.None));
        Assert.Contains("refused this computer's key", StartupRetry.Describe(ex));
    }

    [Fact]
    public async Task HappyEyeballsConnectsWhereOnlyOneAddressFamilyListens()
    {
        // The stand-in listens on 127.0.0.1 alone; "localhost" may resolve to ::1 first.
        using var http = new HttpClient(HappyEyeballs.CreateHandler());
        // Replacing the loopback literal with localhost forces name resolution. A 401 shows the
        // handler reached the server, because this request carries no token.
        var res = await http.GetAsync(stub.BaseUrl.Replace("127.0.0.1", "localhost") + "/api/devices");
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
        // When nothing answers at the target, the handler must surface HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("http://localhost:9/"));
    }

    /// <summary>
    /// Blocks on .Result so it can run inside WaitFor predicates, and returns only the ids of
    /// entries whose active flag is true.
    /// </summary>
    private List<Guid> ActiveSessions(SettingsService settings)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", settings.Secrets.HostKeyToken);
        return http.GetFromJsonAsync<JsonElement[]>($"{stub.BaseUrl}/api/sessions").Result!
            .Where(s => s.GetProperty("active").GetBoolean())
            .Select(s => s.GetProperty("id").GetGuid())
            .ToList();
    }

    /// Plays the browser: follows authorize to the redirect and takes the code if the state matches.
    private sealed class BrowserCodeSource : IAuthorizationCodeSource
    {
        public async Task<string?> GetCodeAsync(string coreBaseUrl, string clientId, string redirectUri)
        {
            // Auto-redirect is off so the response's Location header can be read instead of
            // followed.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var res = await http.GetAsync($"{coreBaseUrl}/oauth/authorize?client_id={clientId}&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code&state=s1");
            var query = HttpUtility.ParseQueryString(res.Headers.Location!.Query);
            // The code is accepted only if the redirect echoes back the state that was sent;
            // otherwise this returns null and sign-in fails.
            return query["state"] == "s1" ? query["code"] : null;
        }
    }
}
