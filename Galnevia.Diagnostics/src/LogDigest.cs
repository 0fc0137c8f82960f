/*
 * Provides loggers that count warnings and errors of the last hour and group them by what they
 * say. Each entry at Warning or above is reduced to its template (Template masks every word that
 * holds a digit, so the same message with other numbers, ids or times is one group) and counted in
 * the slot of its minute. Sixty slots make the hour: a slot older than that is reset when its
 * minute comes round again and is skipped when read. Warnings, Errors and Top read the live slots
 * under the same lock; Top scrubs the templates it hands out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Galnevia.Protocol.Reports;
using Microsoft.Extensions.Logging;

namespace Galnevia.Diagnostics;

/// <summary>
/// The warnings and errors of the last hour, grouped: the same text repeated collapses into one
/// <see cref="LogDigestEntry"/> with a count, rather than crowding everything else out of a report.
///
/// As a logger provider it is added to the process's logging and disposes of nothing.
/// </summary>
public sealed partial class LogDigest : ILoggerProvider
{
    /// <summary>How far back the counts and groups reach.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    /// <summary>
    /// One slot per minute of the window; the groups of one minute are capped, beyond which an
    /// entry still counts as a warning or error but forms no new group.
    /// </summary>
    private const int Slots = 60;
    private const int MaxGroupsPerSlot = 200;

    private readonly Slot[] _slots = Enumerable.Range(0, Slots).Select(_ => new Slot()).ToArray();
    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    public LogDigest(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Warnings logged in the last hour.</summary>
    public int Warnings
    {
        get { lock (_gate) return Live(Minute()).Sum(s => s.Warnings); }
    }

    /// <summary>Errors and critical entries logged in the last hour.</summary>
    public int Errors
    {
        get { lock (_gate) return Live(Minute()).Sum(s => s.Errors); }
    }

    /// <summary>The <paramref name="count"/> groups of the last hour seen most often, the most recent first among equals.</summary>
    public IReadOnlyList<LogDigestEntry> Top(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        List<(Key Key, int Count, DateTimeOffset Last)> groups;
        lock (_gate)
        {
            groups = Live(Minute())
                .SelectMany(s => s.Groups)
                .GroupBy(g => g.Key)
                .Select(g => (g.Key, g.Sum(x => x.Value.Count), g.Max(x => x.Value.Last)))
                .ToList();
        }
        // Scrubbed on the way out, as the recent-log ring does: a digest leaves the installation in a report.
        return groups
            .OrderByDescending(g => g.Count).ThenByDescending(g => g.Last)
            .Take(count)
            .Select(g => new LogDigestEntry(g.Key.Level.ToString(), g.Key.Category, Scrub.Text(g.Key.Template), g.Count, g.Last))
            .ToList();
    }

    /// <summary>
    /// The shape of a message without its values: every word holding a digit becomes "#", so "exited with code
    /// 3221225477 after 12.5 s" gives "exited with code # after # s".
    /// </summary>
    public static string Template(string message) =>
        string.IsNullOrEmpty(message) ? string.Empty : ValueWord().Replace(message.ReplaceLineEndings(" "), "#");

    public ILogger CreateLogger(string categoryName) => new Logger(this, RecentLogBuffer.ShortCategory(categoryName));

    public void Dispose() { }

    private void Add(LogLevel level, string category, string message)
    {
        var now = _clock.GetUtcNow();
        var key = new Key(level, category, Template(message));
        lock (_gate)
        {
            var minute = Minute(now);
            var slot = _slots[(int)(minute % Slots)];
            // The slot last held the same minute an hour or more ago: it starts over.
            if (slot.Minute != minute)
            {
                slot.Minute = minute;
                slot.Warnings = 0;
                slot.Errors = 0;
                slot.Groups.Clear();
            }

            if (level == LogLevel.Warning) slot.Warnings++;
            else slot.Errors++;

            if (slot.Groups.TryGetValue(key, out var group))
                slot.Groups[key] = (group.Count + 1, now);
            else if (slot.Groups.Count < MaxGroupsPerSlot)
                slot.Groups[key] = (1, now);
        }
    }

    private long Minute() => Minute(_clock.GetUtcNow());

    private static long Minute(DateTimeOffset at) => at.ToUnixTimeSeconds() / 60;

    /// <summary>The slots of the last sixty minutes, this one included; the caller holds _gate.</summary>
    private IEnumerable<Slot> Live(long minute) => _slots.Where(s => s.Minute > minute - Slots && s.Minute <= minute);

    [GeneratedRegex(@"[\w.:\-]*\d[\w.:\-]*", RegexOptions.CultureInvariant)]
    private static partial Regex ValueWord();

    private readonly record struct Key(LogLevel Level, string Category, string Template);

    private sealed class Slot
    {
        /// <summary>Starts below any real minute, so an unused slot is never live.</summary>
        public long Minute = long.MinValue;
        public int Warnings;
        public int Errors;
        public readonly Dictionary<Key, (int Count, DateTimeOffset Last)> Groups = new();
    }

    private sealed class Logger(LogDigest owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>Only warnings and worse are digested.</summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Add(logLevel, category, formatter(state, exception));
        }
    }
}
