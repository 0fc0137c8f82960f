/*
 * The span forms of SyntheticFrame's Render and TryRead. The marker is a grid of 16 by 6 cells
 * across the top of the picture, each cell 1/16 of the width wide and as tall as it is wide
 * (at least 16 rows), but never taller than a sixth of the picture; a lit cell is white, a dark
 * one black. Render paints every row of the picture: the grid's rows, then the motion band below.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Galnevia.Media;

public static partial class SyntheticFrame
{
    /// <summary>Paints the claim into a BGRA picture, with the motion band below it.</summary>
    public static void Render(Span<byte> bgra, int width, int height, int stride, SyntheticFrameInfo info)
    {
        CheckGeometry(bgra.Length, width, height, stride);
        Span<byte> payload = stackalloc byte[PayloadSize];
        Encode(info, payload);
        var (cellWidth, cellHeight) = Cells(width, height);
        // The grid's rows start opaque black across the whole width, so the columns right of the
        // last cell are painted too; then the lit cells go white.
        for (var y = 0; y < Rows * cellHeight; y++)
            MemoryMarshal.Cast<byte, uint>(bgra.Slice(y * stride, width * 4)).Fill(0xFF000000);
        for (var bit = 0; bit < PayloadSize * 8; bit++)
        {
            if ((payload[bit / 8] >> (7 - bit % 8) & 1) == 0) continue;
            var left = bit % Columns * cellWidth;
            var top = bit / Columns * cellHeight;
            for (var y = top; y < top + cellHeight; y++)
                bgra.Slice(y * stride + left * 4, cellWidth * 4).Fill(0xFF);
        }
        RenderMotion(bgra, width, height, stride, Rows * cellHeight, info.FrameCounter);
    }

    /// <summary>Reads the claim back out of a BGRA picture; false when there is none or its check fails.</summary>
    public static bool TryRead(ReadOnlySpan<byte> bgra, int width, int height, int stride, out SyntheticFrameInfo info)
    {
        info = default;
        CheckGeometry(bgra.Length, width, height, stride);
        Span<byte> payload = stackalloc byte[PayloadSize];
        payload.Clear();
        var (cellWidth, cellHeight) = Cells(width, height);
        for (var bit = 0; bit < PayloadSize * 8; bit++)
        {
            var left = bit % Columns * cellWidth;
            var top = bit / Columns * cellHeight;
            if (SampleCell(bgra, stride, left, top, left + cellWidth, top + cellHeight))
                payload[bit / 8] |= (byte)(0x80 >> bit % 8);
        }
        if (Crc8(payload[..11]) != payload[11])
            return false;
        Span<byte> time = stackalloc byte[8];
        time.Clear();
        payload.Slice(5, 6).CopyTo(time);
        info = new SyntheticFrameInfo(payload[0], BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(1, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(time));
        return true;
    }

    /// <summary>A cell's size in a picture of the given size.</summary>
    private static (int Width, int Height) Cells(int width, int height)
    {
        var cellWidth = width / Columns;
        return (cellWidth, Math.Max(1, Math.Min(height / Rows, Math.Max(16, cellWidth))));
    }
}
