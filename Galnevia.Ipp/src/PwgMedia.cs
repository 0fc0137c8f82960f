/*
 * Converts paper sizes, held in hundredths of a millimetre, to and from PWG 5101.1 media names.
 * NameOf matches the normalized size against a fixed table and falls back to a custom name built
 * from the size's own name and dimensions. TryParseSize reads the trailing WxH part of any such
 * name, in mm or in, and accepts only sizes from 10 mm to 2 m on each side.
 */
using System.Globalization;
using System.Text;

namespace Galnevia.Ipp;

/// <summary>
/// PWG 5101.1 names for page sizes.
/// </summary>
internal static class PwgMedia
{
    /// <summary>Hundredths of a millimetre: a size within 1 mm of a known one gets its name.</summary>
    private const int Tolerance = 100;

    /// <summary>
    /// The name of the closest known size, or a custom name of its own for a size that is none
    /// of the known media.
    /// </summary>
    public static string NameOf(IppPaperSize size)
    {
        var normalized = size.Normalized;
        string? exact = null;
        var best = int.MaxValue;
        foreach (var (name, width, height) in Known)
        {
            // The distance is the larger of the two edge differences, so both edges must lie
            // within Tolerance. For example, 210.5x297 mm (21050x29700) gives max(50, 0) = 50 and
            // is named iso_a4_210x297mm, while letter differs from A4 by 1760.
            var diff = Math.Max(Math.Abs(width - normalized.WidthHundredthsMm), Math.Abs(height - normalized.HeightHundredthsMm));
            // The strict comparison keeps the earlier table entry on a tie; a later entry replaces
            // an earlier one only when it is strictly closer.
            if (diff <= Tolerance && diff < best)
            {
                exact = name;
                best = diff;
            }
        }

        // If no entry is within 1 mm, the name becomes custom_, then the sanitized size name, then
        // width x height in mm as FormatHundredths writes them.
        return exact
            ?? $"custom_{SanitizeName(size.Name)}_{IppPrinterDescription.FormatHundredths(normalized.WidthHundredthsMm)}x{IppPrinterDescription.FormatHundredths(normalized.HeightHundredthsMm)}mm";
    }

    /// <summary>
    /// Reads a size back out of a PWG 5101.1 name. PWG names are locale-independent: a decimal
    /// point always, never a comma, however the host is set up.
    /// </summary>
    public static bool TryParseSize(string? name, out IppPaperSize size)
    {
        size = default;
        if (string.IsNullOrEmpty(name) || name.Length > 255)
        {
            return false;
        }

        // Only the segment after the last underscore carries the dimensions, so the prefix and
        // media part are never checked; na_letter_8.5x11in yields 8.5x11in.
        var last = name.LastIndexOf('_');
        if (last < 0)
        {
            return false;
        }

        var span = name.AsSpan(last + 1);
        decimal factor;
        if (span.EndsWith("mm", StringComparison.Ordinal))
        {
            // The factor is 100 hundredths per millimetre here and 2540 per inch below.
            factor = Tolerance;
            span = span[..^2];
        }
        else if (span.EndsWith("in", StringComparison.Ordinal))
        {
            factor = 2540;
            span = span[..^2];
        }
        else
        {
            return false;
        }

        // The first x splits width from height, and an x at the start or end would leave a number
        // empty. AllowDecimalPoint on its own rejects signs, exponents, spaces and group
        // separators.
        var separator = span.IndexOf('x');
        if (separator <= 0 || separator == span.Length - 1
            || !decimal.TryParse(span[..separator], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var width)
            || !decimal.TryParse(span[(separator + 1)..], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var height))
        {
            return false;
        }

        // Rejecting before multiplying keeps width * factor from overflowing decimal; for inches
        // the bound is 200000 / 2540, about 78.74.
        var maximum = 200_000m / factor;
        if (width > maximum || height > maximum)
        {
            return false; // `roll_max_20.98x894.41cm`-scale nonsense: not a page size
        }

        var hundredths = Math.Round(width * factor, MidpointRounding.AwayFromZero);
        var heightHundredths = Math.Round(height * factor, MidpointRounding.AwayFromZero);
        // Continuing the letter example, 8.5 * 2540 = 21590 and 11 * 2540 = 27940, both within
        // 1000..200000, that is 10 mm to 2 m.
        if (hundredths is < 1000 or > 200_000 || heightHundredths is < 1000 or > 200_000)
        {
            return false;
        }

        size = new IppPaperSize((int)hundredths, (int)heightHundredths);
        return true;
    }

    /// <summary>
    /// Lowercases the name, keeps ASCII letters and digits, and turns each run of other characters
    /// into one hyphen, with none before the first kept character. It stops at 40 characters and
    /// trims a trailing hyphen: My Paper! becomes my-paper, and a name with nothing usable becomes
    /// custom.
    /// </summary>
    private static string SanitizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "custom";
        }

        var builder = new StringBuilder();
        var lower = name.ToLowerInvariant();
        foreach (var ch in lower)
        {
            if (builder.Length >= 40)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        var sanitized = builder.ToString().Trim('-');
        return sanitized.Length == 0 ? "custom" : sanitized;
    }

    private static readonly (string Name, int Width, int Height)[] Known =
    [
        ("iso_a3_297x420mm", 29700, 42000),
        ("iso_a4_210x297mm", 21000, 29700),
        ("iso_a5_148x210mm", 14800, 21000),
        ("iso_a6_105x148mm", 10500, 14800),
        ("iso_a2_420x594mm", 42000, 59400),
        ("iso_a1_594x841mm", 59400, 84100),
        ("iso_a0_841x1189mm", 84100, 118900),
        ("iso_a7_74x105mm", 7400, 10500),
        ("iso_a8_52x74mm", 5200, 7400),
        ("iso_b4_250x353mm", 25000, 35300),
        ("iso_b5_176x250mm", 17600, 25000),
        ("iso_b6_125x176mm", 12500, 17600),
        ("iso_c4_229x324mm", 22900, 32400),
        ("iso_c5_162x229mm", 16200, 22900),
        ("iso_c6_114x162mm", 11400, 16200),
        ("iso_dl_110x220mm", 11000, 22000),
        ("jis_b4_257x364mm", 25700, 36400),
        ("jis_b5_182x257mm", 18200, 25700),
        ("jis_b6_128x182mm", 12800, 18200),
        ("jpn_hagaki_100x148mm", 10000, 14800),
        ("jpn_oufuku_148x200mm", 14800, 20000),
        ("jpn_chou3_120x235mm", 12000, 23500),
        ("jpn_chou4_90x205mm", 9000, 20500),
        ("na_letter_8.5x11in", 21590, 27940),
        ("na_legal_8.5x14in", 21590, 35560),
        ("na_executive_7.25x10.5in", 18415, 26670),
        ("na_ledger_11x17in", 27940, 43180),
        ("na_invoice_5.5x8.5in", 13970, 21590),
        ("na_foolscap_8.5x13in", 21590, 33020),
        ("na_govt-letter_8x10in", 20320, 25400),
        ("na_index-4x6_4x6in", 10160, 15240),
        ("na_index-5x8_5x8in", 12700, 20320),
        ("na_5x7_5x7in", 12700, 17780),
        ("na_number-10_4.125x9.5in", 10478, 24130),
        ("na_monarch_3.875x7.5in", 9843, 19050),
        ("na_personal_3.625x6.5in", 9208, 16510),
        ("oe_photo-l_3.5x5in", 8890, 12700),
        ("om_small-photo_100x150mm", 10000, 15000),
    ];
}
