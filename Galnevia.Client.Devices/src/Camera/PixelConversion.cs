/*
 * Converts camera pictures in NV12, IYUV, YV12, YUY2, UYVY, 24-bit and 32-bit RGB into 32-bit BGRA
 * rows. PictureLayout describes the source bytes and works out the minimum row size, the chroma
 * plane offsets and the shortest buffer that can hold the picture. Validate rejects any layout
 * that disagrees with the buffer, before any pointer is taken. ToBgra validates, then walks the
 * destination rows top to bottom, picks the matching source row (flipped for bottom-up pictures)
 * and the chroma row it shares, and hands each row to a per-format converter. The YUV converters
 * feed two pixels at a time through Store2 and Store, which apply YuvCoefficients in 16.16 fixed
 * point and clamp each channel into a byte.
 */
using System.Runtime.CompilerServices;
using Galnevia.Media;

namespace Galnevia.Client.Devices.Camera;

/// <summary>A picture's arrangement in memory, as far as turning it into colours goes.</summary>
/// 
/// <param name="Format">How the bytes are arranged.</param>
/// <param name="Width">How many pixels wide the picture is.</param>
/// <param name="Height">How many pixels high the picture is.</param>
/// <param name="Stride">
/// How many bytes one row takes, which is never less than <see cref="MinimumStride"/>. <c>4 * width</c> is
/// not a safe way to step from one row to the next for any format but the 32-bit ones.
/// </param>
/// <param name="BottomUp">Whether the first row in the buffer is the bottom row of the picture.</param>
/// <param name="ColorSpace">How the colours were written. Ignored for the formats with no YUV in them.</param>
/// <param name="PlaneRows">
/// How many rows the luma plane holds when it is padded past <see cref="Height"/>; <c>0</c> when it is not.
/// </param>
internal readonly record struct PictureLayout(
    CameraPixelFormat Format,
    int Width,
    int Height,
    int Stride,
    bool BottomUp = false,
    YuvColorSpace ColorSpace = default,
    int PlaneRows = 0)
{
    /// <summary>How many luma rows the buffer really holds, taking <see cref="PlaneRows"/> into account.</summary>
    ///
    /// <remarks>
    /// <para>
    /// What decides where the chroma planes start.
    /// <see href="https://learn.microsoft.com/windows/win32/medfound/yv12">YV12</see>.
    /// </para>
    /// </remarks>
    public int LumaRows => PlaneRows > Height ? PlaneRows : Height;

    /// <summary>The fewest bytes one row can take in this format.</summary>
    public int MinimumStride => Format switch
    {
        CameraPixelFormat.Yuy2 or CameraPixelFormat.Uyvy => Width * 2,
        CameraPixelFormat.Rgb24 => Width * 3,
        CameraPixelFormat.Rgb32 or CameraPixelFormat.Argb32 => Width * 4,
        _ => Width,
    };

    /// <summary>How many bytes one chroma row takes in the planar formats.</summary>
    ///
    /// <remarks>
    /// Half of <see cref="Stride"/>, rounded up.
    /// </remarks>
    public int ChromaStride => (Stride + 1) / 2;

    /// <summary>The fewest bytes a buffer holding this picture can be.</summary>
    ///
    /// <remarks>
    /// The last row of the last plane needs only the bytes of its own pixels rather than the whole of the
    /// stride, so a buffer that is not padded after its last row is accepted.
    /// </remarks>
    public long RequiredLength => Format switch
    {
        // The whole luma, then whole chroma rows; the last of those needs only the pixels that are there.
        CameraPixelFormat.Nv12 => (long)Stride * LumaRows + (long)Stride * (Height / 2 - 1) + Width,

        // The luma plane, then both chroma planes at their own stride, of which the second's last row needs
        // only half the width.
        CameraPixelFormat.I420 or CameraPixelFormat.Yv12 => (long)Stride * LumaRows
            + (long)ChromaStride * (LumaRows / 2)
            + (long)ChromaStride * (Height / 2 - 1)
            + Width / 2,

        // Every row but the last takes the whole of the stride; the last only its own pixels.
        _ => (long)Stride * (LumaRows - 1) + MinimumStride,
    };

    /// <summary>
    /// Checks that this layout describes what the caller actually has, rather than naming what it hopes for.
    /// </summary>
    ///
    /// <param name="sourceLength">How many bytes the picture's buffer is.</param>
    ///
    /// <exception cref="ArgumentException">
    /// The picture is not in a format or of a size this library converts, its stride cannot hold one of its
    /// rows, or its buffer of <paramref name="sourceLength"/> bytes is shorter than the picture it claims to be.
    /// </exception>
    public void Validate(int sourceLength)
    {
        // Checked first, so the size rules below only ever apply to a format this class has a
        // converter for.
        if (!CameraPixelFormats.IsConverted(Format))
            throw new ArgumentException($"A picture in the format {Format} cannot be converted here.");

        // The upper bound keeps Width * 4 at no more than 65536, so the int products here and in
        // ToBgra cannot overflow.
        if (Width is < 2 or > 16384
            || Height is < 2 or > 16384)
            throw new ArgumentException($"A picture of {Width}x{Height} pixels is not one this library converts.");

        // Chroma is shared between pairs of pixels, and for the planar formats between pairs of rows too, so
        // an odd side would leave a pixel without its pair.
        if (CameraPixelFormats.IsYuv(Format) && ((Width | Height) & 1) != 0)
            throw new ArgumentException($"A picture of {Width}x{Height} pixels in the format {Format} "
                + "needs an even width and height.");

        // MinimumStride is two bytes a pixel for YUY2 and UYVY, three for RGB24, four for the
        // 32-bit formats and one for planar luma. A 640-wide RGB24 picture therefore needs a
        // stride of at least 1920.
        if (Stride < MinimumStride)
            throw new ArgumentException($"A row of {Width} pixels in the format {Format} takes "
                + $"{MinimumStride} bytes, but the stride is {Stride}.");

        // Planes are never shorter than the pictures they are planes of; everything computing a chroma
        // plane's address from it depends on that holding.
        if (PlaneRows != 0 && PlaneRows < Height)
            throw new ArgumentException($"The luma plane has {PlaneRows} rows, fewer than the {Height} "
                + "of the picture.");

        // For 640x480 NV12 with stride 640, RequiredLength is 640*480 + 640*239 + 640 = 460800.
        // IYUV with chroma stride 320 gives 307200 + 320*240 + 320*239 + 320, which is also
        // 460800.
        if (sourceLength < RequiredLength)
            throw new ArgumentException($"A {Width}x{Height} picture in the format {Format} with a stride of "
                + $"{Stride} takes {RequiredLength} bytes, but the buffer has {sourceLength}.");
    }
}

