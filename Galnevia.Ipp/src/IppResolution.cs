/*
 * A print resolution in dots per inch on each axis. IsValid holds one between 1 and 9600 dpi
 * on both axes, the range IppPrinterDescription.Validate names.
 */
namespace Galnevia.Ipp;

/// <summary>A resolution as the IPP receiver lists and reads it.</summary>
/// <param name="XDpi">Dots per inch across the feed.</param>
/// <param name="YDpi">Dots per inch along the feed.</param>
public readonly record struct IppResolution(int XDpi, int YDpi)
{
    /// <summary>The finest resolution a printer may list.</summary>
    internal const int MaxDpi = 9_600;

    /// <summary>Whether both axes lie between 1 and <see cref="MaxDpi"/> dpi.</summary>
    public bool IsValid => XDpi is >= 1 and <= MaxDpi && YDpi is >= 1 and <= MaxDpi;
}
