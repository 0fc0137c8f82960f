/*
 * Reads one queue's capabilities from the driver. Fixed-width records are decoded from the
 * spooler's capability lists, and the copy limit and feature flags come from single capability
 * queries. The default paper and resolution come from System.Drawing PrinterSettings. Papers are
 * read before the defaults because the default paper is matched against that list. Every value is
 * copied into managed records, and no native buffer is kept.
 */
using System.Drawing.Printing;
using System.Text;
using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// Reads one print queue's papers, resolutions and geometry through the driver.
/// </summary>
/// <remarks>
/// This is the only place the spooler's value lists and the drawing library's
/// default-settings call are parsed. No buffer returned by a native call is kept:
/// each is copied straight into managed lists.
/// </remarks>
internal static class PrinterDescriptionReader
{
    private const int MaxPapers = 512;
    private const int MaxResolutions = 64;
    private const int PaperNameChars = 64;
    /// <summary>
    /// Each paper size record is two 32-bit integers, width then height, in the driver's units.
    /// </summary>
    private const int PaperSizeBytes = 8;
    /// <summary>
    /// Each resolution record is two 32-bit integers, x then y.
    /// </summary>
    private const int ResolutionBytes = 8;

    public static PrinterDescription Read(string printerName)
    {
        ArgumentException.ThrowIfNullOrEmpty(printerName);

        var papers = ReadPapers(printerName);
        var resolutions = ReadResolutions(printerName);
        var (defaultPaper, defaultResolution) = ReadDefaults(printerName, papers);
        // A result of zero or below leaves MaxCopies null, and the mapper then offers a single
        // copy.
        var maximumCopies = WinSpool.Capability(printerName, 18);

        return new PrinterDescription
        {
            Name = printerName,
            SupportsColour = Flag(printerName, WinSpool.DC_COLORDEVICE),
            SupportsTwoSided = Flag(printerName, WinSpool.DC_DUPLEX),
            SupportsCollate = Flag(printerName, WinSpool.DC_COLLATE),
            MaxCopies = maximumCopies > 0 ? maximumCopies : null,
            Papers = papers,
            DefaultPaper = defaultPaper,
            Resolutions = resolutions,
            DefaultResolution = defaultResolution
        };
    }

    /// <summary>A capability the driver reports as neither supported nor unsupported counts as unknown.</summary>
    private static bool? Flag(string printer, ushort capability)
    {
        var value = WinSpool.Capability(printer, capability);
        // Any result other than 1 or 0, including a failed query, yields null.
        return value == 1 ? true :
            value == 0 ? false :
            null;
    }

    private static List<ReportedPaper> ReadPapers(string printer)
    {
        var sizes = WinSpool.CapabilityList(printer, WinSpool.DC_PAPERSIZE, PaperSizeBytes, MaxPapers, out var count);
        var papers = new List<ReportedPaper>(count);
        // With no sizes there is nothing to attach codes or names to, so those two lists are not
        // requested.
        if (count == 0)
        {
            return papers;
        }

        // The codes and names are decoded only when their lists agree in length
        // with the sizes — a mismatch is the driver misreporting the lists rather
        // than a size that cannot be printed.
        var codes = WinSpool.CapabilityList(printer, WinSpool.DC_PAPERS, sizeof(ushort), MaxPapers, out var codeCount);
        var names = WinSpool.CapabilityList(printer, WinSpool.DC_PAPERNAMES, PaperNameChars * sizeof(char), MaxPapers, out var nameCount);
        for (var index = 0; index < count; index++)
        {
            // Code 0 marks an unknown id, and ReadDefaults never matches a paper with id 0.
            var code = codeCount == count ? BitConverter.ToUInt16(codes, index * sizeof(ushort)) : 0;
            var name = nameCount == count ? ReadName(names, index) : string.Empty;
            papers.Add(new ReportedPaper(
                code,
                name,
                BitConverter.ToInt32(sizes, index * PaperSizeBytes),
                BitConverter.ToInt32(sizes, index * PaperSizeBytes + sizeof(int))));
        }
        return papers;
    }

    private static List<ReportedResolution> ReadResolutions(string printer)
    {
        var pairs = WinSpool.CapabilityList(printer, WinSpool.DC_ENUMRESOLUTIONS, ResolutionBytes, MaxResolutions, out var count);
        var resolutions = new List<ReportedResolution>(count);
        for (var index = 0; index < count; index++)
        {
            resolutions.Add(new ReportedResolution(
                BitConverter.ToInt32(pairs, index * ResolutionBytes),
                BitConverter.ToInt32(pairs, index * ResolutionBytes + sizeof(int))));
        }
        return resolutions;
    }

    private static string ReadName(byte[] names, int index)
    {
        // Each name fills a fixed slot of 64 UTF-16 characters (128 bytes), so index 3 starts at
        // byte 384. The text is cut at the first NUL and trimmed.
        var raw = Encoding.Unicode.GetString(names, index * PaperNameChars * sizeof(char), PaperNameChars * sizeof(char));
        var terminator = raw.IndexOf('\0', StringComparison.Ordinal);
        return (terminator < 0 ? raw : raw[..terminator]).Trim();
    }

    /// <summary>
    /// The queue's default paper and resolution, through the public default-settings
    /// path.
    /// </summary>
    /// <remarks>
    /// The default paper is matched back to the reported list by its id, so a name
    /// the driver spelled differently from the enumeration does not contradict it.
    /// A queue whose defaults cannot be read keeps null, and the offer then names
    /// no default rather than failing.
    /// </remarks>
    private static (ReportedPaper? Paper, ReportedResolution? Resolution) ReadDefaults(
        string printer,
        List<ReportedPaper> papers)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printer };
            // An invalid printer name yields no defaults instead of throwing later when its
            // settings are read.
            if (!settings.IsValid)
            {
                return (null, null);
            }

            var pageSettings = settings.DefaultPageSettings;
            var paper = pageSettings.PaperSize;
            // When no enumerated paper matches the id, the drawing library's own values are used,
            // with width and height converted to tenths of a millimetre.
            var matched = papers.Find(known => known.Id != 0 && known.Id == paper.RawKind)
                ?? new ReportedPaper(
                    paper.RawKind,
                    paper.PaperName,
                    HundredthsInchToTenthsMm(paper.Width),
                    HundredthsInchToTenthsMm(paper.Height));
            var resolution = pageSettings.PrinterResolution;
            // Only a custom-kind resolution with positive x and y is kept. Every other kind leaves
            // the default resolution null.
            ReportedResolution? reported = resolution.Kind == PrinterResolutionKind.Custom &&
                resolution.X > 0 && resolution.Y > 0
                    ? new ReportedResolution(resolution.X, resolution.Y)
                    : null;
            return (matched, reported);
        }
        catch (Exception exception) when (exception is InvalidPrinterException or ArgumentException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// A driver reports in hundredths of an inch; the protocol's records are in
    /// tenths of a millimetre.
    /// </summary>
    private static int HundredthsInchToTenthsMm(int hundredthsInch) =>
        (int)Math.Round(hundredthsInch * 2.54d, MidpointRounding.AwayFromZero);
}
