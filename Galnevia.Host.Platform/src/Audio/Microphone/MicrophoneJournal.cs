/*
 * Keeps a JSON file of enabled-endpoint and default-device records for one path. It reads and
 * rewrites that file only under a lock shared by every instance in the process that resolves to
 * the same full path. Read returns the current state, or an empty one on failure. TryUpdate reads
 * the state, applies the caller's change, and writes only when the lists differ, trimmed to the
 * last MaxEntries of each. A missing file is an empty journal, and an empty journal deletes the
 * file. Damaged content is moved to a .bad file, unreadable files are left untouched, and every
 * failure lands in Problem instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The microphone endpoints and defaults this host reconfigured, and what each of them was before.
/// </summary>
/// <remarks>
/// The journal is kept between launches, so that a host that was stopped before it could restore
/// what it changed finds these records when it starts again.
/// </remarks>
public sealed class MicrophoneJournal
{
    /// <summary>The file the journal is written to, under the host's data directory.</summary>
    public const string FileName = "microphone-endpoints.json";

    /// <summary>
    /// The document's version. A file that says anything else is not ours, and is moved aside with a
    /// problem attached.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// How many records of each kind are kept.
    /// </summary>
    internal const int MaxEntries = 16;

    /// <summary>
    /// Camel-case names with indentation; the same options read and write the file, so property
    /// names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    // One lock for every journal in the process that serves the same file, whichever object the
    // caller holds.
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lock object taken from Gates; every read or write of the file and of _problem happens
    /// inside it.
    /// </summary>
    private readonly object _gate;

    /// <summary>
    /// Set by each read or write attempt: cleared on success and replaced with a message on
    /// failure.
    /// </summary>
    private string? _problem;

    /// <summary>
    /// Creates the journal that lives at <paramref name="path"/>.
    /// </summary>
    /// <remarks>Nothing is read or created until it is asked for.</remarks>
    public MicrophoneJournal(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Normalised to a full path so that relative and absolute spellings of one file key the
        // same gate.
        Path = System.IO.Path.GetFullPath(path);
        // Gates compares case-insensitively, so 'X.JSON' and 'x.json' share a lock; entries are
        // only ever added, never removed.
        _gate = Gates.GetOrAdd(Path, static _ => new object());
    }

    /// <summary>Creates the journal for a service whose data lives in <paramref name="dataDirectory"/>.</summary>
    public static MicrophoneJournal InDirectory(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);

        return new MicrophoneJournal(System.IO.Path.Combine(dataDirectory, FileName));
    }

    /// <summary>The file the journal lives in.</summary>
    public string Path { get; }

    /// <summary>
    /// Why the journal could not be read or saved the last time it was asked, or <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// A failure is reported here rather than thrown.
    /// </remarks>
    public string? Problem
    {
        get { lock (_gate) return _problem; }
    }

    /// <summary>
    /// The journal's current state, or an empty one if it cannot be read.
    /// </summary>
    public MicrophoneJournalState Read()
    {
        lock (_gate)
        {
            TryReadLocked(out var state);
            return state;
        }
    }

    /// <summary>
    /// Gives the journal's current state to <paramref name="change"/>, and saves whatever it
    /// returns under the journal's lock.
    /// </summary>
    public bool TryUpdate(Func<MicrophoneJournalState, MicrophoneJournalState> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        lock (_gate)
        {
            // TryReadLocked returns false only when an existing file cannot be read from disk;
            // damaged JSON has already been moved aside and comes back as an empty state with
            // true, so the change then starts from nothing.
            if (!TryReadLocked(out var now)) return false;              // A file that cannot be read is not overwritten.

            var next = change(now);

            // Compared element by element with default equality, before trimming; when both lists
            // match, nothing is written and the earlier Problem is kept.
            if (next.Enabled.SequenceEqual(now.Enabled)
                && next.Defaults.SequenceEqual(now.Defaults))
            {
                return true;                                            // Nothing to write down.
            }

            // Trim runs just before writing: with 20 enabled records, TakeLast(16) keeps the 5th
            // through the 20th and drops the first four.
            return WriteLocked(Trim(next));
        }
    }

    // Keeps only the most recent records of each kind.
    private static MicrophoneJournalState Trim(MicrophoneJournalState state) => new(
        [.. state.Enabled.TakeLast(MaxEntries)],
        [.. state.Defaults.TakeLast(MaxEntries)]);

    // Reads the document, under the journal's lock.
    //
    // A file that does not exist is an empty journal. One that exists and cannot be read becomes a
    // Problem, and the result is false: such a file is not written back over.
    private bool TryReadLocked(out MicrophoneJournalState state)
    {
        string json;

        try
        {
            // A missing file also clears any earlier Problem.
            if (!File.Exists(Path)) { _problem = null; state = MicrophoneJournalState.Empty; return true; }

            json = File.ReadAllText(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _problem = $"The microphone journal '{Path}' cannot be read: {ex.Message}";
            state = MicrophoneJournalState.Empty;
            return false;
        }

        try
        {
            // Syntax or type errors from Deserialize and the checks below all end in the same
            // JsonException handler.
            var file = JsonSerializer.Deserialize<JournalFile>(json, Json);

            // A missing list is taken as an empty one, and every record in one that is there has to
            // be usable. A single record without an endpoint or a role is damage rather than an
            // empty entry.
            if (file is null
                || file.Version != FormatVersion
                || file.Enabled is null
                || file.Defaults is null
                || file.Enabled.Any(IsUnusable)
                || file.Defaults.Any(IsUnusable))
            {
                throw new JsonException($"Not a microphone journal of version {FormatVersion}.");
            }

            _problem = null;
            state = new MicrophoneJournalState([.. file.Enabled], [.. file.Defaults]);
            return true;
        }
        catch (JsonException ex)
        {
            // It is moved aside rather than overwritten.
            var moveFailure = MoveAside();

            _problem = $"The microphone journal '{Path}' is not valid ({ex.Message}); " +
                       (moveFailure is null ? "it was moved aside" : $"it could not be moved aside ({moveFailure})") +
                       " and its entries are lost";
            state = MicrophoneJournalState.Empty;
            // The read still reports success, with an empty state, so a following update may write
            // a fresh file.
            return true;
        }
    }

    private static bool IsUnusable(EnabledEndpointRecord? record) =>
        record is null || string.IsNullOrEmpty(record.EndpointId);

    private static bool IsUnusable(DefaultDeviceRecord? record) =>
        record is null || string.IsNullOrEmpty(record.Role) || string.IsNullOrEmpty(record.OurId);

    private string? MoveAside()
    {
        try
        {
            // Overwrites an earlier .bad file, so only the latest damaged copy is kept.
            File.Move(Path, Path + ".bad", overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The reason is returned for the caller to report; the damaged file can stay where it is.
            return ex.Message;
        }
    }

    // The journal is replaced whole, through a temporary file, so a crash cannot leave it truncated.
    private bool WriteLocked(MicrophoneJournalState state)
    {
        // A fixed name beside the journal; writers in this process are serialised by the gate.
        var temporaryPath = Path + ".tmp";

        try
        {
            // File.Delete does not throw when the file is already gone, so clearing an absent
            // journal succeeds.
            if (state.IsEmpty)
            {
                // An empty journal is no file at all.
                File.Delete(Path);

                _problem = null;
                return true;
            }

            var directory = System.IO.Path.GetDirectoryName(Path);
            // Created on first write, since the constructor touches nothing on disk.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var file = new JournalFile
            {
                Version = FormatVersion,
                Enabled = state.Enabled.ToList(),
                Defaults = state.Defaults.ToList(),
            };

            var json = JsonSerializer.SerializeToUtf8Bytes(file, Json);

            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(json);
                // flushToDisk pushes the bytes past the OS cache before the rename, so the file
                // swapped in is complete.
                stream.Flush(flushToDisk: true);
            }

            // The rename replaces the old journal in one step; until it runs, the previous file
            // stays intact.
            File.Move(temporaryPath, Path, overwrite: true);

            _problem = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _problem = $"The microphone journal '{Path}' cannot be written: {ex.Message}";

            // Only the temporary file is removed; the existing journal is left as it was.
            TryDelete(temporaryPath);
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // The document as it is written to the file.
    private sealed class JournalFile
    {
        /// <summary>
        /// Checked against FormatVersion on every read.
        /// </summary>
        public int Version { get; set; }
        public List<EnabledEndpointRecord> Enabled { get; set; } = [];
        public List<DefaultDeviceRecord> Defaults { get; set; } = [];
    }
}
