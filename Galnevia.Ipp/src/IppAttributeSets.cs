/*
 * Turns the receiver's state into IPP attributes and a request's attributes into the receiver's
 * types. Printer renders a PrinterSnapshot as the printer's description and state, filtered by
 * requested-attributes; Job renders one job's state; ReadJob collects the typed job settings of a
 * Print-Job, Validate-Job or Create-Job request and keeps every other attribute as text.
 */
using System.Globalization;
using SharpIpp.Protocol.Models;

namespace Galnevia.Ipp;

/// <summary>The IPP attribute sets the receiver answers with and reads.</summary>
internal static class IppAttributeSets
{
    /// <summary>The only document format the receiver takes: what the host's queue hands on.</summary>
    public const string Pdf = "application/pdf";

    /// <summary>The operations the receiver answers.</summary>
    public static readonly IppOperation[] Operations =
    [
        IppOperation.PrintJob, IppOperation.ValidateJob, IppOperation.CreateJob, IppOperation.SendDocument,
        IppOperation.CancelJob, IppOperation.GetJobAttributes, IppOperation.GetJobs,
        IppOperation.GetPrinterAttributes,
    ];

    /// <summary>Operation attributes that address the request, not the job.</summary>
    private static readonly HashSet<string> Addressing = new(StringComparer.Ordinal)
    {
        "attributes-charset", "attributes-natural-language", "printer-uri", "job-uri", "job-id",
    };

    /// <summary>
    /// The printer's attributes, only those named in <paramref name="requested"/> when it names
    /// any but the groups <c>all</c>, <c>printer-description</c> and <c>job-template</c>.
    /// </summary>
    public static IEnumerable<IppAttribute> Printer(PrinterSnapshot printer, IReadOnlyCollection<string> requested)
    {
        var all = requested.Count == 0
            || requested.Any(name => name is "all" or "printer-description" or "job-template");
        return Render(printer).Where(attribute => all || requested.Contains(attribute.Name));
    }

    /// <summary>A job's state, as Print-Job, Create-Job and the job queries answer it.</summary>
    public static IEnumerable<IppAttribute> Job(IppJob job, PrinterSnapshot printer, int createdAt, int? finishedAt)
    {
        yield return new(Tag.Integer, "job-id", job.Id);
        yield return new(Tag.Uri, "job-uri", "ipp://" + printer.Authority + IppRoutes.JobPath(printer.Description.Id, job.Id));
        yield return new(Tag.Uri, "job-printer-uri", printer.PrinterUri);
        yield return new(Tag.Enum, "job-state", (int)job.State);
        yield return new(Tag.Keyword, "job-state-reasons", job.StateReason);
        yield return new(Tag.NameWithoutLanguage, "job-name", job.Attributes.JobName);
        yield return new(Tag.NameWithoutLanguage, "job-originating-user-name", job.Attributes.UserName);
        yield return new(Tag.Integer, "job-k-octets", (int)Math.Min((job.DocumentBytes + 1023) / 1024, int.MaxValue));
        yield return new(Tag.Integer, "time-at-creation", createdAt);
        yield return finishedAt is { } finished
            ? new(Tag.Integer, "time-at-completed", finished)
            : new(Tag.NoValue, "time-at-completed", null);
    }

    /// <summary>The typed settings of a job request; every attribute not typed here goes to Other as text.</summary>
    public static IppJobAttributes ReadJob(IppMessage request)
    {
        var operation = Group(request, SectionTag.OperationAttributes);
        var job = Group(request, SectionTag.JobAttributes);
        var media = Text(job, "media");
        var resolution = First(job, "printer-resolution") as Resolution?;
        var other = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var attribute in operation.Concat(job))
        {
            if (Addressing.Contains(attribute.Name) || IsTyped(attribute.Name))
            {
                continue;
            }

            var text = TextOf(attribute.Value);
            other[attribute.Name] = other.TryGetValue(attribute.Name, out var earlier) ? earlier + "," + text : text;
        }

