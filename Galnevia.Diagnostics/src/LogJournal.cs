/*
 * Packs log lines written since the last take into a zip archive, one entry per log file, and
 * remembers for each file the byte position reached. TakeNew holds an in-process lock and a lock
 * file beside the marks. It reads the marks and walks the matching files newest first, asking
 * ReadWholeLines for complete lines within one byte budget shared by all files. The chunks are
 * scrubbed line by line into the archive, and the new marks are saved only if the caller accepts
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Galnevia.Diagnostics;

/// <summary>
/// Takes the log lines that arrived since the last take and packs them into an
/// archive. Each log file remembers how many bytes had been taken at its mark,
/// the next take begins there, and at most one take happens at a time. A line
/// that is still being written is never taken.
/// </summary>
public sealed class LogJournal
{
    /// <summary>
    /// Eight mebibytes of raw log bytes per take, counted across all files together.
    /// </summary>
    public const long DefaultMaxBytes = 8L * 1024 * 1024;

    private readonly string _directory;
    private readonly string _pattern;
    private readonly string _marksPath;
    private readonly string _prefix;
    private readonly long _maxBytes;
    /// <summary>
    /// Serialises takes within this process; the lock file from TryOwn does the same across
    /// processes.
    /// </summary>
    private readonly object _gate = new();

    public LogJournal(string directory, string pattern, string marksPath, string folderInArchive = "logs", long maxBytes = DefaultMaxBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(pattern);
        ArgumentException.ThrowIfNullOrEmpty(marksPath);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);
        _directory = directory;
        _pattern = pattern;
        _marksPath = marksPath;
        // An empty name puts entries at the archive root; otherwise trailing slashes are trimmed
        // and exactly one is added, so "logs//" gives "logs/".
        _prefix = folderInArchive.Length == 0 ? string.Empty : folderInArchive.TrimEnd('/') + "/";
        _maxBytes = maxBytes;
    }

    /// <summary>
    /// Returns null when another take holds the lock, the folder cannot be listed, or there is no
    /// whole new line; otherwise it creates or replaces archivePath and returns what went in and
    /// which files were missed.
    /// </summary>
    public LogArchiveResult? TakeNew(string archivePath, Func<LogArchiveResult, bool>? accept = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(archivePath);
        lock (_gate)
        {
            // The lock file lives beside the marks, so their folder must exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_marksPath))!);
            // The lock is released when this stream is disposed at the end of the block, after the
            // marks are written.
            using var ownership = TryOwn();
            if (ownership is null) return null;

            var marks = ReadMarks();
            FileInfo[] files;
            // A missing folder means no files; a listing failure returns before any mark is
            // written.
            try { files = Directory.Exists(_directory) ? new DirectoryInfo(_directory).GetFiles(_pattern) : []; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

            // Newest file first, so the budget goes to the latest lines.
            var next = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var parts = new List<(FileInfo File, long From, byte[] Bytes)>();
            var gone = new List<string>();
            var budget = _maxBytes;
            foreach (var file in files.OrderByDescending(f => f.LastWriteTimeUtc))
            {
                long length;
                try { length = LengthOf(file.FullName); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { next[file.Name] = marks.GetValueOrDefault(file.Name); gone.Add(_prefix + file.Name); continue; }

                // A mark beyond the current length means the file was cut short or replaced, so it
                // is read from the start: mark 5000 on a 1200-byte file gives from 0.
                var from = marks.TryGetValue(file.Name, out var previous) && previous <= length ? previous : 0;
                next[file.Name] = from;
                // Every current file gets an entry in next even when unchanged, because next
                // replaces the whole marks file and files no longer matched drop out of it.
                if (length == from) continue;
                try
                {
                    // Only whole lines are read, so a line still being written
                    // waits for the next take.
                    var (start, chunk) = ReadWholeLines(file.FullName, from, budget);
                    if (chunk is null)
                    {
                        // No budget left: the rest is skipped and reported as lost.
                        if (budget <= 0) { next[file.Name] = length; gone.Add(_prefix + file.Name); }
                        continue;
                    }
                    parts.Add((file, start, chunk));
                    // The mark moves to just after the last line break taken; after a cut, the
                    // skipped bytes before start are never taken.
                    next[file.Name] = start + chunk.Length;
                    budget -= chunk.Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Reported as missing; its mark stays where it was.
                    gone.Add(_prefix + file.Name);
                }
            }

            // Marks are still saved, so resets of shortened files and dropped names persist even
            // though no archive is written.
            if (parts.Count == 0) { WriteMarks(next); return null; }

            var included = new List<string>();
            using (var stream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach (var (file, start, bytes) in parts)
                {
                    var entry = _prefix + file.Name;
                    // Each chunk is decoded as UTF-8 and rewritten line by line through
                    // Scrub.Text, so entries differ from the raw bytes and end lines with the
                    // writer's newline.
                    using var writer = new StreamWriter(archive.CreateEntry(entry, CompressionLevel.Optimal).Open(), Utf8);
                    if (start > 0)
                        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"... (from byte {start} of the file: what came before went earlier or did not fit)"));
                    using var reader = new StringReader(Utf8.GetString(bytes));
                    while (reader.ReadLine() is { } line) writer.WriteLine(Scrub.Text(line));
                    included.Add(entry);
                }
                // Adds its own content to the same archive after the log entries, before the
                // archive is closed.
                LogArchive.WriteAbout(archive);
            }

            // The size is that of the finished compressed file, read after the streams are closed.
            var result = new LogArchiveResult(included, new FileInfo(archivePath).Length, gone);
            // The marks move on only when the caller accepts the archive; a refused
            // archive is taken again next time.
            if (accept?.Invoke(result) ?? true)
                WriteMarks(next);
            return result;
        }
    }

    /// <summary>Only one holder of the lock file takes and writes marks at a time;
    /// null while another one holds it.</summary>
    private FileStream? TryOwn()
    {
        try
        {
            // FileShare.None makes a second open, from this or another process, throw IOException
            // while this stream is open; the lock file itself stays on disk.
            return new FileStream(_marksPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Another take is under way.
            return null;
        }
    }

    private static long LengthOf(string path)
    {
        // The log's writer keeps it open, so read, write and delete are all shared.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return stream.Length;
    }

    /// <summary>
    /// Reads whole lines from position from on, at most budget bytes; when more
    /// has arrived, the newest lines are kept and the first, cut one is dropped.
    /// A last line without a line break is left for the next take. The bytes are
    /// null when no whole line fits.
    /// </summary>
    private static (long From, byte[]? Bytes) ReadWholeLines(string path, long from, long budget)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var length = stream.Length;
        // Nothing new, or no room left.
        if (length <= from || budget <= 0) return (from, null);

        // One byte before a cut start shows whether a line begins right there.
        var start = Math.Max(from, length - budget);
        var partial = start > from;
        var origin = partial ? start - 1 : start;
        var text = new byte[length - origin];
        stream.Position = origin;
        stream.ReadExactly(text);

        var lastNewline = Array.LastIndexOf(text, (byte)'\n');
        var at = 0;
        if (partial) at = text[0] == (byte)'\n' ? 1 : Array.IndexOf(text, (byte)'\n', 1) + 1;
        // No whole line fits: it waits for the next take.
        if (lastNewline < at || (at == 0 && partial)) return (from, null);
        // The position is absolute in the file and the bytes end with the last line break, so
        // position plus length is where the next take begins.
        return (origin + at, text[at..(lastNewline + 1)]);
    }

    private Dictionary<string, long> ReadMarks()
    {
        var marks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(_marksPath)) return marks;
            foreach (var line in File.ReadAllLines(_marksPath))
            {
                var tab = line.LastIndexOf('\t');
                // Each line is a name, a tab and a non-negative integer. The last tab is used, so
                // names holding tabs still parse; signs, spaces or junk make the line be skipped,
                // and a later duplicate name wins.
                if (tab > 0 && long.TryParse(line.AsSpan(tab + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var position))
                    marks[line[..tab]] = position;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // If the file cannot be read the marks are empty, so every file is taken again from its
        // start.
        return marks;
    }

    private void WriteMarks(Dictionary<string, long> marks)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_marksPath))!);
            var temp = _marksPath + ".tmp";
            // Written to a temporary file and then moved over the marks file, which is replaced
            // whole; on failure the old marks remain and the next take repeats lines.
            File.WriteAllLines(temp, marks.Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.Key}\t{m.Value}")), Utf8);
            File.Move(temp, _marksPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static readonly UTF8Encoding Utf8 = new(false);
}
