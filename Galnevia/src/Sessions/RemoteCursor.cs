/*
 * Turns the host's pointer shape into a cursor of this PC, so the views show the host's pointer
 * drawn locally. A mono shape is its AND and XOR masks as they come; a colour shape is a 32-bit
 * picture with its alpha; a masked colour shape keeps its colour where the alpha byte is 0 and
 * XORs with the screen where it is 0xFF, which is what a cursor's AND mask over a colour picture
 * does. The handle belongs to this process and is destroyed once nothing shows it.
 */
using System.Runtime.InteropServices;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>Cursors made from the host's pointer shapes.</summary>
internal static partial class RemoteCursor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    /// <summary>
    /// The cursor of a shape, or zero for none: no shape, the plain arrow, a shape whose sizes do
    /// not agree with its bytes, or one Windows would not make.
    /// </summary>
    public static nint TryCreate(PointerShapeMessage? shape)
    {
        if (shape is null || shape.Kind == PointerShapeKind.None || !shape.IsWellFormed)
        {
            return nint.Zero;
        }

        int width = shape.Width;
        var pixels = shape.Pixels.Span;
        nint mask = nint.Zero, color = nint.Zero;
        try
        {
            if (shape.Kind == PointerShapeKind.Monochrome)
            {
                // AND rows over XOR rows, as the message carries them, in the word-aligned rows a
                // bitmap takes.
                mask = MonoBitmap(width, shape.Height, pixels, shape.Pitch);
            }
            else
            {
                int height = shape.Height;
                var bgra = new byte[width * height * 4];
                var andBits = new byte[MonoStride(width) * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int from = y * shape.Pitch + x * 4, to = (y * width + x) * 4;
                        bgra[to] = pixels[from];
                        bgra[to + 1] = pixels[from + 1];
                        bgra[to + 2] = pixels[from + 2];
                        if (shape.Kind == PointerShapeKind.Color)
                        {
                            bgra[to + 3] = pixels[from + 3];
                        }
                        else if (pixels[from + 3] == 0xFF)
                        {
                            // Masked colour: this pixel is XORed with the screen.
                            andBits[y * MonoStride(width) + x / 8] |= (byte)(0x80 >> (x % 8));
                        }
                    }
                }

                mask = CreateBitmap(width, height, 1, 1, andBits);
                color = CreateBitmap(width, height, 1, 32, bgra);
            }

            if (mask == nint.Zero)
            {
                return nint.Zero;
            }

            var info = new IconInfo { IsIcon = 0, HotspotX = shape.HotX, HotspotY = shape.HotY, Mask = mask, Color = color };
            return CreateIconIndirect(ref info);
        }
        finally
        {
            // The cursor keeps copies of the bitmaps it was made from.
            if (mask != nint.Zero) DeleteObject(mask);
            if (color != nint.Zero) DeleteObject(color);
        }
    }

    /// <summary>Destroys a cursor made here; zero is nothing to destroy.</summary>
    public static void Destroy(nint cursor)
    {
        if (cursor != nint.Zero)
        {
            DestroyCursor(cursor);
        }
    }

    /// <summary>A bitmap row of one bit per pixel is a whole number of 16-bit words.</summary>
    private static int MonoStride(int width) => (width + 15) / 16 * 2;

    private static nint MonoBitmap(int width, int height, ReadOnlySpan<byte> pixels, int pitch)
    {
        int stride = MonoStride(width);
        var bits = new byte[stride * height];
        int row = (width + 7) / 8;
        for (int y = 0; y < height; y++)
        {
            pixels.Slice(y * pitch, row).CopyTo(bits.AsSpan(y * stride, row));
        }

        return CreateBitmap(width, height, 1, 1, bits);
    }

    [LibraryImport("gdi32.dll")]
    private static partial nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[] bits);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(nint handle);

    [LibraryImport("user32.dll")]
    private static partial nint CreateIconIndirect(ref IconInfo info);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyCursor(nint cursor);
}
