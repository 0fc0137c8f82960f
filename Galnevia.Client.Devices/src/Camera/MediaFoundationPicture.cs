/*
 * Holds one captured sample's pixels locked in memory and exposes them as a byte span with the
 * layout needed to read them. The sample is flattened into one contiguous buffer, locked through
 * IMF2DBuffer2 when available so the driver's pitch and extent are known, or else as a plain
 * buffer using the shape's stride. Dispose unlocks whichever lock was taken, then releases the
 * buffers and the sample, and can run any number of times. Read turns a lock failure into an
 * UnusablePicture, while Create rethrows it.
 */
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// A picture Media Foundation delivered, locked for reading until it is disposed.
/// </summary>
internal sealed class MediaFoundationPicture : ICameraPicture
{
    private IMFSample? _sample;
    private IMFMediaBuffer? _buffer;
    private IMF2DBuffer? _buffer2D;
    /// <summary>
    /// Points into the locked buffer, so it is valid only while a lock is held; Dispose clears it
    /// before unlocking.
    /// </summary>
    private unsafe byte* _start;
    private int _length;
    /// <summary>
    /// Record which lock succeeded, so Dispose unlocks only what was actually locked, even after a
    /// partly failed Lock.
    /// </summary>
    private bool _locked2D;
    private bool _locked1D;

    private MediaFoundationPicture(IMFSample sample, long timestampTicks)
    {
        _sample = sample;
        TimestampTicks = timestampTicks;
    }

    public PictureLayout Layout { get; private set; }

    public long TimestampTicks { get; }

    /// <summary>
    /// Empty until Lock completes and again after Dispose.
    /// </summary>
    public unsafe ReadOnlySpan<byte> Data =>
        _start == null ? default : new ReadOnlySpan<byte>(_start, _length);

    /// <summary>
    /// The picture <paramref name="sample"/> carries — which this becomes the owner of, to be disposed with the picture.
    ///
    /// A sample whose buffer cannot be locked reads as a picture that produced no pixels.
    /// </summary>
    public static ICameraPicture Read(
        IMFSample sample,
        MediaFoundationSource.PictureShape shape,
        long timestampTicks)
    {
        try
        {
            return Create(sample, shape, timestampTicks);
        }
        catch (Exception exception) when (exception is InvalidOperationException or SharpGenException)
        {
            // Create has already given up the sample on failure, so it is disposed here and never
            // returned to Read's caller.
            sample.Dispose();

            return new UnusablePicture(timestampTicks);
        }
    }

    /// <summary>
    /// The picture <paramref name="sample"/> carries — which this becomes the owner of, to be disposed with the picture.
    /// </summary>
    public static MediaFoundationPicture Create(
        IMFSample sample,
        MediaFoundationSource.PictureShape shape,
        long timestampTicks)
    {
        var picture = new MediaFoundationPicture(sample, timestampTicks);

        try
        {
            picture.Lock(shape);

            return picture;
        }
        catch
        {
            // The sample stays the caller's when the lock fails; only what the lock acquired
            // is released here.
            picture._sample = null;

            // Releases the contiguous buffer and undoes any lock taken before the failure, without
            // touching the sample.
            picture.Dispose();

            throw;
        }
    }

    public unsafe void Dispose()
    {
        // Cleared first so Data reads empty before the memory it pointed to is unlocked.
        _start = null;
        _length = 0;

        // Unlocked before the buffers that were locked are released.
        if (_locked2D)
        {
            _locked2D = false;
            TryUnlock(() => _buffer2D!.Unlock2D());
        }

        if (_locked1D)
        {
            _locked1D = false;
            TryUnlock(() => _buffer!.Unlock());
        }

        _buffer2D?.Dispose();
        _buffer2D = null;

        _buffer?.Dispose();
        _buffer = null;

        _sample?.Dispose();
        _sample = null;
    }

