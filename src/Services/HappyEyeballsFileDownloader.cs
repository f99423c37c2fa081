using System.Net.Http;

namespace Evvibex.Host.Services;

/// Downloads update assets over <see cref="HappyEyeballs"/>-tuned sockets instead of Velopack's
/// bare <c>new HttpClient()</c>, so a stale AAAA record can't hand us a dead IPv6 egress for a
/// large download. All the parsing/cancellation behaviour is the inherited HttpClient base's;
/// only the client's construction changes.
public sealed class HappyEyeballsFileDownloader : Velopack.Sources.HttpClientFileDownloader
{
    protected override HttpClient CreateHttpClient(IDictionary<string, string>? headers, double timeout)
    {
        var client = new HttpClient(HappyEyeballs.CreateHandler(), disposeHandler: true);
        client.DefaultRequestHeaders.UserAgent.Add(UserAgent);
        if (headers != null) foreach (var header in headers) client.DefaultRequestHeaders.Add(header.Key, header.Value);
        client.Timeout = TimeSpan.FromMinutes(timeout);
        return client;
    }
}
