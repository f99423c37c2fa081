using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Evvibex.Host.Services;

/// Connects the way RFC 8305 describes: the resolved addresses, IPv6 and IPv4 taking turns, are
/// tried a short stagger apart and the first to connect wins, so a dead IPv6 route costs a
/// quarter second instead of a whole connect timeout.
public static class HappyEyeballs
{
    private static readonly TimeSpan Stagger = TimeSpan.FromMilliseconds(250);

    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        ConnectCallback = (context, ct) => ConnectAsync(context.DnsEndPoint, ct),
    };

    private static async ValueTask<Stream> ConnectAsync(DnsEndPoint endPoint, CancellationToken ct)
    {
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(endPoint.Host, ct);
        using var losers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pending = new List<Task<Socket>>();
        var errors = new List<Exception>();
        using IEnumerator<IPAddress> next = Interleave(addresses).GetEnumerator();
        bool more = next.MoveNext();
        while (more || pending.Count > 0)
        {
            if (more)
            {
                pending.Add(ConnectOneAsync(next.Current, endPoint.Port, losers.Token));
                more = next.MoveNext();
            }
            // The next address starts after the stagger, or as soon as an attempt fails.
            Task settled = Task.WhenAny(pending);
            await (more ? Task.WhenAny(settled, Task.Delay(Stagger, ct)) : settled);
            foreach (Task<Socket> done in pending.Where(t => t.IsCompleted).ToList())
            {
                pending.Remove(done);
                if (done.IsCompletedSuccessfully)
                {
                    losers.Cancel();
                    // An attempt that connected in the same instant is closed, not leaked.
                    pending.ForEach(p => p.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion));
                    return new NetworkStream(done.Result, ownsSocket: true);
                }
                errors.Add(done.Exception!.InnerException!);
            }
        }
        ct.ThrowIfCancellationRequested();
        throw errors[^1];
    }

    private static async Task<Socket> ConnectOneAsync(IPAddress address, int port, CancellationToken ct)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, port, ct);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static IEnumerable<IPAddress> Interleave(IPAddress[] addresses)
    {
        var v6 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
        var v4 = addresses.Where(a => a.AddressFamily != AddressFamily.InterNetworkV6).ToList();
        for (int i = 0; i < Math.Max(v6.Count, v4.Count); i++)
        {
            if (i < v6.Count)
            {
                yield return v6[i];
            }
            if (i < v4.Count)
            {
                yield return v4[i];
            }
        }
    }
}
