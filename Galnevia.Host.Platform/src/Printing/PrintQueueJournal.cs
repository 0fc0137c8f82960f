/*
 * Keeps the printers whose queues Galnevia asked Windows to make in a JSON file, one entry per
 * printer, so that what a host that stopped early made can be removed by the next one. Every call
 * reads or rewrites the whole file under one lock, through a temporary file that is moved into
 * place. Failures are thrown as IOException or UnauthorizedAccessException, which the manager
 * reports; a file that is not a journal is an IOException too, and is left where it is.
 */
using System.Text.Json;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// The journal of the queues made on this PC.
/// </summary>
public sealed class PrintQueueJournal
{
    /// <summary>The only format this code reads.</summary>
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly object _gate = new();

    /// <summary>A journal at <paramref name="path"/>; its directory is created at the first write.</summary>
    public PrintQueueJournal(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>Where it lives, absolute.</summary>
    public string Path { get; }

    /// <summary>Every entry, oldest first; empty when there is no file.</summary>
    public IReadOnlyList<PrintQueueJournalEntry> Read()
    {
        lock (_gate)
        {
            return ReadLocked();
        }
    }

    /// <summary>Writes an entry, replacing the printer's earlier one.</summary>
    public void Add(PrintQueueJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_gate)
        {
            var entries = ReadLocked().Where(e => e.PrinterUuid != entry.PrinterUuid).ToList();
            entries.Add(entry);
            WriteLocked(entries);
        }
    }

    /// <summary>Takes the printer's entry out; nothing is written when it has none.</summary>
    public void Remove(Guid printerUuid)
    {
        lock (_gate)
        {
            var entries = ReadLocked();
            var kept = entries.Where(e => e.PrinterUuid != printerUuid).ToList();
            if (kept.Count != entries.Count)
            {
                WriteLocked(kept);
            }
        }
    }

    private List<PrintQueueJournalEntry> ReadLocked()
    {
        if (!File.Exists(Path))
        {
            return [];
        }

        try
        {
            var file = JsonSerializer.Deserialize<JournalFile>(File.ReadAllText(Path), Json);
            if (file is null || file.Version != FormatVersion || file.Queues is null || file.Queues.Any(e => e is null || e.PrinterUrl is null))
            {
                throw new JsonException($"Not a print queue journal of version {FormatVersion}.");
            }
            return [.. file.Queues];
        }
        catch (JsonException invalid)
        {
            // Left where it is: its entries may name queues that are still to be removed.
            throw new IOException($"The print queue journal '{Path}' is not valid: {invalid.Message}", invalid);
        }
    }

    private void WriteLocked(List<PrintQueueJournalEntry> entries)
    {
        if (entries.Count == 0)
        {
            File.Delete(Path);
            return;
        }

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var temporary = Path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(new JournalFile { Version = FormatVersion, Queues = entries }, Json));
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, Path, overwrite: true);
    }

    /// <summary>The on-disk shape.</summary>
    private sealed class JournalFile
    {
        public int Version { get; set; }

        public List<PrintQueueJournalEntry> Queues { get; set; } = [];
    }
}
