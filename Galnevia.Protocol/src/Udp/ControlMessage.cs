using System.Net;

namespace Galnevia.Protocol.Udp;

/// <summary>
/// Base type for control messages carried on the established UDP relay association.
/// </summary>
public abstract record UdpControlMessage(UdpControlType Type, SessionId SessionId);

/// <summary>
/// Control message binding one network address to one session role.
/// </summary>
public sealed partial record RegisterDatagram(
    SessionId SessionId,
    PeerRole Role,
    SessionToken Token,
    IReadOnlyList<IPEndPoint> LocalEndpoints
) : UdpControlMessage(UdpControlType.Register, SessionId);

/// <summary>
/// Service-to-host control message containing the observed reflexive endpoint.
/// </summary>
public sealed partial record PeerInfoDatagram(
    SessionId SessionId,
    IPEndPoint ReflexiveEndpoint,
    IReadOnlyList<IPEndPoint> LocalEndpoints
) : UdpControlMessage(UdpControlType.PeerInfo, SessionId);

/// <summary>
/// Peer-to-peer control message requesting an authenticated punch acknowledgement.
/// </summary>
public sealed partial record PunchDatagram(SessionId SessionId, uint Nonce)
    : UdpControlMessage(UdpControlType.Punch, SessionId);

/// <summary>
/// Peer-to-peer control message acknowledging one punch nonce.
/// </summary>
public sealed partial record PunchAckDatagram(SessionId SessionId, uint Nonce)
    : UdpControlMessage(UdpControlType.PunchAck, SessionId);

/// <summary>
/// Peer-to-service control message requesting authenticated relay authorization.
/// </summary>
public sealed partial record RelayBindDatagram(
    SessionId SessionId,
    PeerRole Role,
    SessionToken Token
) : UdpControlMessage(UdpControlType.RelayBind, SessionId);

/// <summary>
/// Service-to-peer control message confirming relay authorization.
/// </summary>
public sealed partial record RelayBoundDatagram(SessionId SessionId)
    : UdpControlMessage(UdpControlType.RelayBound, SessionId);
