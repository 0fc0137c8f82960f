/*
 * One-byte recording states numbered from 1, so the value 0 names no state.
 */
namespace Galnevia.Protocol.Session;

public enum DiagnosticRecordingState : byte
{
    Ready = 1,
    Recording = 2,
    Stopped = 3,
    Rejected = 4,
    Failed = 5,
    Completed = 6,
}
