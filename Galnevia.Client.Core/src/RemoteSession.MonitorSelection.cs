/*
 * Handles switching which physical monitor a remote session shows, and checks whether the link is
 * still live. A selection request is sent under the send gate and blocks input on the single shown
 * monitor. The host's reply starts a new pointer epoch, installs the new geometry and asks for a
 * keyframe. PollMonitorPresentation then waits until the sink reports that stream presented,
 * confirms this to the host, or ends the session once the switch expires. Probe separately turns
 * Stopwatch timestamps into a round-trip reading and a silence flag.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Galnevia.Audio;
using Galnevia.Diagnostics;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Crypto;
using Galnevia.Transport;
using Galnevia.Transport.Clipboard;
using Galnevia.Transport.Tunnels;
using Galnevia.Client.Core.Devices;

namespace Galnevia.Client.Core;

/// <summary>
/// One session held until it ends, with its stream, input and clipboard ports.
/// </summary>
public sealed partial class RemoteSession : IAsyncDisposable, IDeviceSession, ITunnelPort, IClipboardPort, IClipboardSession
{
    /// <summary>
    /// All three times are Stopwatch timestamps, and last counts only when it is positive and not
    /// before started. The window is twice the period clamped to 500–2500 ms, so a 100 ms period
    /// gives 500 ms. The round trip is kept only when the last arrival is inside that window and
    /// the value is between 0 and one day. The flag becomes true past the larger of the window and
    /// twice the period, which is 4000 ms for a 2 s period.
    /// </summary>
    internal static LiveLink Probe(long now, long started, long last, TimeSpan period, double? roundTripMs)
    {
        var interval = Math.Clamp(2 * period.TotalMilliseconds, 500, 2500);
        var measured = last > 0 && last >= started;
        var silence = Stopwatch.GetElapsedTime(measured ? last : started, now).TotalMilliseconds;
        bool recent = measured && silence >= 0 && silence <= interval, rtt = roundTripMs is >= 0 and < 86_400_000;
        return new(recent && rtt ? roundTripMs : null, silence > Math.Max(interval, period.TotalMilliseconds * 2));
    }

    private bool SingleOpenWindow
        => _parameters.Mode == SessionMode.Open && _parameters.Layout.Count == 1;

    /// <summary>
    /// Needs one open window showing exactly one monitor, and a host that advertises monitor
    /// selection.
    /// </summary>
    private bool SupportsMonitorSelection
        => SingleOpenWindow && _monitors.Count == 1
            && (Host & HostFeatures.MonitorSelection) ==
                HostFeatures.MonitorSelection;

    public MonitorSelectionState PhysicalMonitors => _monitorSelection.State;
    public event Action? PhysicalMonitorsChanged;

    /// <summary>
    /// Passes the current revision, so the request is checked against the latest known selection
    /// state.
    /// </summary>
    public bool SelectPhysicalMonitor(byte monitorId)
        => SelectPhysicalMonitor(monitorId, PhysicalMonitors.Revision);

    public bool SelectPhysicalMonitor(byte monitorId, uint revision)
    {
        // The check, the input block and the send happen under one gate. If the send fails, the
        // pending selection is cancelled and input is unblocked again.
        using (_sendGate.EnterScope())
        {
            if (State != RemoteSessionState.Active || !SupportsMonitorSelection ||
                !_monitorSelection.TryBegin(monitorId, revision, out var message, _clock()))
                return false;
            SetLiveSwitching(_monitors[0].Id, true);
            if (!SendControl(message))
            {
                _monitorSelection.CancelSend();
                SetLiveSwitching(_monitors[0].Id, false);
                return false;
            }
        }
        // Recording stop and the change event run after the gate is released, so handlers never
        // run while it is held.
        _diagnosticRecording?.Stop(DiagnosticStopReason.Reconfigured, notifyHost: true);
        RaisePhysicalMonitorsChanged();
        return true;
    }

    private void OnMonitorSelected(MonitorSelectedMessage selected)
    {
        var monitors = _monitors;
        // Replies are ignored unless exactly one monitor is shown and its id matches.
        if (monitors is not { Count: 1 } || monitors[0].Id != selected.Monitor.Id) return;
        lock (_pointerOrderGate)
        {
            // Delayed selections may arrive after a newer selection has advanced the epoch.
            if (selected.AwaitsFrame && selected.InputEpoch <= _lastPointerEpoch) return;
            // If the selection state rejects the reply, nothing below runs and pointer ordering is
            // untouched.
            if (!_monitorSelection.Result(selected, installingGeometry: true, _clock())) return;
            if (selected.AwaitsFrame)
            {
                // A reply that waits for a frame starts a new input epoch and restarts both
                // pointer counters at zero.
                _lastPointerEpoch = _pointerEpoch = selected.InputEpoch;
                _pointerOrder = _pointerButtonOrder = 0;
            }
        }

        // With a frame to wait for, the new geometry is installed first. Otherwise the input block
        // follows what the selection state now reports. A keyframe is requested in both cases.
        if (selected.AwaitsFrame)
        {
            OnMonitorResized(selected.Monitor);
            _monitorSelection.GeometryInstalled();
        }
        else SetLiveSwitching(monitors[0].Id, _monitorSelection.InputBlocked);
        RequestKeyframe(selected.Monitor.Id);
        RaisePhysicalMonitorsChanged();
        PollMonitorPresentation();
    }

    /// <summary>Completes only the presentation the selection message asked the host to observe.</summary>
    private void PollMonitorPresentation()
    {
        if (!_monitorSelection.InputBlocked || State != RemoteSessionState.Active) return;
        long now = _clock();
        // An expired switch ends the session instead of leaving input blocked, and the peer is not
        // notified.
        if (_monitorSelection.Expired(now))
        {
            End(EndReason.Timeout, "the monitor switch did not complete", byHost: false, sayBye: true);
            return;
        }
        if (_monitorSelection.WaitingStream is not { } waitingStream) return;

        PresentedFrame? presented = null;
        // A throwing sink counts as nothing presented, so the switch keeps waiting and can still
        // expire.
        try { presented = _sink.LastPresentedFrame(waitingStream); }
        catch (Exception) { }

        // Ready yields a confirmation only when the presented frame satisfies the pending
        // selection, and a failed send ends the session. Without a match, a keyframe is
        // re-requested when the selection state says one is due.
        if (_monitorSelection.Ready(presented) is { } ready)
        {
            if (!SendControl(ready))
            {
                End(EndReason.Timeout, "the monitor presentation could not be confirmed",
                    byHost: false, sayBye: true);
            }
        }
        else if (_monitorSelection.NeedsKeyframe(now))
            RequestKeyframe(waitingStream);
    }

    private void RaisePhysicalMonitorsChanged()
    {
        // Subscriber exceptions are swallowed, so a failing handler cannot abort selection
        // handling.
        try { PhysicalMonitorsChanged?.Invoke(); } catch (Exception) { }
    }

    // The heartbeat, reader and decode silences all measure how long it has been since
    // something arrived, so they work off the monotonic clock. DateTime.UtcNow moves when
    // the wall clock is set, and that turns a stall measured across it into nonsense.
    private static readonly long ClockBaseMicros = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000;
    /// <summary>
    /// Read at type initialization right after the wall-clock base, giving one fixed pair of a
    /// Unix-microsecond time and a Stopwatch timestamp.
    /// </summary>
    private static readonly long ClockBaseTimestamp = Stopwatch.GetTimestamp();

    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan StallLookInterval = TimeSpan.FromSeconds(1);
    // As long as the host keeps sending, the stream accounts for itself. This catches the
    // one thing else that can go quiet: a peer that reports the link healthy and is gone.
    private static readonly TimeSpan SilentStreamTimeout = TimeSpan.FromSeconds(1);
    // Longer than any blip between keyframes, short enough that a host which lost us too can reclaim its capture.
    private static readonly TimeSpan SignalingEndGrace = TimeSpan.FromMilliseconds(500);

    private readonly record struct Incoming(
        IncomingKind Kind, byte Channel, byte[]? Buffer, int Length,
        SessionDisconnectReason Reason, long ArrivalMicros = 0);

    // Arrival is raw telemetry; duration is where a complete frame spent time before presentation.
    private readonly record struct ArrivalTiming(
        long ReassembledMicros, double? FirstChunkAgeMs, double? ReassemblyMs, bool Complete, int LostChunks);
    // IsKeyframe recorded before shedding chose the newest held frame
    // of a channel, so shedding can clear it without touching the decoder's own state.
    private readonly record struct QueuedFrame(
        byte[] Buffer, int Length, uint FrameId, bool IsKeyframe, long CaptureMicros,
        ArrivalTiming Timing, byte Rate, RateReason Reason, ushort Change,
        LiveStreamMeter? Meter = null);

    private sealed class TrustReply(SessionMessageType type)
    {
        public SessionMessageType Type { get; } = type;
        /// <summary>
        /// Continuations run asynchronously, so whoever sets the answer does not run the awaiting
        /// code inline.
        /// </summary>
        public TaskCompletionSource<SessionMessage> Answer { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class HeldStream
    {
        public List<QueuedFrame> Frames { get; } = new();
        public bool Gap { get; set; }

        /// <summary>
        /// Returns every held buffer to the shared pool and then empties the list, so a second call
        /// returns nothing twice.
        /// </summary>
        public void Release()
        {
            foreach (var frame in Frames)
                ArrayPool<byte>.Shared.Return(frame.Buffer);
            Frames.Clear();
        }
    }

    internal readonly partial record struct RateSample(
        double? FrameRate, long ChangesMissed, long ChangesMissedBeforeSink, bool CountedOnScreen,
        double SilentSeconds, double StalledSeconds, StreamShortfall Shortfall, double ChangesPerSecond,
        double? FrameRateAverage, double? FrameRateLowest, long ChangesMissedTotal);
}
