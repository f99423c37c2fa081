using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Evvibex.Host.Api;

namespace Evvibex.Host.Services;

// Interactive login and issuance of this computer's Host Key. The desktop client only ever holds
// an OAuth access_token plus a Device Host Key it mints on its own.
public class CybeliaAuthService(IConfiguration config, SettingsService settings, CryptoService crypto, HttpClient http, IAuthorizationCodeSource codes)
{
    private string CoreBaseUrl => config["Evvibex:CybeliaCoreBaseUrl"]!;
    private string ClientId => config["Evvibex:OAuthClientId"]!;
    private string RedirectUri => config["Evvibex:OAuthRedirectUri"]!;
    private string AppSlug => config["Evvibex:AppSlug"] ?? "evvibex";

    public string? AccessToken { get; private set; }

    public bool IsProvisioned => settings.IsProvisioned;

    /// Forget everything this session and on disk so the next launch shows the login screen
    /// again instead of silently reusing an old Host Key.
    public void SignOut()
    {
        AccessToken = null;
        settings.ResetSecrets();
        settings.SaveSecrets();
    }

    public async Task<bool> SignInInteractivelyAsync()
    {
        string? code = await codes.GetCodeAsync(CoreBaseUrl, ClientId, RedirectUri);
        if (code == null)
        {
            return false;
        }

        OAuthTokenResponse tokens = await ExchangeCodeAsync(code);
        AccessToken = tokens.AccessToken;
        settings.Secrets.RefreshToken = tokens.RefreshToken;

        // Device keypair: the private half stays on the machine; the public half is shared so
        // Core can issue the Host Key token against it.
        if (settings.Secrets.DevicePrivateKey == null)
        {
            DeviceKeyPair keyPair = crypto.GenerateKeyPair();
            settings.Secrets.DevicePrivateKey = keyPair.PrivateKey;
            settings.Secrets.DevicePublicKeyBase64 = Convert.ToBase64String(keyPair.PublicKey);
        }

        if (settings.Secrets.HostKeyToken == null)
        {
            settings.Secrets.HostKeyToken = await CreateHostKeyAsync(AccessToken);
        }

        // The recovery custodian key - fetched once and cached locally.
        if (settings.Secrets.RecoveryCustodianPublicKeyBase64 == null)
        {
            settings.Secrets.RecoveryCustodianPublicKeyBase64 = await FetchRecoveryPublicKeyAsync(AccessToken);
        }

        settings.SaveSecrets();
        return true;
    }

    private async Task<string> FetchRecoveryPublicKeyAsync(string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{CoreBaseUrl}/api/recovery/public-key?appSlug={AppSlug}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using HttpResponseMessage res = await http.SendAsync(req);
        await ThrowIfFailedAsync(res, "Couldn't fetch this account's recovery key.");

        JsonElement doc = await res.Content.ReadFromJsonAsync<JsonElement>();
        return doc.GetProperty("publicKeyBase64").GetString()!;
    }

    /// Borrows the account's recovery key. Needs a fresh interactive token, so this requires
    /// AccessToken to be non-null, i.e. called after SignInInteractivelyAsync in the same session.
    public async Task<RecoveryGrant> GetRecoveryGrantAsync(CancellationToken ct = default)
    {
        if (AccessToken == null)
        {
            throw new InvalidOperationException("A fresh interactive login is required for a recovery grant.");
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{CoreBaseUrl}/api/recovery/grant?appSlug={AppSlug}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using HttpResponseMessage res = await http.SendAsync(req, ct);
        await ThrowIfFailedAsync(res, "Couldn't borrow this account's recovery key.", ct);

        return (await res.Content.ReadFromJsonAsync<RecoveryGrant>(ct))!;
    }

    // Reads Core's structured {error, code} body (ApiErrors) rather than a bare
    // EnsureSuccessStatusCode, so callers can act on `code`. Overrides the message with a
    // plain-English phrase for "mfa_required", where signing in again is the fix.
    private static async Task ThrowIfFailedAsync(HttpResponseMessage res, string fallback, CancellationToken ct = default)
    {
        if (res.IsSuccessStatusCode)
        {
            return;
        }

        (string message, string? code) = await ApiErrors.ReadAsync(res, ct);
        if (code == "mfa_required")
        {
            message = "Your sign-in needs to be confirmed again before this computer can use encrypted tabs. Sign out and sign back in.";
        }

        throw new EvvibexApiException(res.StatusCode, $"{fallback} {message}", code);
    }

    private async Task<OAuthTokenResponse> ExchangeCodeAsync(string code)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = ClientId,
            ["code"] = code,
            ["redirect_uri"] = RedirectUri
        });

        using HttpResponseMessage res = await http.PostAsync($"{CoreBaseUrl}/oauth/token", form);
        await ThrowIfFailedAsync(res, "Couldn't complete sign-in.");
        return (await res.Content.ReadFromJsonAsync<OAuthTokenResponse>())!;
    }

    // POST /api/host-keys. The plaintext token is only in this one response, so the caller
    // persists it in SettingsService.Secrets.
    private async Task<string> CreateHostKeyAsync(string accessToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{CoreBaseUrl}/api/host-keys")
        {
            Content = JsonContent.Create(new CreateHostKeyRequest(AppSlug, Environment.MachineName))
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using HttpResponseMessage res = await http.SendAsync(req);
        await ThrowIfFailedAsync(res, "Couldn't register this computer with your account.");
        CreateHostKeyResponse body = (await res.Content.ReadFromJsonAsync<CreateHostKeyResponse>())!;
        return body.PlainToken;
    }
}
