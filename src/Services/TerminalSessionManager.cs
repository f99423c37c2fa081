using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Porta.Pty;
using Evvibex.Host.Models;

namespace Evvibex.Host.Services;

/// Owns every terminal: a shell under a pseudo-terminal per tab, its output handed to the tab
/// and to the hub, and input from the tab, its broadcast group or the hub written back in.
public sealed class TerminalSessionManager : IDisposable
{
    private const int InitialCols = 120;
    private const int InitialRows = 30;

    private readonly EvvibexHubClient _hub;
    private readonly IUiDispatcher _ui;
    private readonly ILogger<TerminalSessionManager> _logger;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, (EvvibexTab Tab, IPtyConnection Pty)> _sessions = new();

    public TerminalSessionManager(EvvibexHubClient hub, IUiDispatcher ui, ILogger<TerminalSessionManager> logger)
    {
        _hub = hub;
        _ui = ui;
        _logger = logger;
        // Remote input goes to that session alone; broadcast is for what is typed here.
        _hub.InputReceived += (sessionId, data) => WriteTo(sessionId, data);
    }

    public BroadcastGroup Broadcast { get; } = new();

    /// The open tabs.
    public IReadOnlyList<EvvibexTab> Tabs
    {
        get
        {
            lock (_gate)
            {
                return _sessions.Values.Select(s => s.Tab).ToList();
            }
        }
    }

    /// What a tab's shell printed; raised on the UI thread.
    public event Action<EvvibexTab, string>? Output;

    /// A tab's session ended, closed here or by its shell exiting; raised on the UI thread.
    public event Action<EvvibexTab>? TabClosed;

    /// A command finished in a tab out of view, and the notification rules said to tell.
    public event Action<EvvibexTab>? CommandFinished;

    /// Connects the hub; a failure throws so startup shows the retry window.
    public Task InitializeAsync(CancellationToken ct) => _hub.ConnectAsync(ct);

    /// Sessions the server still holds as active are from an earlier run of this host: their
    /// shells are gone, so they are ended.
    public async Task ReapStaleActiveSessionsAsync(CancellationToken ct)
    {
        foreach (Guid sessionId in await _hub.ListActiveSessionsAsync(ct))
        {
            bool live;
            lock (_gate)
            {
                live = _sessions.ContainsKey(sessionId);
            }
            if (!live)
            {
                _logger.LogInformation("Sessions: ending stale session {SessionId} from an earlier run.", sessionId);
                await _hub.EndSessionAsync(sessionId, ct);
            }
        }
    }

    public async Task<EvvibexTab> StartAsync(string title, ShellDefinition shell, string? workingDirectory, string? startupCommand, CancellationToken ct = default)
    {
        var tab = new EvvibexTab(title, shell, workingDirectory, startupCommand);
        IPtyConnection pty = await PtyProvider.SpawnAsync(new PtyOptions
        {
            Name = title,
            App = shell.Executable,
            CommandLine = shell.Arguments ?? [],
            Cwd = workingDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Cols = InitialCols,
            Rows = InitialRows,
            Environment = new Dictionary<string, string>(),
        }, ct);
        tab.ShellPid = pty.Pid;
        lock (_gate)
        {
            _sessions[tab.Id] = (tab, pty);
        }
        pty.ProcessExited += (_, _) => _ui.Post(() => End(tab));
        _hub.SessionStarted(tab.Id, title);
        _ = Task.Run(() => PumpOutputAsync(tab, pty));
        if (startupCommand != null)
        {
            WriteTo(tab.Id, startupCommand + "\r");
        }
        _logger.LogInformation("Sessions: started {Shell} (pid {Pid}) for tab {TabId}.", shell.Id, pty.Pid, tab.Id);
        return tab;
    }

    /// Input typed in a tab: to its shell, and to the rest of its broadcast group.
    public void Write(Guid tabId, string data)
    {
        // The group as it was when typed: an "exit" can end this tab, and its group membership,
        // before the copies are written.
        IReadOnlyList<Guid> targets = Broadcast.TargetsFor(tabId);
        WriteTo(tabId, data);
        foreach (Guid target in targets)
        {
            WriteTo(target, data);
        }
    }

    public void Resize(Guid tabId, int cols, int rows)
    {
        if (Find(tabId) is { } pty)
        {
            pty.Resize(cols, rows);
        }
    }

    /// Ends the tab's shell and its session.
    public void Close(EvvibexTab tab)
    {
        if (Find(tab.Id) is { } pty)
        {
            pty.Kill();
        }
        End(tab);
    }

    internal void ReportCommandFinished(EvvibexTab tab) => CommandFinished?.Invoke(tab);

    public void Dispose()
    {
        foreach (EvvibexTab tab in Tabs)
        {
            Close(tab);
        }
    }

    private IPtyConnection? Find(Guid tabId)
    {
        lock (_gate)
        {
            return _sessions.TryGetValue(tabId, out var session) ? session.Pty : null;
        }
    }

    private void WriteTo(Guid tabId, string data)
    {
        if (Find(tabId) is not { } pty)
        {
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        // One writer at a time per shell, so input from the tab and from the hub never interleave.
        lock (pty)
        {
            pty.WriterStream.Write(bytes, 0, bytes.Length);
            pty.WriterStream.Flush();
        }
    }

    private async Task PumpOutputAsync(EvvibexTab tab, IPtyConnection pty)
    {
        // One decoder for the whole stream: a character split across two reads stays whole.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        byte[] buffer = new byte[16 * 1024];
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            int read;
            while ((read = await pty.ReaderStream.ReadAsync(buffer)) > 0)
            {
                string text = new(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                _hub.SessionOutput(tab.Id, text);
                _ui.Post(() => Output?.Invoke(tab, text));
            }
        }
        catch (IOException)
        {
            // The pseudo-terminal closes under the reader when the shell exits.
        }
        catch (ObjectDisposedException)
        {
        }
        _ui.Post(() => End(tab));
    }

    private void End(EvvibexTab tab)
    {
        IPtyConnection pty;
        lock (_gate)
        {
            if (!_sessions.Remove(tab.Id, out var session))
            {
                return;
            }
            pty = session.Pty;
        }
        Broadcast.Remove(tab.Id);
        _hub.SessionEnded(tab.Id);
        pty.Dispose();
        _logger.LogInformation("Sessions: tab {TabId} ended.", tab.Id);
        TabClosed?.Invoke(tab);
    }
}
