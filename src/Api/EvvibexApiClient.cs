using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Evvibex.Host.Services;

namespace Evvibex.Host.Api;

/// The Evvibex server's REST API, authenticated as this computer with its Host Key.
public class EvvibexApiClient(HttpClient http, IConfiguration config, SettingsService settings)
{
    private string BaseUrl => config["Evvibex:ApiBaseUrl"]!;

    public async Task<IReadOnlyList<SavedCommandDto>> ListSavedCommandsAsync(CancellationToken ct = default) =>
        (await SendAsync<List<SavedCommandDto>>(HttpMethod.Get, "/api/saved-commands", null, ct))!;

    public Task<SavedCommandDto?> CreateSavedCommandAsync(string label, string commandText, CancellationToken ct = default) =>
        SendAsync<SavedCommandDto>(HttpMethod.Post, "/api/saved-commands", new SavedCommandRequest(label, commandText), ct);

    public Task<SavedCommandDto?> UpdateSavedCommandAsync(Guid id, string label, string commandText, CancellationToken ct = default) =>
        SendAsync<SavedCommandDto>(HttpMethod.Put, $"/api/saved-commands/{id}", new SavedCommandRequest(label, commandText), ct);

    public Task DeleteSavedCommandAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Delete, $"/api/saved-commands/{id}", null, ct);

    public async Task<DeviceListResponse> ListDevicesAsync(CancellationToken ct = default) =>
        (await SendAsync<DeviceListResponse>(HttpMethod.Get, "/api/devices", null, ct))!;

    public Task RevokeHostDeviceAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Delete, $"/api/devices/{id}", null, ct);

    // Every error status becomes an EvvibexApiException, which is what the windows catch.
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Secrets.HostKeyToken);
        if (body != null)
        {
            req.Content = JsonContent.Create(body);
        }

        using HttpResponseMessage res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            (string message, string? code) = await ApiErrors.ReadAsync(res, ct);
            throw new EvvibexApiException(res.StatusCode, message, code);
        }

        return res.Content.Headers.ContentLength == 0 ? default : await res.Content.ReadFromJsonAsync<T>(ct);
    }
}
