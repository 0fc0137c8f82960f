/*
 * Declares the nested records the orchestrator's queue carries, all deriving from Event so one
 * queue holds every kind. Events that can arrive late carry a tag, an Epoch for stream events or
 * the SessionContext for polls, so the loop can drop stale ones. Payload-free events reuse one
 * shared instance.
 */
using System.Collections.Generic;
using Galnevia.Protocol;
using Session = Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    // The decision queue's vocabulary. Every input the orchestrator reacts to
    // is one of these records, produced anywhere (any thread) and drained in
    // order on the background loop alone.

    // A browser connected (§5.1): negotiate a session with this request.
    private sealed record ConnectEvent(RemoteSessionRequest Request) : Event;
    // The session's control websocket is gone: end the current session.
    private sealed record DisconnectEvent(SessionId SessionId, Session.EndReason Reason) : Event;
    // A physical keyboard/mouse event (§4.3.5).
    private sealed record InputEvent(PhysicalInputObservation Observation) : Event;
    // The desktop encode locks engage / release (§9.8).
    private sealed record LockedEvent() : Event
    {
        /// <summary>
        /// With no properties, every LockedEvent is equal under record equality, so this one
        /// instance is posted each time instead of allocating a new one.
        /// </summary>
        public static readonly LockedEvent Instance = new();
    }
    /// <summary>
    /// The release carries data, whether remote input is open and the At value, so unlike
    /// LockedEvent it needs a new instance per post.
    /// </summary>
    private sealed record UnlockedEvent(bool RemoteInputOpen, long At) : Event;
    // The lock heartbeat. Carries the session it was armed for, so a tick
    // that landed after the session moved on can be ignored.
    private sealed record LockPollEvent(SessionContext Session) : Event;
    // The console session changed (§9.4).
    private sealed record ConsoleChangedEvent() : Event
    {
        /// <summary>
        /// Shared for the same reason as LockedEvent.Instance: with no payload, one object serves
        /// every console change.
        /// </summary>
        public static readonly ConsoleChangedEvent Instance = new();
    }
    // A producer's worker failed (§9.12). Epoch-tagged (§4.3.1).
    private sealed record StreamFailedEvent(string Error, long Epoch) : Event;
    // A monitor poll that saw a different attached set.
    private sealed record MonitorsChangedEvent(
        SessionContext Session, long Revision, IReadOnlyList<PhysicalMonitor> Monitors) : Event;
    // The driver applied a new encode size (§9.9). Epoch-tagged (§4.3.1).
    private sealed record StreamResizedEvent(Session.StartedMonitor Monitor, long Epoch) : Event;
    // Control.PointerState (§5.9): pointer mode and position.
    private sealed record PointerEvent(Session.PointerState Pointer, long Epoch) : Event;
    // PointerShape (§5.9): one distinct cursor shape.
    private sealed record PointerShapeEvent(Session.PointerShapeMessage Shape, long Epoch) : Event;
}
