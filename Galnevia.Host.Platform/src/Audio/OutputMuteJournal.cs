/*
 * Persists the list of muted-endpoint records as a versioned JSON file, and every public operation
 * runs under one lock as a read-modify-write cycle. TryAdd and TryRemove first load the current
 * entries through TryReadLocked and build a new list. They then pass it to WriteLocked, which
 * replaces the file through a flushed temporary copy, or deletes it when the list is empty. A
 * missing file reads as empty. An unparseable or wrong-version file is renamed with a ".bad"
 * suffix and also reads as empty, while an I/O failure on read makes the mutating calls return
 * without writing. Each read or write sets or clears _problem, so Problem describes only the
 * latest operation.
 */
using System.Text.Json;
using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// The mutes applied against playback endpoints, kept on disk across runs so that a
/// process that ends before putting a setting back leaves a record a later run can act on.
/// </summary>
/// <remarks>
/// <para>
/// Durability is the whole point, so a write is not a WriteAllText: it goes to a sibling
/// temporary file, is flushed to disk, and is then moved into place. A crash therefore
/// finds either the previous journal or the new one, never a half-written file.
/// </para>
/// <para>
/// <see cref="Read"/> treats a file it cannot parse as empty rather than as an error: the
/// unreadable file is moved aside and the problem is recorded in <see cref="Problem"/>.
/// </para>
/// </remarks>
public sealed class OutputMuteJournal
{
    /// <summary>
    /// The file name the configured directory is joined with.
    /// </summary>
    public const string FileName = "output-mute.json";

    /// <summary>The only format this code reads. A different one is treated as unreadable.</summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// The most entries kept. When more are added, the oldest are dropped.
    /// </summary>
    internal const int MaxEntries = 64;

    /// <summary>
    /// The same options are used to serialize and deserialize, so the camel-case property names
    /// written are exactly the names read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Guards both the file and _problem, but only for calls made through this instance; a second
    /// instance on the same path takes a different lock.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Why the last read or write reported trouble. Cleared by the next successful operation.
    /// </summary>
    private string? _problem;

    /// <summary>
    /// A journal at <paramref name="path"/>; its directory is created at the first write.
    /// </summary>
    /// <exception cref="ArgumentException">The path is null or empty.</exception>
    public OutputMuteJournal(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Resolved once, at construction, so a later change of working directory does not move the
        // journal.
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>
    /// The journal in the configured data directory, under <see cref="FileName"/>.
    /// </summary>
    public static OutputMuteJournal InDirectory(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        return new OutputMuteJournal(System.IO.Path.Combine(dataDirectory, FileName));
    }

    /// <summary>Where it lives, absolute.</summary>
    public string Path { get; }

    /// <summary>
    /// Why the last operation reported trouble, or <c>null</c> when there has been none
    /// since. Read under the same lock as every other member.
    /// </summary>
    public string? Problem
    {
        get { lock (_gate) { return _problem; } }
    }

    /// <summary>
    /// Every recorded mute, oldest first.
    /// </summary>
    /// <remarks>
    /// Never throws: an unreadable, missing or malformed file is an empty list, and any
    /// trouble is left in <see cref="Problem"/>.
    /// </remarks>
    public IReadOnlyList<MutedEndpointRecord> Read()
    {
        lock (_gate)
        {
            // The success flag is not needed here, because entries is empty on every failure path
            // and Problem tells the cases apart.
            TryReadLocked(out var entries);
            return entries;
        }
    }

    /// <summary>
    /// Records one applied mute and returns once it is on disk.
    /// </summary>
    /// <remarks>
    /// A record for the same endpoint that was already present is replaced. <c>false</c>
    /// means nothing was written.
    /// </remarks>
    public bool TryAdd(MutedEndpointRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        lock (_gate)
        {
            // A file that exists but cannot be read stops the add, because writing now would
            // replace records that could not be seen.
            if (!TryReadLocked(out var current))
            {
                return false;
            }

            // Removing any existing record for the id and then appending means a replaced record
            // moves to the end and counts as newest when trimming. Ids are compared ordinally, so
            // ids that differ only in case are separate records.
            var kept = current.Where(e => !string.Equals(e.EndpointId, record.EndpointId, StringComparison.Ordinal)).ToList();
            kept.Add(record);
            if (kept.Count > MaxEntries)
            {
                // Example: 64 stored entries plus the new one gives 65, so RemoveRange(0, 1) drops
                // the single oldest entry at index 0.
                kept.RemoveRange(0, kept.Count - MaxEntries);
            }

            return WriteLocked(kept);
        }
    }

    /// <summary>
    /// Forgets one endpoint's record.
    /// </summary>
    /// <remarks>
    /// Returns <c>false</c> when the record could not be removed; <c>true</c> when it was
    /// removed or was not there to begin with.
    /// </remarks>
    public bool TryRemove(string endpointId)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);

