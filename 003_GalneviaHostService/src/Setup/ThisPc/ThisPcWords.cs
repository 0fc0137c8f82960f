/*
 * The words of the assessment of this PC that the window shows: where the PC stands, what the one
 * button on the strip does, how the strip is coloured and, for a PC that is not online, why.
 */
namespace Galnevia.Host.Service.Setup.ThisPc;

/// <summary>Where this PC stands as a host of remote access.</summary>
public enum ThisPcState
{
    /// <summary>Not looked at yet.</summary>
    Unknown,

    /// <summary>The build runs as a client only.</summary>
    ClientOnly,

    /// <summary>This version of Windows cannot be a host.</summary>
    IncompatibleWindows,

    /// <summary>Nothing is prepared.</summary>
    NotPrepared,

    /// <summary>A setup or a removal is at work.</summary>
    InProgress,

    /// <summary>A setup was interrupted.</summary>
    Interrupted,

    /// <summary>A removal began and Windows has not restarted since.</summary>
    UninstallPending,

    /// <summary>Windows must restart before the PC is ready.</summary>
    NeedsRestart,

    /// <summary>The service is not installed, though the setup finished once.</summary>
    ServiceMissing,

    /// <summary>The service is stopped.</summary>
    ServiceStopped,

    /// <summary>The installed service runs an older build than this one.</summary>
    ServiceOlder,

    /// <summary>The installed copy is newer than this one.</summary>
    InstalledCopyNewer,

    /// <summary>The virtual display's device is not there.</summary>
    DisplayMissing,

    /// <summary>The virtual display's device reports a problem.</summary>
    DisplayProblem,

    /// <summary>The streamer keeps ending.</summary>
    StreamerFailing,

    /// <summary>The PC is not linked to an account.</summary>
    NotLinked,

    /// <summary>The PC is a device of another account.</summary>
    ForeignDevice,

    /// <summary>The server is older than this build needs.</summary>
    TooOldServer,

    /// <summary>The service runs but the server does not see the PC.</summary>
    Offline,

    /// <summary>A newer build is ready to be put in place.</summary>
    UpdatePending,

    /// <summary>The PC is ready for remote access.</summary>
    Ready,
}

/// <summary>What the one button on the strip does.</summary>
public enum ThisPcAction
{
    /// <summary>No button.</summary>
    None,

    /// <summary>Prepares the PC.</summary>
    Setup,

    /// <summary>Runs the setup again over what is there.</summary>
    Repair,

    /// <summary>Starts the stopped service.</summary>
    Enable,

    /// <summary>Restarts Windows.</summary>
    Restart,

    /// <summary>Puts this build in place of the installed one.</summary>
    Update,

    /// <summary>Takes the preparation away.</summary>
    Remove,
}

/// <summary>How the strip is coloured.</summary>
public enum ThisPcKind
{
    /// <summary>Nothing to say either way.</summary>
    Neutral,

    /// <summary>All is well.</summary>
    Ok,

    /// <summary>Something is at work.</summary>
    Busy,

    /// <summary>Works, with something to know.</summary>
    Warning,

    /// <summary>Does not work.</summary>
    Problem,
}

/// <summary>Why a PC that should be online is not.</summary>
public enum ThisPcOfflineReason
{
    /// <summary>The server does not know the device.</summary>
    NotRegistered,

    /// <summary>The service has stopped reporting.</summary>
    ServiceSilent,

    /// <summary>No screen can be streamed.</summary>
    NoScreen,
}
