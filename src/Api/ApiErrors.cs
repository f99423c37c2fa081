using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Evvibex.Host.Api;

/// Thrown for an error status; Code is the server's machine-readable reason, when it gave one.
public sealed class EvvibexApiException(HttpStatusCode statusCode, string message, string? code) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string? Code { get; } = code;
}

public static class ApiErrors
{
    /// Reads the servers' {error, code} body; anything else falls back to the status line.
    public static async Task<(string Message, string? Code)> ReadAsync(HttpResponseMessage res, CancellationToken ct = default)
    {
        string fallback = $"({(int)res.StatusCode} {res.ReasonPhrase})";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            JsonElement root = doc.RootElement;
            string? message = root.TryGetProperty("error", out JsonElement error) ? error.GetString() : null;
            string? code = root.TryGetProperty("code", out JsonElement c) ? c.GetString() : null;
            return (message ?? fallback, code);
        }
        catch (JsonException)
        {
            return (fallback, null);
        }
    }
}
