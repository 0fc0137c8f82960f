/*
 * Copies one received message into a buffer rented from the shared array pool and records its
 * length and arrival time; Release hands that buffer back to the pool.
 */
using System.Buffers;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// One encoded media message, copied out of the redirect listener's buffer.
/// </summary>
/// <remarks>
/// The listener's receive buffer is reused for the next datagram, so the message is copied
/// into a pooled buffer before it is queued.
/// </remarks>
internal readonly record struct MediaItem(
    byte[] Buffer,
    int Length,
    long ArrivalMicros)
{
    public ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Length);

    public static MediaItem Copy(ReadOnlySpan<byte> message, long arrivalMicros)
    {
        // The pool may return a larger array, so Length, not Buffer.Length, marks where the
        // message ends, and Span relies on it.
        var owned = ArrayPool<byte>.Shared.Rent(message.Length);
        message.CopyTo(owned);
        return new MediaItem(owned, message.Length, arrivalMicros);
    }

    /// <summary>Returns the buffer. Safe to call once per item, on any thread.</summary>
    public void Release()
    {
        // A default item has no buffer, so releasing it does nothing.
        if (Buffer is not null)
        {
            ArrayPool<byte>.Shared.Return(Buffer);
        }
    }
}
