using System.Diagnostics.CodeAnalysis;
using System.Management;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// A finding that cannot be reduced to a port name.
/// </summary>
/// <param name="Kind">The finding's kind.</param>
/// <param name="Message">Detail naming what was unsafe.</param>
public readonly record struct PrintQueueLoss(PrintQueueLossKind Kind, string Message);

/// <summary>
/// What one journal entry's ports and queues were found to be.
/// </summary>
/// <param name="Entry">The retained entry.</param>
/// <param name="Ports">The ports the entry owns.</param>
/// <param name="Queues">The queues the entry owns.</param>
/// <param name="Held">Whether the entry is held, so that nothing may be removed for it.</param>
/// <param name="PrinterRemembered">
/// Whether the spooler's registry retained the printer, or null where that was not determined.
/// </param>
public sealed record PrintQueueInspectionEntry(
    PrintQueueJournalEntry Entry,
    IReadOnlyList<PrintPortRecord> Ports,
    IReadOnlyList<PrintQueueRecord> Queues,
    bool Held,
    bool? PrinterRemembered);
