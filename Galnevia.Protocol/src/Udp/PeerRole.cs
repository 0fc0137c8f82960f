/*
 * One-byte peer role; Host, 0, is the default.
 */
namespace Galnevia.Protocol.Udp;

public enum PeerRole : byte
{
    Host = 0,
    Client = 1
}
