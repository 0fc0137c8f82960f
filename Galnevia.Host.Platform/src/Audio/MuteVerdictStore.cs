/*
 * Remembers the mute verdict measured for each endpoint in a JSON file beside the mute journal, so
 * that a verdict need not be measured again on every start. Every call reads or rewrites the whole
 * file under one lock; a missing or unreadable file reads as empty, and a failed write only loses
 * the remembered verdict.
 */
using System.Text.Json;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// The mute verdicts measured for endpoints, one per endpoint, newest kept.
/// </summary>
public sealed class MuteVerdictStore
{
    /// <summary>The file name the data directory is joined with.</summary>
    public const string FileName = "output-mute-verdicts.json";

    /// <summary>The most verdicts kept; the oldest go first.</summary>
    internal const int MaxEntries = 64;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly object _gate = new();

    public MuteVerdictStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>The store in the data directory, under <see cref="FileName"/>.</summary>
    public static MuteVerdictStore InDirectory(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        return new MuteVerdictStore(System.IO.Path.Combine(dataDirectory, FileName));
    }

    /// <summary>Where it lives, absolute.</summary>
    public string Path { get; }

    /// <summary>The verdict remembered for the endpoint, or null.</summary>
    public RememberedVerdict? Find(string endpointId)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        lock (_gate)
        {
            return ReadLocked().LastOrDefault(v => string.Equals(v.EndpointId, endpointId, StringComparison.Ordinal));
        }
    }

    /// <summary>Remembers a verdict, replacing the endpoint's earlier one; false when it could not be written.</summary>
    public bool Remember(RememberedVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        lock (_gate)
        {
            var kept = ReadLocked().Where(v => !string.Equals(v.EndpointId, verdict.EndpointId, StringComparison.Ordinal)).ToList();
            kept.Add(verdict);
            if (kept.Count > MaxEntries)
            {
                kept.RemoveRange(0, kept.Count - MaxEntries);
            }

            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                var temporary = Path + ".tmp";
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(kept, Json));
                File.Move(temporary, Path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private List<RememberedVerdict> ReadLocked()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return [];
            }
            var verdicts = JsonSerializer.Deserialize<List<RememberedVerdict>>(File.ReadAllText(Path), Json);
            return verdicts?.Where(v => v is not null && !string.IsNullOrEmpty(v.EndpointId)).ToList() ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable store only means the verdicts are measured again.
            return [];
        }
    }
}
