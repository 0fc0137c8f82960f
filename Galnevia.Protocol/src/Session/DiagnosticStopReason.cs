/*
 * One-byte reasons why a diagnostic recording stopped, numbered from 1; 1 to 27 and 31 to 36 match
 * DiagnosticMediaStopReason, which the host and the client convert by name or by byte value.
 */
namespace Galnevia.Protocol.Session;

public enum DiagnosticStopReason : byte
{
    User = 1,
    Duration = 2,
    Paused = 3,
    SessionEnded = 4,
    Reconfigured = 5,
    Overloaded = 6,
    Error = 7,
    ViewerEnded = 8,
    SessionChanged = 9,
    Shutdown = 10,
    StreamFailure = 11,
    PhysicalUserStop = 12,
    CaptureStopped = 13,
    OwnerStopped = 14,
    LocalCaptureChanged = 15,
    DeviceRedirectionStopped = 16,
    DeviceRemoved = 17,
    DeviceLost = 18,
    HostError = 19,
    SourceChanged = 20,
    Normal = 21,
    SessionLocked = 22,
    ConsoleSessionChanged = 23,
    PipelineFailed = 24,
    ClientVisibilityChanged = 25,
    ClientRevocation = 26,
    RemoteInputWithheld = 27,
    NoSources = 28,
    NewRequest = 29,
    SessionUnavailable = 30,
    RecordingComplete = 31,
    EncoderDeadline = 32,
    SystemAudioDeadline = 33,
    PendingQueue = 34,
    ProducerLayout = 35,
    ProducerProfile = 36,
}
