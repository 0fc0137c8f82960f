/*
 * One-byte reasons why a diagnostic recording stopped, numbered 1 to 7.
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
}
