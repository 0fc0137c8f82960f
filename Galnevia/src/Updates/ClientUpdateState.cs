/*
 * The words the updater and its policy share: where this program's own update stands, where the
 * program is, what the person asked for, why an update could not be applied, and the log line
 * callback the updater writes through.
 */
namespace Galnevia.Client.Updates;

/// <summary>Where this program's own update stands.</summary>
internal enum ClientUpdateState
{
    /// <summary>No newer build is known.</summary>
    UpToDate,

    /// <summary>A newer build is out and not fetched yet.</summary>
    Available,

    /// <summary>The newer build is being fetched.</summary>
    Downloading,

    /// <summary>The newer build is fetched and checked, ready to restart into.</summary>
    Ready,

    /// <summary>Fetching or applying it failed.</summary>
    Failed
}

/// <summary>Where the program is while an update comes in.</summary>
internal enum UpdateSituation
{
    /// <summary>Running with no window in front of anyone.</summary>
    Background,

    /// <summary>A window of the program is on screen.</summary>
    OnScreen,

    /// <summary>A remote session is open.</summary>
    InSession
}

/// <summary>What the person asked the updater for.</summary>
internal enum UpdateRequest
{
    /// <summary>Only to look for a newer build.</summary>
    Check,

    /// <summary>To install it now.</summary>
    Install
}

/// <summary>Why an update was not applied.</summary>
internal enum UpdateProblem
{
    /// <summary>Anything else went wrong.</summary>
    Failed,

    /// <summary>The operating system's policy refused the restart.</summary>
    PolicyBlocked
}

/// <summary>Writes one line of the updater's log.</summary>
internal delegate void UpdateLog(string line);
