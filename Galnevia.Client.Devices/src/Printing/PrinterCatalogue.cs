/*
 * Exposes listing of the machine's printers through one shared PrinterLister backed by the spooler
 * source. Every entry point first passes its options through Checked, so a missing options object
 * becomes defaults and a negative details timeout is rejected. The synchronous and name-lookup
 * calls both go through the same asynchronous listing.
 */
using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

/// <summary>Controls how the platform printers are listed.</summary>
public sealed record PrinterCatalogueOptions
{
    /// <summary>Default value of <see cref="DetailsTimeout"/>.</summary>
    public static TimeSpan DefaultDetailsTimeout { get; } = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How long a single printer may delay its capabilities before they are
    /// reported without them.
    /// </summary>
    public TimeSpan DetailsTimeout { get; init; } = DefaultDetailsTimeout;

    /// <summary>
    /// Forces fresh capabilities instead of the cache.
    /// </summary>
    public bool RefreshDetails { get; init; }

    /// <summary>Includes printers owned by Galnevia, for diagnostics.</summary>
    public bool IncludeGalneviaQueues { get; init; }
}

/// <summary>
/// Answers "which printers does this machine have, and what can they do".
/// </summary>
public static class PrinterCatalogue
{
    /// <summary>
    /// One lister serves every call in the process, so any state it holds is shared among all
    /// callers.
    /// </summary>
    private static readonly PrinterLister Shared = new(new SpoolerPrinterSource());

    /// <summary>Lists the platform printers, with what each driver reports about them.</summary>
    public static Task<IReadOnlyList<PrinterEntry>> ListAsync(
        PrinterCatalogueOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        return Shared.ListAsync(Checked(options), cancellationToken);
    }

    /// <summary>
    /// Lists the platform printers on the calling thread. Prefer
    /// <see cref="ListAsync"/> anywhere latency matters; this exists for callers
    /// that are already off the user's path.
    /// </summary>
    public static IReadOnlyList<PrinterEntry> List(PrinterCatalogueOptions? options = null)
    {
        var checkedOptions = Checked(options);
        // Running the listing on the thread pool means its continuations do not need the caller's
        // synchronisation context, so waiting here cannot deadlock on that context.
        return Task.Run(() => Shared.ListAsync(checkedOptions, CancellationToken.None)).GetAwaiter().GetResult();
    }

    /// <summary>Finds one platform printer by its name, or returns null.</summary>
    public static async Task<PrinterEntry?> FindAsync(
        string name,
        PrinterCatalogueOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // The first printer whose name matches ignoring case is returned, so two names that differ
        // only in case resolve to the first one listed.
        return (await ListAsync(options, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(printer => string.Equals(printer.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static PrinterCatalogueOptions Checked(PrinterCatalogueOptions? options)
    {
        options ??= new PrinterCatalogueOptions();
        // A zero timeout is accepted, and only negative values throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.DetailsTimeout, TimeSpan.Zero);
        return options;
    }
}
