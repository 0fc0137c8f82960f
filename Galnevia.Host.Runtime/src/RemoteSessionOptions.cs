/*
 * Immutable session settings: socket options, handshake and start deadlines, the end grace period
 * and the move delivery timeout, each defaulted unless set during initialization.
 */
using Galnevia.Transport;

namespace Galnevia.Host.Runtime;

/// <summary>Supplies remote-session keys, local address, and validation deadlines.</summary>
public sealed record RemoteSessionOptions
{
    public SessionSocketOptions Socket { get; init; }
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan StartSessionTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public bool OpenMode { get; init; }
    public TimeSpan EndGracePeriod { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan MoveDeliveryTimeout { get; init; } = TimeSpan.FromSeconds(2);
}
