/*
 * Builds a protocol printer offer from a PrinterDescription. Tri-state driver answers become
 * flags, and the copy count is clamped to the protocol's ushort range. Reported paper sizes are
 * normalised, deduplicated and capped, with standard sizes kept first. The default paper is kept
 * only if it matches an offered sheet. Reported resolutions are range-checked, deduplicated and
 * capped, with the driver's default listed first. Every offer names PDF, the documents
 * WindowsPrinter prints, as its only job format.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// Turns an enumerated local printer into the offer a client may get, which is
/// everything its driver can do and nothing of the printer's identity.
/// </summary>
/// <remarks>
/// The offer exists so a peer can submit a print without downloading a driver: it
/// names the choices the driver supports in portable terms — sides, colour,
/// collation, copies, paper, resolution, and one job format. It carries no name,
/// host, port, driver or queue, because that would disclose the remote machine's
/// hardware inventory.
/// </remarks>
public static class PrinterCapabilityMapper
{
    /// <summary>
    /// These caps bound what goes into one offer, and they are smaller than the reader's own
    /// limits.
    /// </summary>
    private const int MaxPapers = 64;
    private const int MaxResolutions = 16;

    /// <summary>Maps one enumerated printer to an offer.</summary>
    public static PrinterOfferParameters ToOffer(PrinterDescription description)
    {
        ArgumentNullException.ThrowIfNull(description);

        PrinterFlags flags = 0;
        // The capabilities are nullable, and comparing with true makes an unknown answer count the
        // same as unsupported.
        if (description.SupportsColour == true)
        {
            flags |= PrinterFlags.Colour;
        }
        if (description.SupportsTwoSided == true)
        {
            // A driver that reports two-sided printing gets both protocol flags.
            flags |= PrinterFlags.TwoSidedLongEdge | PrinterFlags.TwoSidedShortEdge;
        }
        if (description.SupportsCollate == true)
        {
            flags |= PrinterFlags.Collate;
        }

        // A missing count becomes 1, and out-of-range counts are clamped: 0 gives 1, and 100000
        // gives 65535.
        var maxCopies = (ushort)Math.Clamp(description.MaxCopies ?? 1, 1, ushort.MaxValue);
        var defaultSize = description.DefaultPaper is { } paper
            ? PaperSizes.FromTenthsMm(paper.WidthTenthsMm, paper.HeightTenthsMm)
            : null;
        var papers = MapPapers(description.Papers);
        if (papers.Count == 0)
        {
            // An empty list falls back to the default size, or to A4 when the default is missing
            // or unrecognised, so an offer always names at least one paper.
            papers = [defaultSize ?? PaperSizes.A4];
        }

        // The default has to be one of the offered sizes, or the offer is self
        // contradictory, and carrying it forward would quietly prefer a size the
        // user may not have on this printer.
        var verifiedDefault = defaultSize is { } candidate && papers.Any(paper => PaperSizes.SameSheet(paper, candidate))
            ? papers.First(paper => PaperSizes.SameSheet(paper, candidate))
            : (PaperSize?)null;

        return new PrinterOfferParameters(
            flags,
            maxCopies,
            [PrintJobFormat.Pdf],
            papers,
            verifiedDefault,
            MapResolutions(description));
    }

    private static List<PaperSize> MapPapers(IReadOnlyList<ReportedPaper> reported)
    {
        var sizes = new List<PaperSize>();
        foreach (var paper in reported)
        {
            if (paper is null)
            {
                continue;
            }
            var size = PaperSizes.FromTenthsMm(paper.WidthTenthsMm, paper.HeightTenthsMm);
            // FromTenthsMm can yield no size, and those dimensions are dropped. A size that
            // SameSheet matches with one already kept is also skipped.
            if (size is { } known && !sizes.Exists(found => PaperSizes.SameSheet(found, known)))
            {
                sizes.Add(known);
            }
        }
        if (sizes.Count <= MaxPapers)
        {
            return sizes;
        }

        // The protocol bounds the list, and the standard sizes a user reaches for
        // are exactly the ones a capped list must still contain.
        var chosen = sizes.Where(PaperSizes.IsStandard).Take(MaxPapers).ToList();
        foreach (var size in sizes.Where(size => !PaperSizes.IsStandard(size)))
        {
            if (chosen.Count == MaxPapers)
            {
                break;
            }
            chosen.Add(size);
        }
        // Filtering the full list again restores the driver's original order instead of grouping
        // standard sizes first.
        return sizes.Where(chosen.Contains).ToList();
    }

    private static List<PrintResolution> MapResolutions(PrinterDescription description)
    {
        var resolutions = new List<PrintResolution>();
        // The default resolution goes first, and if it appears again in the reported list the
        // Contains check drops that copy.
        if (description.DefaultResolution is { } preferred && TryMap(preferred, out var mapped))
        {
            resolutions.Add(mapped);
        }
        foreach (var reported in description.Resolutions)
        {
            // The cap is checked before each reported entry, so a mapped default counts toward the
            // 16.
            if (resolutions.Count == MaxResolutions)
            {
                break;
            }
            if (TryMap(reported, out var resolution) && !resolutions.Contains(resolution))
            {
                resolutions.Add(resolution);
            }
        }
        return resolutions;
    }

    private static bool TryMap(ReportedResolution reported, out PrintResolution resolution)
    {
        resolution = default;
        // Values below 1 or above 65535 are rejected before the casts, so a negative or oversized
        // value cannot wrap into a different ushort.
        if (reported.XDpi is < 1 or > ushort.MaxValue || reported.YDpi is < 1 or > ushort.MaxValue)
        {
            return false;
        }
        resolution = new PrintResolution((ushort)reported.XDpi, (ushort)reported.YDpi);
        return true;
    }
}
