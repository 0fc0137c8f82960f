/*
 * Where a remote PC's update, asked before connecting, stands: asked and fetching, restarting
 * into it, done, given up, refused, or not possible from here because the PC is too old.
 */
namespace Galnevia.Client.Shell;

/// <summary>What one asked remote update came to so far.</summary>
internal enum RemotePcUpdateState
{
    /// <summary>Asked; the PC is online on its old version, fetching.</summary>
    Asked,

    /// <summary>The PC is off the account, installing and starting again.</summary>
    Restarting,

    /// <summary>The PC is back on the version asked for.</summary>
    Done,

    /// <summary>The PC did not update in time, or came back old, or left the account.</summary>
    GaveUp,

    /// <summary>The PC refused the update.</summary>
    Refused,

    /// <summary>The PC runs a version too old to be updated on request.</summary>
    CannotUpdate
}
