/*
 * Turns each decoded frame into one fixed-size NV12 picture. Convert checks the destination,
 * computes the letterbox rectangle and calls Prepare. It then has the pixel converter scale the
 * source into the scratch buffer, fills the bars and copies the scaled rows into place. The
 * converter, the scratch buffer, its stride and its chroma offset are shared state between the
 * scaler run and CopyPicture, so Prepare must run before either of them. Dispose drops the
 * converter and the scratch, and Convert throws after that.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media.Camera;

/// <summary>
/// Converts a decoded video frame of any pixel format and size to NV12 at the size the virtual
/// camera publishes.
/// <para>
/// The picture is letterboxed, so it keeps its shape. Black bars fill the rest of the canvas.
/// </para>
/// <para>
/// The pixel converter and its scratch are built for one source shape and canvas. A changed source
/// shape rebuilds both.
/// </para>
/// </summary>
public sealed unsafe partial class CameraFrameConverter : IDisposable
{
    /// <summary>Alignment of the scratch rows, in bytes.</summary>
    private const int RowAlignment = 64;

    /// <summary>Bytes of slack after the scratch's last row.</summary>
    private const int ScratchSlack = 256;

    /// <summary>
    /// Null until the first Convert and again after Dispose; it is built for the shape held in
    /// _key.
    /// </summary>
    private PixelConverter? _converter;
    private ConverterKey _key;
    /// <summary>
    /// Holds the scaled picture at rect size: luma rows at _scratchStride, then interleaved chroma
    /// rows from _scratchUvOffset with the same stride.
    /// </summary>
    private byte[]? _scratch;
    private int _scratchStride;
    private int _scratchUvOffset;
    private bool _disposed;

    /// <summary>A converter at the contract's size and color matrix.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="canvasWidth"/> or <paramref name="canvasHeight"/> is below two or odd: NV12
    /// needs an even size for its 4:2:0 chroma.
    /// </exception>
    public CameraFrameConverter(int canvasWidth, int canvasHeight, CameraColorMatrix? matrix = null)
    {
        // The low-bit test rejects odd sizes, so 640x480 passes and 641x480 throws. The exception
        // always names canvasWidth, even when only the height fails.
        if (canvasWidth < 2 || canvasHeight < 2 || (canvasWidth & 1) != 0 || (canvasHeight & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(canvasWidth), "A canvas needs an even size.");

        FfmpegLoader.Load();
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        // A height of 480 is at most Bt601MaxHeight (576), so it gets BT.601; a height of 720 gets
        // BT.709.
        Matrix = matrix ?? MatrixFor(canvasHeight);
    }

    /// <summary>A converter at a producer's published canvas.</summary>
    public CameraFrameConverter(CameraCanvas canvas, CameraColorMatrix? matrix = null)
        : this(canvas.Width, canvas.Height, matrix)
    {
    }

    /// <summary>The converter's output width — the producer's canvas width.</summary>
    public int CanvasWidth { get; }

    /// <summary>The converter's output height — the producer's canvas height.</summary>
    public int CanvasHeight { get; }

    /// <summary>The color matrix every picture carries. See <see cref="CameraColorMatrix"/>.</summary>
    public CameraColorMatrix Matrix { get; }

    /// <summary>Bytes one written picture occupies: <c>width · height · 3 / 2</c>, NV12.</summary>
    public int Nv12Bytes => CanvasWidth * CanvasHeight * 3 / 2;

    /// <summary>
    /// The color matrix a picture's height asks for: BT.709, except on standard-definition heights,
    /// which use BT.601.
    /// </summary>
    public static CameraColorMatrix MatrixFor(int canvasHeight) =>
        canvasHeight > CameraSectionLayout.Bt601MaxHeight ? CameraColorMatrix.Bt709 : CameraColorMatrix.Bt601;

    /// <summary>
    /// The rectangle a source shape occupies when letterboxed into a canvas. The rectangle keeps the
    /// source's aspect ratio and uses even coordinates, so it is safe for chroma subsampling.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A source size is not positive, or a canvas size is below two.
    /// </exception>
    public static LetterboxRect Letterbox(int sourceWidth, int sourceHeight, int canvasWidth, int canvasHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), "A picture needs a size.");
        if (canvasWidth < 2 || canvasHeight < 2)
            throw new ArgumentOutOfRangeException(nameof(canvasWidth), "A canvas needs a size.");

        // The shapes are compared without dividing: a source at least as wide as the canvas's
        // shape fills the canvas's width, any other fills its height
        long width, height;
        // Example: a 1920x1080 source on a 640x480 canvas gives 1920·480 = 921600 ≥ 1080·640 =
        // 691200, so the width path runs.
        if ((long)sourceWidth * canvasHeight >= (long)sourceHeight * canvasWidth)
        {
            width = canvasWidth;
            // Adding half the divisor rounds to nearest. For 1920x1080 into 640 wide this is
            // (691200 + 960) / 1920 = 360.
            height = ((long)sourceHeight * canvasWidth + sourceWidth / 2) / sourceWidth;
        }
        else
        {
            height = canvasHeight;
            // Example: a 1080x1920 source on a 1280x720 canvas gives height 720 and width (777600
            // + 960) / 1920 = 405, which the masking below makes 404.
            width = ((long)sourceWidth * canvasHeight + sourceHeight / 2) / sourceHeight;
        }

        // Even on every coordinate and never smaller than the subsample unit: the chroma plane
        // cannot carry a thinner sliver
        var w = (int)Math.Clamp(width & -2L, 2, canvasWidth & -2);
        // Masking with -2 rounds down to even. The lower bound 2 keeps an extreme aspect from
        // vanishing, and the upper bound keeps the rectangle inside the canvas.
        var h = (int)Math.Clamp(height & -2L, 2, canvasHeight & -2);
        // The rectangle is centred and its offset rounded down to even, so the two bars can differ
        // by two pixels. For 404 wide on 1280, X = 438.
        return new LetterboxRect((canvasWidth - w) / 2 & -2, (canvasHeight - h) / 2 & -2, w, h);
    }

    /// <summary>
    /// Scales <paramref name="source"/> and its bars into <paramref name="destination"/>: the NV12
    /// picture at the canvas size, with bar values where the rectangle leaves the picture.
    /// </summary>
    /// <returns>The rectangle the decoded picture occupies.</returns>
    /// <exception cref="ObjectDisposedException">The converter is disposed.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="destination"/> is not <see cref="Nv12Bytes"/> long.
    /// </exception>
    public LetterboxRect Convert(VideoFrame source, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (destination.Length != Nv12Bytes)
            throw new ArgumentException(
                $"A {CanvasWidth}x{CanvasHeight} NV12 picture is {Nv12Bytes} bytes, not {destination.Length}.",
                nameof(destination));

        // Letterbox throws here when the frame reports a zero or negative size.
        var rect = Letterbox(source.Width, source.Height, CanvasWidth, CanvasHeight);
        Prepare(source.Width, source.Height, rect);

        // Both buffers are pinned only for the native run; the pointers must not escape this
        // block.
        fixed (byte* input = &MemoryMarshal.GetReference(source.Pixels))
        fixed (byte* plate = _scratch)
        {
            _converter!.SetSource(0, input, source.Stride);
            _converter.SetDestination(0, plate, _scratchStride);
            // The chroma plane starts after the luma rows in the same scratch and uses the luma
            // stride, since an interleaved UV row is as many bytes as a luma row.
            _converter.SetDestination(1, plate + _scratchUvOffset, _scratchStride);
            _converter.Run();
        }

        // The bars and the picture cover disjoint bytes, so together they write every byte of the
        // destination on every call.
        FillBars(destination, rect);
        CopyPicture(destination, rect);
        return rect;
    }

    /// <summary>Releases the converter and its scratch. <see cref="Convert"/> raises afterwards.</summary>
    public void Dispose()
    {
        // The flag is set first so Convert refuses at once. A second Dispose finds the converter
        // already null.
        _disposed = true;
        _converter?.Dispose();
        _converter = null;
        _scratch = null;
    }

    private void FillBars(Span<byte> destination, LetterboxRect rect)
    {
        var luma = CanvasWidth * CanvasHeight;
        var lumaPlane = destination[..luma];
        var chromaPlane = destination[luma..];

        // The rectangle's even coordinates make Y/2 and Height/2 exact on the chroma rows. X and
        // Width stay in bytes because each UV pair covers two pixels.
        FillOutside(lumaPlane, CanvasHeight, rect.X, rect.Y, rect.Width, rect.Height, CameraSectionLayout.Nv12BlackY);
        // The interleaved chroma plane has half the rows; its bars get the neutral chroma value
        FillOutside(
            chromaPlane,
            CanvasHeight / 2,
            rect.X,
            rect.Y / 2,
            rect.Width,
            rect.Height / 2,
            CameraSectionLayout.Nv12BlackUv);
    }

    private void FillOutside(
        Span<byte> plane,
        int rows,
        int x,
        int y,
        int width,
        int height,
        byte value)
    {
        // For 1080p on 640x480, luma rows 0–59 and 420–479 are filled. Width equals 640, so the
        // method returns before the side loop.
        plane[..(y * CanvasWidth)].Fill(value);
        var bottom = (y + height) * CanvasWidth;
        plane[bottom..(rows * CanvasWidth)].Fill(value);
        // A full-width rectangle has no side bars, so the per-row loop is skipped.
        if (width == CanvasWidth)
            return;

        for (var r = y; r < y + height; r++)
        {
            var row = plane.Slice(r * CanvasWidth, CanvasWidth);
            row[..x].Fill(value);
            // The right bar runs from the picture's right edge to the end of the row.
            row[(x + width)..].Fill(value);
        }
    }

    private void CopyPicture(Span<byte> destination, LetterboxRect rect)
    {
        var luma = CanvasWidth * CanvasHeight;
        var plate = _scratch.AsSpan();

        // Only rect.Width bytes are taken from each scratch row, leaving any stride padding
        // behind.
        for (var r = 0; r < rect.Height; r++)
        {
            var from = plate.Slice(r * _scratchStride, rect.Width);
            var to = destination.Slice((rect.Y + r) * CanvasWidth + rect.X, rect.Width);
            from.CopyTo(to);
        }

        // The chroma plane has half the rows, starting at canvas row Y/2 after the luma plane.
        for (var r = 0; r < rect.Height / 2; r++)
        {
            var from = plate.Slice(_scratchUvOffset + r * _scratchStride, rect.Width);
            var to = destination.Slice(luma + (rect.Y / 2 + r) * CanvasWidth + rect.X, rect.Width);
            from.CopyTo(to);
        }
    }

    /// <summary>The source shape and picture size that the pixel converter was built for.</summary>
    private readonly record struct ConverterKey(int SourceWidth, int SourceHeight, int Width, int Height);
}

/// <summary>
/// The rectangle a picture occupies inside its canvas. Coordinates are zero-indexed from a top-left
/// origin and even on every edge, so they line up with the 4:2:0 chroma subsampling.
/// </summary>
public readonly record struct LetterboxRect(int X, int Y, int Width, int Height);
