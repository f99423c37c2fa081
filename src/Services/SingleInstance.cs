using System.Threading;
using System.Windows;

namespace Evvibex.Host.Services;

public static class SingleInstance
{
    private const string MutexName = "Local\\Evvibex.Host.SingleInstance";
    private const string ActivateEventName = "Local\\Evvibex.Host.Activate";
    private static Mutex? _mutex;

    /// Returns true if this is the only running Evvibex.Host - a launcher started twice (or a stuck
    /// shortcut) should bring the already-running window forward instead of opening a second
    /// window and second session.
    public static bool TryAcquire(Action onActivateRequested)
    {
        _mutex = new Mutex(initiallyOwned: true, MutexName, out bool isFirstInstance);
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);

        if (!isFirstInstance)
        {
            activate.Set();
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        var listener = new Thread(() =>
        {
            while (true)
            {
                activate.WaitOne();
                Application.Current?.Dispatcher.BeginInvoke(onActivateRequested);
            }
        })
        {
            IsBackground = true,
            Name = "Evvibex single-instance activation",
        };
        listener.Start();

        return true;
    }
}
