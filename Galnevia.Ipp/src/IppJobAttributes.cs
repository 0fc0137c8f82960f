namespace Galnevia.Ipp;

/// <summary>
/// Closed, immutable attribute set for one accepted IPP job.
/// </summary>
/// <remarks>
/// <see cref="IppReceivedJob"/> carries instances of this record. Recognized
/// attributes get typed properties; <see cref="Other"/> holds every remaining
/// member.
/// </remarks>
/// <param name="JobName">The job name.</param>
/// <param name="UserName">The requesting user name.</param>
/// <param name="DocumentFormat">The accepted document format.</param>
/// <param name="Copies">
/// Number of copies to print, or <see langword="null"/> when not given.
/// </param>
/// <param name="Media">
/// Raw <c>media</c> keyword as the client sent it (e.g. <c>iso_a4_210x297mm</c>,
/// <c>na_letter_8.5x11in</c>).
/// </param>
/// <param name="MediaSize">
/// Typed paper size, or <see langword="null"/> when none could be derived.
/// </param>
/// <param name="Sides">
/// Raw <c>sides</c> keyword as the client sent it (<c>one-sided</c>,
/// <c>two-sided-long-edge</c>, or <c>two-sided-short-edge</c>).
/// </param>
/// <param name="Orientation">
/// Typed <c>orientation-requested</c> value, or <see langword="null"/>.
/// </param>
/// <param name="PrintColorMode">
/// Raw <c>print-color-mode</c> keyword as the client sent it (<c>color</c>,
/// <c>monochrome</c>, or <c>auto</c>).
/// </param>
/// <param name="PrintQuality">
/// Typed <c>print-quality</c> value, or <see langword="null"/>.
/// </param>
/// <param name="Resolution">
/// Typed <c>printer-resolution</c> value, or <see langword="null"/>.
/// </param>
/// <param name="Other">
/// Remaining job attributes not surfaced above.
/// <b><see cref="Other"/> is the raw attribute stream: when a processor needs a
/// typed field, use the corresponding typed property instead.</b>
/// </param>
public sealed record IppJobAttributes(
    string JobName,
    string UserName,
    string DocumentFormat,
    int? Copies,
    string Media,
    IppPaperSize? MediaSize,
    string Sides,
    IppOrientation? Orientation,
    string PrintColorMode,
    IppPrintQuality? PrintQuality,
    IppResolution? Resolution,
    IReadOnlyDictionary<string, string> Other);
