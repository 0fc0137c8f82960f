/*
 * Holds a target's active state, clone group and desktop rectangle. HasPlace tells whether a
 * rectangle was filled in, and Covers requires an exact match of all four values.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// A target's path as seen with virtual-mode awareness: whether it is active, the
/// clone group its source belongs to, and where its source sits on the desktop.
/// </summary>
public readonly record struct AwarePath(bool Active, ushort CloneGroup, int X = 0, int Y = 0, int Width = 0, int Height = 0)
{
    public bool HasPlace => Width > 0 && Height > 0;

    public bool Covers(int x, int y, int width, int height)
        => HasPlace && X == x && Y == y && Width == width && Height == height;
}