        return new IppJobAttributes(
            JobName: Text(operation, "job-name") ?? Text(operation, "document-name") ?? string.Empty,
            UserName: Text(operation, "requesting-user-name") ?? string.Empty,
            DocumentFormat: Text(operation, "document-format") ?? Pdf,
            Copies: First(job, "copies") as int?,
            Media: media ?? string.Empty,
            MediaSize: PwgMedia.TryParseSize(media, out var size) ? size : null,
            Sides: Text(job, "sides") ?? string.Empty,
            Orientation: First(job, "orientation-requested") is int orientation && Enum.IsDefined((IppOrientation)orientation)
                ? (IppOrientation)orientation
                : null,
            PrintColorMode: Text(job, "print-color-mode") ?? string.Empty,
            PrintQuality: First(job, "print-quality") is int quality && Enum.IsDefined((IppPrintQuality)quality)
                ? (IppPrintQuality)quality
                : null,
            Resolution: resolution is { } dots ? ToDpi(dots) : null,
            Other: other);
    }

    /// <summary>The attributes of the request's first group with the tag, or none.</summary>
    public static IReadOnlyList<IppAttribute> Group(IppMessage message, SectionTag tag) =>
        message.Sections.FirstOrDefault(section => section.Tag == tag)?.Attributes ?? [];

    /// <summary>The first value of the attribute, or null.</summary>
    public static object? First(IReadOnlyList<IppAttribute> group, string name) =>
        group.FirstOrDefault(attribute => attribute.Name == name)?.Value;

    /// <summary>The first value of a text, name or keyword attribute, or null.</summary>
    public static string? Text(IReadOnlyList<IppAttribute> group, string name) => First(group, name) switch
    {
        string text => text,
        StringWithLanguage withLanguage => withLanguage.Value,
        _ => null,
    };

    private static bool IsTyped(string name) => name is "job-name" or "requesting-user-name" or "document-format"
        or "copies" or "media" or "sides" or "orientation-requested" or "print-color-mode" or "print-quality"
        or "printer-resolution";

    /// <summary>Dots per centimetre are turned to dots per inch, rounded.</summary>
    private static IppResolution ToDpi(Resolution resolution) => resolution.Units == ResolutionUnit.DotsPerCentimeter
        ? new IppResolution(
            (int)Math.Round(resolution.Width * 2.54, MidpointRounding.AwayFromZero),
            (int)Math.Round(resolution.Height * 2.54, MidpointRounding.AwayFromZero))
        : new IppResolution(resolution.Width, resolution.Height);

    private static string TextOf(object? value) => value switch
    {
        null => string.Empty,
        int number => number.ToString(CultureInfo.InvariantCulture),
        bool flag => flag ? "true" : "false",
        string text => text,
        StringWithLanguage withLanguage => withLanguage.Value,
        DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
        Resolution dots => string.Create(CultureInfo.InvariantCulture,
            $"{dots.Width}x{dots.Height}{(dots.Units == ResolutionUnit.DotsPerCentimeter ? "dpcm" : "dpi")}"),
        IntegerRange range => string.Create(CultureInfo.InvariantCulture, $"{range.Lower}-{range.Upper}"),
        byte[] octets => Convert.ToHexString(octets),
        _ => value.ToString() ?? string.Empty,
    };

    private static IEnumerable<IppAttribute> Render(PrinterSnapshot printer)
    {
        var description = printer.Description;
        var sizes = description.EffectivePaperSizes();
        var resolutions = description.EffectiveResolutions();
        var state = !printer.Accepting ? PrinterState.Stopped
            : printer.WaitingJobs > 0 ? PrinterState.Processing
            : PrinterState.Idle;

        yield return new(Tag.Uri, "printer-uri-supported", printer.PrinterUri);
        yield return new(Tag.Keyword, "uri-security-supported", "none");
        yield return new(Tag.Keyword, "uri-authentication-supported", "none");
        yield return new(Tag.NameWithoutLanguage, "printer-name", description.Name);
        yield return new(Tag.TextWithoutLanguage, "printer-info", description.Name);
        yield return new(Tag.TextWithoutLanguage, "printer-make-and-model", description.Name);
        if (description.Location is { } location)
        {
            yield return new(Tag.TextWithoutLanguage, "printer-location", location);
        }

        yield return new(Tag.Uri, "printer-uuid", "urn:uuid:" + description.Uuid.ToString("D"));
        yield return new(Tag.Uri, "printer-more-info", printer.InfoUri);
        yield return new(Tag.Enum, "printer-state", (int)state);
        yield return new(Tag.Keyword, "printer-state-reasons", printer.Accepting ? "none" : printer.StopReason);
        yield return new(Tag.Boolean, "printer-is-accepting-jobs", printer.Accepting);
        yield return new(Tag.Integer, "queued-job-count", printer.WaitingJobs);
        yield return new(Tag.Integer, "printer-up-time", printer.UpTimeSeconds);
        yield return new(Tag.DateTime, "printer-current-time", printer.Now);
        yield return new(Tag.Integer, "printer-config-change-time", printer.ConfigChangeSeconds);
        yield return new(Tag.DateTime, "printer-config-change-date-time", printer.ConfigChangedAt);
        yield return new(Tag.Integer, "printer-state-change-time", printer.StateChangeSeconds);
        yield return new(Tag.DateTime, "printer-state-change-date-time", printer.StateChangedAt);
        yield return new(Tag.Integer, "multiple-operation-time-out", printer.JobIncomingTimeoutSeconds);
        yield return new(Tag.Keyword, "ipp-versions-supported", "1.1");
        yield return new(Tag.Keyword, "ipp-versions-supported", "2.0");
        foreach (var operation in Operations)
        {
            yield return new(Tag.Enum, "operations-supported", (int)operation);
        }

        yield return new(Tag.Charset, "charset-configured", "utf-8");
        yield return new(Tag.Charset, "charset-supported", "utf-8");
        yield return new(Tag.NaturalLanguage, "natural-language-configured", "en");
        yield return new(Tag.NaturalLanguage, "generated-natural-language-supported", "en");
        yield return new(Tag.MimeMediaType, "document-format-default", Pdf);
        yield return new(Tag.MimeMediaType, "document-format-supported", Pdf);
        yield return new(Tag.Keyword, "pdl-override-supported", "attempted");
        yield return new(Tag.Keyword, "compression-supported", "none");
        yield return new(Tag.Boolean, "multiple-document-jobs-supported", false);
        yield return new(Tag.Keyword, "media-default", PwgMedia.NameOf(description.EffectiveDefaultPaper(sizes)));
        foreach (var size in sizes)
        {
            yield return new(Tag.Keyword, "media-supported", PwgMedia.NameOf(size));
        }

        yield return new(Tag.Keyword, "sides-default", "one-sided");
        yield return new(Tag.Keyword, "sides-supported", "one-sided");
        yield return new(Tag.Enum, "orientation-requested-default", (int)IppOrientation.Portrait);
        foreach (var orientation in Enum.GetValues<IppOrientation>())
        {
            yield return new(Tag.Enum, "orientation-requested-supported", (int)orientation);
        }

        yield return new(Tag.Boolean, "color-supported", description.IsColor);
        yield return new(Tag.Keyword, "print-color-mode-default", description.IsColor ? "color" : "monochrome");
        foreach (var mode in description.IsColor ? ["auto", "color", "monochrome"] : new[] { "monochrome" })
        {
            yield return new(Tag.Keyword, "print-color-mode-supported", mode);
        }

        yield return new(Tag.Enum, "print-quality-default", (int)IppPrintQuality.Normal);
        foreach (var quality in Enum.GetValues<IppPrintQuality>())
        {
            yield return new(Tag.Enum, "print-quality-supported", (int)quality);
        }

        yield return new(Tag.Resolution, "printer-resolution-default", Dots(resolutions[0]));
        foreach (var resolution in resolutions)
        {
            yield return new(Tag.Resolution, "printer-resolution-supported", Dots(resolution));
        }

        yield return new(Tag.Integer, "copies-default", 1);
        yield return new(Tag.RangeOfInteger, "copies-supported", new IntegerRange(1, 999));
    }

    private static Resolution Dots(IppResolution resolution) =>
        new(resolution.XDpi, resolution.YDpi, ResolutionUnit.DotsPerInch);
}
