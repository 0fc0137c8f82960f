/*
 * Holds fixed-size values for paper sizes and resolutions used by document devices. Each reads and
 * writes its fields in order through a SpanReader or SpanWriter passed by reference, so a caller
 * can decode or encode several of them in sequence from one buffer.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>A paper, page or feeder-window size, in hundredths of a millimetre.</summary>
/// <param name="WidthHundredthsMm">The width.</param>
/// <param name="HeightHundredthsMm">The height.</param>
public readonly record struct PaperSize(uint WidthHundredthsMm, uint HeightHundredthsMm)
{
    /// <summary>The number of bytes a paper size occupies in a payload.</summary>
    public const int EncodedSize = 8;

    /// <summary>
    /// A zero width or height makes the size invalid, but TryRead does not apply this check.
    /// </summary>
    internal bool IsValid => WidthHundredthsMm != 0 && HeightHundredthsMm != 0;

    internal static bool TryRead(ref SpanReader reader, out PaperSize size)
    {
        size = default;
        // Width is read before height, 4 bytes each, which matches Write and the EncodedSize of 8;
        // on a short read the size stays default.
        if (!reader.TryU32(out var width) || !reader.TryU32(out var height))
        {
            return false;
        }
        size = new PaperSize(width, height);
        return true;
    }

    internal void Write(ref SpanWriter writer)
    {
        writer.U32(WidthHundredthsMm);
        writer.U32(HeightHundredthsMm);
    }
}

/// <summary>A resolution, in dots per inch.</summary>
/// <param name="XDpi">The horizontal resolution.</param>
/// <param name="YDpi">The vertical resolution.</param>
public readonly record struct PrintResolution(ushort XDpi, ushort YDpi)
{
    /// <summary>The number of bytes a print resolution occupies in a payload.</summary>
    public const int EncodedSize = 4;

    internal bool IsValid => XDpi != 0 && YDpi != 0;

    internal static bool TryRead(ref SpanReader reader, out PrintResolution resolution)
    {
        resolution = default;
        // X is read before Y, 2 bytes each, which matches Write and the EncodedSize of 4; on a
        // short read the resolution stays default.
        if (!reader.TryU16(out var x) || !reader.TryU16(out var y))
        {
            return false;
        }
        resolution = new PrintResolution(x, y);
        return true;
    }

    internal void Write(ref SpanWriter writer)
    {
        writer.U16(XDpi);
        writer.U16(YDpi);
    }
}