/// <summary>Turning the camera's formats into 32-bit BGRA images.</summary>
///
/// <remarks>
/// <para>
/// The arithmetic is 32-bit fixed point with 16 fractional bits, rounded to nearest, and every result is
/// clamped into a byte without a branch.
/// </para>
/// </remarks>
internal static class PixelConversion
{
    /// <summary>Added before the shift, so a divisor produces round-half-up rather than truncation.</summary>
    ///
    /// <remarks>One half the divisor: <c>1 &lt;&lt; 15</c> is half of <c>1 &lt;&lt; 16</c> and no other.</remarks>
    private const int RoundingBias = 1 << 15;

    /// <summary>
    /// Converts a picture into a frame's BGRA pixels.
    /// </summary>
    ///
    /// <param name="layout">What the picture is an arrangement of.</param>
    /// <param name="source">The picture's bytes.</param>
    /// <param name="frame">A frame exactly the size of the picture.</param>
    /// 
    /// <exception cref="ArgumentException"><paramref name="frame"/> is not exactly the picture's size.</exception>
    public static void ToBgra(in PictureLayout layout, ReadOnlySpan<byte> source, VideoFrame frame)
    {
        // Null is rejected before the frame's size is read.
        ArgumentNullException.ThrowIfNull(frame);

        // Only the size has to match; the frame's stride may be wider than four bytes a pixel.
        if (frame.Width != layout.Width || frame.Height != layout.Height)
            throw new ArgumentException($"A picture of {layout.Width}x{layout.Height} pixels does not fit a frame "
                + $"of {frame.Width}x{frame.Height}.");

        // The frame's own stride is passed through, so padding at the end of its rows is left
        // untouched.
        ToBgra(in layout, source, frame.Pixels, frame.Stride);
    }

