/*
 * Declares the event records that the orchestrator's session loop consumes. Each is a sealed
 * record deriving from Event that carries only the data its handler needs.
 */
using System.Buffers;

using Galnevia.Protocol;
using Galnevia.Protocol.Session;

using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Core;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    /// <summary>
    /// Positional records compare by value, so two events with equal Picture and Epoch are equal.
    /// </summary>
    sealed record StreamScaledEvent
            (StartedMonitor Picture, long Epoch) : Event;

    sealed record StreamStalledEvent
            (StreamStalledMessage Stall, long Epoch) : Event;

    sealed record LateStepEvent (bool Open) : Event;

    sealed record PanelDisconnectEvent (SessionId SessionId) : Event;

    sealed record PanelLostEvent
        (SessionId SessionId, string Why) : Event;

    sealed record ChallengeTimerEvent (long Generation) : Event;

    sealed record StopEvent (EndReason Reason) : Event;

    /// <summary>
    /// The sender can await this completion source's task until the loop completes it.
    /// </summary>
    sealed record FlushEvent (TaskCompletionSource Completion) : Event;

    sealed record SelectMonitorEvent
        (SessionId SessionId, SelectMonitorMessage Request, bool Held) : Event;

    sealed record MonitorReadyEvent
        (SessionId SessionId, MonitorReadyMessage Ready) : Event;
}
