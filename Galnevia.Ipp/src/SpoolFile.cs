/*
 * Owns one spool file from creation until it is handed off or deleted, and shares a set of open
 * spool paths with whoever created it. The expected order is Create, WriteAsync as the body
 * arrives, CompleteAsync, then Detach if a job takes the document, with DisposeAsync always last.
 * The path stays in the shared set until Detach or the delete in DisposeAsync takes it out.
 */
using System.Collections.Concurrent;

namespace Galnevia.Ipp;

/// <summary>
/// One document's journey through the job spool: created when its request's body starts to
/// arrive, written as it streams in, then handed to a job - or not, if the job is refused. A
/// file that has not been handed over when this is disposed is the service's to discard.
/// </summary>
/// <remarks>
/// <see cref="Detach"/> means the host has taken the document: from then on the file's life
/// belongs to the host and nothing here touches it again.
/// </remarks>
internal sealed class SpoolFile : IAsyncDisposable
{
    internal const string Prefix = "fvipp-";
    internal const string Extension = ".spool";

    private readonly ConcurrentDictionary<string, byte> _open;
    private FileStream? _stream;
    private bool _detached;

    private SpoolFile(string path, FileStream stream, ConcurrentDictionary<string, byte> open)
    {
        Path = path;
        _stream = stream;
        _open = open;
    }

    /// <summary>Complete only once <see cref="CompleteAsync"/> has returned.</summary>
    public string Path { get; }

    public static SpoolFile Create(string directory, ConcurrentDictionary<string, byte> open)
    {
        // A fresh GUID name combined with CreateNew never reuses or overwrites an existing file.
        var path = System.IO.Path.Combine(directory, $"{Prefix}{Guid.NewGuid():N}{Extension}");
        // FileShare.None keeps other openers out until the stream closes, and a buffer size of 1
        // turns off FileStream's own buffering, so each write is passed on as given.
        var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 1, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The path is recorded only once the file exists, so a failed create leaves no entry
        // behind.
        open[path] = 0;
        return new SpoolFile(path, stream, open);
    }

    /// <summary>
    /// Valid only between Create and CompleteAsync; after that the stream is null.
    /// </summary>
    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        => _stream!.WriteAsync(data, cancellationToken);

    /// <summary>
    /// Flushes and closes before the file is offered to anyone, so a job never reads a file that
    /// is still being written.
    /// </summary>
    public async ValueTask CompleteAsync(CancellationToken cancellationToken)
    {
        var stream = _stream!;
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        await stream.DisposeAsync().ConfigureAwait(false);
        // Clearing the field tells DisposeAsync that the stream is already closed.
        _stream = null;
    }

    /// <summary>Called once the job owning the file has been handed to the host: from here <see cref="Path"/> belongs to the host alone.</summary>
    public void Detach()
    {
        _detached = true;
        _open.TryRemove(Path, out _);
    }

    /// <summary>
    /// Closes the stream if it is still open, then deletes the file unless the host has taken
    /// it. The stream is allowed to have failed already; only the file must not be left behind.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A stream that is still open here means the upload stopped early. Errors while closing it
        // are swallowed so that the delete below still runs.
        if (_stream is not null)
        {
            try
            {
                await _stream.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
            }

            _stream = null;
        }

        if (_detached)
        {
            return;
        }

        try
        {
            File.Delete(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        _open.TryRemove(Path, out _);
    }
}
