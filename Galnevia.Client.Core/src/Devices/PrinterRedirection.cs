/*
 * Builds a printer's host offer from its capabilities, with the copy count capped by the session
 * limit, and checks jobs against those stored capabilities. If capabilities are missing or the
 * offer cannot be built, Capabilities stays null and BuildError holds the reason. Every later
 * check then refuses: Offers returns false, Refuse reports the printer as not offered, and
 * TryConfigure rejects every answer. TryConfigure accepts a host answer only when it can be read
 * and names an offered format.
 */
using System;
using System.Linq;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   The host record of a printer redirection: the capabilities it offers and the check of
///   a job's settings against them. A printer without usable capabilities is not offered.
/// <para><see cref="RedirectedDevice"/></para>
/// </summary>
internal sealed class PrinterRedirection : RedirectedDevice
{
    /// <summary>
    /// The limit applies to x and y separately, so 1200 by 600 passes and 2400 by 600 does not.
    /// </summary>
    public const int MaxUnlistedDpi = 1200;

    private readonly IPrinterDevice _printer;

    public PrinterRedirection(byte redirectId, IPrinterDevice printer, int maxCopies)
        : base(redirectId, DeviceKind.Printer, printer)
    {
        _printer = printer;
        try
        {
            // A printer that reports no capabilities throws into the catch below, so it gets a
            // BuildError rather than an offer.
            PrinterOfferParameters capabilities = printer.Capabilities
                ?? throw new ArgumentException("it has no capabilities");

            // The count of copies is capped to what the session allows.
            Capabilities = capabilities with { MaxCopies = (ushort)Math.Min(capabilities.MaxCopies, maxCopies), };
            // The offer carries the capped capabilities, so a printer reporting 99 copies under a
            // session limit of 10 is offered with 10.
            Offer = new(redirectId,
                DeviceKind.Printer,
                DeviceOfferFlags.None,
                Name,
                Capabilities.ToArray());
        }
        catch (Exception failure)
        {
            // Clearing Capabilities here also covers a failure after they were set, such as while
            // building the offer, so no checks run against a printer that was never offered.
            Capabilities = null;
            BuildError = "the printer cannot be offered: " + DeviceText.Clean(failure.Message);
        }
    }

    public IPrinterDevice Printer => _printer;

    /// <summary>
    ///   What the printer offers, read once and not changed after it.
    /// </summary>
    public PrinterOfferParameters? Capabilities { get; }

    /// <summary>
    /// This is zero when the printer was not offered.
    /// </summary>
    public int MaxCopies => Capabilities?.MaxCopies ?? 0;

    /// <summary>
    ///   Whether the printer offers a job format.
    /// </summary>
    public bool Offers(PrintJobFormat format) =>
        Capabilities is not null && Capabilities.Formats.Contains(format);

    /// <summary>
    ///   Why the job should be refused, or null: a paper size, a sides setting, a resolution
    ///   or a colour mode the printer did not offer.
    /// </summary>
    public string? Refuse(PrintJobParameters settings)
    {
        // The checks run in order and the first failure is the reason returned. A job with no
        // paper or resolution set passes those checks.
        PrinterOfferParameters? capabilities = Capabilities;
        if (capabilities is null)
        {
            return "the printer was not offered";
        }

        // A paper size is accepted when it is listed or is the default paper.
        if (settings.Paper is { } paper && !capabilities.Papers.Contains(paper) && capabilities.DefaultPaper != paper)
        {
            return "the paper size is not one the printer offered";
        }

        // Each edge of printing on both sides must be offered on its own.
        if ((settings.Sides is PrintSides.TwoSidedLongEdge && !capabilities.Flags.HasFlag(PrinterFlags.TwoSidedLongEdge)) ||
            (settings.Sides is PrintSides.TwoSidedShortEdge && !capabilities.Flags.HasFlag(PrinterFlags.TwoSidedShortEdge)))
        {
            return "the printer does not print on both sides that way";
        }

        // A printer that lists no resolutions accepts any up to MaxUnlistedDpi.
        if (settings.Resolution is { } resolution &&
            (capabilities.Resolutions.Count > 0
                ? !capabilities.Resolutions.Contains(resolution)
                : resolution.XDpi > MaxUnlistedDpi || resolution.YDpi > MaxUnlistedDpi))
        {
            // When resolutions are listed, only an exact match passes. When none are listed, 600
            // by 600 passes and 1200 by 2400 is refused.
            return "the resolution is not one the printer offered";
        }

        // A printer that does not offer colour refuses a job in full colour.
        if (settings.ColourMode is PrintColourMode.Colour && !capabilities.Flags.HasFlag(PrinterFlags.Colour))
        {
            return "the printer does not print in colour";
        }

        return null;
    }

    public override bool TryConfigure(ReadOnlySpan<byte> block, out string error)
    {
        // The error is set to empty first so it has a value on success too.
        error = string.Empty;
        if (!PrinterAnswerParameters.TryRead(block, out PrinterAnswerParameters answer))
        {
            error = "the configuration cannot be read";
            return false;
        }

        // An unoffered printer has no capabilities, so every format is refused here.
        if (!Offers(answer.Format))
        {
            error = "the format is not one of those offered";
            return false;
        }

        return true;
    }

    public override void Release() => DisposeDevice();
}
