/*
 * The spooler as PrintQueueManager sees it, and the values it decides with: the state of the
 * spooler service, the outcome of a spooler call and of a removal, and why a held queue was lost.
 * WmiPrintQueueSystem is the Windows side.
 */
namespace Galnevia.Host.Platform.Printing;

/// <summary>The state of the Print Spooler service.</summary>
public enum SpoolerState
{
    /// <summary>The state could not be read.</summary>
    Unknown,

    /// <summary>The service does not exist on this PC.</summary>
    NotInstalled,

    Stopped,

    /// <summary>Starting, stopping, pausing or continuing.</summary>
    Changing,

    Running,
}

/// <summary>What a spooler call came to, reduced to what the caller decides on.</summary>
public enum PrintQueueOutcome
{
    Ok,
    Failed,
    AccessDenied,

    /// <summary>The system does not offer what was asked.</summary>
    UnsupportedSystem,

    /// <summary>A class, provider or namespace is not there.</summary>
    ComponentMissing,

    /// <summary>The spooler or WMI did not answer.</summary>
    ServiceUnavailable,

    /// <summary>What was asked about is not there.</summary>
    Missing,

    /// <summary>What was asked is not valid.</summary>
    Invalid,
}

/// <summary>What removing a journal entry's queues and ports came to.</summary>
public enum PrintQueueRemovalOutcome
{
    /// <summary>Its queues and ports were removed.</summary>
    Removed,

    /// <summary>Nothing of it was there any more.</summary>
    AlreadyGone,

    /// <summary>Something of it is still there and is waited for.</summary>
    Pending,

    Failed,
}

/// <summary>Why a queue that is held was lost.</summary>
public enum PrintQueueLossKind
{
    /// <summary>The spooler stopped or is not installed.</summary>
    SpoolerStopped,

    /// <summary>The queues could not be listed.</summary>
    SystemUnavailable,

    /// <summary>The queue is not among the queues any more.</summary>
    QueueRemoved,
}

/// <summary>
/// One printer whose queue Galnevia asked Windows to make, kept until what was made is removed.
/// </summary>
/// <param name="PrinterUuid">The printer.</param>
/// <param name="PrinterUrl">The IPP URL the queue was made from.</param>
/// <param name="AddedAt">When the add was asked for.</param>
/// <param name="Unrecognised">Whether Windows made a queue that nothing in its lists is tied to.</param>
public sealed record PrintQueueJournalEntry(
    Guid PrinterUuid,
    string PrinterUrl,
    DateTimeOffset AddedAt,
    bool Unrecognised = false);

/// <summary>The print queues and ports of this PC, and the spooler behind them.</summary>
internal interface IPrintQueueSystem
{
    /// <summary>Asks Windows to add a queue for the IPP printer, its location set to <paramref name="location"/>.</summary>
    PrintQueueResult AddIppQueue(Uri printerUrl, string location);

    IReadOnlyList<PrintQueueRecord> ListQueues();

    IReadOnlyList<PrintPortRecord> ListPorts();

    PrintQueueResult RemoveJobs(PrintQueueRecord queue);

    PrintQueueResult RemoveQueue(PrintQueueRecord queue);

    PrintQueueResult RemovePort(PrintPortRecord port);

    SpoolerState GetSpoolerState();

    /// <summary>Whether Windows still remembers the printer; null when it cannot say.</summary>
    bool? IsPrinterRemembered(Guid printerUuid);
}
