using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>A host's first frame: claim an existing identity or ask for a new one.</summary>
/// <param name="DeviceId">The identity to resume, if one was issued before.</param>
/// <param name="DeviceSecret">The proof of possession paired with <paramref name="DeviceId"/>.</param>
/// <param name="IdentityKey">
/// The device's Ed25519 public key, base64-encoded. Sent on first registration (when
/// <paramref name="DeviceId"/> is absent); ignored when resuming.
/// </param>
/// <param name="AppVersion">The host application's version, compared against the server's minimum.</param>
/// <param name="Features">Optional behaviours the host supports.</param>
/// <param name="Platform">Optional friendly platform descriptor, e.g. "Windows 11.0.26100".</param>
/// <param name="Monitors">
/// The host's current monitor topology — index, name and pixel geometry per display.
/// The relay stores it so a session request can carry
/// the display list before the streaming path is live.
/// </param>
public sealed record HostHelloSignal(
    string? DeviceId,
    string? DeviceSecret,
    string IdentityKey,
    string AppVersion,
    IReadOnlyList<string>? Features = null,
    string? Platform = null,
    IReadOnlyList<HostMonitor>? Monitors = null) : SignalingMessage(TypeName)
{
    /// <summary>Wire tag.</summary>
    public const string TypeName = "host.hello";
}

/// <summary>A continuing host's current monitor topology, re-announced on a display
/// change.</summary>
/// <param name="Monitors">The full current monitor list.</param>
/// <remarks>
/// Fire-and-forget: the relay merges it into the control registration for request
/// lists, and a live viewer session forwards it to the viewer as a
/// <see cref="Media.DisplayTopologyMessage"/> over the control channel.
/// </remarks>
public sealed record HostMonitorsSignal(IReadOnlyList<HostMonitor> Monitors)
    : SignalingMessage(TypeName)
{
    /// <summary>Wire tag.</summary>
    public const string TypeName = "host.monitors";
}

/// <summary>Accepted host identity. A first-time host receives its durable credentials here.</summary>
/// <param name="UdpEndpoint">
/// The relay's Galnevia UDP-path rendezvous, e.g. <c>udp://relay.example:4877</c> — a
/// connection offer's component. Present on whichever host connection the relay has
/// bound (QUIC or WebSocket). A host holding both connections
/// at once prefers the QUIC one's endpoint.
/// </param>
/// <param name="Now">The server clock in Unix milliseconds, for replay protection and skew diagnosis.</param>
/// <param name="PresenceId">
/// An opaque handle for this registration, sent only to a host announcing the
/// <c>presence</c> capability — which says the host watches inbound connections and
/// wants to be told about them. Echoed back in delivered connection requests so the
/// relay can route a presence acceptance to the right registration when a host holds
/// several. Absent for older hosts, and skipped while away: they announce presence from
/// home, and it survives the away connection.
/// </param>
public sealed record HostWelcomeSignal(string UdpEndpoint, long? Now = null, string? PresenceId = null) : SignalingMessage(TypeName)
{
    /// <summary>Wire tag.</summary>
    public const string TypeName = "host.welcome";
}

/// <summary>Rejected host identity. <paramref name="Latest"/> is the recommended updater target.</summary>
public sealed record HostRejectedSignal(string Reason, string Minimum, string? Latest = null) : SignalingMessage(TypeName)
{
    /// <summary>Wire tag.</summary>
    public const string TypeName = "host.rejected";
}
