using Galnevia.Host.Platform.Printing;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>What a removal of leftovers did to a print server's queues and their spooled documents.</summary>
/// <param name="Queues">What removing the queues did to them.</param>
/// <param name="DocumentsRemoved">The spooled documents that were deleted.</param>
/// <param name="DocumentsLeft">The spooled documents that could not be deleted.</param>
public sealed record PrinterCleanupResult(
    PrintQueueCleanupResult Queues, int DocumentsRemoved, int DocumentsLeft)
{
    /// <summary>Whether the queues were all dealt with and no spooled document was left.</summary>
    public bool Complete => Queues.Complete && DocumentsLeft == 0;
}
