/*
 * One-byte status of a device answer; Pending is 0 and therefore the default.
 */
namespace Galnevia.Protocol.Session;

public enum DeviceAnswerStatus : byte
{
    Pending = 0,
    Ready = 1,
    Unsupported = 2,
    Failed = 3,
}
