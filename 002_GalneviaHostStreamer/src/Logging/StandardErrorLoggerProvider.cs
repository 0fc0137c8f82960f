/*
 * Gives each category its own logger that writes one line to the standard error per entry. The
 * line holds the local time, the level, the category and the formatted message. When there is an
 * exception, its full text follows on the lines after.
 */
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Logging;

// Writes warnings and worse to the standard error, formatted in place.
internal sealed class StandardErrorLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ErrorLogger(categoryName);

    public void Dispose()
    {
    }

    private sealed class ErrorLogger : ILogger
    {
        private readonly string _category;

        public ErrorLogger(string category) => _category = category;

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
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {logLevel} {_category}: {formatter(state, exception)}");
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
