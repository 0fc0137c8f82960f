/*
 * Paints a 96-bit marker (a monitor, a frame counter and a capture time) into a frame's pixels and
 * reads it back from a decoded frame, alongside helpers that draw moving test content. Encode
 * packs the claim into 12 bytes closed by a CRC-8, one bit for each of the 16 by 6 cells.
 * SampleCell decides whether a cell reads as lit by averaging its inner pixels. The VideoFrame
 * overloads only pass the frame's pixels, size and stride on to span overloads. SyntheticPattern
 * fills a frame from its index with gradients, bouncing coloured boxes and a scrolling block of
 * glyphs.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Galnevia.Media;

/// <summary>A claim decoded out of a marker, or nothing if there is none.</summary>
public readonly record struct SyntheticFrameInfo(byte MonitorId, uint FrameCounter, long CaptureTimeMilliseconds);

/// <summary>
/// Tells which monitor a decoded frame came from: the frame carries a small marker with its
/// monitor, its counter and its capture time, painted into its own pixels.
/// </summary>
public static partial class SyntheticFrame
{
    /// <summary>16 wide, 6 tall: 96 bits, one for each bit of the payload.</summary>
    public const int Columns = 16;
    public const int Rows = 6;

    /// <summary>Below this the picture is too small for the marker to survive encoding reliably.</summary>
    public const int MinReliableWidth = Columns * 10;
    /// <summary>
    /// 160 is ten pixels for each of the 16 columns; 96 is sixteen pixels for each of the 6 rows.
    /// </summary>
    public const int MinReliableHeight = 16 * 6;

    /// <summary>Twelve bytes: one bit per cell.</summary>
    private const int PayloadSize = 12;

    /// <summary>48 bits: 8,925 years of milliseconds, which is enough.</summary>
    private const long TimeMask = (1L << 48) - 1;

    /// <summary>Paints the claim onto the frame. The rest of the frame is <see cref="SyntheticPattern"/>'s business.</summary>
    public static void Render(VideoFrame frame, SyntheticFrameInfo info)
    {
        ArgumentNullException.ThrowIfNull(frame);
        Render(frame.Pixels, frame.Width, frame.Height, frame.Stride, info);
    }

    public static bool TryRead(VideoFrame frame, out SyntheticFrameInfo info)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return TryRead(frame.Pixels, frame.Width, frame.Height, frame.Stride, out info);
    }

    /// <summary>
    /// Reads within the top-left width by height of the frame rather than the whole of it.
    /// </summary>
    public static bool TryRead(VideoFrame frame, int width, int height, out SyntheticFrameInfo info)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A region larger than the frame returns false with a default claim instead of throwing;
        // rows are still addressed with the frame's own stride.
        if (width > frame.Width || height > frame.Height)
        {
            info = default;
            return false;
        }
        return TryRead(frame.Pixels, width, height, frame.Stride, out info);
    }

    /// <summary>
    /// Layout: byte 0 is the monitor, bytes 1 to 4 the counter, bytes 5 to 10 the low 48 bits of
    /// the time, and byte 11 the CRC of bytes 0 to 10. The top 16 bits of the time are dropped by
    /// writing it as 8 little-endian bytes and keeping only the first 6. The payload must be at
    /// least 12 bytes.
    /// </summary>
    private static void Encode(SyntheticFrameInfo info, Span<byte> payload)
    {
        payload[0] = info.MonitorId;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.Slice(1, 4), info.FrameCounter);
        Span<byte> time = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(time, info.CaptureTimeMilliseconds & TimeMask);
        time[..6].CopyTo(payload.Slice(5, 6));
        payload[11] = Crc8(payload[..11]);
    }

    /// <summary>
    /// Whether a cell reads as lit: the mean of its colour channels, sampled on a grid inset by a
    /// quarter on each side to stay clear of the edges the encoder blurs, is above half.
    /// </summary>
    private static bool SampleCell(ReadOnlySpan<byte> bgra, int stride, int left, int top, int right, int bottom)
    {
        // Example: for a cell spanning 0 to 10 across and 0 to 16 down, the insets are 2 and 4, so
        // x runs 2 to 7 and y runs 4 to 11. Both steps are 1, giving 48 pixels and 144 channel
        // samples. The Max with x0 + 1 keeps at least one column and one row in cells too small to
        // inset.
        var insetX = (right - left) / 4;
        var insetY = (bottom - top) / 4;
        var x0 = left + insetX;
        var x1 = Math.Max(x0 + 1, right - insetX);
        var y0 = top + insetY;
        var y1 = Math.Max(y0 + 1, bottom - insetY);
        var stepX = Math.Max(1, (x1 - x0) / 8);
        var stepY = Math.Max(1, (y1 - y0) / 8);
        long sum = 0;
        var samples = 0;
        for (var y = y0; y < y1; y += stepY)
        {
            var row = bgra[(y * stride)..];
            for (var x = x0; x < x1; x += stepX)
            {
                // Four bytes per pixel; the first three are summed and the fourth is skipped.
                var at = x * 4;
                sum += row[at] + row[at + 1] + row[at + 2];
                samples += 3;
            }
        }
        // The mean uses integer division: 127.9 becomes 127 and reads as dark, while 128 or more
        // reads as lit.
        return samples > 0 && sum / samples > 127;
    }

    /// <summary>
    /// Paints a gradient band from row <paramref name="top"/> to the bottom of the picture, and a
    /// box that moves across it with the counter, so the encoder has motion to deal with.
    /// </summary>
    private static void RenderMotion(Span<byte> bgra, int width, int height, int stride, int top, uint counter)
    {
        // Nothing is drawn when top is at or past the picture's last row.
        var bandHeight = height - top;
        if (bandHeight <= 0)
        {
            return;
        }

        var band = bgra.Slice(top * stride, width * 4);
        for (var x = 0; x < width; x++)
        {
            // The ramp runs from 48 at x = 0 to at most 143 at the right edge. Byte 1 gets 120
            // minus half the ramp value and byte 2 gets half of it, so the pixel at x = 0 is 48,
            // 96, 24, 255.
            var red = (byte)(48 + x * 96 / width);
            var entry = band.Slice(x * 4, 4);
            entry[0] = red;
            entry[1] = (byte)(120 - red / 2);
            entry[2] = (byte)(red / 2);
            entry[3] = 255;
        }
        // The first band row is copied down, so the gradient varies only across x.
        for (var y = top + 1; y < height; y++)
        {
            band.CopyTo(bgra.Slice(y * stride, width * 4));
        }

        var boxWidth = Math.Max(4, width / 8);
        var boxHeight = Math.Max(4, bandHeight / 3);
        var reachX = Math.Max(1, width - boxWidth);
        var reachY = Math.Max(1, bandHeight - boxHeight);
        // The box steps 8 pixels right per counter and wraps to the left at reachX. Vertically it
        // moves 3 rows per counter and bounces: with reachY = 10 and counter 5, travel is 15 and
        // the box sits 20 - 15 = 5 rows below top. Both products are 64-bit, so a large counter
        // cannot overflow them.
        var x0 = (int)((long)(counter * 8UL) % reachX);
        var travel = (int)((long)(counter * 3UL) % (2L * reachY));
        var y0 = top + (travel < reachY ? travel : 2 * reachY - travel);
        for (var y = y0; y < Math.Min(height, y0 + boxHeight); y++)
        {
            // The clip at the right edge binds only for pictures under four pixels wide, where the
            // minimum box width is larger than the picture.
            var row = bgra.Slice(y * stride + x0 * 4, Math.Min(boxWidth, width - x0) * 4);
            for (var i = 0; i < row.Length; i += 4)
            {
                row[i] = 32;
                row[i + 1] = 208;
                row[i + 2] = 240;
                row[i + 3] = 255;
            }
        }
    }

    /// <summary>
    /// CRC-8 with polynomial 0x07 and initial value 0xFF, over the first eleven bytes of the payload.
    /// </summary>
    private static byte Crc8(ReadOnlySpan<byte> data)
    {
        // MSB-first, with no reflection and no final XOR; the byte casts drop the bit shifted out
        // of the top. Any single flipped bit in the eleven bytes changes the result.
        var crc = (byte)0xFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
            }
        }
        return crc;
    }

    private static void CheckGeometry(int length, int width, int height, int stride)
    {
        // The minimums are 16 pixels wide and PayloadSize, twelve, tall.
        if (width < Columns || height < PayloadSize)
        {
            throw new ArgumentException($"A synthetic picture is at least {Columns}x{PayloadSize} pixels.");
        }
        // The last row needs only width * 4 bytes, not a full stride: width 100, height 50 and
        // stride 512 need 49 * 512 + 400 = 25,488 bytes.
        if (stride < width * 4 || length < (height - 1) * stride + width * 4)
        {
            throw new ArgumentException("The buffer is too small for the picture.");
        }
    }
}
/// <summary>
/// Frames worth looking at: flat colours tell the encoder nothing it has not heard before,
/// and a decoder can be right on those for reasons other than having read the file.
/// </summary>
internal static class SyntheticPattern
{
    private const uint Opaque = 0xFF000000;

    public static void Fill(VideoFrame frame, int index)
    {
        Fill(frame.Pixels, frame.Width, frame.Height, frame.Stride, index);
    }

    public static void Fill(Span<byte> pixels, int width, int height, int stride, int index)
    {
        // Each pixel is a column colour plus a row colour, both packed as 0x00RRGGBB. Column
        // channels stay in 16 to 104 and row channels in 8 to 120, so each sum is at most 224 and
        // no channel carries into its neighbour when the packed values are added.
        var colours = new uint[width];
        var rows = new uint[height];
        for (var x = 0; x < width; x++)
        {
            // The index shifts the column phase by 0.045 and the row phase by -0.03 per frame, so
            // the gradient drifts a little every frame.
            var t = (double)x / width * 5.0 + index * 0.045;
            colours[x] = Pack((int)(60 + 44 * Math.Sin(t)), (int)(60 + 44 * Math.Sin(t * 0.7 + 2)), (int)(60 + 44 * Math.Sin(t * 1.3 + 4)));
        }
        for (var y = 0; y < height; y++)
        {
            var t = (double)y / height * 4.0 - index * 0.03;
            rows[y] = Pack((int)(64 + 56 * Math.Sin(t + 1)), (int)(64 + 56 * Math.Sin(t * 1.2)), (int)(64 + 56 * Math.Sin(t * 0.8 + 3)));
        }

        for (var y = 0; y < height; y++)
        {
            var row = MemoryMarshal.Cast<byte, uint>(pixels.Slice(y * stride, width * 4));
            // Adding Opaque sets the top byte to 0xFF; on little-endian hardware each uint is
            // stored as blue, green, red, alpha.
            var rowAdd = rows[y] + Opaque;
            for (var x = 0; x < row.Length; x++)
            {
                row[x] = colours[x] + rowAdd;
            }
        }

        // Boxes are drawn over the gradient and the glyph block over both, so the order decides
        // what covers what.
        DrawBoxes(pixels, width, height, stride, index);
        DrawText(pixels, width, height, stride, index);
    }

    private static uint Pack(int r, int g, int b)
    {
        return (uint)((r << 16) | (g << 8) | b);
    }

    /// <summary>
    /// Boxes are what makes chroma subsampling, scaling and the bit budget visible: a ramp can pass
    /// all three of them.
    /// </summary>
    private static void DrawBoxes(Span<byte> pixels, int width, int height, int stride, int index)
    {
        for (var i = 0; i < BoxColors.Length; i++)
        {
            // Box i shrinks as i grows, never below 8 pixels a side. The i * 197 and i * 131 terms
            // start each box somewhere different, and the (3 + i * 2) and (2 + i) factors give
            // each box its own speed. At width 1920, box 0 is 384 wide and bounces between 0 and
            // 1536, 3 pixels per index.
            var boxWidth = Math.Max(8, width / (5 + i));
            var boxHeight = Math.Max(8, height / (4 + i));
            var x = Bounce(index * (3 + i * 2) + i * 197, Math.Max(1, width - boxWidth));
            var y = Bounce(index * (2 + i) + i * 131, Math.Max(1, height - boxHeight));
            for (var row = y; row < Math.Min(height, y + boxHeight); row++)
            {
                var span = MemoryMarshal.Cast<byte, uint>(pixels.Slice(row * stride, width * 4));
                // The clip binds only when the picture is narrower than the 8-pixel minimum box.
                span.Slice(x, Math.Min(boxWidth, width - x)).Fill(BoxColors[i]);
            }
        }
    }

    /// <summary>
    /// A block of glyph-like cells, dark on light, scrolling with the index: chroma subsampling
    /// and resizing are judged by what they do to small high-contrast edges and repeated
    /// structure, and that is what this is.
    /// </summary>
    private static void DrawText(Span<byte> pixels, int width, int height, int stride, int index)
    {
        // The block is a quarter of the width and a third of the height, at least 16 but never
        // larger than the picture. It sits near the top left, moved in as needed so it fits.
        var boxWidth = Math.Min(width, Math.Max(16, width / 4));
        var boxHeight = Math.Min(height, Math.Max(16, height / 3));
        var x0 = Math.Min(width - boxWidth, width / 16);
        var y0 = Math.Min(height - boxHeight, height / 12);
        var scroll = index * 2;
        for (var y = 0; y < boxHeight; y++)
        {
            var row = MemoryMarshal.Cast<byte, uint>(pixels.Slice((y0 + y) * stride, width * 4));
            // Glyph cells are 7 wide and 12 tall, lit only in a 5 by 9 area after a one-pixel gap
            // on the left and top; for example, x = 8 is column 1's first drawable pixel. Adding
            // scroll moves the text up two rows per index.
            var line = y + scroll;
            var glyphRow = line / 12;
            var inGlyph = line % 12 - 1;
            for (var x = 0; x < boxWidth; x++)
            {
                var glyphColumn = x / 7;
                var inColumn = x % 7 - 1;
                var lit = false;
                if (inColumn is >= 0 and < 5 && inGlyph is >= 0 and < 9)
                {
                    // A hash of the glyph's place, so a given glyph always draws the same way.
                    var hash = glyphColumn * 73856093 ^ glyphRow * 19349663 ^ unchecked((int)0x9E3779B9);
                    hash = (hash ^ (hash >>> 15)) * 0x2C1B3C6D;
                    // The bit index (inColumn * 3 + inGlyph * 5) % 31 stays below 32, so the shift
                    // is in range. Lit pixels draw near black and the rest near white.
                    lit = (((hash ^ (hash >>> 12)) >>> ((inColumn * 3 + inGlyph * 5) % 31)) & 1) != 0;
                }
                row[x0 + x] = lit ? 0xFF101010u : 0xFFF2F2F2u;
            }
        }
    }

    /// <summary>
    /// A position bounced back and forth between 0 and span, so a box moves smoothly.
    /// </summary>
    private static int Bounce(int position, int span)
    {
        // span must be at least 1 or the modulo divides by zero, and both callers pass Math.Max(1,
        // ...). With span 10, position 7 gives 7, 14 gives 6 and 20 gives 0.
        var period = 2 * span;
        var p = position % period;
        return p <= span ? p : period - p;
    }

    /// <summary>Bright enough that every chroma plane sees it.</summary>
    private static readonly uint[] BoxColors =
    [
        0xFFE03020, // red
        0xFF20C040, // green
        0xFF2050F0, // blue
        0xFFF0D020, // amber
    ];
}
