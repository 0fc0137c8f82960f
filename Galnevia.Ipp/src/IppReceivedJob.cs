/*
 * Holds one accepted job's printer id, job number, typed attributes, spool file path and length,
 * and hands itself to the callback supplied by its creator when disposed. Dispose may be called
 * any number of times from any thread, but the callback runs only on the first call.
 */
namespace Galnevia.Ipp;

/// <summary>
/// One print job accepted by the IPP receiver.
/// </summary>
/// <remarks>
/// <para>Read or copy <see cref="DocumentPath"/> (with
/// <see cref="DocumentLength"/>) before calling <see cref="Dispose"/>.</para>
/// </remarks>
public sealed class IppReceivedJob : IDisposable
{
    /// <summary>
    /// Supplied by the creator and invoked with this instance exactly once, from the first Dispose.
    /// </summary>
    private readonly Action<IppReceivedJob> _onDisposed;
    /// <summary>
    /// 0 while live, 1 once Dispose has run; an int rather than a bool so Interlocked.Exchange can
    /// swap it atomically.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Internal, so only code in this assembly creates jobs; storing onDisposed here does not
    /// invoke it.
    /// </summary>
    internal IppReceivedJob(
        string printerId,
        int jobId,
        IppJobAttributes attributes,
        string documentPath,
        long documentLength,
        DateTimeOffset receivedAt,
        Action<IppReceivedJob> onDisposed)
    {
        PrinterId = printerId;
        JobId = jobId;
        Attributes = attributes;
        DocumentPath = documentPath;
        DocumentLength = documentLength;
        ReceivedAt = receivedAt;
        _onDisposed = onDisposed;
    }

    /// <summary>Identifier of the printer that received the job.</summary>
    public string PrinterId { get; }
    /// <summary>Server-assigned job number.</summary>
    public int JobId { get; }
    /// <remarks>
    /// <b><see cref="IppJobAttributes.Other"/> is the raw attribute stream: when
    /// a processor needs a typed field, use the corresponding typed
    /// member instead.</b>
    /// </remarks>
    public IppJobAttributes Attributes { get; }
    /// <summary>Full path of the spooled document file.</summary>
    public string DocumentPath { get; }
    /// <summary>Exact document-body byte count.</summary>
    public long DocumentLength { get; }
    public DateTimeOffset ReceivedAt { get; }

    public void Dispose()
    {
        // Writes 1 and returns the old value in one atomic step, so among repeated or racing calls
        // only the one that saw 0 goes on.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _onDisposed(this);
    }
}
