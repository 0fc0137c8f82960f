/*
 * Walks an Annex B access unit from one start code to the next and checks the header of every NAL
 * unit. For a sequence parameter set it unescapes the first bytes to read the profile, and for
 * High also the chroma format and bit depths. The first unit that fails ends the walk with false
 * and a reason sentence; true comes back only when every unit passes. The decoder calls TryCheck
 * on each unit before FFmpeg sees it whenever a picture limit is set.
 */
using System;

namespace Galnevia.Media;

/// <summary>
/// Decides whether an H.264 access unit may be handed to a decoder.
/// </summary>
internal static class H264StreamPolicy
{
    /// <summary>
    /// The most NAL units one access unit may hold.
    /// </summary>
    public const int MaxNalUnits = 64;

    // How many bytes of the sequence parameter set are unescaped; the profile and the fields
    // checked after it fit in them.
    private const int SpsPrefixBytes = 32;

    /// <summary>
    /// Decides the access unit, approving it or naming what decided against it.
    /// </summary>
    public static bool TryCheck(ReadOnlySpan<byte> accessUnit, out string? reason)
    {
        reason = null;

        // Searching for three bytes finds both 3-byte and 4-byte start codes; the extra zero of a
        // 4-byte code is trimmed off the unit before it.
        ReadOnlySpan<byte> start = [0, 0, 1];
        // Bytes before the first start code are not checked.
        int position = accessUnit.IndexOf(start);
        if (position < 0)
        {
            reason = "the access unit holds no NAL unit";
            return false;
        }

        int units = 0;
        while (true)
        {
            // The count rises before each unit is examined, so the 65th unit is refused even if
            // every unit is well formed.
            if (++units > MaxNalUnits)
            {
                reason = $"the access unit holds more than {MaxNalUnits} NAL units";
                return false;
            }

            ReadOnlySpan<byte> rest = accessUnit[(position + start.Length)..];
            int next = rest.IndexOf(start);

            // The leading zero of a following 4-byte start code is not part of this NAL unit.
            ReadOnlySpan<byte> nal = rest[..(next < 0 ? rest.Length : next)].TrimEnd((byte)0);
            // Two start codes back to back, or one at the very end, leave an empty unit, which is
            // refused.
            if (nal.IsEmpty)
            {
                reason = "the access unit holds an empty NAL unit";
                return false;
            }

            if (!TryCheckNal(nal, out reason))
            {
                return false;
            }

            if (next < 0)
            {
                return true;
            }

            // next is measured from just after the current start code. With position 0 and the
            // next code 10 bytes into rest, position moves to 3 + 10 = 13, the start of that next
            // code.
            position += start.Length + next;
        }
    }

    private static bool TryCheckNal(ReadOnlySpan<byte> nal, out string? reason)
    {
        reason = null;

        // Of the header byte, the top bit is forbidden_zero_bit and the low five bits give the
        // unit type.
        byte header = nal[0];
        if ((header & 0x80) != 0)
        {
            reason = "a NAL unit has the forbidden bit set";
            return false;
        }

        int type = header & 0x1F;
        switch (type)
        {
            // Slices, SEI, picture parameter sets, and the delimiter, end and filler units.
            case 1:
            case 5:
            case 6:
            case 8:
            case 9:
            case 10:
            case 11:
            case 12:
                return true;
            case 7:
                // The header byte is dropped so the payload begins with profile_idc.
                return TryCheckSps(nal[1..], out reason);
            default:
                // Extension, prefix, subset and reserved units are not written by a camera and
                // would walk around this check.
                reason = $"a NAL unit of type {type} is not one that a camera writes";
                return false;
        }
    }

    private static bool TryCheckSps(ReadOnlySpan<byte> payload, out string? reason)
    {
        reason = null;

        // Only the first 32 unescaped bytes are read, and a shorter set fills only part of the
        // buffer, which length records.
        Span<byte> head = stackalloc byte[SpsPrefixBytes];
        int length = Unescape(payload, head);
        // Four bytes cover the profile, the constraint flags, the level and at least the start of
        // the fields read for High.
        if (length < 4)
        {
            reason = "a sequence parameter set is cut short";
            return false;
        }

        byte profile = head[0];
        switch (profile)
        {
            // Baseline, even the Constrained one inside it.
            case 66:
            // Main.
            case 77:
                return true;

            // High.
            case 100:
                // Past the profile, the constraint flags and the level.
                var reader = new BitReader(head.Slice(3, length - 3));
                if (!reader.TryReadUe(out _)
                    || !reader.TryReadUe(out uint chromaFormatIdc)
                    || !reader.TryReadUe(out uint lumaDepthMinus8)
                    || !reader.TryReadUe(out uint chromaDepthMinus8))
                {
                    reason = "a sequence parameter set is cut short";
                    return false;
                }

                // Only 8-bit 4:2:0 is accepted.
                if (chromaFormatIdc != 1)
                {
                    reason = $"the chroma format is {chromaFormatIdc}, only 4:2:0 is allowed";
                    return false;
                }

                if (lumaDepthMinus8 != 0 || chromaDepthMinus8 != 0)
                {
                    reason = $"the bit depth is {lumaDepthMinus8 + 8u} and {chromaDepthMinus8 + 8u}, only 8 bit is allowed";
                    return false;
                }

                return true;

            default:
                reason = $"the H.264 profile {profile} is not one of Baseline, Main and High";
                return false;
        }
    }

    // Drops the emulation prevention bytes, 00 00 03 standing for 00 00, until the destination
    // is full.
    private static int Unescape(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        int written = 0;
        int zeros = 0;

        foreach (byte next in payload)
        {
            if (written == destination.Length)
            {
                break;
            }

            // For example, 00 00 03 01 becomes 00 00 01. Because the zero count restarts after
            // each drop, 00 00 03 00 00 03 becomes four zeros.
            if (zeros >= 2 && next == 0x03)
            {
                zeros = 0;
                continue;
            }

            destination[written++] = next;
            zeros = next == 0 ? zeros + 1 : 0;
        }

        return written;
    }

    /// <summary>
    /// Reads an unescaped span bit by bit and reports running out with false instead of throwing.
    /// </summary>
    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        public BitReader(ReadOnlySpan<byte> data)
        {
            _data = data;
        }

        public bool TryReadBit(out int bit)
        {
            // Bits are read most significant first, so position 10 is byte 1, shifted right by 7 -
            // 2 = 5.
            int index = _position >> 3;
            if (index >= _data.Length)
            {
                bit = 0;
                return false;
            }

            bit = (_data[index] >> (7 - (_position & 7))) & 1;
            _position++;
            return true;
        }

        public bool TryReadUe(out uint value)
        {
            value = 0;

            int leadingZeros = 0;
            while (true)
            {
                if (!TryReadBit(out int bit))
                {
                    return false;
                }

                if (bit == 1)
                {
                    break;
                }

                // More than 31 leading zeros cannot be a valid code.
                if (++leadingZeros > 31)
                {
                    return false;
                }
            }

            uint rest = 0;
            for (int i = 0; i < leadingZeros; i++)
            {
                if (!TryReadBit(out int bit))
                {
                    return false;
                }

                rest = (rest << 1) | (uint)bit;
            }

            // The value is 2^zeros - 1 plus the bits after the one: 1 gives 0, 010 gives 1, and
            // 00111 gives 3 + 3 = 6. The shift is done in long because 1 << 31 would be negative
            // as an int.
            value = (uint)((1L << leadingZeros) - 1 + rest);
            return true;
        }
    }
}
