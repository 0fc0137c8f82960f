/*
 * Stand-in for the Vortice.Direct2D1 package: the memory a software target draws into and a
 * bitmap holds, as rows of premultiplied (or alpha-ignored) BGRA pixels.
 */
namespace Vortice.Direct2D1;

/// <summary>
/// Rows of 32-bit BGRA pixels in memory.
/// </summary>
internal sealed class PixelSurface(byte[] pixels, int width, int height, int stride, bool ignoreAlpha)
{
    public PixelSurface(int width, int height, bool ignoreAlpha)
        : this(new byte[width * 4 * height], width, height, width * 4, ignoreAlpha)
    {
    }

    public byte[] Pixels { get; } = pixels;

    public int Width { get; } = width;

    public int Height { get; } = height;

    public int Stride { get; } = stride;

    /// <summary>Whether the alpha bytes mean nothing, so every pixel counts as opaque.</summary>
    public bool IgnoreAlpha { get; } = ignoreAlpha;
}
