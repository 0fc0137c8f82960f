/*
 * Captures how a session ended and derives its user-facing summary line.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// Why and how a session came to its end: the reason, the remote's words (if
/// any), and whether the user ended it. The user's own end has no duplicate
/// line — they saw it happen — so MESSAGE is empty when ByUser.
internal sealed record SessionEnd(EndReason Reason, string Text, bool ByUser)
{
    /// <summary>
    /// Computed on every read from Reason and Text via SessionTexts.
    /// </summary>
    public string Message => ByUser ? string.Empty : SessionTexts.EndedSummary(Reason, Text);
}
