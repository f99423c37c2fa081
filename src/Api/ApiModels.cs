using System.Text.Json.Serialization;

namespace Evvibex.Host.Api;

public sealed record SavedCommandDto(Guid Id, string Label, string CommandText);

public sealed record SavedCommandRequest(string Label, string CommandText);

public sealed record HostDeviceDto(Guid Id, string Name, string Platform, DateTime? LastSeenAt, DateTime CreatedAt, bool IsOnline);

public sealed record DeviceListResponse(IReadOnlyList<HostDeviceDto> HostDevices);

public sealed record OAuthTokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken);

public sealed record CreateHostKeyRequest(string AppSlug, string Name);

public sealed record CreateHostKeyResponse(string PlainToken);

/// A short-lived loan of the account's recovery key.
public sealed record RecoveryGrant(string PrivateKeyBase64, DateTime ExpiresAt);
