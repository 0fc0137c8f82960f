/*
 * What one connect attempt came to; ConnectResult carries it with its detail.
 */
namespace Galnevia.Client.Shell;

/// <summary>The outcome of one connect attempt.</summary>
internal enum ConnectOutcome
{
    /// <summary>The session is up.</summary>
    Connected,

    /// <summary>It could not be made; the message says why.</summary>
    Failed,

    /// <summary>The person cancelled it.</summary>
    Cancelled,

    /// <summary>Not allowed: this PC itself, or another attempt is under way.</summary>
    NotAllowed,

    /// <summary>The server wants a newer build of this program first.</summary>
    UpgradeRequired,

    /// <summary>Connecting failed with an unexpected exception.</summary>
    Crashed
}
