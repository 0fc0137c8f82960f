/*
 * Frames and parses print-job data chunks: a one-byte type, a four-byte job id and an eight-byte
 * stream offset, followed by 1 to 16384 payload bytes. TryRead and the two-argument Write enforce
 * the same rules (nonzero job id, payload length in range, and offset plus length within 64 bits),
 * so any message the writer accepts reads back. Reading never copies the payload; it stays a slice
 * of the incoming message.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The header of one print-job data chunk (type 81).
/// <para>
/// The print stream is carried in chunks of at most 16 KiB. The header holds the owning job
/// and the chunk's position in that job's stream, and is followed immediately by the chunk
/// bytes.
/// </para>
/// </summary>
public readonly record struct PrintJobDataHeader(uint JobId, ulong Offset)
{
    /// <summary>The header occupies this many bytes at the front of the message.</summary>
    public const int Size = 1 + 4 + 8;

    /// <summary>The most data bytes one chunk carries.</summary>
    public const int MaxPayloadSize = 16 * 1024;

    /// <summary>The largest message this shape can form: the header and a full chunk.</summary>
    public const int MaxMessageSize = Size + MaxPayloadSize;

    /// <summary>
    /// Reads a chunk from the front of <paramref name="message"/>. The chunk bytes are the
    /// rest of the message and are returned as a slice of it.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> message, out PrintJobDataHeader header,
        out ReadOnlySpan<byte> payload)
    {
        // Both outputs are cleared first, so every false return leaves them empty.
        header = default;
        payload = default;

        var reader = new SpanReader(message);

        if (!reader.TryU8(out var type) || (SessionMessageType)type != SessionMessageType.PrintJobData ||
            !reader.TryU32(out var jobId) ||
            !reader.TryU64(out var offset))
        {
            return false;
        }

        // The remaining bytes are the payload length. For example, offset ulong.MaxValue minus 10
        // with 11 bytes left is refused, because the chunk's last byte would lie past 2^64 - 1.
        if (jobId == 0
            || reader.Remaining is < 1 or > MaxPayloadSize
            // The end of the chunk has to fit in 64 bits.
            || offset > ulong.MaxValue - (ulong)reader.Remaining)
        {
            return false;
        }

        header = new PrintJobDataHeader(jobId, offset);
        payload = reader.Rest;
        return true;
    }

    /// <summary>Writes the chunk header to the start of <paramref name="destination"/>.</summary>
    public int Write(Span<byte> destination)
    {
        // A zero job id is refused, matching TryRead, which rejects such a chunk.
        if (JobId == 0)
        {
            throw new ArgumentException("The print job data header is inconsistent.");
        }

        var writer = new SpanWriter(destination);
        writer.U8((byte)SessionMessageType.PrintJobData);
        writer.U32(JobId);
        writer.U64(Offset);
        return writer.Position;
    }

    /// <summary>Writes the chunk header and its payload; returns the message size.</summary>
    public int Write(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        if (payload.Length is < 1 or > MaxPayloadSize)
        {
            throw new ArgumentException(
                $"A chunk carries 1 to {MaxPayloadSize} payload bytes.", nameof(payload));
        }

        if (Offset > ulong.MaxValue - (ulong)payload.Length)
        {
            throw new ArgumentException(
                "The end of the chunk does not fit in 64 bits.", nameof(payload));
        }

        // Every check runs before anything is written, so a throw leaves destination untouched.
        if (destination.Length < Size + payload.Length)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        Write(destination);
        // The payload starts at Size (13), right after the 1 + 4 + 8 header bytes written above.
        payload.CopyTo(destination[Size..]);
        return Size + payload.Length;
    }
}
