using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// How a session ended as the shell knows it: the reason the host reports, the
/// host's own words for that reason, and whether the viewer itself asked.
/// </summary>
/// <param name="Reason">Why the session ended.</param>
/// <param name="Text">The host's summary, or null for an ordinary ending.</param>
/// <param name="ByUser">True when the viewer itself asked: no banner.</param>
internal sealed record SessionOutcome(EndReason Reason, string? Text, bool ByUser)
{
    /// <summary>
    /// The phrase the reason breaks the connection with - the host's own words
    /// when it gave some, otherwise what every client says.
    /// </summary>
    public string Message => ByUser ? string.Empty : SessionTexts.EndedSummary(Reason, Text);
}
