using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evvibex.Host.Services;

public static class FileLoggerExtensions
{
    /// One log file a day in <paramref name="logDir"/>, so a bug report can carry the day's file.
    public static ILoggingBuilder AddEvvibexFileLogger(this ILoggingBuilder builder, string logDir)
    {
        builder.Services.AddSingleton<ILoggerProvider>(new FileLoggerProvider(logDir));
        return builder;
    }
}

public sealed class FileLoggerProvider(string logDir) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    // Appends under one lock, so lines from different threads never interleave.
    private void Write(string line)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, $"evvibex-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            string line = $"{DateTime.Now:HH:mm:ss.fff} [{logLevel}] {category}: {formatter(state, exception)}";
            provider.Write(exception == null ? line : line + Environment.NewLine + exception);
        }
    }
}
