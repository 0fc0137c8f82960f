using System.Diagnostics.CodeAnalysis;

namespace Galnevia.Host.Platform.Printing;

/// <summary>A generation cleanup decided to remove.</summary>
/// <param name="Entry">The retained generation entry.</param>
/// <param name="Removal">The removal result recorded for that exact entry.</param>
public sealed record PrintQueueCleanupEntry(PrintQueueJournalEntry Entry, PrintQueueRemoval Removal);

/// <summary>
/// The structured result of removing retained Galnevia queue generations. Exception text is not a contract; callers
/// inspect this state instead.
/// </summary>
/// <param name="Entries">Every matching generation and its recorded removal result.</param>
/// <param name="SkippedLive">How many live generations were skipped.</param>
/// <param name="Problem">A global error that prevented reliable generation evidence.</param>
public sealed record PrintQueueCleanupResult(
    IReadOnlyList<PrintQueueCleanupEntry> Entries,
    int SkippedLive,
    string? Problem = null)
{
    /// <summary>Number of entries removed.</summary>
    public int Removed => Count(PrintQueueRemovalOutcome.Removed);

    /// <summary>Number of entries whose target was already gone.</summary>
    public int AlreadyGone => Count(PrintQueueRemovalOutcome.AlreadyGone);

    /// <summary>Number of entries still pending.</summary>
    public int Pending => Count(PrintQueueRemovalOutcome.Pending);

    /// <summary>Number of entries that failed.</summary>
    public int Failed => Count(PrintQueueRemovalOutcome.Failed);

    /// <summary>Whether no problem, pending entry, or failed entry remains.</summary>
    public bool Complete => Problem is null && Pending == 0 && Failed == 0;

    /// <summary>Counts entries with an outcome.</summary>
    /// <param name="outcome">The outcome to count.</param>
    /// <returns>The number of matching entries.</returns>
    private int Count(PrintQueueRemovalOutcome outcome) => Entries.Count(entry => entry.Removal.Outcome == outcome);
}
