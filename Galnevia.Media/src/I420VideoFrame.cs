/*
 * Validates and describes one I420 picture held in a single memory block: the Y plane first, then
 * U, then V, each row located by its plane's stride. The constructor rejects odd sizes, strides
 * narrower than a visible row and memory too short to reach the end of the last visible V row.
 */
namespace Galnevia.Media;

/// <summary>
/// One uncompressed planar YUV 4:2:0 picture. Dimensions are even, strides may
/// be padded, and every visible row must be addressable without the padding
/// beyond the last one.
/// </summary>
public readonly struct I420VideoFrame
{
    public I420VideoFrame(
        ReadOnlyMemory<byte> data,
        int width,
        int height,
        int yStride,
        int chromaStride,
        long captureTimestampMicros)
    {
        VideoFrame.Validate(width, height);
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException("I420 pictures must have even dimensions.");
        if (yStride < width) throw new ArgumentOutOfRangeException(nameof(yStride), "The Y stride is smaller than a visible row.");
        if (chromaStride < width / 2) throw new ArgumentOutOfRangeException(nameof(chromaStride), "The chroma stride is smaller than a visible row.");

        var u = (long)yStride * height;
        var v = u + (long)chromaStride * (height / 2);
        // The last V row needs only width/2 bytes, not a full stride. For 4x2 with Y stride 8 and
        // chroma stride 4, U starts at 16, V at 20, and 22 bytes suffice. The sums use long so
        // large strides cannot wrap before the check.
        var required = v + (long)chromaStride * (height / 2 - 1) + width / 2;
        if (required > data.Length)
            throw new ArgumentException("The I420 memory does not contain all visible rows of its three planes.", nameof(data));

        Data = data;
        Width = width;
        Height = height;
        YStride = yStride;
        ChromaStride = chromaStride;
        UOffset = checked((int)u);
        VOffset = checked((int)v);
        CaptureTimestampMicros = captureTimestampMicros;
    }

    public ReadOnlyMemory<byte> Data { get; }
    public int Width { get; }
    public int Height { get; }
    public int YStride { get; }
    public int ChromaStride { get; }
    public int UOffset { get; }
    public int VOffset { get; }
    public long CaptureTimestampMicros { get; }
}
