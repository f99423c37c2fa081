using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Evvibex.Host.Services;

/// The live connection to the Evvibex server, authenticated with this computer's Host Key:
/// session output goes out through it and input typed on other devices comes back in.
public sealed class EvvibexHubClient : IAsyncDisposable
{
    private readonly SettingsService _settings;
    private readonly IUiDispatcher _ui;
    private readonly ILogger<EvvibexHubClient> _logger;
    private readonly HubConnection _connection;

    public EvvibexHubClient(IConfiguration config, SettingsService settings, IUiDispatcher ui, ILogger<EvvibexHubClient> logger)
    {
        _settings = settings;
        _ui = ui;
        _logger = logger;
        _connection = new HubConnectionBuilder()
            .WithUrl(config["Evvibex:HubUrl"]!, o => o.AccessTokenProvider = () => Task.FromResult(_settings.Secrets.HostKeyToken))
            .WithAutomaticReconnect()
            .Build();
        _connection.On<Guid, string>("Input", (sessionId, data) => InputReceived?.Invoke(sessionId, data));
        _connection.Reconnecting += _ => ChangedAsync();
        _connection.Closed += _ => ChangedAsync();
        // A reconnect is a new connection to the server, so this computer registers again.
        _connection.Reconnected += async _ =>
        {
            await RegisterAsync(CancellationToken.None);
            await ChangedAsync();
        };
    }

    /// This computer's id on the server, from its answer to the connect.
    public Guid? DeviceId { get; private set; }

    public HubConnectionState State => _connection.State;

    /// Raised on the UI thread whenever State changes.
    public event Action? StateChanged;

    /// Input typed into one of this host's sessions elsewhere; raised on a pool thread.
    public event Action<Guid, string>? InputReceived;

    /// Throws when the server can't be reached or refuses the Host Key, so the caller can retry.
    public async Task ConnectAsync(CancellationToken ct)
    {
        if (_connection.State == HubConnectionState.Disconnected)
        {
            await _connection.StartAsync(ct);
        }
        await RegisterAsync(ct);
        await ChangedAsync();
    }

    public Task<Guid[]> ListActiveSessionsAsync(CancellationToken ct) =>
        _connection.InvokeAsync<Guid[]>("ListActiveSessions", ct);

    public Task EndSessionAsync(Guid sessionId, CancellationToken ct) =>
        _connection.InvokeAsync("EndSession", sessionId, ct);

    public void SessionStarted(Guid sessionId, string title) => Send("SessionStarted", sessionId, title);

    public void SessionOutput(Guid sessionId, string data) => Send("SessionOutput", sessionId, data);

    public void SessionEnded(Guid sessionId) => Send("SessionEnded", sessionId);

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    private async Task RegisterAsync(CancellationToken ct)
    {
        DeviceId = await _connection.InvokeAsync<Guid>("RegisterHost", Environment.MachineName, "Windows", ct);
    }

    private Task ChangedAsync()
    {
        _ui.Post(() => StateChanged?.Invoke());
        return Task.CompletedTask;
    }

    // Sessions run on while the server is away; what they print meanwhile isn't sent.
    private void Send(string method, params object[] args)
    {
        if (_connection.State != HubConnectionState.Connected)
        {
            return;
        }
        _connection.SendCoreAsync(method, args).ContinueWith(
            t => _logger.LogWarning(t.Exception, "Hub: {Method} was not sent.", method),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
