/*
 * One-byte type codes of the messages inside a session, starting at 16. Related types sit on
 * neighbouring numbers: session control from 16, input from 32, links and tunnels from 40, media
 * from 48, devices from 64, trust from 72, printing from 80 and diagnostics from 89. The swarm
 * messages from 97 travel only in the JSON contract of SessionMessage, so the codec has no arm for
 * them and refuses their bytes.
 */
namespace Galnevia.Protocol.Session;

/// <summary>The type of a message within a session.</summary>
public enum SessionMessageType : byte
{
    StartSession = 16,

    SessionStarted = 17,

    SessionState = 18,

    RequestKeyframe = 19,

    Ping = 20,
    Pong = 21,
    Bye = 22,

    Quality = 23,

    SessionMoved = 24,

    Features = 25,

    MonitorResized = 26,

    StreamScaled = 27,

    StreamTrouble = 28,

    PointerState = 29,

    HostFeatures = 30,

    LinkReport = 31,

    Key = 32,
    PointerAbs = 33,
    PointerRel = 34,
    Button = 35,
    Wheel = 36,

    SendSas = 37,

    RequestRepair = 38,

    PointerShape = 39,

    StartLink = 40,
    LinkStarted = 41,

    TunnelOpen = 42,
    TunnelOpened = 43,
    TunnelData = 44,
    TunnelClose = 45,
    TunnelWindow = 46,

    SshAccess = 47,

    VideoChunk = 48,
    AudioPacket = 49,

    VideoParity = 50,

    WindowsSignIn = 51,

    SignInResult = 52,

    SshKeyAttach = 53,
    SshKeyDetach = 54,
    SshKeys = 55,

    MonitorScale = 56,

    StreamStalled = 57,

    PointerPosition = 58,

    ButtonAt = 59,
    InputEpoch = 60,
    TextInput = 61,
    KeyboardLayout = 62,
    KeyboardLayoutState = 63,
    DeviceOffer = 64,
    DeviceAnswer = 65,
    DeviceClose = 66,

    DeviceOccupantClose = 67,
    DeviceOccupantResult = 68,

    DeviceDemand = 69,

    SshKeyList = 70,
    SshKeyListResult = 71,
    TrustList = 72,
    TrustListResult = 73,
    TrustAdd = 74,
    TrustRemove = 75,
    TrustResult = 76,

    StreamAlive = 77,
    KeyboardIndicators = 78,

    /// <summary>
    /// Code 79, between KeyboardIndicators and PrintJobBegin, is not assigned.
    /// </summary>
    PrintJobBegin = 80,

    PrintJobData = 81,
    PrintJobEnd = 82,

    PrintJobResult = 83,

    PhysicalMonitors = 84,

    SelectMonitor = 85,

    MonitorSelected = 86,

    MonitorReady = 87,

    PointerRelEpoch = 88,

    DiagnosticStart = 89,
    DiagnosticState = 90,
    DiagnosticStop = 91,

    /// <summary>
    /// ClipboardData sits apart at 96, and codes 92 to 95 are not assigned.
    /// </summary>
    ClipboardData = 96,

    Hotplug = 97,
    Auth = 98,
    AuthResult = 99,
    Room = 100,
    RoomResult = 101,
    ServerInfo = 102,
    RemapSession = 103,
}
