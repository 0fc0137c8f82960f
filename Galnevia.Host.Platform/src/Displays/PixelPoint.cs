/*
 * Compares by value and prints as X,Y, so (12, 40) becomes 12,40.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>A point in virtual-desktop pixel coordinates.</summary>
public readonly record struct PixelPoint(int X, int Y)
{
    public override string ToString() => $"{X},{Y}";
}
