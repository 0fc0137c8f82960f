/*
 * Turns reported sheet sizes into PaperSize values in hundredths of a millimetre, shorter edge
 * first. It rejects sizes outside the MinSide to MaxSide bounds and snaps those within Tolerance
 * of a listed sheet to that sheet. FromTenthsMm scales by ten into long before FromHundredthsMm
 * orders and bounds the edges, then Snap picks the closest list entry. Portrait, SameSheet and
 * IsStandard compare sizes whichever way round they are given: SameSheet uses the same tolerance,
 * while IsStandard looks the portrait form up in the list.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Printing;

/// <summary>Sheet sizes in hundredths of a millimetre</summary>
internal static class PaperSizes
{
    /// <summary>The smallest sheet edge a size may report, below any real paper</summary>
    public const uint MinSide = 1_000;

    /// <summary>The largest sheet edge a size may report, above any real paper</summary>
    public const uint MaxSide = 200_000;

    /// <summary>How far both edges of a measured size are allowed to be from a standard one, in hundredths of a millimetre</summary>
    public const uint Tolerance = 100;

    /// <summary>A4: 210 by 297 millimetres</summary>
    public static PaperSize A4 { get; } = new PaperSize(21_000, 29_700);

    /// <summary>The standard sizes, shorter edge first</summary>
    private static readonly PaperSize[] Standard =
    [
        // ISO A and B
        new PaperSize(84_100, 118_900), new PaperSize(59_400, 84_100), new PaperSize(42_000, 59_400), new PaperSize(29_700, 42_000), new PaperSize(21_000, 29_700), new PaperSize(14_800, 21_000), new PaperSize(10_500, 14_800), new PaperSize(7_400, 10_500), new PaperSize(5_200, 7_400), new PaperSize(3_700, 5_200), new PaperSize(2_600, 3_700),

        new PaperSize(100_000, 141_400), new PaperSize(70_700, 100_000), new PaperSize(50_000, 70_700), new PaperSize(35_300, 50_000), new PaperSize(25_000, 35_300), new PaperSize(17_600, 25_000), new PaperSize(12_500, 17_600), new PaperSize(8_800, 12_500), new PaperSize(6_200, 8_800),

        // ISO envelopes and Japanese sizes
        new PaperSize(32_400, 45_800), new PaperSize(22_900, 32_400), new PaperSize(16_200, 22_900), new PaperSize(11_400, 16_200), new PaperSize(11_400, 22_900), new PaperSize(11_000, 22_000), new PaperSize(25_700, 36_400), new PaperSize(18_200, 25_700), new PaperSize(12_800, 18_200), new PaperSize(10_000, 14_800), new PaperSize(14_800, 20_000), new PaperSize(12_000, 23_500), new PaperSize(9_000, 20_500),

        // North American papers, envelopes and photos
        new PaperSize(21_590, 27_940), new PaperSize(21_590, 35_560), new PaperSize(18_415, 26_670), new PaperSize(27_940, 43_180), new PaperSize(13_970, 21_590), new PaperSize(21_590, 33_020), new PaperSize(20_320, 25_400), new PaperSize(10_160, 15_240), new PaperSize(12_700, 20_320), new PaperSize(12_700, 17_780), new PaperSize(10_478, 24_130), new PaperSize(9_843, 19_050), new PaperSize(9_208, 16_510), new PaperSize(8_890, 12_700), new PaperSize(10_000, 15_000),

        // Large sheets
        new PaperSize(22_860, 30_480), new PaperSize(30_480, 45_720), new PaperSize(43_180, 55_880), new PaperSize(55_880, 86_360), new PaperSize(86_360, 111_760),
    ];

    /// <summary>A size measured in tenths of a millimetre, snapped to a standard one if it is close enough</summary>
    /// <returns>Null when the size cannot be a sheet at all</returns>
    public static PaperSize? FromTenthsMm(int widthTenthsMm, int heightTenthsMm)
        => widthTenthsMm <= 0 || heightTenthsMm <= 0 ? null : FromHundredthsMm(widthTenthsMm * 10L, heightTenthsMm * 10L);

    /// <summary>A size measured in hundredths of a millimetre, snapped to a standard one if it is close enough</summary>
    /// <returns>Null when the size cannot be a sheet at all</returns>
    public static PaperSize? FromHundredthsMm(long widthHundredthsMm, long heightHundredthsMm)
    {
        // Ordering the edges here makes every result shorter edge first, matching the list,
        // whichever order the caller passes them in; for example 29_700 by 21_000 becomes 21_000
        // by 29_700 and snaps to A4.
        var shorter = Math.Min(widthHundredthsMm, heightHundredthsMm);
        var longer = Math.Max(widthHundredthsMm, heightHundredthsMm);
        // Testing the shorter edge against MinSide also rejects zero and negative values, and
        // testing the longer against MaxSide keeps both edges within uint, so the casts cannot
        // wrap.
        return shorter < MinSide || longer > MaxSide ? null : Snap(new PaperSize((uint)shorter, (uint)longer));
    }

    /// <summary>The standard size this one is, or this one when it is none, to within the tolerance</summary>
    public static PaperSize Snap(PaperSize size)
    {
        // Edges are compared as given, width to width, so the input must be shorter edge first
        // like every list entry; FromHundredthsMm guarantees this.
        var fit = size;
        // Starting at uint.MaxValue lets the first entry within tolerance always be taken.
        var nearest = uint.MaxValue;
        foreach(var standard in Standard)
        {
            // The gap is the larger of the two edge differences, so both edges must be close; for
            // example 21_050 by 29_650 against A4 gives gaps of 50 and 50, so the gap is 50 and A4
            // fits.
            var gap = Math.Max(Distance(standard.WidthHundredthsMm, size.WidthHundredthsMm),
                               Distance(standard.HeightHundredthsMm, size.HeightHundredthsMm));
            // The strict comparison means that when two entries are equally near, the earlier one
            // in the list wins.
            if(gap <= Tolerance && gap < nearest)
            {
                fit = standard;
                nearest = gap;
            }
        }
        // With no entry within tolerance, the size comes back unchanged, so odd but valid sheets
        // still print at their own size.
        return fit;
    }

    /// <summary>With its longer edge up</summary>
    public static PaperSize Portrait(PaperSize size)
        => size.WidthHundredthsMm > size.HeightHundredthsMm
           ? new PaperSize(size.HeightHundredthsMm, size.WidthHundredthsMm)
           : size;

    /// <summary>Whether two sizes name the same sheet, whichever way round they are given</summary>
    public static bool SameSheet(PaperSize first, PaperSize second)
    {
        // Turning both sizes portrait first lets a landscape and a portrait report of one sheet
        // match; for example 29_700 by 21_000 against 21_000 by 29_750 gives gaps of 0 and 50, so
        // the result is true.
        var one = Portrait(first);
        var other = Portrait(second);
        return Distance(one.WidthHundredthsMm, other.WidthHundredthsMm) <= Tolerance &&
               Distance(one.HeightHundredthsMm, other.HeightHundredthsMm) <= Tolerance;
    }

    /// <summary>Whether a size is the same as one on the list, whichever way round it is given</summary>
    public static bool IsStandard(PaperSize size) => Array.IndexOf(Standard, Portrait(size)) >= 0;

    /// <summary>
    /// Subtracting the smaller value from the larger keeps the unsigned result from wrapping.
    /// </summary>
    private static uint Distance(uint a, uint b) => a <= b ? b - a : a - b;
}
