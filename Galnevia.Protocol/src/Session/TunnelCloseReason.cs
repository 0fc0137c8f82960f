/*
 * One-byte tunnel close reasons; Closed, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum TunnelCloseReason : byte
{
    Closed = 0,

    Reset = 1,

    Error = 2,

    SessionEnding = 3,

    Protocol = 4,
}
