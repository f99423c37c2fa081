using System.Windows;

namespace Evvibex.Host.Services;

/// Runs a callback on the UI thread: hub and session events arrive on pool threads.
public interface IUiDispatcher
{
    void Post(Action action);
}

public sealed class WpfUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);
}
