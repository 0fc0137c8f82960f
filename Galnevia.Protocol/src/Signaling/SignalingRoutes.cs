/*
 * Two request paths under /ws, one for hosts and one for clients.
 */
namespace Galnevia.Protocol.Signaling;

public static class SignalingRoutes
{
    public const string Host = "/ws/host";
    public const string Client = "/ws/client";
}