    /// <summary>Converts a picture into pixels a frame can be built from.</summary>
    ///
    /// <param name="layout">What the picture is an arrangement of.</param>
    /// <param name="source">The picture's bytes.</param>
    /// <param name="destination">Where the converted rows are written.</param>
    /// <param name="destinationStride">How many bytes one converted row takes.</param>
    ///
    /// <remarks>
    /// One row at a time, each row with the chroma it shares.
    /// </remarks>
    ///
    /// <exception cref="ArgumentException">
    /// <paramref name="layout"/> does not describe <paramref name="source"/>, or
    /// <paramref name="destination"/> is too short for <c>Height</c> rows of <c>destinationStride</c> bytes.
    /// </exception>
    public static unsafe void ToBgra(
        in PictureLayout layout, ReadOnlySpan<byte> source, Span<byte> destination, int destinationStride)
    {
        // Must come first: the bounds it enforces are what keep width * 4 and the row arithmetic
        // below from overflowing.
        layout.Validate(source.Length);

        int width = layout.Width;
        int height = layout.Height;

        // Like RequiredLength, the last row needs only its own pixels. For 640x480 with a
        // destination stride of 2560 that is 479*2560 + 2560 = 1228800 bytes.
        if (destinationStride < width * 4 || destination.Length < (long)(height - 1) * destinationStride + width * 4)
            throw new ArgumentException($"A destination of {destination.Length} bytes with a stride of "
                + $"{destinationStride} cannot hold {width}x{height} pixels.");

        // Built once per picture and passed by reference to every row.
        YuvCoefficients coefficients = new(layout.ColorSpace);

        // Everything indexed below is inside what was just checked, so the per-row bounds checks could only
        // ever fail by the check being wrong.
        fixed (byte* sourceBase = &source.GetPinnableReference())
        fixed (byte* destinationBase = &destination.GetPinnableReference())
        {
            // Destination rows always run top to bottom; only the source row is chosen in the
            // flipped order.
            for (int row = 0; row < height; row++)
            {
                // The row of the picture that this row of the frame holds.
                int srcRow = layout.BottomUp ? height - 1 - row : row;

                // The chroma row of the planar formats: two luma rows share each.
                int block = srcRow >> 1;

                // Offsets are computed in long, so stride times row is never narrowed to int.
                byte* dst = destinationBase + (long)row * destinationStride;
                // For the packed and RGB formats this is the whole source row rather than luma
                // alone.
                byte* y = sourceBase + (long)srcRow * layout.Stride;

                switch (layout.Format)
                {
                    // The chroma plane follows the luma, blue and red interleaved.
                    case CameraPixelFormat.Nv12:
                        // For stride 640 and 480 luma rows, source row 5 uses chroma row 2 at
                        // 640*480 + 2*640 = 308480. With PlaneRows 496, the plane starts at
                        // 640*496 instead.
                        byte* uv = sourceBase
                            + (long)layout.Stride * layout.LumaRows + (long)block * layout.Stride;

                        Nv12Row(y, uv, dst, width, in coefficients);
                        break;

                    // IYUV and YV12 differ only in which chroma plane comes first.
                    case CameraPixelFormat.I420:
                    case CameraPixelFormat.Yv12:
                        // Points into whichever chroma plane comes first in memory, at the row
                        // this source row shares.
                        byte* cb = sourceBase
                            + (long)layout.Stride * layout.LumaRows + (long)block * layout.ChromaStride;

                        // One whole first plane further on: ChromaStride times half the luma rows,
                        // for example 320*240 = 76800 for a 640x480 picture.
                        byte* cr = cb + (long)layout.ChromaStride * (layout.LumaRows >> 1);
                        // For YV12 the first plane is passed as red and the second as blue, the
                        // reverse of IYUV.
                        bool blueFirst = layout.Format == CameraPixelFormat.I420;

                        PlanarRow(
                            y,
                            blueFirst ? cb : cr,
                            blueFirst ? cr : cb,
                            dst,
                            width,
                            in coefficients);

                        break;

                    // Each pair of pixels shares one chroma sample pair.
                    case CameraPixelFormat.Yuy2:
                        // YUY2 bytes run Y₀ U Y₁ V.
                        PackedRow(y, dst, width, in coefficients, chromaFirst: false);
                        break;

                    case CameraPixelFormat.Uyvy:
                        // UYVY bytes run U Y₀ V Y₁.
                        PackedRow(y, dst, width, in coefficients, chromaFirst: true);
                        break;

                    // Three bytes a pixel, given an opaque alpha.
                    case CameraPixelFormat.Rgb24:
                        Rgb24Row(y, dst, width);
                        break;

                    // Four bytes a pixel, with the fourth made opaque.
                    case CameraPixelFormat.Rgb32:
                    // Validate lets only converted formats through; any not matched above reaches
                    // this branch and is read as 32-bit RGB.
                    default:
                        Rgb32Row(y, dst, width);
                        break;
                }
            }
        }
    }

