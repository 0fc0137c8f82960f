/*
 * Reads capture files back and inspects single H.264 access units without decoding them. ReadAll
 * drains a StreamDumpReader into one StreamDumpContent. Inspect walks Annex B start codes with
 * TryFindNal, counts slice NAL units and hands the first readable SPS to TryReadSpsSize.
 * TryReadSpsSize strips emulation prevention bytes and reads fields through BitReader, a ref
 * struct that turns every overrun into zero values plus a Failed flag rather than an exception.
 */
namespace Galnevia.Media;

/// <summary>
/// The capture format: a stream of encoded access units behind a header, with helpers to read it back
/// and to inspect single access units.
/// </summary>
public static class StreamDump
{
    public const string Extension = ".fvs";

    public const ushort Version = 1;

    /// <summary>A record is a video frame; anything claiming more is a corrupt file, not an honest frame.</summary>
    public const int MaxRecordBytes = 64 * 1024 * 1024;

    internal static ReadOnlySpan<byte> Magic => "FVS1"u8;

    internal const byte KeyframeBit = 0x01;
    internal const byte NewSizeBit = 0x02;

    private const int NalSliceNonIdr = 1;
    private const int NalSliceIdr = 5;
    private const int NalSps = 7;

    private static ReadOnlySpan<byte> StartCode => [0x00, 0x00, 0x01];

    /// <summary>
    /// Reads a complete dump: its header, every record in order and whether it ended without its trailer.
    /// </summary>
    public static StreamDumpContent ReadAll(string path)
    {
        using var reader = StreamDumpReader.Open(path);

        var records = new List<StreamDumpRecord>();
        // The loop ends at the first null from ReadNext, so the header and the truncation flag are
        // taken only after the whole file has been walked.
        while (reader.ReadNext() is { } record)
        {
            records.Add(record);
        }

        return new StreamDumpContent(reader.Header, records, reader.IsTruncated);
    }

    /// <summary>
    /// Inspects one access unit without decoding it.
    /// </summary>
    public static AccessUnitSummary Inspect(ReadOnlySpan<byte> accessUnit)
    {
        var slices = 0;
        var keyframe = false;
        var width = 0;
        var height = 0;

        var position = 0;
        while (TryFindNal(accessUnit, position, out var payload, out var end))
        {
            // The low five bits of the first payload byte are nal_unit_type.
            var type = accessUnit[payload] & 0x1F;

            switch (type)
            {
                // TryReadSpsSize zeroes width on failure, so a later SPS in the same unit gets
                // another try.
                case NalSps when width == 0:
                    // The slice skips the one-byte NAL header, leaving only the SPS body.
                    TryReadSpsSize(accessUnit.Slice(payload + 1, end - payload - 1), out width, out height);
                    break;
                case NalSliceNonIdr or NalSliceIdr:
                    // Only the first slice decides keyframe status, so an IDR slice after a
                    // non-IDR one still reports a delta frame.
                    if (slices == 0)
                    {
                        keyframe = type == NalSliceIdr;
                    }

                    slices++;
                    break;
            }

            position = end;
        }

        return new AccessUnitSummary(keyframe, slices, width, height);
    }

    /// <summary>
    /// Locates the next NAL unit and reports where its payload starts and where it ends.
    /// </summary>
    private static bool TryFindNal(ReadOnlySpan<byte> data, int from, out int start, out int end)
    {
        // The outputs start at zero because they must be assigned even when false is returned.
        start = end = 0;
        if (from >= data.Length)
        {
            return false;
        }

        var found = data[from..].IndexOf(StartCode);
        if (found < 0)
        {
            return false;
        }

        // Start points past the three-byte start code, at the NAL header byte.
        start = from + found + 3;
        if (start >= data.Length)
        {
            return false;
        }

        var next = data[start..].IndexOf(StartCode);
        end = next < 0 ? data.Length : start + next;

        // Zero bytes ahead of the next start code (a four byte start code or trailing zeroes) are not
        // part of this NAL unit.
        while (end > start && data[end - 1] == 0)
        {
            end--;
        }

        // A unit that trims to nothing returns false, and that ends Inspect's whole scan.
        return end > start;
    }

