/*
 * Carries no payload; only the "ping" type tag passed to the base record identifies it.
 */
namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Keep-alive and RTT measurement between client and directory.
/// </summary>
public sealed record PingSignal : SignalingMessage
{
    public PingSignal() : base("ping")
    {
    }
}
