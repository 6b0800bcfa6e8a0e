using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Writes log lines to Logs/agent-YYYYMMDD.log through ProductLogPaths, where the Tray's diagnostics
/// read them. Levels are filtered by the Logging section like every other provider.
/// </summary>
internal sealed class ProductLogProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ProductLogger(categoryName[(categoryName.LastIndexOf('.') + 1)..]);

    public void Dispose() { }

    private sealed class ProductLogger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            ProductLogPaths.Append("agent", $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{logLevel}] {category}: {formatter(state, exception)}{(exception is null ? "" : Environment.NewLine + exception)}");
        }
    }
}
