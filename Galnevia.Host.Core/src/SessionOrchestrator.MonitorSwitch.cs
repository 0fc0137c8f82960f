/*
 * Switches which physical monitor a session streams and then confirms that switch once frames
 * arrive. ReplaceMonitorAsync does the work in a fixed order: it checks desktop access, pauses the
 * stream, opens the new selection, falls back once to SelectionRollback, verifies the new
 * topology, remaps input, notifies the client, resumes the stream and arms a one-shot timer.
 * HandleMonitorReadyAsync and HandleMonitorReadyTimeoutAsync then match incoming events against
 * the session's AwaitingMonitorRequest and the current input epoch, and each one either confirms
 * the switch or rolls it back. Per-session state lives in SessionContext, while the input epoch
 * and the monitor hold are guarded by _inputGate, and every failed step ends the session through
 * TerminateAsync.
 */
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    /// <summary>
    /// Read under _inputGate so the value agrees with the epoch and hold fields, which are changed
    /// under the same gate.
    /// </summary>
    bool SelectionSuspended { get { using var _ = _inputGate.EnterScope(); return HeldForUnlock; } }

    /// <summary>
    /// Returns null when selection may proceed, otherwise the StepFailure to end with. Any earlier
    /// reported problem is checked first, then console presence, and the lock state is read only
    /// for sessions whose Who is not Allowed.
    /// </summary>
    StepFailure? CheckMonitorAccess(SessionContext session)
    {
        if (RequireNothingReported("select monitor") is StepFailure failure) return failure;
        if (!_lock.HasConsole()) return Fail("select monitor", StepResult.Failure("the session left the console"), plain: false);

        if (session.Who != VisibleWho.Allowed)
        {
            switch (ReadPcLock())
            {
                case PcLock.Unknown:
                    return Fail("select monitor", StepResult.Failure("the lock state could not be read"), plain: false);
                // A Locked reading while LastPc is still Unknown matches no case and falls through
                // to null, so nothing is recorded for it.
                case PcLock.Locked when session.LastPc != PcLock.Unknown:
                    NoteLocked(session, stamp: true);
                    break;
                // An Unlocked reading counts as an unlock only when no earlier state was known or
                // a lock has been seen since the last decision; otherwise it is ignored.
                case PcLock.Unlocked when session.LastPc == PcLock.Unknown || LockedSinceDecided(session):
                    OnSessionUnlocked();
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// Adopts the monitor the client selected. The desktop is checked before and after the switch; a capture
    /// that fails to start falls back to the remembered monitor, and any other failed step ends the session.
    /// </summary>
    async Task ReplaceMonitorAsync(SessionContext session, uint requestId, PhysicalMonitor chosen,
        MonitorSelectionStatus status)
    {
        var sessionId = session.Request.SessionId;
        // The mapping is computed up front but only trusted after the access check, and it is
        // reused below unless a rollback replaces it.
        var mapped = OpenMonitorSelection.Map(session.Request.Layout, chosen);
        if (CheckMonitorAccess(session) is { } blocked)
        {
            await TerminateAsync(blocked.Reason ?? EndReason.Error,
                blocked.Error ?? "the monitor could not be selected", false, false, false).ConfigureAwait(false);
            return;
        }
        // A rollback that cannot be mapped or is suspended has no further fallback, so it ends the
        // session. A fresh request is instead refused as Unavailable and its pending work is
        // dropped.
        if (!mapped.Succeeded || SelectionSuspended)
        {
            if (status == MonitorSelectionStatus.Restored)
            {
                await TerminateAsync(EndReason.Error, "the desktop changed before rollback",
                    false, false, false).ConfigureAwait(false);
                return;
            }
            await RefuseMonitorAsync(session,
                new SelectMonitorMessage(requestId, session.SelectionRevision, 0),
                MonitorSelectionStatus.Refused, release: true).ConfigureAwait(false);
            return;
        }

        // Pointer watching and video are shut before the pause. They are restarted only on the
        // success path further down, which is why every early return here ends the session
        // instead.
        StopPointerWatch();
        ShutVideo(sessionId);
        // A device that could not pause keeps its frames: resume cannot be promised afterwards.
        if (!await BestEffortAsync("pause stream for monitor", _options.StreamTimeout,
            _streams.PauseAsync).ConfigureAwait(false))
        {
            await TerminateAsync(EndReason.Error, "the old monitor stream did not pause",
                false, false, false).ConfigureAwait(false);
            return;
        }
        // The hold can arrive while the pause is awaited, so suspension is checked again before
        // the capture source is changed.
        if (SelectionSuspended)
        {
            await TerminateAsync(EndReason.Error, "the monitor switch was interrupted",
                false, false, false).ConfigureAwait(false);
            return;
        }
        var switched = await OpenSelectedAsync(session, mapped.Value.Offered, mapped.Value.Mapped).ConfigureAwait(false);
        // A capture that merely failed retreats to the remembered monitor.
        if (!switched.Succeeded && switched.Status != StepStatus.TimedOut
            && session.SelectionRollback is { } remembered)
        {
            session.SelectionRollback = null;
            var current = await FindPreviousAsync(remembered).ConfigureAwait(false);
            if (current is null || SelectionSuspended)
            {
                await TerminateAsync(EndReason.MonitorsChanged, MonitorsChangedDetail,
                    false, false, false).ConfigureAwait(false);
                return;
            }
            var remapped = OpenMonitorSelection.Map(session.Request.Layout, current);
            if (remapped.Succeeded)
            {
                chosen = current;
                status = MonitorSelectionStatus.Restored;
                switched = await OpenSelectedAsync(session, remapped.Value.Offered, remapped.Value.Mapped).ConfigureAwait(false);
            }
        }
        if (!switched.Succeeded)
        {
            await TerminateAsync(EndReason.Error,
                switched.Status == StepStatus.TimedOut
                    ? "the monitor capture timed out" : "the monitor capture could not be started",
                false, false, false).ConfigureAwait(false);
            return;
        }
        // The revision is read before the topology, so the value stored below never postdates the
        // topology it is paired with.
        var revision = Volatile.Read(ref _monitorRevision);
        var topology = await RunStepAsync(_options.TopologyTimeout,
            _physicalMonitors.ReadNowAsync, watchLate: false).ConfigureAwait(false);
        var fresh = topology.Value;
        // The switch is accepted only if the fresh topology still has a monitor with the first
        // display's source and the chosen device name and rotation, and the stream reports the
        // layout's primary monitor. This requires Displays to be non-empty here.
        if (!topology.Succeeded || fresh is null
            || !fresh.Any(m => SameSource(m, session.Displays[0])
                && m.DeviceName == chosen.DeviceName && m.Rotated == chosen.Rotated)
            || switched.Value.Monitor.Id != session.Layout.Primary.Id)
        {
            await TerminateAsync(EndReason.MonitorsChanged, MonitorsChangedDetail,
                false, false, false).ConfigureAwait(false);
            return;
        }

        session.MonitorRevisionAtRead = revision;
        // What the panel is actually set to.
        session.PcRates[(chosen.AdapterLuid, chosen.TargetId)] = chosen.RefreshHz;
        if (CheckMonitorAccess(session) is { } verified)
        {
            await TerminateAsync(verified.Reason ?? EndReason.Error,
                verified.Error ?? "the monitor could not be selected", false, false, false).ConfigureAwait(false);
            return;
        }
        // A coordinate the watcher reports from now sits on the presented panel, on the dimensions it was
        // sent at. The panel exists (streams fed), so the mapping is real.
        if (!await BestEffortAsync("configure selected monitor", _options.InputTimeout,
            ct => _injector.ConfigureAsync(session.Layout, session.Displays, ct)).ConfigureAwait(false))
        {
            await TerminateAsync(EndReason.Error, "the selected monitor input could not be mapped",
                false, false, false).ConfigureAwait(false);
            return;
        }
        // Each successful switch takes a new epoch from a counter that only grows: with
        // _nextInputEpoch at 4, the epoch becomes 5. Ready and timeout events carry the epoch they
        // were issued with, so any from an earlier switch no longer match and are ignored.
        lock (_inputGate)
        {
            _inputEpoch = ++_nextInputEpoch;
            _positionedInput = new PositionedPointerInput();
        }
        // Two changes can be reported on the way here (display plus cursor). Verify the desktop one final time
        // at the presented boundary, then the whole boundary is either accepted or rejected together.
        if (!SelectionSuspended && CheckMonitorAccess(session) is { } racedHere)
        {
            await TerminateAsync(EndReason.Error, "the desktop changed during monitor selection",
                false, false, false).ConfigureAwait(false);
            return;
        }
        StartPointerWatch();
        await PublishPhysicalMonitorsAsync(session, fresh, changed: true).ConfigureAwait(false);
        // Set before the client is notified, so a ready event that arrives right after the
        // notification still matches.
        session.AwaitingMonitorRequest = requestId;
        var selected = new MonitorSelectedMessage(requestId, status, SelectedSource(session),
            switched.Value.Monitor, switched.Value.FirstFrameId, InputEpoch);
        if (!await BestEffortAsync("notify selected monitor", _options.NotifyTimeout,
            ct => _client.NotifyMonitorSelectedAsync(sessionId, selected, ct)).ConfigureAwait(false))
        {
            await TerminateAsync(EndReason.Error, "the selected monitor could not be announced",
                false, false, false).ConfigureAwait(false);
            return;
        }
        OpenVideoUnlessHeld(sessionId);
        if (!await BestEffortAsync("resume selected monitor", _options.StreamTimeout,
            _streams.ResumeAsync).ConfigureAwait(false))
        {
            await TerminateAsync(EndReason.Error, "the selected monitor stream did not resume",
                false, false, false).ConfigureAwait(false);
            return;
        }
        // One-shot timer with period InfiniteTimeSpan. It replaces any earlier timer, and when it
        // fires it enqueues a timeout event carrying this session, request id and epoch.
        _monitorReadyTimer?.Dispose();
        _monitorReadyTimer = _time.CreateTimer(_ => Enqueue(new MonitorReadyTimeoutEvent(
            session, requestId, selected.InputEpoch)), null, _options.StreamStartTimeout, Timeout.InfiniteTimeSpan);
    }

    Task<StepResult<SwitchedStream>> OpenSelectedAsync(SessionContext session,
        MonitorLayout layout, IReadOnlyList<VirtualDisplay> displays)
    {
        // Layout and Displays are stored before the switch is attempted, so StreamRequest reads
        // them, and even a failed attempt leaves the session describing what was tried.
        Interlocked.Increment(ref _streamEpoch);
        session.Layout = layout;
        session.Displays = displays;
        return RunStepAsync(_options.StreamStartTimeout,
            ct => _streams.SwitchSourceAsync(StreamRequest(session), ct));
    }

    /// <summary>
    /// Open sessions ask for OpenRate.Of(Fps, Layout) rather than the requested Fps. Adaptive
    /// quality and hardware cursor are taken from their bits in Features.
    /// </summary>
    static StreamStartRequest StreamRequest(SessionContext session)
        => new(session.Request.SessionId, session.Request.Profile,
            session.Open ? OpenRate.Of(session.Request.Fps, session.Layout) : session.Request.Fps,
            session.Request.BitrateKbps, session.Layout, session.Displays, session.Request.Quality,
            (session.Request.Features & ClientFeatures.ResizableStreams) != 0, session.Request.Features,
            (session.Request.Features & ClientFeatures.ScaledStreams) != 0);

    /// <summary>
    /// Reads the topology now and returns the monitor with the same AdapterLuid and TargetId. It
    /// returns null if the read fails, yields nothing, or has no match.
    /// </summary>
    async Task<PhysicalMonitor?> FindPreviousAsync(PhysicalMonitor previous)
    {
        var topology = await RunStepAsync(_options.TopologyTimeout,
            _physicalMonitors.ReadNowAsync, watchLate: false).ConfigureAwait(false);
        return !topology.Succeeded ? null
            : topology.Value?.FirstOrDefault(m => m.AdapterLuid == previous.AdapterLuid && m.TargetId == previous.TargetId);
    }

    /// <summary>
    /// Confirms the restored or selected monitor once real frames reach the client.
    /// </summary>
    async Task HandleMonitorReadyAsync(MonitorReadyEvent ready)
    {
        // Ignores events for another session, another request, or an epoch replaced by a later
        // switch.
        var session = _session;
        if (session is null || session.Request.SessionId != ready.SessionId
            || session.AwaitingMonitorRequest != ready.Ready.RequestId || ready.Ready.InputEpoch != InputEpoch) return;
        if (CheckMonitorAccess(session) is { } failure)
        {
            await TerminateAsync(failure.Reason ?? EndReason.Error,
                failure.Error ?? "the desktop could not be verified", false, false, false).ConfigureAwait(false);
            return;
        }
        if (SelectionSuspended)
        {
            // A disconnect that arrived while the phone held the switch still wins: the session is over.
            if (!_disconnectPressed) Enqueue(ready);
            return;
        }
        // Pending state, the timer and the input hold are all cleared before the client is told,
        // so a failed notification still leaves nothing waiting.
        session.AwaitingMonitorRequest = 0;
        session.SelectionRollback = null;
        _monitorReadyTimer?.Dispose();
        _monitorReadyTimer = null;
        ReleaseMonitorHold(ready.Ready.RequestId);
        if (!await BestEffortAsync("confirm monitor ready", _options.NotifyTimeout,
            ct => _client.NotifyMonitorReadyAsync(ready.SessionId, ready.Ready, ct)).ConfigureAwait(false))
            await TerminateAsync(EndReason.Error, "the monitor confirmation could not be delivered",
                false, false, false).ConfigureAwait(false);
    }

    async Task HandleMonitorReadyTimeoutAsync(MonitorReadyTimeoutEvent expired)
    {
        // ReferenceEquals rejects a timer armed for an earlier session object, even one with the
        // same request id.
        if (!ReferenceEquals(_session, expired.Session) || expired.Session.AwaitingMonitorRequest != expired.RequestId
            || InputEpoch != expired.InputEpoch) return;
        // With no remembered monitor left, a second timeout ends the session. For example, the
        // first expiry clears SelectionRollback and re-runs the switch as RolledBack; if that
        // switch's own timer also expires, this branch terminates.
        if (expired.Session.SelectionRollback is not { } previous)
        {
            await TerminateAsync(EndReason.Error, "no frame of the restored monitor was presented",
                false, false, false).ConfigureAwait(false);
            return;
        }
        expired.Session.SelectionRollback = null;
        var current = await FindPreviousAsync(previous).ConfigureAwait(false);
        if (current is null)
        {
            await TerminateAsync(EndReason.MonitorsChanged, MonitorsChangedDetail, false, false, false)
                .ConfigureAwait(false);
            return;
        }
        await ReplaceMonitorAsync(expired.Session, expired.RequestId, current, MonitorSelectionStatus.Restored)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Releases the input hold only for the switch request that set it; a stale request id leaves
    /// the hold in place.
    /// </summary>
    void ReleaseMonitorHold(uint requestId)
    {
        lock (_inputGate)
        {
            if (_monitorSwitchRequest != requestId) return;
            _monitorInputHeld = false;
            _monitorSwitchRequest = 0;
        }
    }

    static readonly TimeSpan PanelReshowWindow = TimeSpan.FromMinutes(10);
    static readonly TimeSpan LockRereadInterval = TimeSpan.FromMilliseconds(200);
    static readonly TimeSpan KeptLoginWaitInterval = TimeSpan.FromMilliseconds(200);

    readonly record struct ConsoleComparison(WindowsAccountMatch Match,
        IReadOnlyList<ClientAccount>? Records, WindowsAccount Console);

    /// <summary>
    /// Describes why a step stopped; Reason and Error are optional, and callers fall back to
    /// defaults when they are null.
    /// </summary>
    record struct StepFailure(string Step, StepStatus Status, string? Error,
        bool IsLockStep = false, EndReason? Reason = null, bool Plain = false);

    /// <summary>
    /// Mutable per-session state. Times use -1 to mean none recorded, and LastPc starts as Unknown
    /// until a lock state is read.
    /// </summary>
    sealed class SessionContext
    {
        public SessionContext(RemoteSessionRequest request)
        {
            Request = request;
            Who = VisibleStart.WhoOf(request);
            LastPc = PcLock.Unknown;
            UnlockDecidedAt = -1;
            _unlockReportedAt = -1;
            // Maps (adapter LUID, target id) to the refresh rate in Hz, filled when a monitor is
            // selected.
            PcRates = new Dictionary<(long, uint), int>();
            SelectionMonitors = Array.Empty<PhysicalMonitor>();
            Layout = request.Layout;
            Displays = Array.Empty<VirtualDisplay>();
            TopologyLayout = request.Layout;
            TopologyDisplays = Array.Empty<VirtualDisplay>();
            Scales = Array.Empty<DisplayScale>();
            PanelReshowsAt = new List<long>();
        }

        long _unlockReportedAt;

        public RemoteSessionRequest Request { get; }
        public bool Open => Request.Mode == SessionMode.Open;
        public VisibleWho Who { get; }
        public bool LockedBefore { get; set; }
        public bool LockAtEnd { get; set; }
        public PcLock LastPc { get; set; }
        public long UnlockDecidedAt { get; set; }

        /// <summary>
        /// An unlock the phone has reported.
        /// </summary>
        public long UnlockReportedAt => Volatile.Read(ref _unlockReportedAt);

        /// <summary>
        /// Records the unlock unless one at least as recent is already on record.
        /// </summary>
        public void NoteUnlockReported(long at)
        {
            long seen;
            // Retries only while the stored time is older than at. With 100 stored and at = 150
            // the value becomes 150; with 200 stored nothing changes, and a racing newer write
            // ends the loop.
            do { seen = Volatile.Read(ref _unlockReportedAt); }
            while (seen < at && Interlocked.CompareExchange(ref _unlockReportedAt, at, seen) != seen && seen < at);
        }

        /// <summary>
        /// Takes back the unlock that produced an answer: only if no newer report has taken its place,
        /// so a decision clears what it read and leaves a second report standing.
        /// </summary>
        public void ForgetUnlockReported(long handled)
        {
            // Clears only a recorded report no newer than handled, and compares against the value
            // read so a concurrent newer report survives. With handled = 150, a stored 150 becomes
            // -1, while a stored 180 stays.
            var seen = Volatile.Read(ref _unlockReportedAt);
            if (seen >= 0 && seen <= handled)
                Interlocked.CompareExchange(ref _unlockReportedAt, -1, seen);
        }

        public bool NobodySignedIn { get; set; }
        public long? GuardWatchingSince { get; set; }
        public Dictionary<(long, uint), int> PcRates { get; }
        public long MonitorRevisionAtRead { get; set; }
        public IReadOnlyList<PhysicalMonitor> SelectionMonitors { get; set; }
        public uint SelectionRevision { get; set; }
        public uint AwaitingMonitorRequest { get; set; }
        public PhysicalMonitor? SelectionRollback { get; set; }
        public MonitorLayout Layout { get; set; }
        public IReadOnlyList<VirtualDisplay> Displays { get; set; }
        public MonitorLayout TopologyLayout { get; set; }
        public IReadOnlyList<VirtualDisplay> TopologyDisplays { get; set; }
        public VirtualDisplay? Placard { get; set; }
        public IReadOnlyList<DisplayScale> Scales { get; set; }
        public bool PlacardLit { get; set; }
        public bool PlacardAttempted { get; set; }
        public bool ClientToldEnded { get; set; }
        public bool DevicesStopped { get; set; }
        public DateTimeOffset? PanelSince { get; set; }
        public List<long> PanelReshowsAt { get; }
        public PointerYield? PointerYield { get; set; }
    }

    /// <summary>
    /// Base for the event records queued through Enqueue.
    /// </summary>
    abstract record Event;
}