    /// <summary>One row of an NV12 picture, two pixels per chroma sample pair.</summary>
    ///
    /// <param name="luma">The row's own luma.</param>
    /// <param name="chroma">The row's chroma, blue and red interleaved, two bytes per pair of pixels.</param>
    /// <param name="destination">The row's own converted pixels.</param>
    /// <param name="width">How many pixels the row holds.</param>
    /// <param name="coefficients">How it converts.</param>
    private static unsafe void Nv12Row(
        byte* luma, byte* chroma, byte* destination, int width, in YuvCoefficients coefficients)
    {
        // Stepping two at a time never reads past the row, because Validate requires an even width
        // for every YUV format.
        for (int x = 0; x < width; x += 2)
        {
            // The byte at x is blue chroma and the one at x + 1 is red chroma, for the pair of
            // pixels starting at x.
            Store2(luma[x], luma[x + 1], chroma[x], chroma[x + 1], destination + x * 4, in coefficients);
        }
    }

    /// <summary>One row of an IYUV or YV12 picture, two pixels per chroma sample pair.</summary>
    ///
    /// <param name="luma">The row's own luma.</param>
    /// <param name="blue">The row's blue chroma, one byte per pair of pixels.</param>
    /// <param name="red">The row's red chroma, one byte per pair of pixels.</param>
    /// <param name="destination">The row's own converted pixels.</param>
    /// <param name="width">How many pixels the row holds.</param>
    /// <param name="coefficients">How it converts.</param>
    private static unsafe void PlanarRow(
        byte* luma, byte* blue, byte* red, byte* destination, int width, in YuvCoefficients coefficients)
    {
        for (int x = 0; x < width; x += 2)
        {
            // Each chroma byte serves two pixels: pixels 6 and 7 both read byte 3 of each chroma
            // plane.
            Store2(luma[x], luma[x + 1], blue[x >> 1], red[x >> 1], destination + x * 4, in coefficients);
        }
    }

    /// <summary>
    /// One row of a YUY2 or UYVY picture: four bytes, two pixels and one sample pair each.
    /// </summary>
    /// <param name="source">
    /// The row's own bytes: <c>Y₀ U Y₁ V</c> for <paramref name="chromaFirst"/> = <see langword="false"/>,
    /// <c>U Y₀ V Y₁</c> otherwise.
    /// </param>
    /// <param name="destination">The row's own converted pixels.</param>
    /// <param name="width">How many pixels the row holds.</param>
    /// <param name="coefficients">How it converts.</param>
    /// <param name="chromaFirst">Whether the first byte of each pair is the pair's chroma.</param>
    private static unsafe void PackedRow(
        byte* source, byte* destination, int width, in YuvCoefficients coefficients, bool chromaFirst)
    {
        for (int x = 0; x < width; x += 2)
        {
            // Four source bytes cover two pixels, so pixel x starts at byte x * 2.
            byte* pair = source + x * 2;

            if (chromaFirst)
            {
                // U Y₀ V Y₁
                Store2(pair[1], pair[3], *pair, pair[2], destination + x * 4, in coefficients);
            }
            else
            {
                // Y₀ U Y₁ V
                Store2(*pair, pair[2], pair[1], pair[3], destination + x * 4, in coefficients);
            }
        }
    }

    /// <summary>
    /// One row of packed 24-bit RGB: <c>B G R</c> per pixel.
    /// </summary>
    ///
    /// <param name="source">The row's own bytes.</param>
    /// <param name="destination">The row's own converted pixels.</param>
    /// <param name="width">How many pixels the row holds.</param>
    ///
    /// <remarks>
    /// The source is three bytes per pixel while the destination is four, so these cannot be copied four at
    /// a time without reading past the end of a three byte row.
    /// </remarks>
    private static unsafe void Rgb24Row(byte* source, byte* destination, int width)
    {
        // One pixel at a time; each source triple is copied into the first three bytes of a
        // destination quad.
        for (int x = 0; x < width; x++)
        {
            byte* from = source + x * 3;
            byte* to = destination + x * 4;

            to[0] = from[0];
            to[1] = from[1];
            to[2] = from[2];
            // Three-byte RGB has no alpha, so every pixel is made opaque.
            to[3] = 0xFF;
        }
    }

