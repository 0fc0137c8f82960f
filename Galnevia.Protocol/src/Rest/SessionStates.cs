/*
 * Lowercase string codes for a connection's recorded state; unknown is its own value beside the
 * other three.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>The state of a connection as the service records it.</summary>
public static class SessionStates
{
    public const string Active = "active";
    public const string Ended = "ended";
    public const string Failed = "failed";
    public const string Unknown = "unknown";
}
