using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>One transition of the session state machine.</summary>
/// <param name="Previous">The state before the transition.</param>
/// <param name="Current">The state after it.</param>
/// <param name="SessionId">The client's identifier, once one is known; <see langword="null"/>
/// before the first connection.</param>
/// <param name="Reason">Why the transition happened.</param>
/// <param name="Detail">A human-readable account of the transition — e.g. the protocol error that
/// ended a session.</param>
/// <param name="Timestamp">When the transition happened.</param>
public sealed record SessionStateChange(
    HostSessionState Previous,
    HostSessionState Current,
    SessionId? SessionId,
    EndReason Reason,
    string? Detail,
    DateTimeOffset Timestamp)
{
    /// <summary>The backend of the connection the transition concerns. A UI consumer reads this
    /// instead of pairing a state change with a connection-count change out of band.</summary>
    public SessionMode Mode { get; init; }
}

/// <summary>One request to open a remote session: a named profile whose values are fixed, or a
/// guest remote session under <see cref="SessionProfile.Manual"/> with negotiated values.
/// Deliberately independent of every protocol message type, so host-core stays free of the wire
/// format.</summary>
public sealed record RemoteSessionRequest(
    SessionId SessionId,
    string ClientName,
    SessionProfile Profile,
    byte Fps,
    uint BitrateKbps,
    MonitorLayout Layout,
    QualityStrategy? Quality = null,
    ClientFeatures Features = ClientFeatures.None,
    IReadOnlyList<MonitorScale>? Scales = null,
    /// <summary>The backend the session opens on:
    /// <see cref="SessionMode.Native"/> or <see cref="SessionMode.Rdp"/>.</summary>
    SessionMode Mode = default)
{
    /// <summary>The guest of the session, if any.</summary>
    public SessionGuest? Guest { get; init; }

    /// <summary>Who the remote session is acting as; absent for a console-only session.</summary>
    public SessionOwner? Owner { get; init; }

    /// <summary>The local client accounts for the session, read only when they are needed.
    /// Empty unless a front end supplies them.</summary>
    public Func<IReadOnlyList<ClientAccount>> ClientWindowsAccounts { get; init; } =
        () => Array.Empty<ClientAccount>();
}
