/*
 * The phases a SessionCoordinator moves through; Connecting is the default, so a coordinator
 * that was never started reads as connecting.
 */
namespace Galnevia.Client.Sessions;

/// <summary>Where one coordinated session stands.</summary>
internal enum SessionPhase
{
    /// <summary>Built, not started yet.</summary>
    Connecting,

    /// <summary>Started: windows open and input relayed while it streams.</summary>
    Running,

    /// <summary>The session moved and is being connected again under the same windows.</summary>
    Returning,

    /// <summary>Ended; the ended banner shows until the close.</summary>
    Ending,

    /// <summary>Closed and released.</summary>
    Closed
}
