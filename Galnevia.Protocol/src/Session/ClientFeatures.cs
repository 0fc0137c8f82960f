/*
 * A 32-bit set of client capabilities with one bit each, combined with bitwise OR. Bits 0 to 11
 * are used, so ResizableStreams together with Clipboard gives 0x41.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Capabilities the client announces to the host.</summary>
[Flags]
public enum ClientFeatures : uint
{
    None = 0b0000_0000_0000_0000_0000_0000_0000_0000,
    ResizableStreams = 0b0000_0000_0000_0000_0000_0000_0000_0001,
    ScaledStreams = 0b0000_0000_0000_0000_0000_0000_0000_0010,
    PointerState = 0b0000_0000_0000_0000_0000_0000_0000_0100,
    SliceLoss = 0b0000_0000_0000_0000_0000_0000_0000_1000,
    VideoParity = 0b0000_0000_0000_0000_0000_0000_0001_0000,
    LocalPointer = 0b0000_0000_0000_0000_0000_0000_0010_0000,
    Clipboard = 0b0000_0000_0000_0000_0000_0000_0100_0000,
    StallNotices = 0b0000_0000_0000_0000_0000_0000_1000_0000,
    /// <summary>
    /// PositionedInput is bit 8 here but bit 7 in HostFeatures, so the two enums cannot be compared
    /// bit for bit.
    /// </summary>
    PositionedInput = 0b0000_0000_0000_0000_0000_0001_0000_0000,
    ProgressiveRecovery = 0b0000_0000_0000_0000_0000_0010_0000_0000,
    MonitorSelection = 0b0000_0000_0000_0000_0000_0100_0000_0000,
    DiagnosticRecording = 0b0000_0000_0000_0000_0000_1000_0000_0000,
}
