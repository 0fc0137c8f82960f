/*
 * One-byte results of opening a tunnel; Open is 0.
 */
namespace Galnevia.Protocol.Session;

public enum TunnelOpenStatus : byte
{
    Open = 0,

    Refused = 1,

    Unreachable = 2,

    LimitReached = 3,

    Malformed = 4,

    Unsupported = 5,

    UnknownKind = 6
}
