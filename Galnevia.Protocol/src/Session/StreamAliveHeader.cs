/*
 * Reads and writes the six-byte Stream ALIVE frame, which asks for a refresh rate on one stream.
 * TryRead checks type, rate, reason and length in one short-circuiting chain, so the first failing
 * read or check rejects the frame. Write refuses the same zero rate before it writes anything.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Header of a Stream ALIVE frame (type 'M') - the sender's announcement of
/// the periodic-refresh rate it asks for on one stream:
///
/// | Offset | Size | Field                                        |
/// |--------+------+----------------------------------------------|
/// |      0 |    1 | Message type 0x4D ASCII 'M'                  |
/// |      1 |    1 | Stream id                                    |
/// |      2 |    1 | Rate in seconds, 1..255                      |
/// |      3 |    1 | Reason - RateReason, the rate's cause        |
/// |      4 |    2 | Change number (ushort)                       |
/// </summary>
public readonly record struct StreamAliveHeader(byte StreamId, byte Rate, RateReason Reason, ushort Change)
{
    /// <summary>The header's size in bytes - the frame is just this: there is no payload.</summary>
    public const int Size = 6;

    /// <summary>
    /// Parses a stream ALIVE frame exactly: right type, no rate 0, no
    /// unknown reason, nothing remaining.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> message, out StreamAliveHeader header)
    {
        // The out value is set to default first, so a rejected frame never leaves it partly
        // filled.
        header = default;
        SpanReader reader = new(message);
        // Remaining must be zero at the end, so any byte after the change number rejects the frame
        // and only exactly Size bytes parse.
        if (!reader.TryU8(out byte type) || type != (byte)SessionMessageType.StreamAlive ||
            !reader.TryU8(out byte id) || !reader.TryU8(out byte rate) || rate == 0 ||
            !reader.TryU8(out byte reason) || !RateReason.TryParse(reason, out var parsedReason) ||
            !reader.TryU16(out ushort change) || reader.Remaining != 0)
        {
            return false;
        }
        header = new StreamAliveHeader(id, rate, parsedReason, change);
        return true;
    }

    /// <summary>Writes the frame; refuses rate 0, exactly as <see cref="TryRead"/> refuses to parse one.</summary>
    public int Write(Span<byte> destination)
    {
        // Checked before the writer is created, so a refused header leaves destination untouched.
        if (Rate == 0)
        {
            throw new ArgumentException("The stream rate is zero.");
        }
        var writer = new SpanWriter(destination);
        writer.U8((byte)SessionMessageType.StreamAlive);
        writer.U8(StreamId);
        writer.U8(Rate);
        writer.U8(Reason.Value);
        writer.U16(Change);
        // The returned position is the count of bytes written, which is Size for this layout.
        return writer.Position;
    }
}
