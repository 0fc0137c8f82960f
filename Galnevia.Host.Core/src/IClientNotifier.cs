/*
 * Defines how the host core sends session events to the client, one method per event, each
 * reporting a StepResult. The original event set has no body and must be implemented. Later
 * messages have default bodies that report success without sending anything, so an implementation
 * only needs to add the ones it supports. SetVideo and SharingOf are the exceptions: the first is
 * synchronous with no result, and the second is a query.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>Sender sessionens hændelser til klienten.</summary>
public interface IClientNotifier
{
    ValueTask<StepResult> NotifyStartedAsync(
        SessionId sessionId, IReadOnlyList<StartedMonitor> monitors, CancellationToken cancellationToken);

    /// <summary>
    /// Paused and Ended both carry a reason code and a text.
    /// </summary>
    ValueTask<StepResult> NotifyPausedAsync(
        SessionId sessionId, EndReason reason, string text, CancellationToken cancellationToken);

    ValueTask<StepResult> NotifyResumedAsync(SessionId sessionId, CancellationToken cancellationToken);

    ValueTask<StepResult> NotifyResizedAsync(
        SessionId sessionId, StartedMonitor monitor, CancellationToken cancellationToken);

    ValueTask<StepResult> NotifyPointerAsync(
        SessionId sessionId, PointerState pointer, CancellationToken cancellationToken);

    /// <summary>
    /// The token is passed through as raw bytes together with a wait time.
    /// </summary>
    ValueTask<StepResult> NotifyMovedAsync(
        SessionId sessionId, ReadOnlyMemory<byte> token, TimeSpan wait, CancellationToken cancellationToken);

    ValueTask<StepResult> NotifyEndedAsync(
        SessionId sessionId, EndReason reason, string text, CancellationToken cancellationToken);

    /// <summary>
    /// The only member with no result, so a caller cannot tell whether it took effect.
    /// </summary>
    void SetVideo(SessionId sessionId, bool open);

    // Standardimplementationerne melder blot succes, så eksisterende
    // implementationer bevarer deres tidligere opførsel.
    ValueTask<StepResult> NotifyPhysicalMonitorsAsync(
        SessionId sessionId, PhysicalMonitorsMessage monitors, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);
    ValueTask<StepResult> NotifyMonitorSelectedAsync(
        SessionId sessionId, MonitorSelectedMessage selected, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);
    ValueTask<StepResult> NotifyMonitorReadyAsync(
        SessionId sessionId, MonitorReadyMessage ready, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);
    ValueTask<StepResult> NotifyPointerShapeAsync(
        SessionId sessionId, PointerShapeMessage shape, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);
    ValueTask<StepResult> NotifyScaledAsync(
        SessionId sessionId, StartedMonitor picture, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);
    ValueTask<StepResult> NotifyStalledAsync(
        SessionId sessionId, StreamStalledMessage stall, CancellationToken cancellationToken) =>
        ValueTask.FromResult(StepResult.Success);

    /// <summary>
    /// Unless implemented, this returns the default value of SessionSharing for every session.
    /// </summary>
    SessionSharing SharingOf(SessionId sessionId) => default;
}
