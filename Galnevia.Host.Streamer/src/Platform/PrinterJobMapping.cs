/*
 * Converts a received IPP job and the printer's offer into a SpooledPrintJob with a copy count and
 * settings. Each attribute has its own small mapper, which returns null for anything absent, out
 * of range or unrecognised, so a job is never refused over its settings. Settings gathers those
 * results, and ToSpooledJob adds the document path, the name, the copies and the job's disposal.
 */
using Galnevia.Host.Runtime.Devices;
using Galnevia.Ipp;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The mapping from an IPP job to what the queue audits of it.
/// </summary>
/// <remarks>
/// Separate from <see cref="PrinterQueueDevice"/>, which needs a Windows print
/// spooler queue behind it: everything here is decided from the job and the
/// offer alone.
/// </remarks>
internal static class PrinterJobMapping
{
    /// <summary>
    /// Presents the accepted document, with the job's own set-up.
    /// </summary>
    /// <remarks>
    /// Ownership of the file moves to the <see cref="SpooledPrintJob"/>; the
    /// job's own disposal goes with it, to be run when that is over.
    /// </remarks>
    public static SpooledPrintJob ToSpooledJob(IppReceivedJob job, PrinterOfferParameters offer)
    {
        // A missing job name becomes an empty string rather than null.
        return new SpooledPrintJob(
            job.DocumentPath,
            job.Attributes.JobName ?? string.Empty,
            Copies(job.Attributes, offer),
            Settings(job.Attributes, offer),
            job.Dispose);
    }

    /// <summary>
    /// The copy count, at least one and at most what was offered.
    /// </summary>
    public static int Copies(IppJobAttributes attributes, PrinterOfferParameters offer)
    {
        // Math.Max keeps the upper bound at least 1, so Clamp never gets a max below its min. No
        // copies asked gives 1, 5 copies against an offer of 3 gives 3, and an offer of 0 still
        // allows 1.
        return Math.Clamp(attributes.Copies ?? 1, 1, Math.Max((int)offer.MaxCopies, 1));
    }

    /// <summary>
    /// What the queue <b>transcribes</b> of the job's IPP attributes -- no
    /// more, and never a fault for a value the protocol cannot carry.
    /// </summary>
    /// <remarks>
    /// Whatever does not fit comes out <c>null</c> here.
    /// </remarks>
    public static PrintJobParameters Settings(IppJobAttributes attributes, PrinterOfferParameters offer)
    {
        var paper = Paper(attributes.MediaSize);
        var sides = Sides(attributes.Sides);
        var orientation = Orientation(attributes.Orientation);

        // A resolution is only passed on when the offer named some.
        var resolution = offer.Resolutions.Count > 0 ? Resolution(attributes.Resolution) : null;

        return new PrintJobParameters(
            paper,
            sides,
            orientation,
            resolution,
            Quality: Quality(attributes.PrintQuality),
            ColourMode: ColourMode(attributes.PrintColorMode));
    }

    /// <summary>
    /// Zero or negative sides give null. The result is always short edge first, so 29700 by 21000
    /// becomes 21000 by 29700; orientation travels separately.
    /// </summary>
    internal static PaperSize? Paper(IppPaperSize? size)
    {
        if (size is not { } value || value.WidthHundredthsMm <= 0 || value.HeightHundredthsMm <= 0)
        {
            return null;
        }

        // The short edge is the width in the protocol.
        return new PaperSize(
            (uint)Math.Min(value.WidthHundredthsMm, value.HeightHundredthsMm),
            (uint)Math.Max(value.WidthHundredthsMm, value.HeightHundredthsMm));
    }

    /// <summary>
    /// Only these three keywords are recognised, compared exactly and case-sensitively; anything
    /// else, null included, leaves sides unset.
    /// </summary>
    internal static PrintSides? Sides(string? sides) =>
        sides switch
        {
            "one-sided" => PrintSides.OneSided,
            "two-sided-long-edge" => PrintSides.TwoSidedLongEdge,
            "two-sided-short-edge" => PrintSides.TwoSidedShortEdge,
            _ => null,
        };

    /// <summary>
    /// Both landscape variants become plain Landscape, so the reversal is not passed on.
    /// </summary>
    internal static PrintOrientation? Orientation(IppOrientation? orientation) =>
        orientation switch
        {
            IppOrientation.Landscape or IppOrientation.ReverseLandscape => PrintOrientation.Landscape,

            // reverse-portrait is upside down, not mirrored -- a
            // portrait page.
            IppOrientation.Portrait or IppOrientation.ReversePortrait => PrintOrientation.Portrait,

            _ => null,
        };

    /// <summary>
    /// Each axis must be within 1 to 65535 so the ushort casts cannot wrap; 600 by 600 passes, and
    /// 0 or 70000 on either axis gives null.
    /// </summary>
    internal static PrintResolution? Resolution(IppResolution? resolution)
    {
        if (resolution is not { } value || value.XDpi is < 1 or > ushort.MaxValue || value.YDpi is < 1 or > ushort.MaxValue)
        {
            return null;
        }

        return new PrintResolution((ushort)value.XDpi, (ushort)value.YDpi);
    }

    /// <summary>
    /// Any other quality, null included, gives null.
    /// </summary>
    internal static PrintQuality? Quality(IppPrintQuality? quality) =>
        quality switch
        {
            IppPrintQuality.Draft => PrintQuality.Draft,
            IppPrintQuality.Normal => PrintQuality.Normal,
            IppPrintQuality.High => PrintQuality.High,
            _ => null,
        };

    // Any other string is a keyword the mapping does not recognise, and
    // leaves the colour decision to the driver.
    internal static PrintColourMode? ColourMode(string? mode) =>
        mode switch
        {
            "color" => PrintColourMode.Colour,

            "monochrome" or "auto-monochrome" or "process-monochrome"
                or "bi-level" or "process-bi-level" => PrintColourMode.Monochrome,

            _ => null,
        };
}
