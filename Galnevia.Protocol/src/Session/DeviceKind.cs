/*
 * One-byte device kinds numbered 1 to 4; the value 0 names no kind.
 */
namespace Galnevia.Protocol.Session;

public enum DeviceKind : byte
{
    /// <summary>No kind; an offer never carries it.</summary>
    Unspecified = 0,

    Microphone = 1,
    Camera = 2,
    Speaker = 3,
    Printer = 4
}
