namespace Galnevia.Host.Runtime.Devices;

/// <summary>What one printer redirector has done since its <c>Created</c>.</summary>
public readonly record struct PrinterStatistics(
    long JobsSpooled,
    long JobsSent,
    long JobsPrinted,
    long JobsFailed,
    long JobsCancelled,
    long JobsAborted,
    long JobsReleased,
    long ResultsUnknown,
    long ResultTimeouts,
    long ChunksSent,
    long BytesSent,
    long DeliveryReports,
    long MaxOutstanding,
    long WatchdogTrips,
    long WatchdogEnds = 0);