    /// <summary>
    /// Reads the picture size an SPS payload announces.
    /// </summary>
    private static bool TryReadSpsSize(ReadOnlySpan<byte> payload, out int width, out int height)
    {
        width = height = 0;

        // Removing bytes only shrinks the data, so a buffer of the payload's length is always big
        // enough.
        var rbsp = new byte[payload.Length];
        var length = 0;
        var zeroes = 0;
        foreach (var value in payload)
        {
            // A 03 after two zero bytes is an emulation prevention byte and is dropped. For
            // example, 00 00 03 01 becomes 00 00 01.
            if (zeroes >= 2 && value == 3)
            {
                zeroes = 0;
                continue;
            }

            rbsp[length++] = value;
            zeroes = value == 0 ? zeroes + 1 : 0;
        }

        var bits = new BitReader(rbsp.AsSpan(0, length));

        // The fields read and discarded here are profile_idc, the constraint flags, level_idc and
        // seq_parameter_set_id.
        var profile = bits.ReadBits(8);
        bits.ReadBits(8);
        bits.ReadBits(8);
        bits.ReadUe();

        long chroma = 1;
        var separateColourPlanes = false;
        // Only these profile_idc values carry chroma format, bit depth and scaling matrix fields.
        // Other profiles keep the default 4:2:0 chroma.
        if (profile is 44 or 83 or 86 or 100 or 110 or 118 or 122 or 128 or 134 or 135 or 138 or 139 or 244)
        {
            chroma = bits.ReadUe();
            if (chroma == 3)
            {
                separateColourPlanes = bits.ReadBits(1) != 0;
            }

            bits.ReadUe();
            bits.ReadUe();
            bits.ReadBits(1);
            if (bits.ReadBits(1) != 0)
            {
                // Eight lists are read for chroma formats other than 4:4:4 and twelve for 4:4:4.
                // The first six are 4x4 lists with 16 entries, and the rest are 8x8 lists with 64.
                for (var i = 0; i < (chroma != 3 ? 8 : 12) && !bits.Failed; i++)
                {
                    if (bits.ReadBits(1) != 0)
                    {
                        SkipScalingList(ref bits, i < 6 ? 16 : 64);
                    }
                }
            }
        }

        // Skips log2_max_frame_num_minus4.
        bits.ReadUe();

        var picOrderCntType = bits.ReadUe();
        if (picOrderCntType == 0)
        {
            bits.ReadUe();
        }
        else if (picOrderCntType == 1)
        {
            bits.ReadBits(1);
            bits.ReadSe();
            bits.ReadSe();
            var cycle = bits.ReadUe();
            for (long i = 0; i < cycle && !bits.Failed; i++)
            {
                bits.ReadSe();
            }
        }

        // Skips max_num_ref_frames and the gaps-in-frame-num flag.
        bits.ReadUe();
        bits.ReadBits(1);

        var mbsWidth = bits.ReadUe() + 1;
        var mbsHeight = bits.ReadUe() + 1;
        var frameOnly = bits.ReadBits(1) != 0;

        if (!frameOnly)
        {
            // Skips mb_adaptive_frame_field_flag, which only exists when field coding is allowed.
            bits.ReadBits(1);
        }

        // Skips direct_8x8_inference_flag.
        bits.ReadBits(1);

        long left = 0;
        long right = 0;
        long top = 0;
        long bottom = 0;
        if (bits.ReadBits(1) != 0)
        {
            left = bits.ReadUe();
            right = bits.ReadUe();
            top = bits.ReadUe();
            bottom = bits.ReadUe();
        }

        // A truncated payload reads back as zeroes, which would still give a valid looking size;
        // refuse it instead.
        if (bits.Failed)
        {
            return false;
        }

        // Field-coded streams count height in map units of two macroblock rows.
        var frameUnits = frameOnly ? 1 : 2;
        long cropUnitX = 1;
        long cropUnitY = frameUnits;
        if (chroma != 0 && !separateColourPlanes)
        {
            cropUnitX = chroma == 3 ? 1 : 2;
            cropUnitY = (chroma == 1 ? 2 : 1) * frameUnits;
        }

        // For example, 120 by 68 macroblocks in 4:2:0 frame-only coding with bottom crop 4 gives
        // 1920 by 68*16 - 2*4 = 1080.
        var widthLong = mbsWidth * 16L - cropUnitX * (left + right);
        var heightLong = frameUnits * mbsHeight * 16L - cropUnitY * (top + bottom);

        // The size must be between 1 and 65535 in each dimension. Otherwise the method fails and
        // the outputs stay at zero.
        if (widthLong is < 1 or > ushort.MaxValue || heightLong is < 1 or > ushort.MaxValue)
        {
            return false;
        }

        width = (int)widthLong;
        height = (int)heightLong;
        return true;
    }

    /// <summary>Consumes one scaling list so that the fields after it are read from the right position.</summary>
    private static void SkipScalingList(scoped ref BitReader bits, int size)
    {
        long previous = 8;
        long value = 8;
        for (var i = 0; i < size && !bits.Failed; i++)
        {
            // After a delta makes the value zero, every remaining entry repeats the previous value
            // without reading more bits.
            if (value != 0)
            {
                value = (previous + bits.ReadSe() + 256) % 256;
            }

            previous = value == 0 ? previous : value;
        }
    }

    /// <summary>Reads the bit and Exp-Golomb values of an RBSP.</summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        public BitReader(ReadOnlySpan<byte> data)
        {
            _data = data;
        }

        public bool Failed { get; private set; }

        public int ReadBits(int count)
        {
            var result = 0;
            for (var i = 0; i < count; i++)
            {
                // Bits are read most significant first, across byte boundaries.
                var index = _position >> 3;
                if (index >= _data.Length)
                {
                    Failed = true;
                    return 0;
                }

                result = (result << 1) | ((_data[index] >> (7 - (_position & 7))) & 1);
                _position++;
            }

            return result;
        }

        public long ReadUe()
        {
            var zeros = 0;
            while (!Failed && ReadBits(1) == 0)
            {
                // More than 31 leading zeros is treated as corrupt data, which keeps the decoded
                // value within a long.
                if (++zeros > 31)
                {
                    Failed = true;
                    return 0;
                }
            }

            if (Failed)
            {
                return 0;
            }

            long value = 0;
            for (var i = 0; i < zeros; i++)
            {
                value = (value << 1) | (uint)ReadBits(1);
            }

            // For example, the bits 00101 have two leading zeros and a suffix of 01, which decodes
            // to 3 + 1 - 1... rather (1<<2) - 1 + 1 = 4.
            return (1L << zeros) - 1 + value;
        }

        public long ReadSe()
        {
            var code = ReadUe();
            // Odd codes map to positive values and even codes to negative ones. For example, 3
            // gives +2 and 4 gives -2.
            return (code & 1) == 0 ? -(code / 2) : (code + 1) / 2;
        }
    }
}
