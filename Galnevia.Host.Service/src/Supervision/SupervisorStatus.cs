using Galnevia.Protocol;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// A point-in-time snapshot of a <see cref="StreamerSupervisor"/>'s state.
/// </summary>
public sealed record SupervisorStatus(
    SupervisorPhase Phase,
    int? StreamerProcessId,
    int? StreamerSessionId,
    bool PipeConnected,
    string ReportedState,
    TimeSpan? HeartbeatAge,
    long Heartbeats,
    int Starts,
    int Restarts,
    int FailedStarts,
    int WatchdogTerminations,
    int ForcedStops,
    string LastExit);
