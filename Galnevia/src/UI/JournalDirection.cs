/*
 * Which way a journal entry went as seen from this computer, and the journal's three filters.
 * JournalFilter keeps the order of the filter labels (all, incoming, outgoing), since the view
 * casts the selected index to it.
 */
namespace Galnevia.Client.UI;

/// <summary>The direction of a journal entry from this computer.</summary>
internal enum JournalDirection
{
    /// <summary>Between two other computers of the account.</summary>
    Unknown,

    /// <summary>To this computer.</summary>
    Incoming,

    /// <summary>From this computer.</summary>
    Outgoing
}

/// <summary>Which entries the journal shows.</summary>
internal enum JournalFilter
{
    /// <summary>Every entry.</summary>
    All,

    /// <summary>Those to this computer.</summary>
    Incoming,

    /// <summary>Those from this computer.</summary>
    Outgoing
}
