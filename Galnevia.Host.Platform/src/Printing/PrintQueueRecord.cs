namespace Galnevia.Host.Platform.Printing;

/// <summary>One printer queue as the spooler sees it, reduced to what the service reports and acts on.</summary>
public sealed record PrintQueueRecord(
    string Name,
    string PortName,
    string DriverName,
    int JobCount = 0,
    uint Status = 0u,
    string Location = "")
{
    /// <summary>PRINTER_STATUS_PENDING_DELETION: the spooler is deleting the printer.</summary>
    public const uint PendingDeletion = 0x00000004u;

    /// <summary>The key the queue is known by in the system's own store, where one was read.</summary>
    internal string? SystemKey { get; init; }

    /// <summary>Whether the spooler is already deleting the queue.</summary>
    public bool IsPendingDeletion => (Status & PendingDeletion) != 0;
}
