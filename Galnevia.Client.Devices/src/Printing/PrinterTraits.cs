/*
 * Immutable records that hold a printer's duplex and colour support, its paper sizes in hundredths
 * of an inch, and its resolutions by kind and DPI.
 */
using System.Drawing.Printing;

namespace Galnevia.Client.Devices.Printing;

internal sealed record TraitPaper(string Name, int WidthHundredthsInch, int HeightHundredthsInch);

internal readonly record struct TraitResolution(PrinterResolutionKind Kind, int XDpi, int YDpi);

internal sealed record PrinterTraits
{
    public bool CanDuplex { get; init; }
    public bool SupportsColour { get; init; }
    public IReadOnlyList<TraitPaper> Papers { get; init; } = Array.Empty<TraitPaper>();
    public IReadOnlyList<TraitResolution> Resolutions { get; init; } = Array.Empty<TraitResolution>();
}
