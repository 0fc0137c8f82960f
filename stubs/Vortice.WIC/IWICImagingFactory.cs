/*
 * Stand-in for the Vortice.WIC package: IWICImagingFactory, IWICBitmap and IWICBitmapLock. A
 * bitmap is pixels in managed memory, rows of width × 4 bytes; the one format the callers ask for
 * is 32bpp premultiplied BGRA, and any other fails as WIC fails for a format it cannot make
 * (WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT). A lock reads and writes the bitmap's own memory.
 */
using SharpGen.Runtime;

namespace Vortice.WIC;

/// <summary>
/// Makes WIC objects.
/// </summary>
public class IWICImagingFactory : ComObject
{
    /// <summary><c>WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT</c>.</summary>
    internal static readonly Result UnsupportedPixelFormat = new(unchecked((int)0x88982F80));

    /// <summary>
    /// A factory, as <c>CoCreateInstance(CLSID_WICImagingFactory)</c> makes one.
    /// </summary>
    public IWICImagingFactory()
    {
    }

    /// <summary>
    /// A bitmap of <paramref name="width"/> by <paramref name="height"/> pixels, all bytes zero.
    /// </summary>
    /// <exception cref="SharpGenException">The size is zero or too large, or the format is not one WIC makes here.</exception>
    public IWICBitmap CreateBitmap(uint width, uint height, Guid pixelFormat, BitmapCreateCacheOption option)
    {
        if (pixelFormat != PixelFormat.Format32bppPBGRA)
            throw new SharpGenException(UnsupportedPixelFormat, $"WIC makes no bitmap of the pixel format {pixelFormat}.", null!);

        var stride = (ulong)width * 4;
        if (width == 0 || height == 0 || stride * height > int.MaxValue)
            throw new SharpGenException(Result.InvalidArg, $"A bitmap of {width}x{height} pixels cannot be made.", null!);

        return new IWICBitmap((int)width, (int)height, pixelFormat);
    }
}

/// <summary>
/// A bitmap in memory.
/// </summary>
public class IWICBitmap : ComObject
{
    internal IWICBitmap(int width, int height, Guid pixelFormat)
    {
        Width = width;
        Height = height;
        Format = pixelFormat;
        Stride = width * 4;
        Pixels = new byte[Stride * height];
    }

    internal int Width { get; }

    internal int Height { get; }

    internal Guid Format { get; }

    /// <summary>The distance between rows, in bytes.</summary>
    internal int Stride { get; }

    /// <summary>The rows, top first.</summary>
    internal byte[] Pixels { get; }

    /// <summary>
    /// Locks the whole bitmap for access to its pixels.
    /// </summary>
    public IWICBitmapLock Lock(BitmapLockFlags flags) => new(this);
}

/// <summary>
/// Access to a bitmap's pixels.
/// </summary>
public class IWICBitmapLock : ComObject
{
    private readonly IWICBitmap _bitmap;

    internal IWICBitmapLock(IWICBitmap bitmap)
    {
        _bitmap = bitmap;
    }

    /// <summary>The distance between rows, in bytes.</summary>
    public uint Stride => (uint)_bitmap.Stride;

    /// <summary>
    /// The locked pixels, rows <see cref="Stride"/> bytes apart.
    /// </summary>
    public Span<byte> GetDataPointer() => _bitmap.Pixels;
}
