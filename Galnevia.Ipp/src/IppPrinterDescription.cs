/*
 * Holds one printer's description and checks it before it is used. Validate runs IsValidId and
 * ValidateText over the id, name and location, then bounds and checks the paper sizes and
 * resolutions, throwing ArgumentException at the first bad value. MakeQueueName builds a name from
 * free text and removes the characters that ValidateText's queue-name rules reject.
 * EffectivePaperSizes and EffectiveResolutions derive the lists a printer offers, supplying A4 and
 * 600 dpi when none are listed. EffectiveDefaultPaper expects the list that EffectivePaperSizes
 * returns.
 */
using System.Globalization;
using System.Text;

namespace Galnevia.Ipp;

/// <summary>
/// What a printer looks like to the applications that print on it: its name, its uuid, its paper
/// sizes, and the defaults an application starts from.
/// </summary>
/// <remarks>
/// <see cref="Id"/> is the name the printer is addressed by in a resource path; <see cref="Name"/>
/// is what the printer is called where applications show it.
/// </remarks>
public sealed record IppPrinterDescription
{
    /// <summary>The longest printer id the service uses in a resource path.</summary>
    internal const int MaxIdLength = 64;

    /// <summary>
    /// The most paper sizes a printer may list: an application turns each size into one drawing, so
    /// a size is present once and the list is bounded.
    /// </summary>
    internal const int MaxPaperSizes = 256;

    /// <summary>
    /// The most resolutions a printer may list: an application turns each one into a quality it can
    /// set, so a printer must list once what it can set once.
    /// </summary>
    internal const int MaxResolutions = 32;

    /// <summary>The longest printer name, in bytes of UTF-8.</summary>
    public const int MaxNameBytes = 63;

    /// <summary>The longest printer location, in bytes of UTF-8.</summary>
    internal const int MaxLocationBytes = 127;

    /// <summary>The printer name used when a text yields no usable name.</summary>
    internal const string FallbackQueueName = "Printer";

    /// <summary>The id the printer is addressed by in a resource path.</summary>
    public required string Id { get; init; }

    /// <summary>The name applications show for the printer.</summary>
    public required string Name { get; init; }

    /// <summary>The uuid of the printer.</summary>
    public required Guid Uuid { get; init; }

    /// <summary>Where the printer stands, or null.</summary>
    public string? Location { get; init; }

    /// <summary>The paper sizes the printer lists.</summary>
    public IReadOnlyList<IppPaperSize> PaperSizes { get; init; } = Array.Empty<IppPaperSize>();

    /// <summary>The paper size the printer starts with, or null.</summary>
    public IppPaperSize? DefaultPaper { get; init; }

    /// <summary>Whether the printer prints in colour.</summary>
    public bool IsColor { get; init; }

    /// <summary>The resolutions the printer lists.</summary>
    public IReadOnlyList<IppResolution> Resolutions { get; init; } = Array.Empty<IppResolution>();

    /// <summary>
    /// A printer id as the service accepts it in a resource path: 1 to <see cref="MaxIdLength"/>
    /// characters, the first a letter or a digit, the rest letters, digits, '-', '.', '_' and '~'.
    /// </summary>
    /// <param name="id">The id.</param>
    internal static bool IsValidId(string id)
    {
        // The first character is tested here because the loop below also allows '-', '.', '_' and
        // '~' at any position. For example, "lab-2" passes, while ".lab" and "" fail. Only ASCII
        // characters pass, so the character count is also the byte count.
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength || !char.IsAsciiLetterOrDigit(id[0]))
        {
            return false;
        }

