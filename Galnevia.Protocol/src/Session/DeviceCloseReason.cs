/*
 * One-byte reason a device closed; None, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum DeviceCloseReason : byte
{
    None = 0,
    Removed = 1,
    DisabledByUser = 2,
    Error = 3,
    HostPolicy = 4,
    Replaced = 5,
}
