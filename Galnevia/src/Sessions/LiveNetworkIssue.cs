/*
 * What this PC's own network says about a stretch of a session: nothing, no network at all, or a
 * weak Wi-Fi link. LiveNetworkSample reads it, LiveNetworkMonitor dates it and StreamHealth
 * turns it into advice.
 */
namespace Galnevia.Client.Sessions;

/// <summary>The trouble this PC's own network link shows, if any.</summary>
internal enum LiveNetworkIssue
{
    /// <summary>Nothing known to be wrong.</summary>
    None,

    /// <summary>No network adapter is connected.</summary>
    Disconnected,

    /// <summary>The link is Wi-Fi and its signal is weak.</summary>
    WeakWifi
}
