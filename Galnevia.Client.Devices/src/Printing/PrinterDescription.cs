/*
 * What a printer's driver said about itself, as PrinterDescriptionReader copied it out of the
 * spooler: tri-state feature answers, the copy limit, papers in tenths of a millimetre and
 * resolutions in dots per inch, each with the default the driver names. PrinterCapabilityMapper
 * turns it into the offer a session sees.
 */
namespace Galnevia.Client.Devices.Printing;

/// <summary>One paper the driver lists.</summary>
/// <param name="Id">The driver's paper code (DMPAPER_*), or 0 when it gave none.</param>
/// <param name="Name">The paper's name as the driver spells it; empty when it gave none.</param>
/// <param name="WidthTenthsMm">The sheet's width, in tenths of a millimetre.</param>
/// <param name="HeightTenthsMm">The sheet's height, in tenths of a millimetre.</param>
public sealed record ReportedPaper(int Id, string Name, int WidthTenthsMm, int HeightTenthsMm);

/// <summary>One resolution the driver lists.</summary>
/// <param name="XDpi">Dots per inch across the sheet.</param>
/// <param name="YDpi">Dots per inch down the sheet.</param>
public readonly record struct ReportedResolution(int XDpi, int YDpi);

/// <summary>A printer's capabilities as its driver reports them; null where the driver did not say.</summary>
public sealed record PrinterDescription
{
    /// <summary>The queue's name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Whether the printer prints in colour.</summary>
    public bool? SupportsColour { get; init; }

    /// <summary>Whether the printer prints on both sides of the sheet.</summary>
    public bool? SupportsTwoSided { get; init; }

    /// <summary>Whether the printer collates copies.</summary>
    public bool? SupportsCollate { get; init; }

    /// <summary>The most copies one job may ask for.</summary>
    public int? MaxCopies { get; init; }

    /// <summary>The papers, in the driver's order.</summary>
    public IReadOnlyList<ReportedPaper> Papers { get; init; } = [];

    /// <summary>The paper a job gets when it asks for none.</summary>
    public ReportedPaper? DefaultPaper { get; init; }

    /// <summary>The resolutions, in the driver's order.</summary>
    public IReadOnlyList<ReportedResolution> Resolutions { get; init; } = [];

    /// <summary>The resolution a job gets when it asks for none.</summary>
    public ReportedResolution? DefaultResolution { get; init; }
}
