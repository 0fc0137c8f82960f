/*
 * Turns the supervisor's status into a StatusDocument, writes it as indented JSON and reads it
 * back. Describe stamps the snapshot with the caller's time and the current process id. Write
 * serializes the whole document into a fixed sibling file, then moves it over the destination.
 * TryRead checks that the file exists and is not too large before parsing it. It reports expected
 * failures as an error string and a null result, so callers can show why there is no status. Write
 * and TryRead share one options instance, so the JSON names written are the names read.
 */
using System.Text.Json;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// One observation of the service's supervisor, as written to <see cref="FileName"/> in the service's data directory.
///
/// The file keeps the supervisor's state on disk, refreshed while the service runs, so the last written state remains
/// readable after the process that wrote it has stopped.
/// </summary>
public static class StatusFile
{
    /// <summary>The file's name inside the data directory.</summary>
    public const string FileName = "status.json";

    /// <summary>How often the file is refreshed while the service runs.</summary>
    public static readonly TimeSpan WriteInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long it takes for a file that has stopped being rewritten to be treated as the service's last word rather
    /// than a report. Roughly five write intervals: long enough that a momentarily loaded machine is not declared dead,
    /// short enough that a crashed service is not reported as alive until someone notices.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);

    /// <summary>A bound an ordinary status document is nowhere near: it is a few hundred bytes. It exists so a corrupt
    /// or hostile file cannot make the reader allocate and parse without limit.</summary>
    private const int MaxFileSize = 64 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. WhenWritingNull drops null
    /// members, and on reading an absent member keeps its default, so it comes back as null again.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Where the file is in a data directory.</summary>
    public static string GetPath(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>
    /// Captures the supervisor's state as a document.
    /// </summary>
    /// <param name="consoleSessionId">
    /// The console session the host has tracked, even when no streamer is running in it. Null when the host never
    /// tracked one.
    /// </param>
    public static StatusDocument Describe(SupervisorStatus status, int? consoleSessionId, DateTimeOffset now) => new()
    {
        WrittenUtc = now,
        ServiceProcessId = Environment.ProcessId,
        Phase = status.Phase.ToString(),
        ConsoleSessionId = consoleSessionId,
        StreamerProcessId = status.StreamerProcessId,
        StreamerSessionId = status.StreamerSessionId,
        PipeConnected = status.PipeConnected,
        ReportedState = status.ReportedState,
        HeartbeatAgeMs = (long?)status.HeartbeatAge?.TotalMilliseconds,
        Starts = status.Starts,
        Restarts = status.Restarts,
        FailedStarts = status.FailedStarts,
        WatchdogTerminations = status.WatchdogTerminations,
        ForcedStops = status.ForcedStops,
        LastExit = status.LastExit,
    };

    /// <summary>
    /// Writes the file.
    ///
    /// The write goes to a sibling with a fixed name that is then moved over the destination, so a reader never parses
    /// a file caught mid-write. Because the sibling's name is fixed, at most one writer may use a data directory.
    /// </summary>
    public static void Write(string dataDirectory, StatusDocument document)
    {
        // Every call targets the same two names in the data directory, so successive writes
        // replace each other instead of piling up files.
        var path = GetPath(dataDirectory);
        var temporary = path + ".tmp";
        // If serialization or this write throws, the destination keeps its previous content. A
        // leftover temporary file is simply overwritten by the next call.
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(document, Json));
        // overwrite: true is required because the destination exists after the first write;
        // without it every later refresh would throw IOException.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Reads the file if there is one, otherwise says why not: null is returned with the reason rather than an
    /// exception.
    /// </summary>
    public static StatusDocument? TryRead(string dataDirectory, out string? error)
    {
        var path = GetPath(dataDirectory);
        try
        {
            // FileInfo does not throw for a missing file. It reports Exists as false, so absence
            // becomes a message instead of landing in the catch.
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                error = $"'{path}' does not exist: the service has not run with this data directory.";
                return null;
            }
            // Checked before any bytes are read, so an oversized file is rejected without being
            // loaded.
            if (info.Length > MaxFileSize)
            {
                error = $"'{path}' is too large to be a status file.";
                return null;
            }
            var document = JsonSerializer.Deserialize<StatusDocument>(File.ReadAllBytes(path), Json);
            // Deserialize returns null only for JSON text that is the literal null. A zero-byte
            // file throws JsonException instead and is reported by the catch below.
            error = document is null ? $"'{path}' is empty." : null;
            return document;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                          JsonException or NotSupportedException)
        {
            // Only I/O, permission, parse and unsupported-content failures become an error string.
            // Any other exception still propagates to the caller.
            error = $"'{path}' could not be read: {exception.Message}";
            return null;
        }
    }
}
