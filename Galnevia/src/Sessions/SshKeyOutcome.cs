/*
 * How one SSH key round with a remote PC ended; SshKeyResult carries it with the words to show.
 */
namespace Galnevia.Client.Sessions;

/// <summary>How one SSH key round ended.</summary>
internal enum SshKeyOutcome
{
    /// <summary>The PC did what was asked.</summary>
    Done,

    /// <summary>It failed; the text says why.</summary>
    Failed,

    /// <summary>The person at the PC, or the PC's rules, declined the connection.</summary>
    Declined,

    /// <summary>The PC is not online.</summary>
    NotOnline,

    /// <summary>Galnevia on the PC is too old for SSH keys, or takes no tunnel.</summary>
    TooOld,

    /// <summary>The PC has no SSH server.</summary>
    NoServer,

    /// <summary>Nobody is signed in to Windows at the PC.</summary>
    NobodySignedIn
}
