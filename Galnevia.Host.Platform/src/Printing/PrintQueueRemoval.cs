namespace Galnevia.Host.Platform.Printing;

/// <summary>The structured result of a bounded removal.</summary>
/// <param name="Outcome">The removal outcome.</param>
/// <param name="QueuesRemoved">The number of queues removed.</param>
/// <param name="PortsRemoved">The number of ports removed.</param>
/// <param name="JournalCleared">Whether the generation journal was emptied.</param>
/// <param name="PrinterRemembered">
/// Whether the spooler's registry retained the deleted printer. Null means no deletion happened, or Windows could
/// not say.
/// </param>
/// <param name="Message">A human-readable summary.</param>
public sealed record PrintQueueRemoval(
    PrintQueueRemovalOutcome Outcome,
    int QueuesRemoved,
    int PortsRemoved,
    bool JournalCleared,
    bool? PrinterRemembered,
    string Message)
{
    /// <summary>Whether the requested removal succeeded.</summary>
    public bool Succeeded => Outcome is PrintQueueRemovalOutcome.Removed or PrintQueueRemovalOutcome.AlreadyGone;

    /// <inheritdoc />
    public override string ToString() => $"{Outcome}: {Message}";
}
