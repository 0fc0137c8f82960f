/*
 * Stand-in for the Vortice.Direct2D1 package: ID2D1Image and the bitmaps Direct2D draws
 * (ID2D1Bitmap, ID2D1Bitmap1), holding their pixels in memory.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct2D1;

/// <summary>
/// Anything that can be drawn or drawn into.
/// </summary>
public class ID2D1Image : ComObject
{
    private protected ID2D1Image()
    {
    }
}

/// <summary>
/// Pixels that a target can draw.
/// </summary>
public class ID2D1Bitmap : ID2D1Image
{
    internal ID2D1Bitmap(PixelSurface surface)
    {
        Surface = surface;
    }

    internal PixelSurface Surface { get; }

    /// <summary>
    /// Copies the bitmap's pixels from memory at <paramref name="sourceData"/>, rows
    /// <paramref name="pitch"/> bytes apart.
    /// </summary>
    /// <exception cref="SharpGenException"><c>E_INVALIDARG</c> for no memory, or a pitch shorter than a row.</exception>
    public void CopyFromMemory(nint sourceData, uint pitch)
    {
        var row = Surface.Width * 4;
        if (sourceData == 0 || pitch < row)
            throw Direct2DResults.Failure(Result.InvalidArg, "The pixels to copy are not given.");

        for (var y = 0; y < Surface.Height; y++)
            Marshal.Copy(sourceData + (nint)(y * pitch), Surface.Pixels, y * Surface.Stride, row);
    }
}

/// <summary>
/// A bitmap that may also be a device context's target.
/// </summary>
public class ID2D1Bitmap1 : ID2D1Bitmap
{
    internal ID2D1Bitmap1(PixelSurface surface)
        : base(surface)
    {
    }
}
