/*
 * The words of the assessment of this PC that the window shows: where the PC stands, what the one
 * button on the strip does, how the strip is coloured and, for a PC that is not online, why.
 */
namespace Galnevia.Host.Service.Setup.ThisPc;

/// <summary>Where this PC stands as a host of remote access.</summary>
public enum ThisPcState
{
    /// <summary>Nothing to say: the build runs as a client only.</summary>
    None,

    /// <summary>This version of Windows cannot be a host.</summary>
    Unsupported,

    /// <summary>The account's list of devices has not been read yet.</summary>
    ReadingList,

    /// <summary>A setup run of this window is at work.</summary>
    Preparing,

    /// <summary>A removal run of this window is at work.</summary>
    Unpreparing,

    /// <summary>The service is putting another build in place (a setup of its own is at work).</summary>
    UpdatePending,

    /// <summary>Nothing is prepared for this account.</summary>
    NotPrepared,

    /// <summary>A removal began and Windows has not restarted since.</summary>
    RemovalRestartRequired,

    /// <summary>The server is older than this build needs to prepare a PC.</summary>
    ServerTooOld,

    /// <summary>Windows must restart before the PC is ready.</summary>
    RestartRequired,

    /// <summary>A setup stopped part way.</summary>
    Interrupted,

    /// <summary>This build is newer than the installed one, which the service replaces.</summary>
    ExecutableUpdatePending,

    /// <summary>The installed build is newer than this one.</summary>
    ExecutableDowngradePending,

    /// <summary>The service is not installed, though the setup finished once.</summary>
    ServiceNotInstalled,

    /// <summary>The service runs a program other than the installed one.</summary>
    WrongService,

    /// <summary>The service is stopped.</summary>
    ServiceStopped,

    /// <summary>The virtual display's device is not there.</summary>
    DisplayDriverMissing,

    /// <summary>The virtual display's device reports a problem.</summary>
    DisplayDriverBroken,

    /// <summary>The streamer keeps ending.</summary>
    StreamerUnhealthy,

    /// <summary>This PC is linked to another server than the one signed in to.</summary>
    WrongServer,

    /// <summary>The PC is installed but not linked to an account.</summary>
    NotRegistered,

    /// <summary>The service came up a moment ago and the server does not show the PC yet.</summary>
    Starting,

    /// <summary>The service runs but the server does not see the PC.</summary>
    Offline,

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

    /// <summary>Runs the setup again over what is there; Galnevia does it by itself.</summary>
    Repair,

    /// <summary>Starts the stopped service; Galnevia does it by itself.</summary>
    Enable,

    /// <summary>Restarts Windows.</summary>
    Restart,

    /// <summary>Puts another build in place of the running one.</summary>
    Update,

    /// <summary>Takes the preparation away.</summary>
    Remove,
}

/// <summary>How the strip is coloured.</summary>
public enum ThisPcKind
{
    /// <summary>Nothing to say either way, or something in hand.</summary>
    Neutral,

    /// <summary>All is well.</summary>
    Good,

    /// <summary>Works, or will, with something to know or do.</summary>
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
