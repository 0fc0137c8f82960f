/*
 * One printer of this PC as PrinterLister lists it: the spooler's queue, its state in words, what
 * its driver said (when it said it in time) and the offer that makes of it. The device pages show
 * it, and WindowsPrinter lends it.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Printing;

/// <summary>A printer of this PC, as the printer list shows it.</summary>
public sealed record PrinterEntry
{
    /// <summary>The queue's name, which is also what the printer is opened by.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Whether it is the user's default printer.</summary>
    public bool IsDefault { get; init; }

    /// <summary>The port the queue prints to.</summary>
    public string Port { get; init; } = string.Empty;

    /// <summary>The driver's name.</summary>
    public string Driver { get; init; } = string.Empty;

    /// <summary>Whether the queue can take a job now.</summary>
    public bool IsReady { get; init; }

    /// <summary>The queue's state in words: <see cref="PrinterStatus.Ready"/> or why it cannot print.</summary>
    public string StatusText { get; init; } = PrinterStatus.Ready;

    /// <summary>Whether the queue asks for a file name when it prints.</summary>
    public bool PrintsToFile { get; init; }

    /// <summary>What the driver reported, or null when it did not answer in time.</summary>
    public PrinterDescription? Description { get; init; }

    /// <summary>The offer made of <see cref="Description"/>, or null without one.</summary>
    public PrinterOfferParameters? Capabilities { get; init; }

    /// <summary>What the user should know about the printer, remarks joined by "; "; null when there is nothing.</summary>
    public string? Remark { get; init; }

    /// <summary>Why the queue is taken for one a Galnevia host made, or null when it is not.</summary>
    public string? GalneviaQueueReason { get; init; }
}
