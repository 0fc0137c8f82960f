/*
 * Tracks the remote machine's monitor list and runs one monitor switch at a time through a state
 * machine whose fields are all guarded by _gate. TryBegin issues a request and blocks input.
 * Result accepts the matching reply and, when a frame is awaited, opens a new presentation epoch
 * and a stream/frame boundary. CanShow filters frames against that boundary, Ready emits one
 * receipt once a frame of that epoch is presented, and Complete ends the switch when the receipt
 * is echoed back.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>Transient client UI state of the monitor selection.</summary>
public sealed record MonitorSelectionState(
    uint Revision,
    byte Selected,
    IReadOnlyList<SessionMonitor> Monitors,
    bool Switching = false,
    MonitorSelectionStatus? Result = null)
{
    public static MonitorSelectionState Empty { get; } =
        new(0, 0, Array.Empty<SessionMonitor>());

    public bool Available => Monitors.Count > 1;
    /// <summary>
    /// A choice only applies to the revision the caller saw, so a catalogue update that changes
    /// Revision makes stale UI selections fail.
    /// </summary>
    public bool CanSelect(byte id, uint revision) =>
        Available && !Switching && Revision == revision && Selected != id &&
        Monitors.Any(m => m.Id == id);
}

/// <summary>Gates frame presentation and input while the selected monitor changes.</summary>
sealed class MonitorSelectionBarrier
{
    /// <summary>
    /// Static, so epochs from every barrier instance are distinct; Interlocked makes the increment
    /// atomic without _gate, which is per instance.
    /// </summary>
    static long _nextPresentation;

    readonly object _gate = new();
    MonitorSelectionState _state = MonitorSelectionState.Empty;
    ulong _presentationEpoch;
    uint _nextRequest;
    uint _request;
    MonitorSelectedMessage? _waiting;
    bool _installing;
    bool _receiptSent;
    long _progressAt;
    long _requestFrameAt;
    (byte Stream, uint Frame)? _boundary;

    public MonitorSelectionState State { get { lock (_gate) return _state; } }
    public bool InputBlocked { get { lock (_gate) return _state.Switching; } }

    public void Catalogue(PhysicalMonitorsMessage message)
    {
        lock (_gate)
        {
            // Switching and Result are carried over, so a catalogue update arriving mid-switch
            // does not release the input block.
            _state = new(message.Revision, message.Selected,
                message.Monitors.ToArray(), _state.Switching, _state.Result);
        }
    }

    public bool TryBegin(byte id, uint revision, out SelectMonitorMessage? request, long now = 0)
    {
        lock (_gate)
        {
            request = null;
            if (!_state.CanSelect(id, revision)) return false;
            // Wraps from uint.MaxValue to 1 and never to 0, because 0 in _request means no request
            // is outstanding.
            _request = _nextRequest = _nextRequest == uint.MaxValue ? 1u : _nextRequest + 1;
            _waiting = null;
            _progressAt = now;
            _state = _state with { Switching = true, Result = null };
            request = new(_request, _state.Revision, id);
            return true;
        }
    }

    public void CancelSend()
    {
        lock (_gate)
        {
            _request = 0;
            _waiting = null;
            _state = _state with { Switching = false };
        }
    }

    public bool Result(MonitorSelectedMessage result, bool installingGeometry = false, long now = 0)
    {
        lock (_gate)
        {
            if (!_state.Switching || result.RequestId != _request ||
                !_state.Monitors.Any(m => m.Id == result.Selected)) return false;
            // While a changed result waits for its frame, it can only be replaced by a Restored
            // reply for the same monitor with a higher input epoch and a first frame no earlier
            // than the waiting one's.
            if (_waiting is { } inProgress &&
                (result.Status != MonitorSelectionStatus.Restored ||
                 inProgress.Status != MonitorSelectionStatus.Changed ||
                 result.InputEpoch <= inProgress.InputEpoch ||
                 inProgress.Monitor.Id != result.Monitor.Id ||
                 !AtOrAfter(result.FirstFrameId, inProgress.FirstFrameId)))
                return false;
            _installing = result.AwaitsFrame && installingGeometry;
            _receiptSent = false;
            if (result.AwaitsFrame)
            {
                _presentationEpoch = (ulong)Interlocked.Increment(ref _nextPresentation);
            }
            // Both clocks restart here: the first NeedsKeyframe request comes 1_000_000 units
            // after the result, and Expired measures from the reply.
            _requestFrameAt = _progressAt = now;
            _state = _state with
            {
                Selected = result.Selected,
                Result = result.Status,
                Switching = result.AwaitsFrame,
            };
            _waiting = result.AwaitsFrame ? result : null;
            if (result.AwaitsFrame)
                _boundary = (result.Monitor.Id, result.FirstFrameId);
            else
                _request = 0;
            return true;
        }
    }

    public void GeometryInstalled() { lock (_gate) _installing = false; }

    public bool CurrentSource(byte stream, uint frame)
    {
        lock (_gate) return AtCurrentBoundary(stream, frame);
    }

    bool AtCurrentBoundary(byte stream, uint frame)
    {
        // With no boundary, every frame passes. Nothing clears a boundary once it is set, so after
        // Complete frames must still come from that stream.
        if (_boundary is not { } b) return true;
        return stream == b.Stream && AtOrAfter(frame, b.Frame);
    }

    public bool CanShow(byte stream, uint frame) => CanShow(stream, frame, out _);

    public bool CanShow(byte stream, uint frame, out ulong presentationEpoch)
    {
        lock (_gate)
        {
            presentationEpoch = _waiting is null ? 0 : _presentationEpoch;
            // Frames are held while geometry installs, and in the gap between TryBegin and an
            // accepted Result; epoch 0 is reported whenever no frame is awaited.
            if (_installing || _state.Switching && _waiting is null) return false;
            return AtCurrentBoundary(stream, frame);
        }
    }

    public bool NeedsKeyframe(long now)
    {
        lock (_gate)
        {
            if (_waiting is null || _receiptSent ||
                now - _requestFrameAt < 1_000_000)
                return false;
            _requestFrameAt = now;
            return true;
        }
    }

    public bool Expired(long now)
    {
        lock (_gate)
        {
            return _state.Switching && now - _progressAt >= 120_000_000;
        }
    }

    public MonitorReadyMessage? Ready(PresentedFrame? presented)
    {
        lock (_gate)
        {
            // At most one receipt is sent per awaited result, and only for a frame carrying the
            // epoch that Result opened.
            if (!_receiptSent && !_installing && _waiting is { } waiting &&
                presented is { } p && p.Epoch == _presentationEpoch &&
                AtOrAfter(p.FrameId, waiting.FirstFrameId))
            {
                _receiptSent = true;
                return new MonitorReadyMessage(waiting.RequestId, waiting.InputEpoch);
            }
            return null;
        }
    }

    public bool Complete(MonitorReadyMessage ready)
    {
        lock (_gate)
        {
            if (!_receiptSent || _waiting is not { } waiting ||
                waiting.RequestId != ready.RequestId || waiting.InputEpoch != ready.InputEpoch)
                return false;
            _waiting = null;
            _request = 0;
            _state = _state with { Switching = false };
            return true;
        }
    }

    public byte? WaitingStream
    {
        get { lock (_gate) return _waiting?.Monitor.Id; }
    }

    /// <summary>
    /// A wraparound-aware order. Value 2 against floor uint.MaxValue - 1 differs by 4 and counts as
    /// after, while 5 against 10 gives -5 and counts as before.
    /// </summary>
    internal static bool AtOrAfter(uint value, uint floor) => (int)(value - floor) >= 0;
}
