/*
 * Turns a client's printer offer into the IPP description the host advertises. FromRequest rejects
 * an offer that lacks PDF or lacks any paper size inside the accepted range, and it filters the
 * resolutions. It fits the display name through FitName. FitName uses TagOf to find a trailing
 * bracketed tag and CutToBytes to shorten the text before that tag without splitting a grapheme
 * cluster. NewId does not depend on the offer and gives a fresh identifier on every call.
 */
using System.Globalization;
using System.Text;
using Galnevia.Host.Platform.Printing;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Ipp;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The IPP face of a printer the queue has chosen.
/// </summary>
internal static class PrinterDescriptions
{
    // What XPS will say of a paper size, in hundredths of a millimetre. Under
    // a centimetre and over two metres is no paper the spooler is shown.
    private const int MinPaperSide = 1_000;
    private const int MaxPaperSide = 200_000;

    /// <summary>
    /// A resolution whose dpi on either axis is above this value is left out of the description; no
    /// lower bound is checked here.
    /// </summary>
    private const int MaxResolution = 9_600;

    // The longest bracketed tag, brackets included, that is kept whole.
    private const int MaxTagChars = 24;

    /// <summary>
    /// The answer-time identifier.
    /// </summary>
    public static string NewId()
    {
        // "p" stands for printer.
        return "p" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Assembles the <see cref="IppPrinterDescription"/> for an advertised
    /// printer.
    /// </summary>
    /// <remarks>
    /// The default paper and the resolutions are optional in the offer. What
    /// is required is PDF and a paper size Windows will accept.
    /// </remarks>
    public static IppPrinterDescription FromRequest(PrinterRequest request, string id, Guid uuid)
    {
        // A missing offer, a missing PDF format and an empty paper list all fail as
        // IncompatiblePrinter, so the caller gets one code for every unusable printer.
        var offer = request.Offer
            ?? throw new DeviceBackendException(DeviceFailureCode.MalformedParameters, "the printer offer is missing");

        if (!offer.Formats.Contains(PrintJobFormat.Pdf))
        {
            throw new DeviceBackendException(
                DeviceFailureCode.MalformedParameters,
                "the printer does not take PDF, which is all that the queue sends");
        }

        // Sizes outside the range are skipped rather than rejected, and the offer fails only when
        // none is left; A4 at 21000 by 29700 is kept, and a 250000-long side is dropped.
        var papers = new List<IppPaperSize>();
        foreach (var paper in offer.Papers)
        {
            var ipp = ToIpp(paper);
            if (ipp is { } size)
            {
                papers.Add(size);
            }
        }

        if (papers.Count == 0)
        {
            throw new DeviceBackendException(
                DeviceFailureCode.MalformedParameters,
                "the printer offers no paper size that Windows can be told");
        }

        // Unlike papers, an empty resolution list is allowed and the description then carries
        // none.
        var resolutions = new List<IppResolution>();
        foreach (var resolution in offer.Resolutions)
        {
            if (resolution.XDpi <= MaxResolution && resolution.YDpi <= MaxResolution)
            {
                resolutions.Add(new IppResolution(resolution.XDpi, resolution.YDpi));
            }
        }

        // DefaultPaper goes through the same range check, so an out-of-range default becomes null;
        // it is not checked against the kept papers.
        return new IppPrinterDescription
        {
            Id = id,
            Name = FitName(request.DisplayName),
            Uuid = uuid,
            Location = LocationOf(uuid),
            PaperSizes = papers,
            DefaultPaper = offer.DefaultPaper is { } defaultPaper ? ToIpp(defaultPaper) : null,
            IsColor = offer.Flags.HasFlag(PrinterFlags.Colour),
            Resolutions = resolutions,
        };
    }

    /// <summary>
    /// The Location a printer's queue is kept under, built from the Guid it
    /// is.
    /// </summary>
    public static string LocationOf(Guid uuid) => PrintQueueManager.LocationOf(uuid);

    /// <summary>
    /// The client's name, cut so that <see cref="IppPrinterDescription.MakeQueueName"/>
    /// does not cut it in a bad place.
    /// </summary>
    /// <remarks>
    /// A name over 63 bytes keeps its last bracketed tag whole; what comes
    /// before the tag is cut to the room left.
    /// </remarks>
    public static string FitName(string displayName)
    {
        var name = displayName ?? string.Empty;
        var tag = TagOf(name);

        // A name of 63 UTF-8 bytes or fewer, or a longer name with no tag worth keeping, is left
        // to MakeQueueName alone.
        if (tag.Length == 0 || Encoding.UTF8.GetByteCount(name) <= 63)
        {
            return IppPrinterDescription.MakeQueueName(name);
        }

        var suffix = IppPrinterDescription.MakeQueueName(tag);
        var prefix = IppPrinterDescription.MakeQueueName(name[..^tag.Length]);

        // The prefix is cut to what the tag and one space leave of 63 bytes.
        var room = 63 - Encoding.UTF8.GetByteCount(suffix) - 1;
        // A suffix of 8 bytes leaves 63 - 8 - 1 = 54 bytes for the prefix; a suffix of 63 bytes or
        // more gives a negative room, which is clamped to 0, so only the space and the tag remain.
        var joined = CutToBytes(prefix, Math.Max(room, 0)) + " " + suffix;

        return IppPrinterDescription.MakeQueueName(joined);
    }

    /// <summary>
    /// The bracketed tag at a name's end, including the brackets, or an
    /// empty string when there is none worth keeping.
    /// </summary>
    private static string TagOf(string text)
    {
        if (!text.EndsWith(']'))
        {
            return string.Empty;
        }

        var open = text.LastIndexOf('[');
        // open <= 0 also rejects a name with no '[' and a name that is nothing but a tag; "Laser
        // [Room 4]" has length 14 and '[' at 6, so its 8-character tag is kept.
        if (open <= 0 || text.Length - open > MaxTagChars)
        {
            return string.Empty;
        }

        return text[open..];
    }

    /// <summary>Cuts a string to a UTF-8 byte budget, whole grapheme clusters only.</summary>
    private static string CutToBytes(string text, int maxBytes)
    {
        var builder = new StringBuilder();
        var used = 0;

        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = (string)elements.Current;
            var size = Encoding.UTF8.GetByteCount(element);

            // The loop stops at the first element that does not fit, even when a later one would
            // fit; with 5 bytes, "abé d" gives "abé " because é takes 2 bytes.
            if (used + size > maxBytes)
            {
                break;
            }

            builder.Append(element);
            used += size;
        }

        return builder.ToString();
    }

    private static IppPaperSize? ToIpp(PaperSize paper)
    {
        // Both sides must lie within 1000 to 200000 inclusive, which also keeps the casts to int
        // in range.
        if (paper.WidthHundredthsMm < MinPaperSide
            || paper.WidthHundredthsMm > MaxPaperSide
            || paper.HeightHundredthsMm < MinPaperSide
            || paper.HeightHundredthsMm > MaxPaperSide)
        {
            return null;
        }

        return new IppPaperSize((int)paper.WidthHundredthsMm, (int)paper.HeightHundredthsMm);
    }
}