    /// <summary>
    /// One row of packed 32-bit RGB: <c>B G R X</c> per pixel, with the fourth byte reserved rather than
    /// alpha.
    /// </summary>
    ///
    /// <param name="source">The row's own bytes.</param>
    /// <param name="destination">The row's own converted pixels.</param>
    /// <param name="width">How many pixels the row holds.</param>
    private static unsafe void Rgb32Row(byte* source, byte* destination, int width)
    {
        for (int x = 0; x < width; x += 1)
        {
            // Both offsets are computed in long, though widths here stay far below overflow.
            byte* pixel = destination + (long)x * 4;

            // To force the fourth byte opaque as the memory moves on rather than re-reading it afterwards.
            Unsafe.WriteUnaligned(
                pixel,
                Unsafe.ReadUnaligned<uint>(source + (long)x * 4) | 0xFF000000u);
        }
    }

    /// <summary>Converts one chroma sample pair's two pixels, which share their colours.</summary>
    ///
    /// <param name="lumaLeft">The left pixel's luma.</param>
    /// <param name="lumaRight">The right pixel's luma.</param>
    /// <param name="blueChroma">The pair's blue chroma, stored as unsigned bytes.</param>
    /// <param name="redChroma">The pair's red chroma, stored as unsigned bytes.</param>
    /// <param name="destination">Where the two pixels are written.</param>
    /// <param name="coefficients">How to convert.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Store2(
        int lumaLeft, int lumaRight, int blueChroma, int redChroma, byte* destination, in YuvCoefficients coefficients)
    {
        // Chroma is stored centred on 128, so 128 gives no tint, 0 gives -128 and 255 gives 127.
        int blue = blueChroma - 128;
        int red = redChroma - 128;

        // The three chroma products are computed once and shared by both pixels of the pair.
        int blueU = coefficients.BlueU * blue;
        // Negated because both chroma terms pull green down, so Store can add all three
        // contributions the same way.
        int greenUv = -(coefficients.GreenU * blue + coefficients.GreenV * red);
        int redV = coefficients.RedV * red;

        Store(lumaLeft, blueU, greenUv, redV, destination, in coefficients);
        // The right pixel's four bytes follow the left's.
        Store(lumaRight, blueU, greenUv, redV, destination + 4, in coefficients);
    }

    /// <summary>
    /// Converts one pixel from its luma and its sample pair's scaled chroma contributions.
    /// </summary>
    /// 
    /// <param name="luma">The pixel's own luma.</param>
    /// <param name="blue">The pixel's sample pair's contribution to blue, scaled.</param>
    /// <param name="green">The pixel's sample pair's contribution to green, scaled.</param>
    /// <param name="red">The pixel's sample pair's contribution to red, scaled.</param>
    /// <param name="pixel">Where the pixel is written.</param>
    /// <param name="coefficients">How to convert.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Store(
        int luma, int blue, int green, int red, byte* pixel, in YuvCoefficients coefficients)
    {
        // `RoundingBias` is what makes this round half-up rather than down: the shift underneath is
        // arithmetic, so without it any value that fell a fraction below a whole colour would come out one
        // colour too low.
        int scaledLuma = (luma - coefficients.LumaOffset) * coefficients.LumaScale + RoundingBias;

        *pixel = ClampToByte((scaledLuma + blue) >> 16);
        // Bytes go blue, green, red, alpha. With all three contributions at zero, every channel
        // gets the same rounded scaled luma, which is a grey.
        pixel[1] = ClampToByte((scaledLuma + green) >> 16);
        pixel[2] = ClampToByte((scaledLuma + red) >> 16);

        // Opaque alpha: YUV has no alpha of its own to carry through.
        pixel[3] = 255;
    }

    /// <summary>Clamps a value into <c>[0, 255]</c> without a branch.</summary>
    ///
    /// <param name="value">The value to clamp.</param>
    /// <returns>The value clamped into <c>[0, 255]</c>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ClampToByte(int value)
    {
        // A negative value becomes zero; one above 255 has every bit set, which is 255 as a byte.
        value &= ~(value >> 31);
        // After the first step a negative input is 0. If the value is above 255, 255 - value is
        // negative and the shift gives all ones: 300 becomes -1, which is 255 as a byte. 100
        // passes through unchanged.
        return (byte)(value | ((255 - value) >> 31));
    }
}