        foreach (char c in id)
        {
            // Any character other than an ASCII letter, a digit or one of the four marks fails the
            // id, so "lab 2" is rejected for its space.
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_' or '~'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the description, and accepts no value an application could print wrongly: a paper
    /// size out of range, a resolution out of range, a control character in a name.
    /// </summary>
    /// <exception cref="ArgumentException">The description has a value a service could not hold.</exception>
    /// <exception cref="ArgumentNullException">
    /// <see cref="PaperSizes"/> or <see cref="Resolutions"/> is null.
    /// </exception>
    internal void Validate()
    {
        // Checking stops at the first failure, so each exception names a single bad value.
        if (!IsValidId(Id))
        {
            throw new ArgumentException(
                $"A printer id has 1 to {MaxIdLength} characters: letters, digits, '.', '-', '_' and '~', and starts with a letter or a digit.");
        }

        ValidateText(Name, nameof(Name), MaxNameBytes, isQueueName: true);
        // Location may be null. When it is given, it follows the same text rules without the
        // queue-name ones and may be up to 127 bytes.
        if (Location is not null)
        {
            ValidateText(Location, nameof(Location), MaxLocationBytes, isQueueName: false);
        }

        if (Uuid == Guid.Empty)
        {
            throw new ArgumentException("A printer needs a uuid that is not empty.", nameof(Uuid));
        }

        // Both lists default to empty arrays, but an init can still set null. These checks run
        // before Count is read.
        ArgumentNullException.ThrowIfNull(PaperSizes);
        ArgumentNullException.ThrowIfNull(Resolutions);

        if (PaperSizes.Count > MaxPaperSizes)
        {
            throw new ArgumentException(
                $"A printer lists at most {MaxPaperSizes} paper sizes.", nameof(PaperSizes));
        }

        foreach (IppPaperSize size in PaperSizes)
        {
            if (!size.IsValid)
            {
                throw new ArgumentException("A paper side is between 10 mm and 2 m.", nameof(PaperSizes));
            }
        }

        // The default paper does not have to appear in PaperSizes. When it does not,
        // EffectiveDefaultPaper falls back to the first listed size.
        if (DefaultPaper is { } defaultPaper && !defaultPaper.IsValid)
        {
            throw new ArgumentException("A paper side is between 10 mm and 2 m.", nameof(DefaultPaper));
        }

        if (Resolutions.Count > MaxResolutions)
        {
            throw new ArgumentException(
                $"A printer lists at most {MaxResolutions} resolutions.", nameof(Resolutions));
        }

        foreach (IppResolution resolution in Resolutions)
        {
            if (!resolution.IsValid)
            {
                throw new ArgumentException($"A resolution is between 1 and {9600} dpi.", nameof(Resolutions));
            }
        }
    }

    private static void ValidateText(string value, string parameter, int maxBytes, bool isQueueName)
    {
        // Both null and "" fail here, so a null Name set through init is reported as empty rather
        // than as a null reference.
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("The value must not be empty.", parameter);
        }

        // Rejects values made only of whitespace, such as "   ".
        if (value.Trim().Length == 0)
        {
            throw new ArgumentException("The value must not be blank.", parameter);
        }

        // Pairing is tested first, and the || stops there, so text with a lone surrogate is
        // rejected before its UTF-8 length is counted. Example: "é" counts as 2 bytes, so a name
        // of 32 of them (64 bytes) fails the 63-byte limit.
        if (!IsPairedSurrogates(value) || Encoding.UTF8.GetByteCount(value) > maxBytes)
        {
            throw new ArgumentException(
                $"The value is at most {maxBytes} bytes of UTF-8 and must be valid text.", parameter);
        }

        // Tests UTF-16 code units. Surrogate halves are not control characters, so paired
        // characters outside the BMP pass.
        foreach (char c in value)
        {
            if (char.IsControl(c))
            {
                throw new ArgumentException("The value must not contain control characters.", parameter);
            }

            if (isQueueName && IsForbiddenInQueueName(c))
            {
                throw new ArgumentException(
                    "The name of a queue must not contain a backslash, a comma or a double quote.", parameter);
            }
        }

        // Only queue names reject blanks at either end, so a location such as " Room 4 " passes.
        if (isQueueName && value.Trim().Length != value.Length)
        {
            throw new ArgumentException(
                "The name of a queue must not start or end with a blank.", parameter);
        }
    }

    /// <summary>
    /// Whether <paramref name="c"/> must not appear in a name the spooler addresses a printer by.
    /// </summary>
    /// <param name="c">The character.</param>
    private static bool IsForbiddenInQueueName(char c)
    {
        return c is '\\' or ',' or '"';
    }

    /// <summary>
    /// Turns <paramref name="text"/> into a printer name the spooler addresses a printer by.
    /// </summary>
    /// <param name="text">The text to make a name of.</param>
    /// <returns>
    /// A name of at most <see cref="MaxNameBytes"/> bytes of UTF-8 that starts and ends with
    /// neither a blank nor a control character and contains no backslash, comma or double quote.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    /// <remarks>
    /// Leading blanks are dropped; runs of blanks, control characters, U+FFFD and forbidden
    /// characters become a single space, so "Invoice,0.25  mm" becomes "Invoice 0.25 mm". The name
    /// is cut between text elements to stay within <see cref="MaxNameBytes"/> bytes. A name that
    /// comes out empty is <see cref="FallbackQueueName"/>.
    /// </remarks>
    public static string MakeQueueName(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The first pass collapses every run of unwanted runes into at most one pending space.
        var builder = new StringBuilder(text.Length);
        bool pendingBlank = false;
        foreach (Rune rune in text.EnumerateRunes())
        {
            // EnumerateRunes yields ReplacementChar for a lone surrogate, so ill-formed UTF-16 is
            // dropped along with U+FFFD. The cast is made only for BMP runes, whose Value fits in
            // a char, and the forbidden characters are all in the BMP.
            if (rune == Rune.ReplacementChar || Rune.IsControl(rune) || Rune.IsWhiteSpace(rune)
                || (rune.IsBmp && IsForbiddenInQueueName((char)rune.Value)))
            {
                // A space is owed only once something has been kept, which drops leading blanks. A
                // pending space is written only before the next kept rune, so trailing blanks
                // never reach the builder. Example: "  Invoice,,A4 " gives "Invoice A4".
                pendingBlank = builder.Length > 0;
                continue;
            }

            if (pendingBlank)
            {
                builder.Append(' ');
                pendingBlank = false;
            }

            builder.Append(rune.ToString());
        }

        // The second pass cuts by text element, so a letter with its combining marks, or a
        // surrogate pair, is kept or dropped as a whole.
        var cut = new StringBuilder();
        int bytes = 0;
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(builder.ToString());
        while (enumerator.MoveNext())
        {
            string element = (string)enumerator.Current;
            int elementBytes = Encoding.UTF8.GetByteCount(element);
            // Stops at the first element that would pass 63 bytes. For example, with 62 bytes
            // used, a 2-byte "é" is left out, and so is everything after it.
            if (bytes + elementBytes > MaxNameBytes)
            {
                break;
            }

            cut.Append(element);
            bytes += elementBytes;
        }

        // The cut can end on a collapsed space, for example when that space is the 63rd byte, so
        // TrimEnd removes it. An empty result, such as from ",,," or "", becomes "Printer".
        string name = cut.ToString().TrimEnd();
        return name.Length == 0 ? FallbackQueueName : name;
    }

