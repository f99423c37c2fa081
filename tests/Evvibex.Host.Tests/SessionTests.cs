/*
 * Tests the terminal session manager against real shell processes. The constructor subscribes to
 * the manager's Output event and appends each chunk to a per-tab buffer. Shows polls that buffer
 * until the text appears or WaitFor times out. The two tests start tabs, write input, and then
 * check which buffers got the echoed text and which tabs remain.
 */
using System.IO;
using System.Text;
using Evvibex.Host.Models;
using Evvibex.Host.Services;

namespace Evvibex.Host.Tests;

public static class LinuxShell
{
    /// <summary>
    /// Both test classes use this definition as the shell for every tab they start.
    /// </summary>
    public static readonly ShellDefinition Sh = new("sh", "sh", "/bin/sh");
}

/// Sessions under a real pseudo-terminal, with /bin/sh standing in for a Windows shell.
public class SessionTests : IDisposable
{
    private readonly TerminalSessionManager _sessions = Support.Sessions(Support.Settings());
    private readonly Dictionary<Guid, StringBuilder> _output = new();

    public SessionTests()
    {
        // Output can fire on other threads while the test thread reads _output, so both sides lock
        // the dictionary. The first chunk for a tab creates its buffer.
        _sessions.Output += (tab, data) =>
        {
            lock (_output)
            {
                (_output.TryGetValue(tab.Id, out var sb) ? sb : _output[tab.Id] = new()).Append(data);
            }
        };
    }

    private Task Shows(EvvibexTab tab, string text) => Support.WaitFor(() =>
    {
        lock (_output)
        {
            return _output.TryGetValue(tab.Id, out var sb) && sb.ToString().Contains(text);
        }
    }, $"\"{text}\" in {tab.Title}");

    [Fact]
    public async Task ATabRunsItsShellInItsFolderWithTheStartupCommandAndTakesInput()
    {
        // The random eight-character suffix keeps each run's folder distinct; the startup command
        // prints pwd, so the test can check the tab started there.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evvibex-cwd-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        EvvibexTab tab = await _sessions.StartAsync("work", LinuxShell.Sh, dir, "echo started-in-$(pwd)");

        await Shows(tab, "started-in-" + dir);
        // The empty quotes split the word, so the echoed input line never contains "typed". Only
        // the shell's output does, so a match shows the command ran; \r submits the line.
        _sessions.Write(tab.Id, "echo typ''ed\r");
        await Shows(tab, "typed");
        Assert.Equal([tab], _sessions.Tabs);
    }

    [Fact]
    public async Task BroadcastInputReachesTheGroupedTabAndExitEndsTheTab()
    {
        EvvibexTab a = await _sessions.StartAsync("a", LinuxShell.Sh, null, null);
        EvvibexTab b = await _sessions.StartAsync("b", LinuxShell.Sh, null, null);
        EvvibexTab c = await _sessions.StartAsync("c", LinuxShell.Sh, null, null);
        // Only a and b join the broadcast group, which leaves c as the tab that must not see
        // "to-all".
        _sessions.Broadcast.Toggle(a.Id);
        _sessions.Broadcast.Toggle(b.Id);

        _sessions.Write(a.Id, "echo to-''all\r");
        await Shows(a, "to-all");
        await Shows(b, "to-all");
        _sessions.Write(c.Id, "echo c-''done\r");
        await Shows(c, "c-done");
        lock (_output)
        {
            // The lock is needed here because Output may still be appending to the buffers.
            Assert.DoesNotContain("to-all", _output[c.Id].ToString());
        }

        // Grouped, both a and b get the exit, and their ends arrive on two threads at once.
        var closed = new System.Collections.Concurrent.ConcurrentQueue<EvvibexTab>();
        _sessions.TabClosed += closed.Enqueue;
        _sessions.Write(a.Id, "exit\r");
        await Support.WaitFor(() => closed.Contains(a), "tab a to end");
        Assert.DoesNotContain(a, _sessions.Tabs);
        // Ending a tab also takes it out of the broadcast group.
        Assert.False(_sessions.Broadcast.Contains(a.Id));

        await Support.WaitFor(() => closed.Contains(b), "tab b to end");
        // Once both grouped tabs have ended, only c is left.
        Assert.Equal([c], _sessions.Tabs);
        _sessions.Close(c);
        Assert.Empty(_sessions.Tabs);
    }

    public void Dispose() => _sessions.Dispose();
}
