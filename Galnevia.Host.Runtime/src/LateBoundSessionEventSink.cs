/*
 * Forwards each session event to a target that is bound once after construction, and drops the
 * forward while no target is bound. Lock, console change and stream failure stop the diagnostic
 * capture before forwarding, and mouse-button input is reported to that capture. These capture
 * steps run whether or not a target is bound. The target is read with Volatile.Read on every call,
 * so a Bind made on another thread is seen by later events without a lock.
 */
using System;
using System.Threading;
using Galnevia.Host.Core;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>The host core listens before its final owner exists. The core reaches this late-bound adapter, and the permanent owner is bound afterward.</summary>
public sealed class LateBoundSessionEventSink : ISessionEventSink
{
    /// <summary>
    /// Null until Bind succeeds, and never replaced after that. While it is null, every forward
    /// below does nothing.
    /// </summary>
    ISessionEventSink? _target;

    /// <summary>
    /// May stay unset; every capture call goes through a null-conditional, so an unset capture only
    /// skips the diagnostic step.
    /// </summary>
    internal HostDiagnosticCapture? DiagnosticCapture { get; set; }

    public void StopDiagnosticRecording()
    {
        DiagnosticCapture?.Stop(DiagnosticMediaStopReason.SessionLocked);
    }

    public bool IsBound => Volatile.Read(in _target) is not null;

    public void Bind(ISessionEventSink target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Stores the target only if the field is still null, and returns the value that was there
        // before.
        var existing = Interlocked.CompareExchange(ref _target, target, null);
        // Binding the same instance again is a no-op. A different instance throws and leaves the
        // first binding in place.
        if (existing is not null && !ReferenceEquals(existing, target))
        {
            throw new InvalidOperationException("The event sink is already bound.");
        }
    }

    public void OnRemoteConnect(RemoteSessionRequest request)
    {
        Volatile.Read(in _target)?.OnRemoteConnect(request);
    }

    public void OnRemoteDisconnect(SessionId sessionId, EndReason reason = EndReason.ClientRequested)
    {
        Volatile.Read(in _target)?.OnRemoteDisconnect(sessionId, reason);
    }

    public void OnPhysicalInput(PhysicalInputObservation observation)
    {
        if (observation.Kind == PhysicalInputKind.ButtonDown)
        {
            this.DiagnosticCapture?.PhysicalButton();
        }
        Volatile.Read(in _target)?.OnPhysicalInput(observation);
    }

    public void OnSessionLocked()
    {
        // The capture stops before the target is told, so recording ends even when no target is
        // bound yet.
        this.StopDiagnosticRecording();
        Volatile.Read(in _target)?.OnSessionLocked();
    }

    public void OnSessionUnlocked()
    {
        Volatile.Read(in _target)?.OnSessionUnlocked();
    }

    public void OnConsoleSessionChanged()
    {
        this.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.ConsoleSessionChanged);
        Volatile.Read(in _target)?.OnConsoleSessionChanged();
    }

    public void OnStreamFailed(string error)
    {
        this.DiagnosticCapture?.Stop(DiagnosticMediaStopReason.PipelineFailed);
        Volatile.Read(in _target)?.OnStreamFailed(error);
    }

    public void OnStreamResized(StartedMonitor monitor)
    {
        Volatile.Read(in _target)?.OnStreamResized(monitor);
    }

    public void OnPointerStateChanged(PointerState pointer)
    {
        Volatile.Read(in _target)?.OnPointerStateChanged(pointer);
    }

    public void OnPointerShapeChanged(PointerShapeMessage shape)
    {
        Volatile.Read(in _target)?.OnPointerShapeChanged(shape);
    }

    public void OnStreamStalled(StreamStalledMessage stall)
    {
        Volatile.Read(in _target)?.OnStreamStalled(stall);
    }

    public void OnStreamScaled(StartedMonitor picture)
    {
        Volatile.Read(in _target)?.OnStreamScaled(picture);
    }
}
