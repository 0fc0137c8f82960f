/*
 * Provides loggers that format each enabled entry into one line and store it in a fixed-size ring
 * shared by all categories. Add formats outside the lock, stores the line under it, then raises
 * FailureLogged for warnings and worse. Snapshot copies the ring oldest first under the same lock
 * and scrubs the copy afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Galnevia.Diagnostics;

/// <summary>
/// The last lines of a process's own log, kept in memory in a bounded ring, so
/// a report can carry them without any log file to write or archive.
///
/// Lines are scrubbed when they are read out through <see cref="Snapshot"/>.
///
/// As a logger provider it is added to the process's logging and disposes of
/// nothing.
/// </summary>
public sealed class RecentLogBuffer : ILoggerProvider
{
    /// <summary>
    /// Ring storage; _next is the slot written next, and _count is how many slots hold lines,
    /// capped at the capacity.
    /// </summary>
    private readonly string[] _lines;
    private readonly LogLevel _minimum;
    private readonly TimeProvider _clock;
    private int _next;
    private int _count;
    private readonly object _gate = new();

    public RecentLogBuffer(int capacity = 500, LogLevel minimum = LogLevel.Information, TimeProvider? clock = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _lines = new string[capacity];
        _minimum = minimum;
        _clock = clock ?? TimeProvider.System;
    }

    public int Capacity => _lines.Length;

    /// <summary>
    /// Raised for every kept line of warning level or worse, with the level and
    /// the short category. An exception from a handler is swallowed.
    /// </summary>
    public event Action<LogLevel, string>? FailureLogged;

    /// <summary>
    /// Each logger holds only its short category and this buffer, so all of them write into one
    /// ring.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this, ShortCategory(categoryName));

    public IReadOnlyList<string> Snapshot()
    {
        string[] copy;
        lock (_gate)
        {
            copy = new string[_count];
            // Example: capacity 5, full, _next 2 gives start 2, so slots 2, 3, 4, 0, 1 are copied
            // oldest to newest. Before the ring wraps, _next equals _count and start is 0.
            var start = (_next - _count + _lines.Length) % _lines.Length;
            for (var i = 0; i < _count; i++) copy[i] = _lines[(start + i) % _lines.Length];
        }
        // Scrubbing after the lock is released keeps loggers from waiting on it.
        for (var i = 0; i < copy.Length; i++) copy[i] = Scrub.Text(copy[i]);
        return copy;
    }

    public void Dispose() { }

    /// <summary>The class of a logger's category, without the namespace.</summary>
    public static string ShortCategory(string categoryName)
    {
        var dot = categoryName.LastIndexOf('.');
        // "App.Net.Hub" gives "Hub"; a name with no dot or ending in a dot is returned unchanged.
        return dot < 0 || dot == categoryName.Length - 1 ? categoryName : categoryName[(dot + 1)..];
    }

    private void Add(LogLevel level, string category, string message, Exception? exception)
    {
        // Each line holds the local time to the millisecond, a three-letter level, the category
        // and the message, with its line breaks turned into spaces.
        var sb = new StringBuilder(Math.Min(MaxLineLength, message.Length + 64))
            .Append(_clock.GetLocalNow().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(' ')
            .Append(LevelName(level)).Append(' ')
            .Append(category).Append(": ")
            .Append(message.ReplaceLineEndings(" "));
        // The exception's full text follows, with its line breaks turned into " | ", so the cut
        // below usually drops its tail.
        if (exception is not null) sb.Append(" | ").Append(exception.ToString().ReplaceLineEndings(" | "));
        // Stack traces make lines long; they are cut.
        if (sb.Length > MaxLineLength) sb.Length = MaxLineLength;
        var line = sb.ToString();
        lock (_gate)
        {
            _lines[_next] = line;
            _next = (_next + 1) % _lines.Length;
            // Once the ring is full, the oldest line is overwritten and _count stays at capacity.
            if (_count < _lines.Length) _count++;
        }
        if (level >= LogLevel.Warning)
        {
            // Raised after the lock is released, on the thread that logged.
            try { FailureLogged?.Invoke(level, category); }
            // Being told of a failure must never become one.
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    internal static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "---"
    };

    /// <summary>
    /// The longest line kept; longer ones are cut.
    /// </summary>
    public const int MaxLineLength = 2000;

    private sealed class Logger(RecentLogBuffer owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// LogLevel.None is never kept, even when the minimum is None.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= owner._minimum && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Add(logLevel, category, formatter(state, exception), exception);
        }
    }
}
