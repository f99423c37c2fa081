/*
 * Gets an OAuth authorization code by showing a LoginWindow non-modally and returning its
 * AuthorizationCode task.
 */
using Evvibex.Host.Views;

namespace Evvibex.Host.Services;

public sealed class LoginWindowCodeSource : IAuthorizationCodeSource
{
    public Task<string?> GetCodeAsync(string coreBaseUrl, string clientId, string redirectUri)
    {
        var window = new LoginWindow(coreBaseUrl, clientId, redirectUri);
        window.Show();
        return window.AuthorizationCode;
    }
}
