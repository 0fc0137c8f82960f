/*
 * One encoded H.264 access unit as an encoder hands it out: the Annex B bytes in a buffer rented
 * from the shared array pool, whether it is a keyframe and the capture time of the picture it came
 * from. Rent sizes the unit, the encoder fills Writable, and Dispose returns the buffer once; the
 * bytes must not be read after that.
 */
using System.Buffers;

namespace Galnevia.Media;

/// <summary>
/// An encoded access unit in Annex B form. The holder disposes it when done, which gives its buffer back.
/// </summary>
public sealed class EncodedAccessUnit : IDisposable
{
    private byte[]? _buffer;

    private EncodedAccessUnit(byte[] buffer, int length, bool isKeyframe, long captureTimestampMicros)
    {
        _buffer = buffer;
        Length = length;
        IsKeyframe = isKeyframe;
        CaptureTimestampMicros = captureTimestampMicros;
    }

    /// <summary>A unit of <paramref name="length"/> bytes for the caller to fill through <see cref="Writable"/>.</summary>
    public static EncodedAccessUnit Rent(int length, bool isKeyframe, long captureTimestampMicros)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        return new EncodedAccessUnit(ArrayPool<byte>.Shared.Rent(length), length, isKeyframe, captureTimestampMicros);
    }

    /// <summary>Bytes in the unit.</summary>
    public int Length { get; }

    /// <summary>True when the unit starts an IDR picture, which a decoder can start from.</summary>
    public bool IsKeyframe { get; }

    /// <summary>Microseconds at which the picture behind the unit was captured.</summary>
    public long CaptureTimestampMicros { get; }

    /// <summary>The unit's bytes.</summary>
    public ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Length);

    /// <summary>The unit's bytes, for the encoder that fills them.</summary>
    internal Span<byte> Writable => Buffer.AsSpan(0, Length);

    private byte[] Buffer => _buffer ?? throw new ObjectDisposedException(nameof(EncodedAccessUnit));

    /// <summary>Gives the buffer back to the pool; a second call does nothing.</summary>
    public void Dispose()
    {
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null)
            ArrayPool<byte>.Shared.Return(buffer);
    }
}
