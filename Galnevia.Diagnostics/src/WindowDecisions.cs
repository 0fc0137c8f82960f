/*
 * Names the verdicts WindowWatchJudge gives and the session states a pulse carries. States cross
 * shared memory as their integer values, so their order must stay fixed.
 */
namespace Galnevia.Diagnostics;

/// What one window, given its current pulse, is to be made of.
public enum WindowVerdict
{
    /// Nothing to report.
    Fine,
    /// The pulse has not moved for a good while - the window no longer takes its messages.
    Hung,
    /// The session is active and pictures keep arriving, but none has been shown for a good while.
    Blind
}

/// The state of a window's session, as its pulse carries it.
public enum WindowSessionState
{
    None,
    Active,
    Hidden,
    Leaving
}
