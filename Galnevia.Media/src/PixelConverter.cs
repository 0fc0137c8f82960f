/*
 * Wraps one swscale context that converts a whole picture from one pixel format and size to
 * another. Callers point each source and destination plane at memory with SetSource and
 * SetDestination, then call Run. Run scales all Height source rows in one pass and throws unless
 * exactly DestinationHeight rows come out.
 */
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// A libswscale context between two planar buffers. The caller sets the plane
/// pointers and strides of both sides before every <see cref="Run"/>.
/// </summary>
internal sealed unsafe partial class PixelConverter : IDisposable
{
    SwsContext* _context;
    readonly byte*[] _sourceData;
    readonly int[] _sourceStride;
    readonly byte*[] _destinationData;
    readonly int[] _destinationStride;

    public PixelConverter(
        int width,
        int height,
        AVPixelFormat sourceFormat,
        AVPixelFormat destinationFormat,
        int yuvMatrix,
        bool yuvFullRange,
        SwsFlags flags = SwsFlags.SWS_BILINEAR)
        : this(width, height, width, height, sourceFormat, destinationFormat,
            yuvMatrix, yuvFullRange, flags)
    { }

    public int Height { get; }
    public int DestinationHeight { get; }

    /// <summary>
    /// Only the pointer is stored; the memory must stay valid until Run finishes.
    /// </summary>
    public void SetSource(int plane, byte* data, int stride)
    {
        _sourceData[plane] = data;
        _sourceStride[plane] = stride;
    }

    public void SetDestination(int plane, byte* data, int stride)
    {
        _destinationData[plane] = data;
        _destinationStride[plane] = stride;
    }

    public void Run()
    {
        var context = _context;
        if (context == null) throw new ObjectDisposedException(nameof(PixelConverter));
        var converted = ffmpeg.sws_scale(
            context, _sourceData, _sourceStride, 0, Height, _destinationData, _destinationStride);
        if (converted != DestinationHeight)
            throw new VideoCodecException($"swscale converted {converted} of {DestinationHeight} rows.");
    }

    public void Dispose()
    {
        // The field is cleared before freeing, so a repeated Dispose frees nothing twice and a
        // later Run throws ObjectDisposedException.
        var context = _context;
        _context = null;
        if (context != null) ffmpeg.sws_freeContext(context);
    }

    /// <summary>
    /// True for planar and semi-planar YUV formats, including the full-range J variants.
    /// </summary>
    static bool IsYuv(AVPixelFormat format) => format
        is AVPixelFormat.AV_PIX_FMT_YUV420P
        or AVPixelFormat.AV_PIX_FMT_YUV422P
        or AVPixelFormat.AV_PIX_FMT_YUV444P
        or AVPixelFormat.AV_PIX_FMT_YUVJ420P
        or AVPixelFormat.AV_PIX_FMT_YUVJ422P
        or AVPixelFormat.AV_PIX_FMT_YUVJ444P
        or AVPixelFormat.AV_PIX_FMT_NV12
        or AVPixelFormat.AV_PIX_FMT_NV21;
}
