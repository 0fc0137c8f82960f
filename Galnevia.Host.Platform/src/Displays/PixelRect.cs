/*
 * Describes pixel rectangles on a screen and measures how two of them relate, by shared area or by
 * distance between centers.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// An axis-aligned rectangle in pixels, half-open: <c>[Left, Right) × [Top, Bottom)</c>.
/// </summary>
public readonly record struct PixelRect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Converts a size to exclusive edges: (10, 20, 100, 50) gives Right 110 and Bottom 70.
    /// </summary>
    public static PixelRect FromSize(int left, int top, int width, int height)
        => new(left, top, left + width, top + height);

    public int Width => Right - Left;
    public int Height => Bottom - Top;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>The overlapping pixel area with <paramref name="other"/>; 0 when disjoint.</summary>
    public long Overlap(PixelRect other)
    {
        // Uses long arithmetic so large coordinates cannot overflow. For (0,0,100,100) and
        // (50,50,150,150) the overlap is 50×50 = 2500.
        long w = (long)Math.Min(Right, other.Right) - Math.Max(Left, other.Left);
        long h = (long)Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top);
        return w > 0 && h > 0 ? w * h : 0;
    }

    /// <summary>Squared distance between the two centers.</summary>
    public long Distance(PixelRect other)
    {
        // Centers are halved with integer division, so a 3-pixel span from 0 has its center at 1.
        long dx = ((long)Left + Right) / 2 - ((long)other.Left + other.Right) / 2;
        long dy = ((long)Top + Bottom) / 2 - ((long)other.Top + other.Bottom) / 2;
        return dx * dx + dy * dy;
    }

    public override string ToString() => $"{Left},{Top} {Width}x{Height}";
}
