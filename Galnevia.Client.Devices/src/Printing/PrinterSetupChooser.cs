/*
 * Chooses printer settings for a print job by matching what the job asks for against one printer's
 * traits. Choose picks a paper through ChoosePaper, maps sides and colour itself, and picks a
 * resolution through ChooseResolution. All three append to one shared notes list whenever a
 * request cannot be met. The paper and resolution in the resulting PrinterSetup are indexes into
 * that same PrinterTraits instance's lists, so they only mean something alongside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using Galnevia.Protocol.Session;
using PaperSize = Galnevia.Protocol.Session.PaperSize;
using PlatformDuplex = System.Drawing.Printing.Duplex;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// The configuration a printer should be given for a job.
/// </summary>
internal sealed record PrinterSetup
{
    /// <summary>Index into <see cref="PrinterTraits.Papers"/>, null to keep the printer's paper.</summary>
    public int? PaperIndex { get; init; }

    /// <summary>How the printer lays the sheet out.</summary>
    public PrintOrientation? Orientation { get; init; }

    /// <summary>The printing sides the printer is given.</summary>
    public Duplex? Duplex { get; init; }

    /// <summary>True for a colour print, false for a black one; null when the job leaves it open.</summary>
    public bool? Colour { get; init; }

    /// <summary>True when a colour pipe's output should be converted to grey.</summary>
    public bool Grayscale { get; init; }

    /// <summary>The number of copies.</summary>
    public int Copies { get; init; } = 1;

    /// <summary>Whether whole copies follow each other.</summary>
    public bool Collate { get; init; }

    /// <summary>An index into <see cref="PrinterTraits.Resolutions"/>, or null.</summary>
    public int? ResolutionIndex { get; init; }

    /// <summary>Things asked for that could not be honoured.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Turns the parameters a job asks for into a configuration one printer can honour.
/// </summary>
internal static class PrinterSetupChooser
{
    /// <summary>
    /// Chooses a configuration for a job against one printer.
    /// </summary>
    /// <param name="job">What the job asks for.</param>
    /// <param name="copies">The copy count the job passed.</param>
    /// <param name="traits">What the printer can do.</param>
    /// <returns>The configuration, with what could not be honoured listed in the notes.</returns>
    public static PrinterSetup Choose(PrintJobParameters job, int copies, PrinterTraits traits)
    {
        ArgumentNullException.ThrowIfNull(traits);

        var notes = new List<string>();
        var paperIndex = ChoosePaper(job.Paper, traits, notes);

        Duplex? duplex = null;
        if (job.Sides is { } sides)
        {
            // Any two-sided request on a printer that cannot duplex is set to one-sided printing
            // with a note, rather than left unset.
            if (sides != PrintSides.OneSided && !traits.CanDuplex)
            {
                notes.Add("two-sided printing is not applied: the printer cannot print on both sides");
                duplex = PlatformDuplex.Simplex;
            }
            else
            {
                // An out-of-range sides value falls to one-sided printing without a note.
                duplex = sides switch
                {
                    PrintSides.OneSided => PlatformDuplex.Simplex,
                    PrintSides.TwoSidedLongEdge => PlatformDuplex.Vertical,
                    PrintSides.TwoSidedShortEdge => PlatformDuplex.Horizontal,
                    _ => PlatformDuplex.Simplex,
                };
            }
        }

        bool? colour = null;
        var grayscale = false;
        // Monochrome asks for a black print and also turns on grey conversion, so a colour pipe's
        // output is still converted. A colour request on a black-and-white printer is kept as
        // asked and only noted. Any other mode leaves both at the printer's choice.
        if (job.ColourMode == PrintColourMode.Monochrome)
        {
            colour = false;
            grayscale = true;
        }
        else if (job.ColourMode == PrintColourMode.Colour)
        {
            colour = true;
            if (!traits.SupportsColour)
                notes.Add("colour is not applied: the printer prints in black and white");
        }

        var resolutionIndex = ChooseResolution(job, traits, notes);

        // Copies is clamped to at least one, so a count of 0 or -2 gives 1. Collation is on only
        // for a count above one, so 3 copies print as three whole sets. Orientation is passed
        // through unchecked.
        return new PrinterSetup
        {
            PaperIndex = paperIndex,
            Orientation = job.Orientation,
            Duplex = duplex,
            Colour = colour,
            Grayscale = grayscale,
            Copies = Math.Max(1, copies),
            Collate = copies > 1,
            ResolutionIndex = resolutionIndex,
            Notes = notes,
        };
    }

    /// <summary>
    /// Returns the index of the printer paper closest to the requested sheet. Returns null when the
    /// job names no paper or none matches, and only the no-match case adds a note.
    /// </summary>
    private static int? ChoosePaper(PaperSize? requested, PrinterTraits traits, List<string> notes)
    {
        if (requested is not { } paper)
            return null;

        // Distance between two sheets by their portrait dimensions, so among the printer's papers
        // that match the requested sheet the one that fits best is chosen.
        var best = -1;
        var bestDifference = long.MaxValue;
        for (var i = 0; i < traits.Papers.Count; i++)
        {
            var candidate = traits.Papers[i];
            if (candidate is null)
                continue;

            // Printer papers are measured in hundredths of an inch, so each is scaled by 25.4 and
            // rounded to hundredths of a millimetre: 850 x 1100 becomes 21590 x 27940. Candidates
            // the conversion rejects are skipped.
            var candidateSize = PaperSizes.FromHundredthsMm(
                (long)Math.Round(candidate.WidthHundredthsInch * 25.4),
                (long)Math.Round(candidate.HeightHundredthsInch * 25.4));
            if (candidateSize is not { } size || !PaperSizes.SameSheet(size, paper))
                continue;

            // Both sheets are compared in portrait form, so a paper listed in landscape measures
            // the same as its portrait form. The difference sums the width and height gaps: 21000
            // x 29700 against 21010 x 29690 gives 10 + 10 = 20.
            var a = PaperSizes.Portrait(size);
            var b = PaperSizes.Portrait(paper);
            var difference = Math.Abs((long)a.WidthHundredthsMm - b.WidthHundredthsMm)
                           + Math.Abs((long)a.HeightHundredthsMm - b.HeightHundredthsMm);
            // The strict comparison keeps the earliest of equally close papers.
            if (difference < bestDifference)
            {
                best = i;
                bestDifference = difference;
            }
        }

        if (best < 0)
        {
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"paper {Millimetres(paper.WidthHundredthsMm)} x {Millimetres(paper.HeightHundredthsMm)} mm is not applied: the printer has no such paper, its own paper is used"));
            return null;
        }

        return best;
    }

    /// <summary>
    /// The exact resolution is tried first, then the quality level. A failed exact match is noted
    /// and still falls through to quality. The result is null when neither is asked for or found.
    /// </summary>
    private static int? ChooseResolution(PrintJobParameters job, PrinterTraits traits,
        List<string> notes)
    {
        if (job.Resolution is { } asked)
        {
            for (var i = 0; i < traits.Resolutions.Count; i++)
            {
                var r = traits.Resolutions[i];
                // Only Custom entries count as an exact match, so a Draft or High entry with the
                // same dpi is never taken here.
                if (r.Kind == PrinterResolutionKind.Custom && r.XDpi == asked.XDpi && r.YDpi == asked.YDpi)
                    return i;
            }

            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"resolution {asked.XDpi} x {asked.YDpi} dpi is not applied: the printer does not list it"));
        }

        if (job.Quality is { } quality)
        {
            // Unlisted quality values map to Medium, and the first resolution of the wanted kind
            // is used.
            var wanted = quality switch
            {
                PrintQuality.Draft => PrinterResolutionKind.Draft,
                PrintQuality.High => PrinterResolutionKind.High,
                _ => PrinterResolutionKind.Medium,
            };

            for (var i = 0; i < traits.Resolutions.Count; i++)
            {
                if (traits.Resolutions[i].Kind == wanted)
                    return i;
            }

            notes.Add($"quality {quality.ToString().ToLowerInvariant()} is not applied: the printer does not list it");
        }

        return null;
    }

    /// <summary>
    /// Divides by 100 and drops a zero decimal, so 21000 prints as 210 and 21590 as 215.9.
    /// </summary>
    private static string Millimetres(uint hundredths) =>
        (hundredths / 100.0).ToString("0.#", CultureInfo.InvariantCulture);
}
