/*
 * Describes one outbox report by three paths and reads its status and size from disk on every
 * access, with nothing cached. Missing files and IO or access errors yield null or zero instead of
 * exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// <summary>
/// One undelivered report: the envelope on disk, its attachment next to
/// it, and the marker that says the other side took it. The name is the
/// envelope's file name without its extension.
/// </summary>
public sealed record OutboxItem(string EnvelopePath, string? AttachmentPath, string SentMarkerPath)
{
    public string Name => Path.GetFileNameWithoutExtension(EnvelopePath);

    /// <summary>The other side's own id for it, read from the marker, or null
    /// until it is taken.</summary>
    public string? AcceptedId
    {
        get
        {
            // An empty or whitespace-only marker counts as not taken.
            try { return File.Exists(SentMarkerPath) ? File.ReadAllText(SentMarkerPath).Trim() is { Length: > 0 } id ? id : null : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    public long Bytes
    {
        get
        {
            try
            {
                long total = new FileInfo(EnvelopePath).Length;
                // A missing attachment adds nothing; a missing envelope throws
                // FileNotFoundException, an IOException, so the total is 0.
                if (AttachmentPath is not null && File.Exists(AttachmentPath)) total += new FileInfo(AttachmentPath).Length;
                return total;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        }
    }
}
