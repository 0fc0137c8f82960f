/*
 * Packs whole files into one zip archive for a report: the logs of a folder, a status file, a few
 * dumps. FilesOf lists the files of a folder, newest first, each under a name in the archive.
 * Create takes entries within one byte budget, entries marked Priority first and then the rest in
 * the order given; one that does not fit, or cannot be opened, is left out and named in the
 * result. Text goes in line by line through Scrub.Text, while a file holding a zero byte (a dump)
 * goes in as it is. Every archive ends with about.json, the zone and offset of this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// <summary>One file to carry in a log archive, under <paramref name="Name"/>.</summary>
/// <param name="Path">The file on disk.</param>
/// <param name="Name">Its name in the archive, folders separated by '/'.</param>
/// <param name="Priority">Taken before the other entries, so the budget never leaves it out for older logs.</param>
public sealed record LogArchiveEntry(string Path, string Name, bool Priority = false);

/// <summary>What went into a log archive: the entry names, the size of the finished archive, and the files left out.</summary>
public sealed record LogArchiveResult(IReadOnlyList<string> Files, long Bytes, IReadOnlyList<string> LeftOut);

/// <summary>Puts whole files into a zip archive, within a budget of raw bytes.</summary>
public static class LogArchive
{
    /// <summary>The budget of raw bytes when the caller gives none.</summary>
    public const long DefaultMaxBytes = 32L * 1024 * 1024;

    /// <summary>How much of a file is looked at to tell a binary file from text.</summary>
    private const int SniffBytes = 8 * 1024;

    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// The files of <paramref name="directory"/> matching <paramref name="pattern"/>, newest first, each named
    /// <paramref name="baseline"/>/relative path. A missing or unreadable folder gives none.
    /// </summary>
    public static IEnumerable<LogArchiveEntry> FilesOf(string directory, string pattern, string baseline, bool recursive = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(pattern);
        FileInfo[] files;
        try
        {
            var folder = new DirectoryInfo(directory);
            files = folder.Exists
                ? folder.GetFiles(pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        // "logs" and logs/2024/a.log give "logs/2024/a.log"; an empty baseline puts the file at the root.
        var prefix = baseline.Length == 0 ? string.Empty : baseline.TrimEnd('/') + "/";
        return files
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new LogArchiveEntry(f.FullName, prefix + Path.GetRelativePath(directory, f.FullName).Replace('\\', '/')))
            .ToList();
    }

    /// <summary>
    /// Creates or replaces <paramref name="archivePath"/> with the entries that fit in <paramref name="maxBytes"/>.
    /// </summary>
    public static LogArchiveResult Create(string archivePath, IEnumerable<LogArchiveEntry> entries, long maxBytes = DefaultMaxBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(archivePath);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);

        var included = new List<string>();
        var leftOut = new List<string>();
        var budget = maxBytes;
        using (var stream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false))
        {
            // OrderBy is stable, so within each group the caller's order holds.
            foreach (var entry in entries.OrderBy(e => e.Priority ? 0 : 1))
            {
                FileStream source;
                // The writer of a log keeps it open, so read, write and delete are all shared.
                try { source = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { leftOut.Add(entry.Name); continue; }

                using (source)
                {
                    // One that does not fit is skipped, not the end: a smaller one after it may still fit.
                    if (source.Length > budget)
                    {
                        leftOut.Add(entry.Name);
                        continue;
                    }

                    budget -= source.Length;
                    using var target = archive.CreateEntry(entry.Name, CompressionLevel.Optimal).Open();
                    if (IsBinary(source))
                    {
                        source.CopyTo(target);
                    }
                    else
                    {
                        using var reader = new StreamReader(source, Utf8);
                        using var writer = new StreamWriter(target, Utf8);
                        while (reader.ReadLine() is { } line) writer.WriteLine(Scrub.Text(line));
                    }
                    included.Add(entry.Name);
                }
            }
            WriteAbout(archive);
        }

        // The size is that of the finished compressed file, read after the streams are closed.
        return new LogArchiveResult(included, new FileInfo(archivePath).Length, leftOut);
    }

    /// <summary>Adds <see cref="LogArchiveAbout.EntryName"/>: the zone and offset of this machine, so a reader can show the archive's times as they were here.</summary>
    public static void WriteAbout(ZipArchive archive, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(archive);
        using var about = archive.CreateEntry(LogArchiveAbout.EntryName, CompressionLevel.Optimal).Open();
        about.Write(LogArchiveAbout.OfThisPc(clock).ToJson());
    }

    /// <summary>
    /// A zero byte in the first bytes marks a binary file such as a dump, which no line scrubbing may touch. The
    /// stream is put back at its start.
    /// </summary>
    private static bool IsBinary(FileStream source)
    {
        var head = new byte[(int)Math.Min(SniffBytes, source.Length)];
        source.ReadExactly(head);
        source.Position = 0;
        return Array.IndexOf(head, (byte)0) >= 0;
    }
}
