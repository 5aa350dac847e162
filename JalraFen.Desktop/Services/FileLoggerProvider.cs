/*
 * Loggers from this provider hand each enabled message back to it, and it turns the message into
 * one line (local timestamp, level, category, text, then the exception if any) and appends that
 * line to a file named for the local date in a logs folder under the data directory. The folder is
 * created on every write, and a write that fails with an IO or access error is dropped. No file
 * stays open between writes, so Dispose has nothing to release.
 */
using Microsoft.Extensions.Logging;

namespace JalraFen.Desktop.Services;

/// <summary>Writes the log to one file per day under <c>logs</c> in the data directory.</summary>
internal sealed class FileLoggerProvider(string dataDirectory) : ILoggerProvider
{
    /// <summary>
    /// Shared by every logger of this provider, so concurrent appends from several threads neither
    /// interleave nor collide on the same file.
    /// </summary>
    private readonly Lock sync = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        // One timestamp feeds both the line and the file name, so a message logged at 23:59:59
        // goes into that day's file.
        var now = DateTimeOffset.Now;
        var folder = Path.Combine(dataDirectory, "logs");
        // The line is formatted before taking the lock, which keeps the time spent under the lock
        // to the file write alone.
        var line = $"{now:O} [{level}] {category}: {message}{(exception is null ? "" : Environment.NewLine + exception)}{Environment.NewLine}";
        lock (sync)
        {
            // A log that cannot be written must never stop the app.
            try
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, $"jalrafen-{now:yyyyMMdd}.log"), line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None passes, so this logger does no level filtering of its own.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