    private unsafe void Lock(MediaFoundationSource.PictureShape shape)
    {
        // One buffer, so the lock below reads one allocation.
        _buffer = _sample!.ConvertToContiguousBuffer();

        int reportedStride;
        nint buffer;
        int length;

        // The picture is locked through `IMF2DBuffer2` where the buffer offers it, which names
        // its pitch and extent; otherwise it is locked as a plain buffer.
        if (_buffer.QueryInterfaceOrNull<IMF2DBuffer2>() is { } locked)
        {
            // Stored before locking so that Dispose releases the interface even if Lock2DSize
            // throws.
            _buffer2D = locked;

            locked.Lock2DSize(Buffer2DLockFlags.Read, out var scanline0, out reportedStride, out var start, out var bufferLength);
            _locked2D = true;

            (buffer, length) = Extent((byte*)scanline0, reportedStride, shape.Height, (byte*)start, bufferLength);
        }
        else
        {
            _buffer.Lock(out var start, out var maximum, out var current);
            _locked1D = true;

            buffer = start;
            length = PlainLength(maximum, current);
            // A plain buffer reports no pitch, so the stride comes from the shape.
            reportedStride = shape.Stride;
        }

        // A pitch of 0 means none is known, and the narrowest stride for the format and width is
        // used; a negative pitch gives a positive stride marked bottom-up.
        var stride = reportedStride != 0 ? Math.Abs(reportedStride) : MinimumStride(shape);
        var negative = reportedStride < 0;

        var colors = shape.Color;
        var layout = new PictureLayout(
            shape.Format,
            shape.Width,
            shape.Height,
            stride,
            negative,
            colors,
            0);

        _start = (byte*)buffer;
        _length = length;

        // PlaneRows is worked out last because it needs the stride and the locked length; it stays
        // 0 in the layout above.
        Layout = layout with { PlaneRows = PlaneRowsOf(layout, length) };
    }

    /// <summary>
    /// The picture's bytes, given where its first scanline lies and where the buffer's
    /// picture begins.
    ///
    /// A bottom-up image, which the driver reports with a negative pitch, begins in memory at
    /// its last scanline — so the start is checked to lie in the buffer, and the length
    /// reaches to either the end of the buffer or the end of the picture, whichever lies first.
    /// </summary>
    internal static unsafe (nint Start, int Length) Extent(
        byte* scanline0,
        int pitch,
        int height,
        byte* bufferStart,
        int bufferLength)
    {
        // These failures throw InvalidOperationException, which Read turns into an unusable
        // picture.
        if (scanline0 == null || bufferStart == null || pitch == 0 || bufferLength <= 0)
        {
            throw new InvalidOperationException("the camera delivered a picture without a buffer");
        }

        var bufferEnd = bufferStart + bufferLength;

        // A top-down picture starts at its first scanline; a bottom-up one at its last, which
        // has to lie in the buffer.
        var start = pitch > 0
            ? scanline0
            : scanline0 + (long)(height - 1) * pitch;

        if (start < bufferStart || start >= bufferEnd)
        {
            throw new InvalidOperationException("the camera delivered a picture that does not lie in its buffer");
        }

        var beyondEnd = bufferEnd - start;

        // For example, pitch -1920 and height 1080 with scanline 0 at bufferStart + 1920 × 1079
        // put start at bufferStart, and the length is the lesser of 2,073,600 and the buffer's
        // length; a top-down picture's length always runs to the buffer's end.
        return ((nint)start, (int)(pitch > 0 ? beyondEnd : Math.Min(-(long)pitch * height, beyondEnd)));
    }

    /// <summary>
    /// The length a plain buffer's two lengths allow.
    /// </summary>
    internal static int PlainLength(int maximum, int current) =>
        Math.Max(0, Math.Min(maximum, current));

    /// <summary>
    /// How many luma rows a padded 4:2:0 buffer of <paramref name="length"/> bytes carries,
    /// looked for from two rows beyond the picture's height up; 0 when the format is not
    /// planar 4:2:0 or no such count fits.
    /// </summary>
    private static int PlaneRowsOf(PictureLayout layout, int length)
    {
        var planar = layout.Format is CameraPixelFormat.Nv12 or CameraPixelFormat.I420 or CameraPixelFormat.Yv12;

        if (!planar || layout.Stride <= 0)
        {
            return 0;
        }

        // A 4:2:0 buffer holds one and a half times its luma plane.
        for (var rows = layout.Height + 2; rows <= layout.Height + 64; rows += 2)
        {
            // Row counts are tried in steps of 2 up to 64 beyond the height, and an unpadded
            // buffer never matches since the search starts at height + 2; long arithmetic keeps
            // large strides from overflowing. With stride 1920 and height 1080, 3,133,440 bytes
            // match at 1088 rows, since 2 × 3,133,440 = 3 × 1920 × 1088.
            if (length * 2L == 3L * layout.Stride * rows)
            {
                return rows;
            }
        }

        return 0;
    }

    /// <summary>
    /// The narrowest stride the shape's pixels fit into.
    /// </summary>
    private static int MinimumStride(MediaFoundationSource.PictureShape shape) =>
        new PictureLayout(shape.Format, shape.Width, shape.Height, 0, false, default, 0).MinimumStride;

    /// <summary>
    /// Swallows only SharpGenException, so Dispose goes on to release the buffers after a failed
    /// unlock.
    /// </summary>
    private static void TryUnlock(Action unlock)
    {
        try
        {
            unlock();
        }
        catch (SharpGenException)
        {
            // An unlock that fails leaves nothing to undo.
        }
    }
}
