using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Evvibex.Host.Api;

namespace Evvibex.Host.Services;

/// Keeps trying the startup connection: the host can come up before Evvibex does.
public static class StartupRetry
{
    private static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);

    /// Runs the attempt until it succeeds, doubling the wait between tries up to MaxWait; only
    /// cancelling <paramref name="ct"/> ends it early (with OperationCanceledException).
    public static async Task RunAsync(
        Func<CancellationToken, Task> attempt,
        Action<Exception, int, TimeSpan> onRetry,
        CancellationToken ct)
    {
        TimeSpan wait = FirstWait;
        for (int n = 1; ; n++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await attempt(ct);
                return;
            }
            catch (Exception ex)
            {
                // A failure that lands after Quit ends the retries like the quit itself.
                ct.ThrowIfCancellationRequested();
                onRetry(ex, n, wait);
            }
            await Task.Delay(wait, ct);
            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, MaxWait.Ticks));
        }
    }

    /// One plain sentence for the retry window.
    public static string Describe(Exception ex) => StatusOf(ex) switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            => "Evvibex refused this computer's key. If it was removed from your account, sign out and sign in again.",
        { } status when (int)status >= 500
            => "Evvibex is having trouble right now (server error). It will be tried again.",
        null when ex is HttpRequestException or SocketException or TimeoutException
            => "Evvibex can't be reached. Check this computer's internet connection.",
        _ => "Evvibex couldn't be reached: " + ex.Message,
    };

    private static HttpStatusCode? StatusOf(Exception ex) => ex switch
    {
        EvvibexApiException api => api.StatusCode,
        HttpRequestException http => http.StatusCode,
        _ => null,
    };
}
