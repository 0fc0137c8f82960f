/*
 * Builds a Matroska file holding one H.264 video track from Annex B access units. The constructor
 * checks the stream and the first access unit, then writes the EBML header, an open-ended Segment,
 * and an Info element with a zeroed Duration placeholder. It also writes a Tracks entry whose
 * codec private data comes from that unit's SPS and PPS. WriteFrame turns each access unit into
 * length-prefixed form and holds it as pending until the next timestamp gives its duration, then
 * writes it in its own Cluster. Complete writes the last pending frame and seeks back to patch
 * Duration, so it must run before Dispose.
 */
using System.Buffers.Binary;
using System.Text;

namespace Galnevia.Media.Diagnostics;

/// <summary>Writes a dependency-free H.264 Matroska file.</summary>
internal sealed class DiagnosticMatroskaWriter : IDisposable
{
    private const uint EBMLHeader = 0x1A45DFA3;
    private const uint EBMLVersion = 0x4286;
    private const uint EBMLReadVersion = 0x42F7;
    private const uint EBMLMaxIDLength = 0x42F2;
    private const uint EBMLMaxSizeLength = 0x42F3;
    private const uint DocType = 0x4282;
    private const uint DocTypeVersion = 0x4287;
    private const uint DocTypeReadVersion = 0x4285;
    private const uint Segment = 0x18538067;
    private const uint Info = 0x1549A966;
    private const uint TimecodeScale = 0x2AD7B1;
    private const uint MuxingApp = 0x4D80;
    private const uint WritingApp = 0x5741;
    private const uint Duration = 0x4489;
    private const uint Tracks = 0x1654AE6B;
    private const uint TrackEntry = 0xAE;
    private const uint TrackNumber = 0xD7;
    private const uint TrackUID = 0x73C5;
    private const uint TrackType = 0x83;
    private const uint FlagLacing = 0x9C;
    private const uint CodecID = 0x86;
    private const uint CodecPrivate = 0x63A2;
    private const uint Video = 0xE0;
    private const uint PixelWidth = 0xB0;
    private const uint PixelHeight = 0xBA;
    private const uint Cluster = 0x1F43B675;
    private const uint ClusterTimecode = 0xE7;
    private const uint BlockGroup = 0xA0;
    private const uint Block = 0xA1;
    private const uint BlockDuration = 0x9B;
    private const uint ReferenceBlock = 0xFB;

    private readonly Stream _stream;
    /// <summary>
    /// Offset of the Duration element's 8-byte payload, recorded while Info is written so that
    /// Complete can overwrite it in place.
    /// </summary>
    private readonly long _durationPosition;
    private bool _disposed;
    /// <summary>
    /// The converted frame waiting for its duration; its timestamp is _lastTimestamp until
    /// FlushPending writes it.
    /// </summary>
    private byte[]? _pendingBlock;
    private bool _pendingKeyframe;
    private long _lastTimestamp = -1;
    /// <summary>
    /// Timestamp of the most recent block actually written, used as the ReferenceBlock target; -1
    /// before any.
    /// </summary>
    private long _lastWrittenTimestamp = -1;

