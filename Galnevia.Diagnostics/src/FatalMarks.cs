/*
 * Keeps a short text ledger of instants when a fatal child exit was handled, and answers whether a
 * later crash record falls near one of them. Note appends a UTC line and rewrites the file keeping
 * only the last Kept lines; Read parses whatever lines it can; Covering matches a record's time
 * against the marks Read returned. The path comes from DiagnosticsLayout. Note swallows every
 * failure except out-of-memory, and Read returns an empty list on I/O or access errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Galnevia.Diagnostics;

/// <summary>The witness ledger: UTC instants of the handled fatal <em>child</em> exits, kept so a crash sweep can
/// tell a record a witnessed exit already reported from one nothing else did.</summary>
/// <remarks>
/// The ledger is boring on purpose: one UTC <c>yyyy-MM-dd'T'HH:mm:ss.fffZ</c> line per instant, pruned to the newest
/// <see cref="Kept"/> on every write.
/// </remarks>
public static class FatalMarks
{
    /// <summary>The newest this many instants are kept.</summary>
    public const int Kept = 20;

    /// <summary>
    /// K writes the value's offset, which Note always makes zero by converting to UTC first.
    /// </summary>
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fffK";

    /// <summary>Records an instant. Best effort: a failure here loses a witness, never crashes.</summary>
    public static void Note(string stateDirectory, DateTimeOffset at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        try
        {
            var path = DiagnosticsLayout.FatalMarksState(stateDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Blank lines are dropped before counting, so they never take one of the Kept slots.
            var lines = File.Exists(path) ? File.ReadAllLines(path).Where(line => line.Length > 0).ToList() : new List<string>();
            lines.Add(at.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
            if (lines.Count > Kept)
            {
                // Removes from the front, where the earliest-written lines sit: with 20 lines on
                // file, adding one drops the first.
                lines.RemoveRange(0, lines.Count - Kept);
            }

            // The whole file is rewritten rather than appended, which is what applies the pruning.
            File.WriteAllLines(path, lines);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
        }
    }

    /// <summary>Every recorded instant; missing file and unparsable lines both read as "no witness" (the caller's safe side).</summary>
    public static IReadOnlyList<DateTimeOffset> Read(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        try
        {
            var path = DiagnosticsLayout.FatalMarksState(stateDirectory);
            if (!File.Exists(path))
            {
                return Array.Empty<DateTimeOffset>();
            }

            var marks = new List<DateTimeOffset>();
            foreach (var line in File.ReadAllLines(path))
            {
                // AssumeUniversal reads a line without an offset as UTC; lines that don't parse
                // are skipped.
                if (DateTimeOffset.TryParse(line.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var mark))
                {
                    marks.Add(mark);
                }
            }

            return marks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<DateTimeOffset>();
        }
    }

    /// <summary>
    /// The first mark, in the list's order, that the record at <paramref name="at"/> is close enough downstream of,
    /// within <paramref name="tolerance"/> — <c>null</c> when nothing matches.
    /// </summary>
    /// <remarks>
    /// <paramref name="at"/> may come up to five seconds <em>before</em> the mark and up to
    /// <paramref name="tolerance"/> after it.
    /// </remarks>
    public static DateTimeOffset? Covering(IReadOnlyList<DateTimeOffset> marks, DateTimeOffset at, TimeSpan tolerance)
    {
        ArgumentNullException.ThrowIfNull(marks);
        foreach (var mark in marks)
        {
            // With a tolerance of 60 seconds, a mark at 12:00:00 covers records from 11:59:55 to
            // 12:01:00 inclusive; the first such mark in list order wins, not the nearest.
            var gap = at - mark;
            if (gap >= TimeSpan.FromSeconds(-5) && gap <= tolerance)
            {
                return mark;
            }
        }

        return null;
    }
}
