/*
 * A 32-bit set of host capabilities with one bit each. Bits 0 to 8 and bits 10 to 11 are named,
 * and bit 9, 0x200, has no name. Some names match ClientFeatures at different bits: Clipboard is
 * 0x08 here and 0x40 there. MonitorSelection, 0x400, and DiagnosticRecording, 0x800, have the same
 * value in both.
 */
namespace Galnevia.Protocol.Session;

/// <summary>Capabilities the host announces to the client. Separate from <see cref="ClientFeatures"/>.</summary>
[Flags]
public enum HostFeatures : uint
{
    None = 0b0000_0000_0000_0000_0000_0000_0000_0000,

    Repair = 0b0000_0000_0000_0000_0000_0000_0000_0001,

    /// <summary>The host honours a <see cref="SessionMessageType.LinkReport"/>.</summary>
    LinkReports = 0b0000_0000_0000_0000_0000_0000_0000_0010,

    /// <summary>
    /// LocalPointer is 0x04 here but 0x20 in ClientFeatures.
    /// </summary>
    LocalPointer = 0b0000_0000_0000_0000_0000_0000_0000_0100,

    Clipboard = 0b0000_0000_0000_0000_0000_0000_0000_1000,

    /// <summary>The host understands <see cref="SessionMessageType.WindowsSignIn"/> and answers with
    /// <see cref="SessionMessageType.SignInResult"/>.</summary>
    WindowsSignIn = 0b0000_0000_0000_0000_0000_0000_0001_0000,

    /// <summary>The host sends <see cref="SessionMessageType.MonitorScale"/>.</summary>
    MonitorScale = 0b0000_0000_0000_0000_0000_0000_0010_0000,

    StallNotices = 0b0000_0000_0000_0000_0000_0000_0100_0000,

    PositionedInput = 0b0000_0000_0000_0000_0000_0000_1000_0000,

    DeviceOfferReplay = 0b0000_0000_0000_0000_0000_0001_0000_0000,

    /// <summary>The host understands <see cref="SessionMessageType.SelectMonitor"/> and answers with
    /// <see cref="SessionMessageType.MonitorSelected"/>.</summary>
    MonitorSelection = 0b0000_0000_0000_0000_0000_0100_0000_0000,

    /// <summary>The host understands <see cref="SessionMessageType.DiagnosticStart"/> and
    /// <see cref="SessionMessageType.DiagnosticStop"/>, and sends <see cref="SessionMessageType.DiagnosticState"/>.</summary>
    DiagnosticRecording = 0b0000_0000_0000_0000_0000_1000_0000_0000,

    /// <summary>The host takes the client's keyboard layouts (<see cref="SessionMessageType.KeyboardLayout"/>).</summary>
    KeyboardLayouts = 0b0000_0000_0000_0000_0000_0010_0000_0000,
}
