/*
 * One-byte UDP control types numbered 1 to 6; the value 0 names no type.
 */
namespace Galnevia.Protocol.Udp;

public enum UdpControlType : byte
{
    Register = 1,
    PeerInfo = 2,
    Punch = 3,
    PunchAck = 4,
    RelayBind = 5,
    RelayBound = 6
}
