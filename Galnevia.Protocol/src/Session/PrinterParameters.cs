/*
 * Reads and writes tagged parameter blocks for a printer offer, a printer answer and a device
 * failure report. Each reader looks up entries by tag through DeviceParameters.TryGetValue, checks
 * each value's exact length and then the type's validation rule. Each writer appends entries
 * through DeviceParameterWriter.Reserve, which hands back the value slice to fill. Every entry
 * costs three bytes plus its value in the size sums. ToArray relies on GetEncodedSize matching
 * exactly what Write produces.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

public sealed record PrinterOfferParameters(
    PrinterFlags Flags,
    ushort MaxCopies,
    IReadOnlyList<PrintJobFormat> Formats,
    IReadOnlyList<PaperSize> Papers,
    PaperSize? DefaultPaper,
    IReadOnlyList<PrintResolution> Resolutions)
{
    /// <summary>Maximum paper sizes.</summary>
    public const int MaxPapers = 64;

    /// <summary>Maximum resolutions.</summary>
    public const int MaxResolutions = 16;
    /// <summary>
    /// Entry tags within an offer block; Write emits them in this order.
    /// </summary>
    private const byte CapabilitiesTag = 1, FormatsTag = 2, PapersTag = 3,
        DefaultPaperTag = 4, ResolutionsTag = 5;
    /// <summary>
    /// The capabilities value is two 16-bit fields, flags then copy limit, so it is always four
    /// bytes.
    /// </summary>
    private const int CapabilitiesSize = 4;
    /// <summary>
    /// Checks run in order and the first failing rule's message wins; null means valid. TryRead
    /// rejects on a message and GetEncodedSize and Write throw on one. The paper list must hold 1
    /// to 64 sizes, while the resolution list may be empty.
    /// </summary>
    private string? Error =>
        Formats is null || Papers is null || Resolutions is null
            ? "The format, paper and resolution lists are missing."
            : MaxCopies == 0 ? "A printer makes at least one copy."
            : Formats.Count == 0 || Formats.Any(format => format == 0)
                ? "A printer takes at least one format, and none is zero."
            : Papers.Count is < 1 or > MaxPapers
                ? $"A printer offers 1 to {MaxPapers} paper sizes."
            : Papers.Any(paper => !paper.IsValid)
                || DefaultPaper is { IsValid: false }
                ? "Paper width and height must be non-zero."
            : Resolutions.Count > MaxResolutions
                ? $"A printer offers at most {MaxResolutions} resolutions."
            : Resolutions.Any(resolution => !resolution.IsValid)
                ? "A resolution must be non-zero."
            : null;

    /// <summary>
    /// The generated record equality would compare the lists by reference, so this compares their
    /// contents element by element. Two offers parsed from the same bytes are therefore equal.
    /// </summary>
    public bool Equals(PrinterOfferParameters? other) =>
        other is not null && Flags == other.Flags
        && MaxCopies == other.MaxCopies && DefaultPaper == other.DefaultPaper
        && Formats.SequenceEqual(other.Formats)
        && Papers.SequenceEqual(other.Papers)
        && Resolutions.SequenceEqual(other.Resolutions);

    /// <summary>
    /// Hashes the same fields and list elements as Equals, so equal offers give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(Flags); hash.Add(MaxCopies); hash.Add(DefaultPaper);
        foreach (var format in Formats) hash.Add(format);
        foreach (var paper in Papers) hash.Add(paper);
        foreach (var resolution in Resolutions) hash.Add(resolution);
        return hash.ToHashCode();
    }

    /// <summary>
    /// True when the block holds a valid offer; when not, <paramref name="offer"/> is
    /// <see langword="null"/>.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> block,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)]
        out PrinterOfferParameters? offer)
    {
        // Set first so that every early return leaves offer null.
        offer = null;
        // Capabilities, formats and papers are required; the default paper and resolutions entries
        // are optional.
        if (!DeviceParameters.TryGetValue(
                block, CapabilitiesTag, out var capabilities)
            || !DeviceParameters.TryGetValue(block, FormatsTag, out var formats)
            || !DeviceParameters.TryGetValue(block, PapersTag, out var papers))
            return false;
        SpanReader header = new(capabilities);
        // Trailing bytes after the two fields make the entry invalid.
        if (!header.TryU16(out var flags) || !header.TryU16(out var copies)
            || header.Remaining != 0) return false;
        PaperSize? defaultPaper = null;
        if (DeviceParameters.TryGetValue(
                block, DefaultPaperTag, out var defaultValue))
        {
            SpanReader reader = new(defaultValue);
            if (!PaperSize.TryRead(ref reader, out var paper)
                || reader.Remaining != 0) return false;
            defaultPaper = paper;
        }
        // A missing resolutions entry is not an error. The span it leaves is parsed like any
        // other, and a zero-length value yields an empty list.
        DeviceParameters.TryGetValue(block, ResolutionsTag, out var resolutions);
        if (!TryReadPapers(papers, out var papersParsed)
            || !TryReadResolutions(resolutions, out var resolutionsParsed))
            return false;
        // Each format takes one byte, so a 3-byte entry gives three formats. Zero bytes are not
        // caught here; the Error check below rejects them.
        PrintJobFormat[] list = new PrintJobFormat[formats.Length];
        for (var i = 0; i < list.Length; i++)
            list[i] = (PrintJobFormat)formats[i];
        PrinterOfferParameters value = new((PrinterFlags)flags, copies, list,
            papersParsed, defaultPaper, resolutionsParsed);
        // Runs the same rules Write enforces, so any offer returned here can be written back out.
        if (value.Error is not null) return false;
        offer = value;
        return true;
    }
    private static bool TryReadPapers(ReadOnlySpan<byte> value,
        out PaperSize[] papers)
    {
        papers = [];
        // Each paper size takes eight bytes, so 24 bytes give three sizes and 20 bytes fail. The
        // count cap is checked before allocating. An empty value passes here and is rejected later
        // by Error.
        if (value.Length % 8 != 0 || value.Length / 8 > MaxPapers)
            return false;
        SpanReader reader = new(value);
        PaperSize[] parsed = new PaperSize[value.Length / 8];
        for (var i = 0; i < parsed.Length; i++)
            if (!PaperSize.TryRead(ref reader, out parsed[i])) return false;
        papers = parsed;
        return true;
    }
    private static bool TryReadResolutions(ReadOnlySpan<byte> value,
        out PrintResolution[] resolutions)
    {
        resolutions = [];
        // Each resolution takes four bytes, so 8 bytes give two resolutions. More than 16 entries,
        // or a length that is not a multiple of four, fails.
        if (value.Length % 4 != 0
            || value.Length / 4 > MaxResolutions) return false;
        SpanReader reader = new(value);
        PrintResolution[] parsed = new PrintResolution[value.Length / 4];
        for (var i = 0; i < parsed.Length; i++)
            if (!PrintResolution.TryRead(ref reader, out parsed[i]))
                return false;
        resolutions = parsed;
        return true;
    }

    /// <summary>The entry bytes, not counting any selector.</summary>
    public int GetEncodedSize()
    {
        // Throws on an invalid offer, so no size is reported for an offer that Write would refuse.
        DeviceParameters.ThrowIfInvalid(Error);
        // Example with two formats, one paper, a default paper and no resolutions: 7 + 5 + 11,
        // plus 11 for the default paper, gives 34.
        var size = (3 + CapabilitiesSize) + (3 + Formats.Count)
            + (3 + Papers.Count * 8);
        if (DefaultPaper is not null) size += 3 + 8;
        // Mirrors Write, which omits the resolutions entry when the list is empty.
        if (Resolutions.Count > 0) size += 3 + Resolutions.Count * 4;
        return size;
    }
    public int Write(Span<byte> destination)
    {
        DeviceParameters.ThrowIfInvalid(Error);
        DeviceParameterWriter writer = new(destination);
        SpanWriter header = new(writer.Reserve(CapabilitiesTag, CapabilitiesSize));
        header.U16((ushort)Flags); header.U16(MaxCopies);
        Span<byte> formats = writer.Reserve(FormatsTag, Formats.Count);
        for (var i = 0; i < formats.Length; i++) formats[i] = (byte)Formats[i];
        SpanWriter papers = new(writer.Reserve(PapersTag, Papers.Count * 8));
        foreach (var paper in Papers) paper.Write(ref papers);
        if (DefaultPaper is { } defaultPaper)
        {
            SpanWriter entry = new(writer.Reserve(DefaultPaperTag, 8));
            defaultPaper.Write(ref entry);
        }
        if (Resolutions.Count > 0)
        {
            SpanWriter entry = new(writer.Reserve(ResolutionsTag, Resolutions.Count * 4));
            foreach (var resolution in Resolutions) resolution.Write(ref entry);
        }
        // The writer's length counts every header and value, which should equal GetEncodedSize.
        return writer.Length;
    }
    public byte[] ToArray()
    {
        // The buffer is sized exactly, so Write fills it completely.
        var bytes = new byte[GetEncodedSize()];
        Write(bytes);
        return bytes;
    }
}

/// <summary>
/// An answer holds one format byte under tag 1.
/// </summary>
public readonly record struct PrinterAnswerParameters(PrintJobFormat Format)
{
    private const byte Tag = 1;
    private const int ValueSize = 1;
    /// <summary>
    /// Only formats defined in the enum are accepted, whether reading or writing.
    /// </summary>
    private string? Error =>
        Enum.IsDefined(Format) ? null : "Unknown print job format.";
    public static bool TryRead(ReadOnlySpan<byte> block,
        out PrinterAnswerParameters answer)
    {
        answer = default;
        // The value must be exactly one byte.
        if (!DeviceParameters.TryGetValue(block, Tag, out var value)
            || value.Length != ValueSize) return false;
        PrinterAnswerParameters parsed = new((PrintJobFormat)value[0]);
        if (parsed.Error is not null) return false;
        answer = parsed;
        return true;
    }

    /// <summary>The entry bytes, not counting any selector.</summary>
    public int GetEncodedSize() => 3 + ValueSize;
    public int Write(Span<byte> destination)
    {
        // Throws on an undefined format before anything is written.
        DeviceParameters.ThrowIfInvalid(Error);
        DeviceParameterWriter writer = new(destination);
        writer.Reserve(Tag, ValueSize)[0] = (byte)Format;
        return writer.Length;
    }
    public byte[] ToArray()
    {
        var bytes = new byte[GetEncodedSize()];
        Write(bytes);
        return bytes;
    }
}

/// <summary>
/// No validation applies here, so any 16-bit code, known or not, is read and written as is.
/// </summary>
public readonly record struct DeviceFailureParameters(DeviceFailureCode Code)
{
    public const byte Tag = 0x80;
    private const int ValueSize = 2;
    public static bool TryRead(ReadOnlySpan<byte> block,
        out DeviceFailureParameters failure)
    {
        failure = default;
        if (!DeviceParameters.TryGetValue(block, Tag, out var value))
            return false;
        SpanReader reader = new(value);
        // The value must be exactly two bytes.
        if (!reader.TryU16(out var code) || reader.Remaining != 0)
            return false;
        failure = new((DeviceFailureCode)code);
        return true;
    }

    /// <summary>The entry bytes, not counting any selector.</summary>
    public int GetEncodedSize() => 3 + ValueSize;
    public int Write(Span<byte> destination)
    {
        DeviceParameterWriter writer = new(destination);
        SpanWriter value = new(writer.Reserve(Tag, ValueSize));
        value.U16((ushort)Code);
        return writer.Length;
    }
    public byte[] ToArray()
    {
        var bytes = new byte[GetEncodedSize()];
        Write(bytes);
        return bytes;
    }
    /// <summary>
    /// Returns a copy of the block with the failure entry added last, five bytes longer than the
    /// input. CanAppend refuses malformed blocks and ones that already hold a tag of 0x80 or above.
    /// </summary>
    public byte[] AppendTo(ReadOnlySpan<byte> block)
    {
        if (!DeviceParameters.CanAppend(block, Tag))
            throw new ArgumentException("The block must be well formed and "
                + "have no entry with tag 0x80 or above.",
                nameof(block));
        var bytes = new byte[block.Length + GetEncodedSize()];
        block.CopyTo(bytes);
        Write(bytes.AsSpan(block.Length));
        return bytes;
    }
}
