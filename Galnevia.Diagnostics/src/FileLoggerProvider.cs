/*
 * Provides loggers that append one line per entry to a per-day file, roll to numbered part files
 * when a file reaches the byte cap, and delete the least recently written files beyond a count.
 * Each logger from CreateLogger forwards to the provider's Write, which formats the line outside
 * the lock, then under one shared lock picks or opens the right file through OpenFor, writes and
 * flushes. The open writer, its day and its part number are shared by all loggers of one provider.
 * An I/O failure drops that line and discards the writer so the next entry reopens a file, and
 * after Dispose lines are ignored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Microsoft.Extensions.Logging;

namespace Galnevia.Diagnostics;

/// <summary>A tiny dependency-free file logger: one line per entry, one file per day (numbered further parts once a
/// file reaches the size cap), keeping the newest files up to a count.</summary>
/// <remarks>
/// Deliberately plain rather than pulling in a logging library for a single sink.
/// </remarks>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly string _directory;
    private readonly string _prefix;
    private readonly TimeProvider _clock;
    private readonly long _maxFileBytes;
    private readonly int _maxFiles;
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private DateOnly _day;
    /// <summary>
    /// Part index within _day; 0 is the unnumbered file.
    /// </summary>
    private int _part;
    private bool _disposed;

    public FileLoggerProvider(string directory, string prefix, TimeProvider? clock = null, long maxFileBytes = 10 * 1024 * 1024, int maxFiles = 14)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(prefix);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFileBytes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFiles, 1);
        _directory = directory;
        _prefix = prefix;
        _clock = clock ?? TimeProvider.System;
        _maxFileBytes = maxFileBytes;
        _maxFiles = maxFiles;
    }

    public ILogger CreateLogger(string categoryName)
    {
        var dot = categoryName.LastIndexOf('.');
        // Keeps only the text after the last dot, e.g. "Galnevia.Diagnostics.ReportSender" logs as
        // "ReportSender"; a name with no dot or ending in a dot is kept whole.
        return new FileLogger(this, dot >= 0 && dot < categoryName.Length - 1 ? categoryName[(dot + 1)..] : categoryName);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Later Write calls see _disposed under the same lock and drop their line instead of
            // reopening a file.
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception, LogLineContext context)
    {
        // Local time sets both the timestamp and the file's day, so files roll over at local
        // midnight.
        var now = _clock.GetLocalNow();
        var line = new StringBuilder(message.Length + 64)
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(LevelName(level)).Append(' ').Append(category).Append(": ")
            // A prefix position keeps the message's own start — where most log lines carry their leading tag.
            .Append(context.ToPrefix()).Append(message.ReplaceLineEndings(" "));
        if (exception is not null)
        {
            // The exception's full text follows on its own lines; only the message itself is
            // flattened.
            line.AppendLine().Append(exception);
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                // Flushed on every line, so each line has reached the file before Write returns.
                var writer = OpenFor(DateOnly.FromDateTime(now.DateTime));
                writer.WriteLine(line);
                writer.Flush();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // A logger must never take the host down; losing a line is the acceptable degradation.
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    private StreamWriter OpenFor(DateOnly day)
    {
        // The cap is checked before a write, so a file can end over it by its last line.
        if (_writer is not null && day == _day && _writer.BaseStream.Length < _maxFileBytes)
        {
            return _writer;
        }

        _writer?.Dispose();
        _writer = null;

        // Validate parent existence first. Directory.CreateDirectory(_directory) would create arbitrarily deep missing parents.
        var parent = Path.GetDirectoryName(Path.GetFullPath(_directory));
        if (parent is not null && !Directory.Exists(parent))
            throw new DirectoryNotFoundException($"'{parent}' does not exist.");
        // Only the final directory level is created here.
        Directory.CreateDirectory(_directory);

        // A new day restarts numbering; on the same day _part is kept, so rolling continues from
        // the current part instead of rescanning from 0.
        if (day != _day)
        {
            _day = day;
            _part = 0;
        }

        // A day that already wrote past the size cap continues in a numbered file rather than growing without bound.
        string path;
        while (true)
        {
            // If prefix-<day>.log and prefix-<day>.1.log are both at the cap, the loop settles on
            // prefix-<day>.2.log; an existing part still under the cap is appended to.
            path = Path.Combine(_directory, FileName(day, _part));
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < _maxFileBytes)
            {
                break;
            }

            _part++;
        }

        // Other processes may read the log while it is written, and delete it.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
        _writer = new StreamWriter(stream, Utf8);
        // Pruning runs only when a file is opened, not on every line.
        Prune();
        return _writer;
    }

    /// <summary>
    /// Part 0 has no number, e.g. prefix-yyyyMMdd.log, then prefix-yyyyMMdd.1.log, .2.log and so
    /// on.
    /// </summary>
    private string FileName(DateOnly day, int part) =>
        part == 0
            ? $"{_prefix}-{day:yyyyMMdd}.log"
            : string.Create(CultureInfo.InvariantCulture, $"{_prefix}-{day:yyyyMMdd}.{part}.log");

    private void Prune()
    {
        // The pattern matches every part of every day for this prefix, and files are ranked by
        // last write time, not by name.
        var files = new DirectoryInfo(_directory).GetFiles(_prefix + "-*.log");
        if (files.Length <= _maxFiles)
        {
            return;
        }

        Array.Sort(files, static (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        // Deletes the surplus oldest first, e.g. 16 files with a limit of 14 removes the two least
        // recently written.
        foreach (var stale in files.AsSpan(0, files.Length - _maxFiles))
        {
            try
            {
                stale.Delete();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Something still has it open (another process); it goes next sweep.
            }
        }
    }

    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "---",
    };

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is written; this logger filters nothing else.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(logLevel, category, formatter(state, exception), exception, ContextOf(state));
            }
        }

        /// <summary>What this line's prefix must say: the <c>SessionId</c>/<c>DeviceId</c> values carried in the
        /// log entry's own state.</summary>
        private static LogLineContext ContextOf<TState>(TState state)
        {
            string? session = null;
            string? device = null;
            // Structured state exposes its named values as key/value pairs; a SessionId value or a
            // string goes through LogLineContext, while other types reach Session or Device as
            // null.
            if (state is System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>> properties)
            {
                foreach (var (key, value) in properties)
                {
                    switch (key)
                    {
                        case "SessionId":
                            session = LogLineContext.Session(value is SessionId id ? id.ToString() : value as string);
                            break;
                        case "DeviceId":
                            device = LogLineContext.Device(value as string);
                            break;
                    }
                }
            }

            return new LogLineContext(session, device);
        }
    }
}