        lock (_gate)
        {
            if (!TryReadLocked(out var current))
            {
                return false;
            }

            var kept = current.Where(e => !string.Equals(e.EndpointId, endpointId, StringComparison.Ordinal)).ToList();
            // When nothing matched, the short-circuit skips the write and reports success.
            // Removing the last entry leaves an empty list, which WriteLocked turns into deleting
            // the file.
            return kept.Count == current.Count || WriteLocked(kept);
        }
    }

    /// <summary>
    /// The file's entries, or an empty list with the problem recorded. Never throws;
    /// <c>false</c> only when the file exists but could not be read.
    /// </summary>
    private bool TryReadLocked(out List<MutedEndpointRecord> entries)
    {
        string? text;
        try
        {
            // A missing file is the ordinary empty state, since WriteLocked deletes the file
            // rather than writing an empty list.
            if (!File.Exists(Path))
            {
                _problem = null;
                entries = [];
                return true;
            }

            text = File.ReadAllText(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _problem = $"The mute journal '{Path}' cannot be read: {ex.Message}";
            entries = [];
            return false;
        }

        try
        {
            var file = JsonSerializer.Deserialize<JournalFile>(text, Json);
            // A null document, another version, a missing list, or any null or id-less entry is
            // routed through the same JsonException path as a syntax error, so each is moved aside
            // in the same way.
            if (file is null || file.Version != FormatVersion || file.Muted is null || file.Muted.Any(IsUnusable))
            {
                throw new JsonException($"Not a mute journal of version {FormatVersion}.");
            }

            _problem = null;
            // Copies into a new list, so callers can modify the result without touching the
            // deserialized object.
            entries = [.. file.Muted];
            return true;
        }
        catch (JsonException ex)
        {
            // Keeping the evidence and starting clean is better than refusing to start.
            var moveFailure = MoveAside();
            // Returns true even though entries were lost, so TryAdd and TryRemove go on and write
            // a fresh file at the now-vacant path.
            _problem = $"The mute journal '{Path}' is not valid ({ex.Message}); " +
                       (moveFailure is null ? "it was moved aside" : $"it could not be moved aside ({moveFailure})") +
                       " and its entries are lost";
            entries = [];
            return true;
        }
    }

    /// <summary>
    /// An item that can only exist through a malformed file.
    /// </summary>
    private static bool IsUnusable(MutedEndpointRecord record) =>
        record is null || string.IsNullOrEmpty(record.EndpointId);

    /// <summary>
    /// Sets the unreadable file aside so the next write does not silently replace it.
    /// </summary>
    private string? MoveAside()
    {
        try
        {
            // With overwrite set, an earlier ".bad" file is replaced, so only the most recent
            // unreadable copy is kept.
            File.Move(Path, Path + ".bad", overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the unreadable copy is acceptable; failing over it is not.
            return ex.Message;
        }
    }

    /// <summary>
    /// Writes through a temporary file that is moved into place at the end, so a crash
    /// mid-write leaves the previous journal intact rather than a file nothing can parse.
    /// </summary>
    /// <remarks>
    /// Empty lists delete the file instead of writing an empty one.
    /// </remarks>
    private bool WriteLocked(List<MutedEndpointRecord> entries)
    {
        // A fixed sibling name in the journal's own directory, so the final move never leaves that
        // directory.
        var temporary = Path + ".tmp";
        try
        {
            if (entries.Count == 0)
            {
                // The journal is removed rather than written empty; TryReadLocked reads the absent
                // file back as an empty list.
                File.Delete(Path);
                _problem = null;
                return true;
            }

            // The directory is created here rather than in the constructor, so constructing a
            // journal touches nothing on disk.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);

            var bytes = JsonSerializer.SerializeToUtf8Bytes(new JournalFile { Version = FormatVersion, Muted = entries }, Json);

            // FileMode.Create truncates any temporary left over from an earlier failed write, and
            // FileShare.None keeps other openers out while it is written.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);

                // A flush that only reaches the OS cache would not survive a power cut.
                stream.Flush(flushToDisk: true);
            }

            // The journal is replaced only after the temporary file has been flushed and closed by
            // the using block.
            File.Move(temporary, Path, overwrite: true);
            _problem = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // On failure the journal at Path is left as it was before this call, apart from a
            // failed delete in the empty-list case.
            _problem = $"The mute journal '{Path}' cannot be written: {ex.Message}";
            TryDelete(temporary);
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing depends on a temporary file being gone; the next write reuses the name.
        }
    }

    /// <summary>The on-disk shape. Kept separate so the format version has one obvious home.</summary>
    private sealed class JournalFile
    {
        public int Version { get; set; }

        public List<MutedEndpointRecord> Muted { get; set; } = [];
    }
}
