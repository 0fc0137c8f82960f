/*
 * Simulated printer that does not print but copies each job's file into a directory and keeps a
 * bounded list of the saved documents. PrintAsync streams the source into a temporary .copy file
 * without holding the lock. Then, under _gate, it renames that file to its final name, records the
 * document and evicts the oldest entries beyond the count or byte caps. Dispose only sets a flag,
 * after which new and in-flight jobs are rejected as device_removed and their copies deleted.
 */
using System.Linq;

using Galnevia.Protocol.Session;

using IOPath = System.IO.Path;

namespace Galnevia.Client.Core.Devices.Simulation;

public sealed class SavingPrinter : IPrinterDevice
{
    public const int DefaultMaxDocuments = 100;
    /// <summary>
    /// One GiB: 1024 × 1024 × 1024 = 1,073,741,824 bytes.
    /// </summary>
    public const long DefaultMaxBytes = 1024L * 1024L * 1024L;

    public static PrinterOfferParameters DefaultCapabilities { get; } = new(
        PrinterFlags.TwoSidedLongEdge | PrinterFlags.TwoSidedShortEdge | PrinterFlags.Colour,
        10,
        [PrintJobFormat.Pdf],
        [new PaperSize(21000, 29700)],
        new PaperSize(21000, 29700),
        [new PrintResolution(600, 600)]);

    private readonly string _directory;
    private readonly int _maxDocuments;
    private readonly long _maxBytes;
    private readonly object _gate = new();
    /// <summary>
    /// Saved documents, oldest first, each with its byte count so eviction can subtract it from
    /// _bytes.
    /// </summary>
    private readonly List<(SavedDocument Document, long Bytes)> _documents = [];
    private long _bytes;
    private int _counter;
    private bool _disposed;

    public SavingPrinter(
        string displayName,
        string directory,
        PrinterOfferParameters? capabilities = null,
        int maxDocuments = DefaultMaxDocuments,
        long maxBytes = DefaultMaxBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDocuments, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);
        DisplayName = displayName;
        _directory = directory;
        Capabilities = capabilities ?? DefaultCapabilities;
        _maxDocuments = maxDocuments;
        _maxBytes = maxBytes;
    }

    public string DisplayName { get; }
    public PrinterOfferParameters Capabilities { get; }
    public event Action<string>? Failed;

    public IReadOnlyList<SavedDocument> Documents
    {
        // Returns a copy taken under the lock, so callers hold a list that later jobs or evictions
        // never change.
        get { lock (_gate) { var copy = new List<SavedDocument>(); copy.AddRange(_documents.Select(entry => entry.Document)); return copy.AsReadOnly(); } }
    }

    public bool IsDisposed { get { lock (_gate) { return _disposed; } } }

    public async Task<PrintOutcome> PrintAsync(string documentPath, PrintJobFormat format, PrintJobParameters settings, string title, int copies, CancellationToken cancellationToken)
    {
        string path;
        int number;
        lock (_gate)
        {
            if (_disposed) return PrintOutcome.Failure("device_removed");
            // Picks the next unused six-digit name, under the lock so that two jobs never take the
            // same one. With _counter at 41 and document-000042.pdf already present, the loop ends
            // on document-000043.pdf.
            do
            {
                number = ++_counter;
                path = IOPath.Combine(_directory, $"document-{number:000000}{ExtensionOf(format)}");
            } while (File.Exists(path));
        }
        // Writes go to a .copy file first, so a partial job never shows under its final name.
        var copyPath = IOPath.Combine(_directory, $"document-{number:000000}.copy{ExtensionOf(format)}");
        long written = 0;
        try
        {
            using var source = new FileStream(documentPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
            using var target = new FileStream(copyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan);
            var buffer = new byte[1 << 16];
            while (true)
            {
                int read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
            }
            await target.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the partial copy and propagates, rather than turning into a
            // rejection.
            try { File.Delete(copyPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read or write failures, such as a missing source file, give a "file" rejection after
            // the copy is removed.
            try { File.Delete(copyPath); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return PrintOutcome.Failure("file");
        }

        int printed;
        lock (_gate)
        {
            // The printer may have been disposed while the copy ran, so the copy is dropped rather
            // than committed.
            if (_disposed)
            {
                try { File.Delete(copyPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return PrintOutcome.Failure("device_removed");
            }
            try { File.Move(copyPath, path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(copyPath); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                return PrintOutcome.Failure("file");
            }

            var document = new SavedDocument(path, format, settings, title, copies);
            _documents.Add((document, written));
            _bytes += written;
            // Eviction runs after the add, so the new job counts toward both caps.
            Evict();
            printed = _documents.Count;
        }
        return PrintOutcome.Success;
    }

    /// <summary>
    /// Raises Failed with the given text to simulate a device fault.
    /// </summary>
    public void Fail(string text) => Failed?.Invoke(text);

    public void Dispose()
    {
        // Only sets the flag; files already saved stay on disk.
        lock (_gate) _disposed = true;
    }

    /// <summary>
    /// Drops the oldest documents and their files while either cap is exceeded, but always keeps
    /// the newest one. With maxDocuments 2 and three entries, the first is removed; a single
    /// document larger than maxBytes is kept.
    /// </summary>
    private void Evict()
    {
        while (_documents.Count > 1 && (_documents.Count > _maxDocuments || _bytes > _maxBytes))
        {
            var oldest = _documents[0];
            _documents.RemoveAt(0);
            _bytes -= oldest.Bytes;
            // A file that cannot be deleted is still dropped from the list and from the byte
            // total.
            try { File.Delete(oldest.Document.Path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Formats not listed are saved with .bin.
    /// </summary>
    private static string ExtensionOf(PrintJobFormat format) => format switch
    {
        PrintJobFormat.Pdf => ".pdf",
        PrintJobFormat.Xps => ".xps",
        PrintJobFormat.PwgRaster => ".pwg",
        _ => ".bin",
    };
}
