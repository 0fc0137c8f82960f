/*
 * Letterboxes one host-memory picture into another of any size in two passes. First, the
 * PixelConverter scales the BGRA source pixels into a private, pinned scratch buffer sized to the
 * fitted rectangle. Then each destination row is written as a black margin, the copied scratch
 * bytes and another black margin. Prepare must run before the converter is used in Scale. It keeps
 * the converter and scratch until either the source size or the fitted size changes.
 */
using Galnevia.Media.Camera;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// Scales one packed-pixel picture into another, keeping its aspect ratio and filling the uncovered margins with
/// opaque black. The converter and the scratch it scales into are kept across calls and rebuilt when the sizes change.
///
/// The scratch is allocated with extra bytes past its last row as slack for the scaler.
/// </summary>
public sealed class VideoFrameScaler : IDisposable
{
    public VideoFrameScaler()
    {
        // Runs once per scaler, before Prepare builds any PixelConverter.
        FfmpegLoader.Load();
    }

    /// <summary>The rectangle a source of one shape is fit into in a destination of another: aspect preserved,
    /// centered.</summary>
    public static LetterboxRect Fit(int sourceWidth, int sourceHeight, int width, int height) =>
        CameraFrameConverter.Letterbox(sourceWidth, sourceHeight, width, height);

    /// <summary>
    /// Scales source into the corresponding rectangle of destination and fills the rest of destination with opaque
    /// black.
    /// </summary>
    public unsafe LetterboxRect Scale(VideoFrame source, VideoFrame destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var rect = Fit(source.Width, source.Height, destination.Width, destination.Height);
        Prepare(source.Width, source.Height, rect);
        // Both frames must be in host memory, because Pixels and GetRow throw for texture frames
        // and disposed frames.
        fixed (byte* src = &source.Pixels.GetPinnableReference())
        fixed (byte* scratch = _scratch)
        {
            _converter!.SetSource(0, src, source.Stride);
            _converter.SetDestination(0, scratch, _scratchStride);
            _converter.Run();
        }
        // These are byte counts, four per pixel. A rect at X 10 with width 100 leaves bytes 0 to
        // 39 black, copies bytes 40 to 439 and blackens the rest of the row.
        var columns = rect.Width * 4;
        var rowOffset = rect.X * 4;
        for (var y = 0; y < destination.Height; y++)
        {
            var row = destination.GetRow(y);
            if (y < rect.Y || y >= rect.Y + rect.Height)
            {
                FillBlack(row);
                continue;
            }
            FillBlack(row[..rowOffset]);
            // Scratch rows are _scratchStride apart, so only the first `columns` bytes of each row
            // are copied and the row's padding is skipped.
            _scratch!.AsSpan((y - rect.Y) * _scratchStride, columns).CopyTo(row[rowOffset..]);
            FillBlack(row[(rowOffset + columns)..]);
        }
        return rect;
    }

    /// <summary>Rebuilds the converter and its scratch when the source or target size has changed.</summary>
    private void Prepare(int sourceWidth, int sourceHeight, LetterboxRect rect)
    {
        // The key holds the fitted size, not the destination size, so destinations that fit the
        // source to the same rectangle reuse one converter.
        var key = (sourceWidth, sourceHeight, rect.Width, rect.Height);
        if (_converter is not null && key == _key)
            return;
        _converter?.Dispose();
        _converter = null;
        // Scratch rows are rounded up to a multiple of 64 bytes. A 1000-pixel rect needs 4000
        // bytes per row and gets a stride of 4032.
        var stride = (rect.Width * 4 + RowAlignment - 1) / RowAlignment * RowAlignment;
        _scratch = GC.AllocateArray<byte>(stride * rect.Height + ScratchSlack, pinned: true);
        _scratchStride = stride;
        _converter = new PixelConverter(sourceWidth, sourceHeight, rect.Width, rect.Height,
            AVPixelFormat.AV_PIX_FMT_BGRA, AVPixelFormat.AV_PIX_FMT_BGRA, 1, true, SwsFlags.SWS_BILINEAR);
        // Recorded last, so if the PixelConverter constructor throws, _converter stays null and
        // the next call rebuilds.
        _key = key;
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing more, since the converter is already null.
        _disposed = true;
        _converter?.Dispose();
        _converter = null;
        _scratch = null;
    }

    private const int RowAlignment = 64;
    private const int ScratchSlack = 256;

    private PixelConverter? _converter;
    private (int, int, int, int) _key;
    private byte[]? _scratch;
    private int _scratchStride;
    private bool _disposed;

    private static void FillBlack(Span<byte> row)
    {
        row.Clear();
        // Opaque black: every pixel's fourth byte set to full
        for (var i = 3; i < row.Length; i += 4)
            row[i] = 0xFF;
    }
}
