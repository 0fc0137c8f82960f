using System.Net.Sockets;

namespace Galnevia.Transport;

/// <summary>A snapshot of the session's connection statistics, straight from
/// LiteNetLib's peer counters.</summary>
public readonly record struct SessionSocketStatistics(
    int RoundTripTimeMs,
    long PacketsSent,
    long PacketsReceived,
    long BytesSent,
    long BytesReceived,
    long PacketsLost,
    // Share of outgoing packets lost, 0 - 100.
    double PacketLossPercent)
{
    /// <summary>Datagram sends the socket rejected.</summary>
    public long SendErrors { get; init; }

    /// <summary>The most recent socket error from <see cref="SendErrors"/>.</summary>
    public SocketError LastSendError { get; init; }

    /// <summary>When <see cref="LastSendError"/> (re)occurred; null while
    /// <see cref="SendErrors"/> is zero.</summary>
    public DateTimeOffset? LastSendErrorAt { get; init; }
}
