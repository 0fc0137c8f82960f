/*
 * Two lowercase action codes, added and removed, for host trust.
 */
namespace Galnevia.Protocol.Signaling;

public static class HostTrustActions
{
    public const string Added = "added";
    public const string Removed = "removed";
}
