/*
 * Builds loggers that check one shared minimum level and then pass each entry to one logger per
 * provider. The set of providers is fixed when the factory is built. CreateLogger asks every
 * provider, in array order, for a logger of the same category. Disposing the factory disposes
 * every provider, so loggers made earlier are left writing through disposed providers.
 */
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Logging;

internal sealed class ProviderLoggerFactory : ILoggerFactory
{
    private readonly ILoggerProvider[] _providers;
    private readonly LogLevel _minimum;

    public ProviderLoggerFactory(LogLevel minimum, params ILoggerProvider[] providers)
    {
        _minimum = minimum;
        // The array is stored as passed and is not copied, so a caller that changes its own array
        // afterwards changes which providers later loggers use.
        _providers = providers;
    }

    public ILogger CreateLogger(string categoryName)
    {
        var loggers = new ILogger[_providers.Length];
        for (var index = 0; index < loggers.Length; index++)
        {
            loggers[index] = _providers[index].CreateLogger(categoryName);
        }

        return new FanOutLogger(loggers, _minimum);
    }

    public void AddProvider(ILoggerProvider provider)
    {
        // Adding a provider always throws NotSupportedException, because loggers already handed
        // out could not gain it.
        throw new NotSupportedException("The providers are fixed.");
    }

    public void Dispose()
    {
        foreach (var provider in _providers)
        {
            provider.Dispose();
        }
    }

    private sealed class FanOutLogger : ILogger
    {
        private readonly ILogger[] _loggers;
        private readonly LogLevel _minimum;

        public FanOutLogger(ILogger[] loggers, LogLevel minimum)
        {
            _loggers = loggers;
            _minimum = minimum;
        }

        /// <summary>
        /// No scope is kept, and every call returns null, so scope data never reaches the
        /// providers.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// LogLevel.None has the highest value, so without the second test it would pass any
        /// minimum. For example, with a minimum of Warning, None would still count as enabled.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _minimum && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The level is checked once for all providers. Each provider's logger may still filter
            // the entry again, as the standard-error logger does for anything below Warning.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            foreach (var logger in _loggers)
            {
                logger.Log(logLevel, eventId, state, exception, formatter);
            }
        }
    }
}
