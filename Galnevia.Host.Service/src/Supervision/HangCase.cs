/*
 * Records carry the evidence of a hang for a live streamer (reason, detail, ids and last pulse)
 * and the desktop and dump tasks it reported at adoption.
 */
using Galnevia.Host.Runtime.Supervisor;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Why a live streamer is considered hung: what was seen and when, for the decision and the log.
/// </summary>
public sealed record HangCase(
    string Reason,
    string Detail,
    int ProcessId,
    int SessionId,
    StreamerPulse LastPulse);

/// <summary>
/// What the streamer has done with the assignment it has already worked on, as reported at adoption.
/// </summary>
public sealed record HangProgress(Task Desktop, Task Dump)
{
    /// <summary>
    /// Both tasks have already completed, so awaiting a Nothing progress never waits.
    /// </summary>
    public static HangProgress Nothing { get; } = new(Task.CompletedTask, Task.CompletedTask);
}
