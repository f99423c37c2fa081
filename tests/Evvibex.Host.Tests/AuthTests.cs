/*
 * Sign-in tests run with no network and no browser: CoreHandler stands in for the HttpClient's
 * transport, and FixedCode stands in for the authorization code. CoreHandler answers each path
 * with fixed JSON and records the Authorization header and body sent to it. Each test then checks
 * what CybeliaAuthService returned or threw, what it sent, and, for saved secrets, what a new
 * SettingsService over the same MemorySecretStore reads back.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Evvibex.Host.Api;
using Evvibex.Host.Services;

namespace Evvibex.Host.Tests;

public class AuthTests
{
    private const string Core = "http://core.test";

    [Fact]
    public async Task SignInSavesTheDeviceKeyHostKeyAndRecoveryKey()
    {
        var store = new MemorySecretStore();
        var settings = new SettingsService(Support.TempProfile(), store);
        var server = new CoreHandler();
        var auth = new CybeliaAuthService(Support.Config(Core), settings, new CryptoService(), new HttpClient(server), new FixedCode("the-code"));

        Assert.True(await auth.SignInInteractivelyAsync());

        Assert.Equal("access-1", auth.AccessToken);
        // Requests holds the header, a space and then the body, so this matches the form body of
        // the token request, which must carry the code FixedCode gave.
        Assert.Contains("code=the-code", server.Requests["/oauth/token"]);
        // The host-key call must be authorized with the access token just returned by
        // /oauth/token.
        Assert.Contains("Bearer access-1", server.Requests["/api/host-keys"]);
        var saved = new SettingsService(Support.TempProfile(), store);
        Assert.True(saved.IsProvisioned);
        Assert.Equal("host-key-1", saved.Secrets.HostKeyToken);
        Assert.Equal("refresh-1", saved.Secrets.RefreshToken);
        Assert.Equal("recovery-public", saved.Secrets.RecoveryCustodianPublicKeyBase64);
        Assert.NotNull(saved.Secrets.DevicePrivateKey);
        Assert.NotNull(saved.Secrets.DevicePublicKeyBase64);

        // After SignOut, even a new SettingsService over the same store is no longer provisioned.
        auth.SignOut();
        Assert.False(new SettingsService(Support.TempProfile(), store).IsProvisioned);
    }

    [Fact]
    public async Task SignInEndsWithoutACode()
    {
        var server = new CoreHandler();
        var auth = new CybeliaAuthService(Support.Config(Core), Support.Settings(), new CryptoService(), new HttpClient(server), new FixedCode(null));
        Assert.False(await auth.SignInInteractivelyAsync());
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task TheRecoveryGrantNeedsAnInteractiveSignInFirst()
    {
        var server = new CoreHandler();
        var auth = new CybeliaAuthService(Support.Config(Core), Support.Settings(), new CryptoService(), new HttpClient(server), new FixedCode("c"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.GetRecoveryGrantAsync());

        Assert.True(await auth.SignInInteractivelyAsync());
        Assert.Equal(new RecoveryGrant("recovery-private", new DateTime(2030, 1, 1)), await auth.GetRecoveryGrantAsync());
        Assert.Contains("Bearer access-1", server.Requests["/api/recovery/grant"]);
    }

    [Fact]
    public async Task MfaRequiredBecomesAPlainSentence()
    {
        var server = new CoreHandler { HostKeyError = """{"error":"MFA needed","code":"mfa_required"}""" };
        var auth = new CybeliaAuthService(Support.Config(Core), Support.Settings(), new CryptoService(), new HttpClient(server), new FixedCode("c"));
        var ex = await Assert.ThrowsAsync<EvvibexApiException>(auth.SignInInteractivelyAsync);
        Assert.Equal("mfa_required", ex.Code);
        Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
        Assert.StartsWith("Couldn't register this computer with your account. Your sign-in needs to be confirmed again", ex.Message);
    }

    [Fact]
    public async Task AnErrorBodyThatIsNotJsonFallsBackToTheStatusLine()
    {
        var res = new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>proxy</html>") };
        Assert.Equal(("(502 Bad Gateway)", (string?)null), await ApiErrors.ReadAsync(res));
    }

    /// <summary>
    /// Ignores the base URL, client id and redirect URI, and returns the preset code, or null.
    /// </summary>
    private sealed class FixedCode(string? code) : IAuthorizationCodeSource
    {
        public Task<string?> GetCodeAsync(string coreBaseUrl, string clientId, string redirectUri) => Task.FromResult(code);
    }

    /// Answers as Cybelia Core does, and keeps what each path was sent.
    private sealed class CoreHandler : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by path, so a second request to the same path overwrites the first. With no
        /// Authorization header the value starts with the space.
        /// </summary>
        public Dictionary<string, string> Requests { get; } = new();
        public string? HostKeyError { get; init; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string path = request.RequestUri!.AbsolutePath;
            Requests[path] = request.Headers.Authorization + " " + (request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct));
            // Any path not listed gets a 404 with code not_found.
            return path switch
            {
                "/oauth/token" => Json("""{"access_token":"access-1","refresh_token":"refresh-1"}"""),
                "/api/host-keys" when HostKeyError != null => Json(HostKeyError, HttpStatusCode.Forbidden),
                "/api/host-keys" => Json("""{"plainToken":"host-key-1"}"""),
                "/api/recovery/public-key" => Json("""{"publicKeyBase64":"recovery-public"}"""),
                "/api/recovery/grant" => Json("""{"privateKeyBase64":"recovery-private","expiresAt":"2030-01-01T00:00:00Z"}"""),
                _ => Json("""{"error":"not found","code":"not_found"}""", HttpStatusCode.NotFound),
            };
        }

        /// <summary>
        /// Status defaults to 200 and the body is sent as UTF-8 application/json.
        /// </summary>
        private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
            new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}
