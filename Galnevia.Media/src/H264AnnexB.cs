/*
 * Scans H.264 Annex B data by start code, taking the NAL unit type from the low five bits of each
 * unit's first byte. Inspect and ExtractParameterSets both walk units with TryFindNal up to the
 * first slice, so only parameter sets ahead of the picture data count. ParametersFromExtradata
 * turns an AVCC configuration record into the same start-code-prefixed SPS and PPS block, or hands
 * extradata that is already Annex B to ExtractParameterSets.
 */
namespace Galnevia.Media;

/// <summary>What first showed up in one Annex B access unit.</summary>
internal readonly record struct AccessUnitInfo(bool HasSps, bool HasPps, bool HasSlice, bool IsIdr);

/// <summary>
/// Reads H.264 Annex B byte streams without pulling in a parser.
/// </summary>
internal static class H264AnnexB
{
    public const byte NalSliceNonIdr = 1;   // P and B frames
    public const byte NalSliceIdr = 5;
    public const byte NalSps = 7;
    public const byte NalPps = 8;

    static ReadOnlySpan<byte> StartCode3 => [0x00, 0x00, 0x01];
    static ReadOnlySpan<byte> StartCode4 => [0x00, 0x00, 0x00, 0x01];

    public static AccessUnitInfo Inspect(ReadOnlySpan<byte> data)
    {
        var hasSps = false;
        var hasPps = false;
        var position = 0;
        while (TryFindNal(data, position, out var start, out var end))
        {
            var type = (byte)(data[start] & 0x1f);
            // Types 1 through 5 all count as a slice and end the scan; only type 5 marks an IDR.
            if (type is >= NalSliceNonIdr and <= NalSliceIdr)
                return new AccessUnitInfo(hasSps, hasPps, true, type == NalSliceIdr);
            switch (type)
            {
                case NalSps: hasSps = true; break;
                case NalPps: hasPps = true; break;
            }
            // Searching again from the payload start finds the start code that ends this unit,
            // which also opens the next one.
            position = start;
        }
        return new AccessUnitInfo(hasSps, hasPps, false, false);
    }

    /// <summary>
    /// The sps and pps NALUs of <paramref name="data"/> before its first slice,
    /// each behind a 00 00 00 01 start code, in stream order, or null unless
    /// both a sequence and a picture parameter set were found.
    /// </summary>
    public static byte[]? ExtractParameterSets(ReadOnlySpan<byte> data)
    {
        var output = new List<byte>(128);
        var hasSps = false;
        var hasPps = false;
        var position = 0;
        while (TryFindNal(data, position, out var start, out var end))
        {
            var type = (byte)(data[start] & 0x1f);
            if (type is NalSps or NalPps)
            {
                // Every unit is emitted behind a four-byte start code, whichever start code length
                // the input used.
                output.AddRange(StartCode4.ToArray());
                for (var i = start; i < end; i++) output.Add(data[i]);
                if (type == NalSps) hasSps = true; else hasPps = true;
            }
            else if (type is >= NalSliceNonIdr and <= NalSliceIdr)
            {
                break;
            }
            position = start;
        }
        return hasSps && hasPps ? output.ToArray() : null;
    }

    /// <summary>
    /// Flattens an AVCC decoder configuration record (configurationVersion,
    /// profile/level, lengthSizeMinusOne, numOfSequenceParameterSets, then for
    /// each one a sixteen bit length and its NALU, then the picture parameter
    /// sets the same way) into the same Annex B parameter set block
    /// <see cref="ExtractParameterSets"/> produces. Data that already opens with
    /// an Annex B start code is read as such; a short, malformed or incomplete
    /// record yields null.
    /// </summary>
    public static byte[]? ParametersFromExtradata(ReadOnlySpan<byte> extradata)
    {
        if (extradata.Length < 7) return null;
        if (extradata.StartsWith(StartCode3) || extradata.StartsWith(StartCode4))
            return ExtractParameterSets(extradata);
        if (extradata[0] != 1) return null;

        var output = new List<byte>(128);
        // Bytes 0 to 4 are configurationVersion, profile, compatibility, level and
        // lengthSizeMinusOne; byte 5 holds the SPS count in its low five bits.
        var position = 5;                       // configurationVersion .. lengthSizeMinusOne
        var count = extradata[position++] & 0x1f;
        for (var i = 0; i < count; i++)
            if (!AppendLengthPrefixed(extradata, ref position, output)) return null;
        if (position >= extradata.Length) return null;
        // The PPS count uses the whole byte; a record that ends right after its SPS entries yields
        // null.
        var ppsCount = extradata[position++];
        for (var i = 0; i < ppsCount; i++)
            if (!AppendLengthPrefixed(extradata, ref position, output)) return null;
        return count > 0 && ppsCount > 0 ? output.ToArray() : null;
    }

    static bool AppendLengthPrefixed(ReadOnlySpan<byte> data, ref int position, List<byte> destination)
    {
        if (position + 2 > data.Length) return false;
        // Big-endian, so bytes 01 2C give a length of 300. A zero length or one running past the
        // data fails the whole record.
        var length = (data[position] << 8) | data[position + 1];
        position += 2;
        if (length == 0 || position + length > data.Length) return false;
        destination.AddRange(StartCode4.ToArray());
        for (var i = 0; i < length; i++) destination.Add(data[position + i]);
        position += length;
        return true;
    }

    /// <summary>
    /// Locates the next NALU after <paramref name="from"/>. The end stops
    /// before the next three-byte start code, without the zero bytes before it.
    /// </summary>
    static bool TryFindNal(ReadOnlySpan<byte> data, int from, out int payloadStart, out int payloadEnd)
    {
        payloadStart = payloadEnd = 0;
        if (from >= data.Length) return false;
        var found = data[from..].IndexOf(StartCode3);
        if (found < 0) return false;
        payloadStart = from + found + 3;
        if (payloadStart >= data.Length) return false;
        var nextStart = data[payloadStart..].IndexOf(StartCode3);
        // Example: for 00 00 00 01 67 AA 00 00 00 01 68 scanned from 0, the start code is found at
        // 1 and the payload starts at 4. The next start code is at 7, and dropping trailing zeros
        // pulls the end back to 6, giving 67 AA. The extra zero of a four-byte start code
        // therefore never joins a payload.
        payloadEnd = nextStart < 0 ? data.Length : payloadStart + nextStart;
        while (payloadEnd > payloadStart && data[payloadEnd - 1] == 0) payloadEnd--;
        // A payload made only of zero bytes reports no unit, which ends the caller's loop.
        return payloadEnd > payloadStart;
    }
}
