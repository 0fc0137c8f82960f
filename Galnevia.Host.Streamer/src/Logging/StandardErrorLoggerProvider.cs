/*
 * Gives each category its own logger that writes one line to the standard error per entry. The
 * line holds the local time, the level, the category and the formatted message. When there is an
 * exception, its full text follows on the lines after. Each line is also handed, with its level, to
 * whoever listens to Printed (the streamer's supervisor link, so the service logs it too).
 */
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Logging;

// Writes warnings and worse to the standard error, formatted in place.
internal sealed class StandardErrorLoggerProvider : ILoggerProvider
{
    /// <summary>Raised with the level and the text of every line printed, before it is written.</summary>
    public event Action<string, string>? Printed;

    public ILogger CreateLogger(string categoryName) => new ErrorLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class ErrorLogger : ILogger
    {
        private readonly StandardErrorLoggerProvider _owner;
        private readonly string _category;

        public ErrorLogger(StandardErrorLoggerProvider owner, string category) => (_owner, _category) = (owner, category);

        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// This Warning floor holds whatever minimum the factory was built with. Entries below
        /// Warning never print even if the factory passes them on.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            try
            {
                // A line reads, for example, "14:03:07.125 Warning Galnevia.Host: message", with
                // milliseconds after the dot.
                var line = $"{DateTime.Now:HH:mm:ss.fff} {logLevel} {_category}: {formatter(state, exception)}";
                _owner.Printed?.Invoke(logLevel.ToString(), line);
                Console.Error.WriteLine(line);
                if (exception != null)
                {
                    // The exception's text includes its type, message and stack trace, so one
                    // entry can take many lines.
                    Console.Error.WriteLine(exception);
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
                // The error stream is gone. The caller could not act on that either.
            }
        }
    }
}
