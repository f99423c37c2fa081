namespace Evvibex.Host.Services;

/// Runs the interactive part of OAuth sign-in; null when the user gave up.
public interface IAuthorizationCodeSource
{
    Task<string?> GetCodeAsync(string coreBaseUrl, string clientId, string redirectUri);
}
