/*
 * The refusals of a print job that carry numbers, worded once here so that the document checks,
 * the page checks and the printer say them alike. Numbers are written in the invariant culture.
 */
using System.Globalization;

namespace Galnevia.Client.Devices.Printing;

/// <summary>The texts of the refusals that name a limit.</summary>
internal static class PrintMessages
{
    /// <summary>The document file is larger than a printer reads.</summary>
    public static string DocumentTooLarge(long bytes, long maxBytes) =>
        Invariant($"the document is too large to print: {Size(bytes)}, and at most {Size(maxBytes)} are taken");

    /// <summary>The document has more pages than one job may have.</summary>
    public static string TooManyPages(uint pages, int maxPages) =>
        Invariant($"the document has {pages} pages, and at most {maxPages} are printed in one go");

    /// <summary>A page is longer than any sheet a printer takes.</summary>
    public static string PageTooLarge(int page, double sideMillimetres, int maxMillimetres) =>
        Invariant($"page {page} is too large to print: a side of {sideMillimetres:0} mm, and at most {maxMillimetres} mm are taken");

    /// <summary>A page is shorter than any sheet a printer takes.</summary>
    public static string PageTooSmall(int page, double sideMillimetres, int minMillimetres) =>
        Invariant($"page {page} is too small to print: a side of {sideMillimetres:0} mm, and at least {minMillimetres} mm are needed");

    /// <summary>A page took longer to draw than one page may.</summary>
    public static string PageTooSlow(int page, TimeSpan timeout) =>
        Invariant($"page {page} could not be drawn within {Seconds(timeout)}");

    /// <summary>The job took longer than one job may.</summary>
    public static string JobTooSlow(TimeSpan timeout) =>
        Invariant($"the document could not be printed within {Seconds(timeout)}");

    /// <summary>The job would take more pages than the hour has left.</summary>
    public static string OverTheBudget(long pages, int pagesLeft, int pagesPerHour) =>
        Invariant($"the document takes {pages} pages, and only {Math.Max(0, pagesLeft)} of the {pagesPerHour} pages an hour are left");

    /// <summary>A size as the user reads it: "256 MB", "12.5 KB", "64 bytes".</summary>
    private static string Size(long bytes) => bytes switch
    {
        >= 1024 * 1024 => Invariant($"{bytes / (1024.0 * 1024):0.#} MB"),
        >= 1024 => Invariant($"{bytes / 1024.0:0.#} KB"),
        _ => Invariant($"{bytes} bytes"),
    };

    /// <summary>A time as the user reads it: "30 seconds", "10 minutes".</summary>
    private static string Seconds(TimeSpan time) =>
        time.TotalSeconds >= 120 && time.TotalSeconds % 60 == 0
            ? Invariant($"{time.TotalMinutes:0} minutes")
            : Invariant($"{time.TotalSeconds:0.#} seconds");

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