    /// <summary>
    /// Whether every high surrogate in <paramref name="value"/> is followed by a low surrogate and no
    /// low surrogate stands alone.
    /// </summary>
    /// <param name="value">The value.</param>
    private static bool IsPairedSurrogates(string value)
    {
        for (int index = 0; index < value.Length; index++)
        {
            if (char.IsHighSurrogate(value[index]))
            {
                // A high surrogate at the end of the string, or one followed by anything other
                // than a low surrogate, breaks the pair.
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    return false;
                }

                // Skips the low half just checked, so it is not then seen as a lone low surrogate.
                index++;
            }
            else if (char.IsLowSurrogate(value[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The paper sizes this service lists, with the width no longer than the height, and with A4
    /// when the printer lists none.
    /// </summary>
    internal IReadOnlyList<IppPaperSize> EffectivePaperSizes()
    {
        var sizes = new List<IppPaperSize>();
        foreach (IppPaperSize size in PaperSizes)
        {
            // Each size is turned to portrait and keeps its name: 29700 by 21000 becomes 21000 by
            // 29700.
            var normalized = new IppPaperSize(
                Math.Min(size.WidthHundredthsMm, size.HeightHundredthsMm),
                Math.Max(size.WidthHundredthsMm, size.HeightHundredthsMm),
                size.Name);
            // Duplicates are judged by SameSheet after turning, so entries that match only once
            // turned also collapse. The first entry listed is kept, with its name and its place in
            // the order.
            if (!sizes.Exists(existing => existing.SameSheet(normalized)))
            {
                sizes.Add(normalized);
            }
        }

        // With no sizes listed, the list gets A4, 210 by 297 mm with no name, so it is never
        // empty.
        if (sizes.Count == 0)
        {
            sizes.Add(new IppPaperSize(21000, 29700, null));
        }

        return sizes;
    }

    /// <summary>
    /// The paper size a printer starts with: the one the printer named if it lists that size, the
    /// first listed otherwise.
    /// </summary>
    /// <param name="effectiveSizes">The effective sizes.</param>
    internal IppPaperSize EffectiveDefaultPaper(IReadOnlyList<IppPaperSize> effectiveSizes)
    {
        // Returns the matching entry from the effective list, so the result is the turned size
        // with that entry's name, not DefaultPaper itself.
        if (DefaultPaper is { } defaultPaper)
        {
            foreach (IppPaperSize size in effectiveSizes)
            {
                if (size.SameSheet(defaultPaper))
                {
                    return size;
                }
            }
        }

        // Indexing needs a non-empty list, which EffectivePaperSizes always returns.
        return effectiveSizes[0];
    }

    /// <summary>
    /// The resolutions this service lists, distinct, with 600 dpi each way when the printer listed
    /// none so an application has a quality to print by.
    /// </summary>
    internal IReadOnlyList<IppResolution> EffectiveResolutions()
    {
        var resolutions = new List<IppResolution>();
        foreach (IppResolution resolution in Resolutions)
        {
            // Contains compares by IppResolution's equality, and the first occurrence keeps its
            // place in the order.
            if (!resolutions.Contains(resolution))
            {
                resolutions.Add(resolution);
            }
        }

        if (resolutions.Count == 0)
        {
            // 600 by 600 dpi is added only when nothing was listed, so the result is never empty.
            resolutions.Add(new IppResolution(600, 600));
        }

        return resolutions;
    }

    /// <summary>
    /// A length in hundredths of a millimetre as millimetres with no trailing zero.
    /// </summary>
    /// <param name="hundredths">The length.</param>
    internal static string FormatHundredths(int hundredths)
    {
        // Dividing by the decimal 100m is exact, and "0.##" under the invariant culture drops
        // trailing zeros and uses '.'. For example, 21000 gives "210", 2150 gives "21.5" and 1
        // gives "0.01".
        return (hundredths / 100m).ToString("0.##", CultureInfo.InvariantCulture);
    }
}
