namespace Galnevia.Client.Layout;

/// <summary>
/// The size of a screen in millimeters, which the geometry needs to keep the correspondence
/// 1 mm on the one = 1 mm on the other.
/// </summary>
internal readonly record struct ScreenSize(
    double WidthMm,
    double HeightMm,
    int PixelWidth,
    int PixelHeight,
    bool BuiltIn,
    bool Sidecar = false)
{
}
