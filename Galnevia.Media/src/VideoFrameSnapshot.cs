/*
 * Copies a decoded frame's picture out of codec memory by locking the Core Video pixel buffer
 * behind a CoreVideo texture. A converter is pointed at both NV12 planes from the crop offset and
 * run before the buffer is unlocked. Size picks the dimensions of the copy. Core Video access goes
 * through IPixelBuffer, and Copy passes PixelBuffer.Instance to CopyFrom.
 */
using System;
using Galnevia.Media.Apple;
using Format = Galnevia.Media.VideoTextureFormat;

namespace Galnevia.Media;

/// <summary>
/// Copies the picture of one <see cref="VideoFrame"/> out of the memory of the codec that decoded it, so that it
/// can still be read after the codec has reused that memory for a later picture.
/// </summary>
public static partial class VideoFrameSnapshot
{
    public static VideoFrame Copy(VideoFrame source, int width, int height)
    {
        return CopyFrom(source, width, height, PixelBuffer.Instance);
    }

    /// <summary>
    /// Reads a decoded NV12 picture out of its Core Video pixel buffer into <paramref name="converter"/>, starting
    /// at the texture's crop offsets. Each plane is read through its own row length, since a pixel buffer may
    /// keep rows padded past the plane's width.
    /// </summary>
    private static unsafe void ReadNv12(IPixelBuffer buffers, VideoTexture texture, VideoFrame source, PixelConverter converter)
    {
        var buffer = texture.Texture;
        // Crop offsets must be even because NV12 keeps one chroma pair per two-by-two block of
        // luma, and the crop plus the frame's size must fit inside the texture. Lock is tested
        // last, so a buffer that fails any check is never locked. A failed lock throws before the
        // try, so there is nothing to unlock.
        if (texture.Kind != VideoTextureKind.CoreVideo
            || texture.Format != Format.Nv12
            || buffer == 0
            || texture.CropLeft < 0
            || texture.CropTop < 0
            || ((texture.CropLeft | texture.CropTop) & 1) != 0
            || texture.TextureWidth is < 1 or > 16384
            || texture.TextureHeight is < 1 or > 16384
            || texture.CropLeft > texture.TextureWidth - source.Width
            || texture.CropTop > texture.TextureHeight - source.Height
            || !buffers.Lock(buffer))
            throw new VideoCodecException("Cannot read this session pixel buffer.");

        try
        {
            for (var plane = 0; plane < 2; plane++)
            {
                var (address, rowLength) = buffers.Plane(buffer, (nuint)plane);
                // Chroma rows interleave Cb and Cr bytes, one pair per two luma columns, so a
                // chroma row spans the width rounded up to even: a width of 1279 reads 1280 bytes
                // per chroma row.
                var rowCount = plane == 0 ? source.Width : (source.Width + 1) & ~1;
                if (address == 0 || rowLength < texture.CropLeft + rowCount)
                    throw new VideoCodecException("Invalid NV12 plane.");

                // Chroma has half as many rows, so the row offset halves on plane 1 while the
                // column offset stays in bytes. With CropTop 8, CropLeft 4 and 1536-byte rows,
                // plane 0 starts at 12292 and plane 1 at 6148.
                var first = checked((texture.CropTop >> plane) * rowLength + texture.CropLeft);
                converter.SetSource(plane, (byte*)address + first, rowLength);
            }

            converter.Run();
        }
        finally
        {
            // Unlocks with the same read-only flag the lock used, also when the converter throws.
            buffers.Unlock(buffer);
        }
    }

    /// <summary>
    /// The picture copy's size: scaled down to fit within 1280 by 720, each side even and at least sixteen pixels.
    /// </summary>
    public static (int Width, int Height) Size(int width, int height)
    {
        if (width is < 16 or > 16_384 || height is < 16 or > 16_384)
            throw new ArgumentOutOfRangeException(nameof(width));

        // The scale is capped at 1, so pictures are never enlarged: 2560 by 1440 gives 0.5 and
        // 1280 by 720, and 640 by 1440 is held by its height to 320 by 720. Clearing the low bit
        // after truncation makes each side even, so 17 by 17 becomes 16 by 16.
        var scale = Math.Min(1, Math.Min(1280.0 / width, 720.0 / height));
        return (Math.Max(16, (int)(width * scale) & ~1), Math.Max(16, (int)(height * scale) & ~1));
    }

    /// <summary>The Core Video buffer behind a CoreVideo texture.</summary>
    private sealed class PixelBuffer : IPixelBuffer
    {
        public static readonly PixelBuffer Instance = new();

        /// <summary>
        /// Flag 1 is Core Video's read-only lock, and any non-zero status counts as a failed lock.
        /// </summary>
        public bool Lock(nint buffer) => CoreVideo.CVPixelBufferLockBaseAddress(buffer, 1) == 0;

        public (nint Address, int RowLength) Plane(nint buffer, nuint index)
        {
            // The checked cast throws OverflowException when a row length does not fit in an int.
            return (CoreVideo.CVPixelBufferGetBaseAddressOfPlane(buffer, index), checked((int)CoreVideo.CVPixelBufferGetBytesPerRowOfPlane(buffer, index)));
        }

        public void Unlock(nint buffer) => CoreVideo.CVPixelBufferUnlockBaseAddress(buffer, 1);
    }

    /// <summary>What <see cref="CopyFrom"/> needs from a Core Video pixel buffer.</summary>
    internal interface IPixelBuffer
    {
        bool Lock(nint buffer);

        (nint Address, int RowLength) Plane(nint buffer, nuint index);

        void Unlock(nint buffer);
    }
}
