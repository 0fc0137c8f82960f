/*
 * Reads the last lines of a log and finds the newest log in a folder, returning empty or null
 * instead of throwing on missing files or IO and access errors. Read seeks to a window near the
 * end, drops a possibly cut first line, keeps the requested number of lines and passes each
 * through Scrub.Text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galnevia.Diagnostics;

public static class LogTail
{
    /// <summary>
    /// The last lines of a log, scrubbed. Reads only from about lines times
    /// four hundred bytes from the end — a log can be megabytes — and shares read,
    /// write and delete, because the log's writer holds the file open.
    /// </summary>
    public static IReadOnlyList<string> Read(string? path, int lines)
    {
        if (path is null || !File.Exists(path)) return [];
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Example: 50 lines asks for the last 20000 bytes, or the whole file when it is
            // shorter; the long literal keeps the product from overflowing int.
            var start = Math.Min(stream.Length, lines * 400L);
            stream.Position = stream.Length - start;
            using var reader = new StreamReader(stream);
            var all = new List<string>();
            while (reader.ReadLine() is { } line) all.Add(line);
            // The first line may have been cut off in the middle.
            if (start < stream.Length && all.Count > 0) all.RemoveAt(0);
            // Keeps the last lines entries, still in file order.
            return all.Skip(Math.Max(0, all.Count - lines)).Select(Scrub.Text).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The newest file of a pattern in a folder, or null.</summary>
    public static string? Newest(string folder, string pattern)
    {
        try
        {
            var info = new DirectoryInfo(folder);
            // Null when the folder is missing or no file matches.
            return info.Exists ? info.GetFiles(pattern).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
