/*
 * Wraps a server journal entry with its direction as seen from this computer, so the journal view
 * can be filtered by incoming or outgoing.
 */
using System;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.UI;

// One line of the session journal: the server's entry with this computer's
// direction from it. Outgoing when the entry's client install is this one;
// incoming when its device or its number is this computer's; otherwise unknown.
internal sealed record JournalItem(SessionJournalEntry Entry, JournalDirection Direction)
{
    public static JournalItem From(
        SessionJournalEntry entry, string? thisInstall, string? thisDevice, string? thisNumber = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The install match is checked first, so an entry that matches both install and device is
        // Outgoing. Install and device compare case-insensitively, the number compares exactly,
        // and an empty number never matches.
        var direction =
            thisInstall is not null
                && string.Equals(entry.ClientInstall, thisInstall, StringComparison.OrdinalIgnoreCase)
                ? JournalDirection.Outgoing
                : thisDevice is not null
                    && string.Equals(entry.DeviceId, thisDevice, StringComparison.OrdinalIgnoreCase)
                    ? JournalDirection.Incoming
                    : thisNumber is { Length: > 0 } && entry.DeviceNumber == thisNumber
                        ? JournalDirection.Incoming
                        : JournalDirection.Unknown;
        return new JournalItem(entry, direction);
    }

    public string Id => Entry.SessionId;

    /// <summary>
    /// Any other filter value lets every item through, Unknown direction included.
    /// </summary>
    public bool Passes(JournalFilter filter) => filter switch
    {
        JournalFilter.Incoming => Direction == JournalDirection.Incoming,
        JournalFilter.Outgoing => Direction == JournalDirection.Outgoing,
        _ => true
    };
}
