/*
 * Payload-free reply to PingSignal; as with ping, only the "pong" type tag given to the base
 * record distinguishes it.
 */
namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Keep-alive pong. The directory echoes this when a socket
/// <see cref="PingSignal"/> arrives, so streams do not idle-timeout
/// behind a proxy while the session is otherwise idle.
/// </summary>
public sealed record PongSignal : SignalingMessage
{
    public PongSignal() : base("pong")
    {
    }
}
