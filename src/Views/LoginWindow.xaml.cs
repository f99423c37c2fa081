/*
 * Runs an OAuth authorization-code sign-in inside an embedded WebView2 and hands the resulting
 * code to the caller through the AuthorizationCode task. Once the window loads, it builds the
 * authorize URL with a random state value and navigates to it. Each navigation is watched until
 * one starts with the redirect URI; that one is cancelled, parsed and checked against the state
 * before the task completes. Setup failures complete the task with the exception, and closing the
 * window completes it with null if nothing has set it first.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;

using Microsoft.Web.WebView2.Core;

using Evvibex.Host.Native;

namespace Evvibex.Host.Views;

public partial class LoginWindow : Window
{
    private readonly string _cybeliaCoreBaseUrl;
    private readonly string _clientId;
    private readonly string _redirectUri;
    /// <summary>
    /// Sixteen random bytes, hex-encoded, give a 32-character state value per window that the
    /// redirect must echo back.
    /// </summary>
    private readonly string _state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Completes at most once; the TrySet calls let the redirect handler, the load failure path and
    /// OnClosed all reach it without throwing.
    /// </summary>
    private readonly TaskCompletionSource<string?> _codeTcs = new();

    public LoginWindow(string cybeliaCoreBaseUrl, string clientId, string redirectUri)
    {
        InitializeComponent();
        DwmMica.ApplyDarkTitleBar(this);
        _cybeliaCoreBaseUrl = cybeliaCoreBaseUrl;
        _clientId = clientId;
        _redirectUri = redirectUri;
        Loaded += LoginWindow_Loaded;
    }

    /// <summary>Completes with the authorization `code`, or null if the user closed without finishing.</summary>
    public Task<string?> AuthorizationCode => _codeTcs.Task;

    private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null first argument selects the installed WebView2 runtime; the temp-folder path
            // is used as the user data folder for this login browser.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "EvvibexLoginWebView"));
            await webView.EnsureCoreWebView2Async(env);
            // Attached before Navigate so the redirect navigation cannot be missed.
            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;

            var scope = Uri.EscapeDataString("openid profile email");
            var redirectEncoded = Uri.EscapeDataString(_redirectUri);
            var authorizeUrl = $"{_cybeliaCoreBaseUrl}/oauth/authorize" +
                $"?client_id={_clientId}" +
                $"&redirect_uri={redirectEncoded}" +
                $"&response_type=code" +
                $"&scope={scope}" +
                $"&state={_state}" +
                $"&embedded=1";

            webView.CoreWebView2.Navigate(authorizeUrl);
        }
        catch (Exception ex)
        {
            _codeTcs.TrySetException(ex);
            Close();
        }
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!e.Uri.StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase))
            return;

        // Cancelling stops the WebView from actually loading the redirect target.
        e.Cancel = true;

        var query = ParseQuery(new Uri(e.Uri).Query);
        // Missing keys leave these variables null.
        query.TryGetValue("error", out var error);
        query.TryGetValue("code", out var code);
        query.TryGetValue("state", out var returnedState);

        // Validate state origin: reject codes that didn't come back with a matching state.
        if (error is not null || (code is not null && returnedState != _state))
            _codeTcs.TrySetResult(null);
        else
            _codeTcs.TrySetResult(code);

        // Invoke makes Close run on the window's UI thread.
        Dispatcher.Invoke(Close);
    }

    protected override void OnClosed(EventArgs e)
    {
        // If the redirect already set a result, this does nothing; otherwise a closed window
        // yields null.
        _codeTcs.TrySetResult(null); // user closed without completing — treat as a cancelled/failed attempt
        base.OnClosed(e);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>();
        // Example: "?a=1&b=x%20y&c" gives a="1" and b="x y". "c" has no '=' and is dropped, and a
        // repeated key keeps its last value. Splitting into at most two parts keeps any '=' that
        // appears inside a value.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2)
                result[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1]);
        }
        return result;
    }
}