    public DiagnosticMatroskaWriter(Stream stream, int width, int height,
        ReadOnlySpan<byte> firstAccessUnit)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanWrite || !stream.CanSeek)
        {
            throw new ArgumentException("A writable seekable stream is required.", nameof(stream));
        }
        // The same range applies to both dimensions, but either failure is reported against width.
        if (width is < 1 or > 16384 || height is < 1 or > 16384)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        // The first access unit only supplies codec setup here; the constructor does not store it
        // as a frame.
        var nals = ParseAnnexB(firstAccessUnit);
        var sps = nals.FirstOrDefault(n => (n[0] & 0x1F) == 7);
        var pps = nals.FirstOrDefault(n => (n[0] & 0x1F) == 8);
        // The SPS needs at least four bytes because bytes 1 to 3 are copied into the record, and
        // both lengths must fit the record's 16-bit length fields.
        if (sps is null || pps is null || sps.Length < 4 || pps.Length < 2 ||
            !nals.Any(n => (n[0] & 0x1F) == 5) || sps.Length > ushort.MaxValue ||
            pps.Length > ushort.MaxValue)
        {
            throw new InvalidDataException("An initial IDR with SPS and PPS is required.");
        }

        _stream = stream;
        Write(Element(EBMLHeader, Join(
            Unsigned(EBMLVersion, 1), Unsigned(EBMLReadVersion, 1),
            Unsigned(EBMLMaxIDLength, 4), Unsigned(EBMLMaxSizeLength, 8),
            Text(DocType, "matroska"), Unsigned(DocTypeVersion, 4),
            Unsigned(DocTypeReadVersion, 2))));
        Write(Id(Segment));
        // An eight-byte size with all value bits set is the EBML unknown-size marker, so the
        // Segment length never has to be patched.
        Write([1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF]);
        // A TimecodeScale of 1000 nanoseconds makes every timestamp and duration written here a
        // count of microseconds, matching the API's units.
        var info = Join(
            Unsigned(TimecodeScale, 1000),
            Text(MuxingApp, "Galnevia"),
            Text(WritingApp, "Galnevia"));
        var duration = Element(Duration, new byte[8]);
        Write(Id(Info));
        Write(Size(info.Length + duration.Length));
        Write(info);
        // Id(Duration) is two bytes and Size(8) is one, so the payload starts three bytes after
        // the current position.
        _durationPosition = _stream.Position + Id(Duration).Length + Size(8).Length;
        Write(duration);

        // AVC decoder configuration record: 6 fixed bytes, a 2-byte SPS length, the SPS, a PPS
        // count, a 2-byte PPS length and the PPS, which gives 11 bytes plus both parameter sets.
        var record = new byte[11 + sps.Length + pps.Length];
        record[0] = 1;
        record[1] = sps[1];
        record[2] = sps[2];
        record[3] = sps[3];
        // 0xFF sets the length-size field to 3, meaning 4-byte NAL lengths as WriteFrame writes
        // them; 0xE1 declares one SPS.
        record[4] = 0xFF;
        record[5] = 0xE1;
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(6), (ushort)sps.Length);
        sps.CopyTo(record, 8);
        var cursor = 8 + sps.Length;
        record[cursor++] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(cursor), (ushort)pps.Length);
        pps.CopyTo(record, cursor + 2);
        Write(Element(Tracks, Element(TrackEntry, Join(
            Unsigned(TrackNumber, 1), Unsigned(TrackUID, 1), Unsigned(TrackType, 1),
            Unsigned(FlagLacing, 0),
            Text(CodecID, "V_MPEG4/ISO/AVC"),
            Element(CodecPrivate, record),
            Element(Video, Join(Unsigned(PixelWidth, (ulong)width),
                Unsigned(PixelHeight, (ulong)height)))))));
    }

    public long Frames { get; private set; }
    public long LastTimestampMicros => _lastTimestamp;

    public void WriteFrame(ReadOnlySpan<byte> annexB, bool keyframe, long timestampMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Timestamps must strictly increase, so an equal timestamp is rejected as well.
        if (timestampMicros < 0 || timestampMicros <= _lastTimestamp)
        {
            throw new InvalidDataException("Video timestamps must increase.");
        }
        var nals = ParseAnnexB(annexB);
        var hasIdr = nals.Any(n => (n[0] & 0x1F) == 5);
        if (hasIdr != keyframe)
        {
            throw new InvalidDataException("The keyframe flag does not match AVC.");
        }
        // Block payload is a 4-byte header, then each NAL with a 4-byte big-endian length in place
        // of its start code; checked turns an overflowing size into an exception.
        var data = new byte[checked(4 + nals.Sum(n => 4 + n.Length))];
        // 0x81 is track number 1 as a one-byte vint. Bytes 1 and 2 stay zero so the block's time
        // equals its cluster's, and byte 3 sets no flags.
        data[0] = 0x81;
        data[3] = 0;
        var cursor = 4;
        foreach (var nal in nals)
        {
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(cursor), nal.Length);
            nal.CopyTo(data, cursor + 4);
            cursor += 4 + nal.Length;
        }
        // The previous frame lasts until this one, for example 80000 - 40000 = 40000 µs. This must
        // run before _lastTimestamp is updated, because FlushPending reads it as the pending
        // frame's timestamp.
        if (_pendingBlock is not null)
        {
            FlushPending(timestampMicros - _lastTimestamp);
        }
        _pendingBlock = data;
        _pendingKeyframe = keyframe;
        _lastTimestamp = timestampMicros;
        Frames++;
    }

    public void Complete(long durationMicros)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The last frame runs until durationMicros, but never less than 1 µs; with a last
        // timestamp of 40000 and durationMicros of 30000 it gets 1.
        if (_pendingBlock is not null)
        {
            FlushPending(Math.Max(1, durationMicros - _lastTimestamp));
        }
        var end = _stream.Position;
        _stream.Position = _durationPosition;
        Span<byte> duration = stackalloc byte[8];
        // Duration is an 8-byte big-endian float, never less than one past the last timestamp, so
        // the example above records 40001.
        BinaryPrimitives.WriteInt64BigEndian(duration,
            BitConverter.DoubleToInt64Bits(Math.Max(durationMicros, _lastTimestamp + 1)));
        _stream.Write(duration);
        // Restoring the end position makes any later write append rather than overwrite.
        _stream.Position = end;
        _stream.Flush();
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Dispose writes nothing, so a pending frame is zeroed and dropped unless Complete ran
        // first.
        if (_pendingBlock is not null)
        {
            Array.Clear(_pendingBlock);
            _pendingBlock = null;
        }
        _stream.Dispose();
    }

    internal static List<byte[]> ParseAnnexB(ReadOnlySpan<byte> data)
    {
        // Input of 5 bytes to 8 MiB is accepted, and it must begin with a start code at offset 0.
        if (data.Length is < 5 or > DiagnosticRecordingOptions.MaximumAccessUnitBytes)
        {
            throw new InvalidDataException("Invalid AVC access-unit size.");
        }
        var result = new List<byte[]>();
        for (var at = 0; at < data.Length;)
        {
            var prefix = Prefix(data, at);
            if (prefix == 0)
            {
                throw new InvalidDataException("An AVC NAL start code is missing.");
            }
            var start = at + prefix;
            var next = start;
            // Scans to the next start code or the end; at a 4-byte code it stops on the first
            // zero, because Prefix reports 4 there.
            while (next < data.Length && Prefix(data, next) == 0)
            {
                next++;
            }
            var end = next;
            // Trailing zero bytes are dropped from the NAL, and one made only of zeros leaves end
            // at start and is rejected below.
            while (end > start && data[end - 1] == 0)
            {
                end--;
            }
            // A set forbidden bit or a type outside 1 to 23 rejects the whole unit.
            if (end <= start || (data[start] & 0x80) != 0 ||
                (data[start] & 0x1F) is < 1 or > 23)
            {
                throw new InvalidDataException("An AVC NAL header is invalid.");
            }
            result.Add(data.Slice(start, end - start).ToArray());
            if (result.Count > 4096)
            {
                throw new InvalidDataException("Too many AVC NAL units.");
            }
            at = next;
        }
        // At least one slice must be present, either non-IDR (type 1) or IDR (type 5).
        if (!result.Any(n =>
        {
            var type = n[0] & 0x1F;
            return type is 1 or 5;
        }))
        {
            throw new InvalidDataException("The AVC access unit contains no picture.");
        }
        return result;
    }

    private void FlushPending(long durationMicros)
    {
        // Each frame becomes its own Cluster, timed at the frame's timestamp, holding one
        // BlockGroup with the Block and a BlockDuration of at least 1.
        var block = Join(Element(Block, _pendingBlock!),
            Unsigned(BlockDuration,
            (ulong)Math.Max(1, durationMicros)));
        // Non-keyframes get a ReferenceBlock with the signed offset back to the previously written
        // block, capped at -1; a previous block at 40000 and this one at 80000 gives -40000.
        if (!_pendingKeyframe)
        {
            var distance = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(distance,
                Math.Min(-1, _lastWrittenTimestamp - _lastTimestamp));
            block = Join(block, Element(ReferenceBlock, distance));
        }
        Write(Element(Cluster, Join(
            Unsigned(ClusterTimecode, (ulong)_lastTimestamp),
            Element(BlockGroup, block))));
        // The buffer is zeroed before it is released, as Dispose also does.
        Array.Clear(_pendingBlock!);
        _pendingBlock = null;
        _lastWrittenTimestamp = _lastTimestamp;
    }

    private static int Prefix(ReadOnlySpan<byte> value, int at)
    {
        // Returns 3 for 00 00 01, 4 for 00 00 00 01, and 0 otherwise, including when too few bytes
        // remain.
        if (at + 3 > value.Length || value[at] != 0 || value[at + 1] != 0)
        {
            return 0;
        }
        if (value[at + 2] == 1)
        {
            return 3;
        }
        return at + 4 <= value.Length && value[at + 2] == 0 && value[at + 3] == 1 ? 4 : 0;
    }
    private void Write(byte[] bytes) => _stream.Write(bytes);
    private static byte[] Text(uint id, string value) => Element(id, Encoding.UTF8.GetBytes(value));
    private static byte[] Unsigned(uint id, ulong value)
    {
        // Uses the smallest big-endian width from one to eight bytes: 0 takes one byte and 1000
        // (0x03E8) takes two.
        var width = 1;
        while (width < 8 && value >= 1UL << (width * 8))
        {
            width++;
        }
        var encoded = new byte[width];
        for (var i = width - 1; i >= 0; i--)
        {
            encoded[i] = (byte)value;
            value >>= 8;
        }
        return Element(id, encoded);
    }
    private static byte[] Element(uint id, byte[] value) => Join(Id(id), Size(value.Length), value);
    private static byte[] Id(uint id)
    {
        // The ID constants already carry their length marker bits, so they are written as raw
        // big-endian bytes without leading zeros, e.g. 0xAE in one byte and 0x1A45DFA3 in four.
        var width = id > 0xFFFFFF ? 4 : id > 0xFFFF ? 3 : id > 0xFF ? 2 : 1;
        var encoded = new byte[width];
        for (var i = width - 1; i >= 0; i--)
        {
            encoded[i] = (byte)id;
            id >>= 8;
        }
        return encoded;
    }
    private static byte[] Size(int length)
    {
        var width = 1;
        // A width of w holds 7w value bits, but the all-ones value is reserved for unknown size,
        // hence the -1: 126 gives 0xFE, 127 gives 0x40 0x7F, and 200 gives 0x40 0xC8.
        while ((ulong)length >= (1UL << (width * 7)) - 1)
        {
            width++;
        }
        ulong value = (uint)length | (1UL << (width * 7));
        var encoded = new byte[width];
        for (var i = width - 1; i >= 0; i--)
        {
            encoded[i] = (byte)value;
            value >>= 8;
        }
        return encoded;
    }
    private static byte[] Join(params byte[][] values)
    {
        // Concatenates the arrays in argument order.
        var result = new byte[values.Sum(v => v.Length)];
        var offset = 0;
        foreach (var value in values)
        {
            value.CopyTo(result, offset);
            offset += value.Length;
        }
        return result;
    }
}
