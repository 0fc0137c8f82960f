/*
 * The kinds of short notices a session window shows over the picture: plain information, a
 * problem, the session's own notices, the monitors and one the user caused, which stays longer.
 */
namespace Galnevia.Client.Sessions;

/// <summary>What a notice over the session window is about.</summary>
internal enum NoticeKind
{
    /// <summary>Something that went as it should.</summary>
    Info,

    /// <summary>Something that did not work.</summary>
    Problem,

    /// <summary>The session itself: paused, resumed, moved.</summary>
    Session,

    /// <summary>The monitor choice of the remote PC.</summary>
    Monitors,

    /// <summary>The user's own action was refused; shown longer.</summary>
    UserBlocked
}
