/*
 * Holds a single lowercase wait code, in-use.
 */
namespace Galnevia.Protocol.Signaling;

/// <summary>What the client has to wait for before it asks the host again.</summary>
public static class SessionWaits
{
    public const string InUse = "in-use";
}
