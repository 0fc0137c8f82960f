/*
 * One-byte reasons why a diagnostic recording stopped, numbered 1 to 13; 8 to 13 are the client
 * recorder's own (the media recorder's DiagnosticMediaStopReason has the same numbers).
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
    RecordingComplete = 8,
    EncoderDeadline = 9,
    SystemAudioDeadline = 10,
    PendingQueue = 11,
    ProducerLayout = 12,
    ProducerProfile = 13,
}
