/*
 * Holds the result of one read of the host's IPP print queues and ports, split into the entries
 * the user asked about and the host's other queues and ports, alongside the spooler state at the
 * time of reading.
 */
namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// Everything our IPP queues say to us, read once.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Entries"/> is the set the user asked about — this printer, or all of them.
/// <see cref="OtherQueues"/> and <see cref="OtherPorts"/> are Galnevia's entries we were
/// <b>not</b> asked about. They're reported, never touched — see
/// <see cref="PrintingDoctor"/> for why that is the whole rule.
/// </para>
/// </remarks>
public sealed record PrintQueueInspection(
    SpoolerState Spooler,
    IReadOnlyList<PrintQueueInspectionEntry> Entries,
    IReadOnlyList<PrintPortRecord> OtherPorts,
    IReadOnlyList<PrintQueueRecord> OtherQueues)
{
    /// <summary>
    /// The positional constructor never assigns this, so it is set only through an object
    /// initializer.
    /// </summary>
    public IReadOnlyList<PrintQueueRecord> AllQueues { get; init; }

    public IReadOnlyList<PrintPortRecord> AllPorts { get; init; }
}
