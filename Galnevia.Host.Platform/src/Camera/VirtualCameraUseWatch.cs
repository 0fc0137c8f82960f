/*
 * Turns the OS's system-wide reports of camera streaming into a settled answer to one question:
 * are processes other than this one streaming this host's own virtual camera, and which ones, by
 * process id? Each report goes through Handle, which keeps only streaming processes on interfaces
 * that _isOurs accepts, counts each process once, and then updates the published value under
 * _gate. A use is published at once, but a drop to none only arms the settle timer, and OnSettled
 * publishes it if no use returns first. A recheck timer restarts the listener while a use is
 * published, and a review timer replays the last report while another virtual camera streams. A
 * failed restart fails the watch for good, and Changed and Failed are always raised outside the
 * lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// Answers "is any other process consuming the virtual camera right now?" by listening to
/// Windows itself (via <see cref="CameraActivityMonitor"/>), so nothing has to track its callers.
///
/// <para>
/// <b>What this tells you — and what it does not.</b> It is an <i>activity</i> signal: the OS
/// saying a camera has started or stopped being streamed, and by which process. It is <b>not</b>
/// "a new app opened the camera" — an app that opens a camera and never reads a frame is not
/// using it, and it is not treated as "in use".
/// </para>
///
/// <para>
/// The OS is <b>system-wide</b>, so its report covers every camera. This watch counts only the
/// streaming of this host's own virtual camera, and never by this process itself.
/// </para>
///
/// <para>
/// <b>An interface is not a device.</b> One device can be reached through several interface
/// paths, so interfaces are compared on <see cref="OwnCameras.DeviceOf"/>, and this host's own
/// cameras are found through <see cref="VirtualCameraCleanup"/>'s scan.
/// </para>
///
/// <para>
/// One process can be streaming by several paths on the same device. It is one client, and it
/// is reported once, by its process id.
/// </para>
///
/// <para>
/// <b>Settling.</b> A use is published as soon as it is reported. A drop to no use is published
/// only once it has lasted <see cref="VirtualCameraUseWatchOptions.Settle"/>, so a brief dip to
/// zero between two use periods is not a flicker of "the camera was let go".
/// </para>
/// </summary>
public sealed class VirtualCameraUseWatch : IDisposable
{
    /// <summary>How the OS listener starts — kept, because <see cref="Recheck"/> starts it again.</summary>
    private readonly MonitorStarter _startMonitor;

    /// <summary>Whether an interface is THIS host's own virtual camera.</summary>
    private readonly Func<string, bool> _isOurs;

    /// <summary>The own process: <see cref="CameraActivityMonitor"/> attributes an activity by
    /// process id, not by interface, and this process's own streaming is not somebody else's.</summary>
    private readonly uint _ownProcessId;

    /// <summary>
    /// Supplies Settle, Recheck, Review and Log; defaults are filled in by TryStart when the caller
    /// passes null.
    /// </summary>
    private readonly VirtualCameraUseWatchOptions _options;
    /// <summary>
    /// A one-shot timer toward "no use": Handle arms it when a published use meets an empty report,
    /// and a new use or Fail disarms it.
    /// </summary>
    private readonly ITimer _settleTimer;
    /// <summary>
    /// Null when Recheck is zero or negative, which turns listener restarts off; otherwise periodic
    /// while a use is published.
    /// </summary>
    private readonly ITimer? _recheckTimer;
    /// <summary>
    /// Null when Review is zero or negative; otherwise a one-shot that each fresh report re-arms or
    /// stops.
    /// </summary>
    private readonly ITimer? _reviewTimer;

    /// <summary>The OS's own activity listener.</summary>
    private IDisposable? _monitor;

    /// <summary>
    /// Guards _published, _latest, _settling, _failed, _disposed and _lastReport; events are never
    /// raised while it is held.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Taken around anything that SWAPS <see cref="_monitor"/> or <see cref="_owned"/>. Dispose
    /// sets its flag under <see cref="_gate"/> and only then waits here, so a restart that is
    /// already inside a swap finishes first, while one that takes the lock afterwards finds the
    /// watch disposed and disposes what it started.
    /// </summary>
    private readonly object _restartGate = new();

    /// <summary>
    /// The DirectShow listener a TryStartDirectShow watch owns besides its subscription in
    /// _monitor, so Dispose releases both.
    /// </summary>
    private IDisposable? _owned;

    /// <summary>
    /// Set only by Fail and never cleared; afterwards Handle, OnReview and Recheck return without
    /// acting.
    /// </summary>
    private bool _failed;
    private bool _disposed;

    private VirtualCameraUse _published = VirtualCameraUse.None;
    /// <summary>
    /// The deduplicated process ids of the most recent report judged, published or not; OnSettled
    /// clears the use only if this is still empty when the window ends.
    /// </summary>
    private uint[] _latest = [];
    /// <summary>
    /// True while the settle timer runs toward "no use", so further empty reports do not push the
    /// deadline back: it stays measured from the first empty report.
    /// </summary>
    private bool _settling;

    /// <summary>
    /// The last report handed in, kept for the review, which resolves the same report again.
    /// </summary>
    private IReadOnlyList<CameraActivityDevice>? _lastReport;

    /// <param name="startMonitor">Starts the OS listener.</param>
    /// <param name="isOurs">Whether an interface is THIS host's own virtual camera.</param>
    /// <param name="ownProcessId">The host's own process id.</param>
    /// <param name="options">The watch's controls.</param>
    private VirtualCameraUseWatch(
        MonitorStarter startMonitor,
        Func<string, bool> isOurs,
        uint ownProcessId,
        VirtualCameraUseWatchOptions options)
    {
        _startMonitor = startMonitor;
        _isOurs = isOurs;
        _ownProcessId = ownProcessId;
        _options = options;

        // A test can pass its own TimeProvider here so that the timers fire only when it advances
        // time.
        var clock = options.Clock ?? TimeProvider.System;
        // Every timer is created disarmed (infinite due time), so nothing fires until Handle or a
        // use arms it.
        _settleTimer = clock.CreateTimer(_ => OnSettled(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _recheckTimer = options.Recheck > TimeSpan.Zero
            ? clock.CreateTimer(_ => Recheck(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan)
            : null;
        _reviewTimer = options.Review > TimeSpan.Zero
            ? clock.CreateTimer(_ => OnReview(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan)
            : null;
    }

    /// <summary>
    /// How the OS listener is started.
    /// </summary>
    internal delegate IDisposable? MonitorStarter(Action<IReadOnlyList<CameraActivityDevice>> onReport, out int hresult, out string? detail);

    /// <summary>
    /// Raised when the settled value changes — once per change, not per report. Never raised
    /// while the watch's lock is held.
    /// </summary>
    public event Action<VirtualCameraUse>? Changed;

    /// <summary>
    /// Raised once, if the watch can no longer be trusted — the OS listener could not be started
    /// again. Carries the detail it was handed.
    /// </summary>
    public event Action<string>? Failed;

    /// <summary>What is known now — settled, so never the in-between of a change.</summary>
    public VirtualCameraUse Current
    {
        get
        {
            lock (_gate) return _published;
        }
    }

    /// <summary>
    /// Begins watching. Returns <c>null</c> and fills <paramref name="hresult"/> when the OS will
    /// not start its activity monitor. A failure to start must not kill the capture: the caller
    /// is expected to carry on degraded and to surface the failure.
    /// </summary>
    /// <param name="options">The watch's controls. <c>null</c> takes the defaults.</param>
    /// <param name="hresult">The HRESULT from the failing step; 0 on success.</param>
    /// <param name="detail">What failed and how; null on success.</param>
    public static VirtualCameraUseWatch? TryStart(VirtualCameraUseWatchOptions? options, out int hresult, out string? detail)
        => TryStart(Monitor, new OwnCameras().Contains, (uint)Environment.ProcessId, options, out hresult, out detail);

    /// <summary>
    /// Adapts CameraActivityMonitor.TryStart to the MonitorStarter shape, so the public path and
    /// tests share one TryStart.
    /// </summary>
    private static IDisposable? Monitor(Action<IReadOnlyList<CameraActivityDevice>> onReport, out int hresult, out string? detail)
        => CameraActivityMonitor.TryStart(onReport, out hresult, out detail);

    /// <param name="startMonitor">How the listener starts, so tests ride a pump they drive.</param>
    /// <param name="isOurs">Which interfaces are this host's own device.</param>
    /// <param name="ownProcessId">The host's own process id.</param>
    /// <param name="options">The watch's controls, or <c>null</c> for the defaults.</param>
    /// <param name="hresult">Why the listener would not start.</param>
    /// <param name="detail">What, in words.</param>
    internal static VirtualCameraUseWatch? TryStart(MonitorStarter startMonitor, Func<string, bool> isOurs,
        uint ownProcessId, VirtualCameraUseWatchOptions? options, out int hresult, out string? detail)
    {
        ArgumentNullException.ThrowIfNull(startMonitor);
        ArgumentNullException.ThrowIfNull(isOurs);

        // The watch exists before its listener so that OnReport can be handed to the starter; a
        // report arriving before _monitor is stored is still handled, because Handle never touches
        // _monitor.
        var watch = new VirtualCameraUseWatch(startMonitor, isOurs, ownProcessId, options ?? new VirtualCameraUseWatchOptions());

        IDisposable? monitor;
        try
        {
            monitor = startMonitor(watch.OnReport, out hresult, out detail);
        }
        catch (Exception e)
        {
            // Defensive: a surprise thrown out of the OS's listener setup must not kill the
            // capture — the caller promises to carry on degraded — nor be swallowed without a
            // word.
            monitor = null;
            // The exception's HRESULT and type and message stand in for the starter's own outputs,
            // so the caller sees the same shape of failure either way.
            hresult = e.HResult;
            detail = $"{e.GetType().Name}: {e.Message}";
        }

        if (monitor == null)
        {
            // Releases the timers the constructor created; the caller gets null with the starter's
            // hresult and detail.
            watch.Dispose();
            return null;
        }

        // Stored under the restart gate like every other swap, so Recheck and Dispose see it
        // consistently.
        lock (watch._restartGate)
        {
            watch._monitor = monitor;
        }

        return watch;
    }

    /// <summary>
    /// Watches DirectShow activity instead of the Windows capture listener — the same report, handed
    /// to the same settling.
    /// </summary>
    /// <param name="options">The watch's controls. <c>null</c> takes the defaults.</param>
    /// <param name="listenerOptions">The listener's own. <c>null</c> takes the defaults.</param>
    /// <param name="hresult"><see cref="DirectShowUseListener.TryStart"/>'s.</param>
    /// <param name="detail"><see cref="DirectShowUseListener.TryStart"/>'s.</param>
    /// <returns>The watch, or <c>null</c> when the listener or the watch could not be started.</returns>
    public static VirtualCameraUseWatch? TryStartDirectShow(VirtualCameraUseWatchOptions? options, DirectShowUseListenerOptions? listenerOptions,
        out int hresult, out string? detail)
        => TryStartDirectShow(options, listenerOptions, (uint)Environment.ProcessId, out hresult, out detail);

    /// <param name="options">The watch's controls, or <c>null</c> for the defaults.</param>
    /// <param name="listenerOptions">The listener's own, or <c>null</c> for the defaults.</param>
    /// <param name="ownProcessId">The host's own process id.</param>
    /// <param name="hresult">Why the listener or the watch would not start.</param>
    /// <param name="detail">What, in words.</param>
    internal static VirtualCameraUseWatch? TryStartDirectShow(VirtualCameraUseWatchOptions? options, DirectShowUseListenerOptions? listenerOptions,
        uint ownProcessId, out int hresult, out string? detail)
    {
        // Without listener options of its own, the listener writes to the watch's Log sink.
        var listened = DirectShowUseListener.TryStart(listenerOptions ?? new DirectShowUseListenerOptions { Log = options?.Log }, out hresult, out detail);
        if (listened == null)
            return null;

        // The listener's Subscribe serves as the starter, so a Recheck re-subscribes to this same
        // listener rather than opening another; hresult and detail are now the watch's,
        // overwriting the listener's.
        var watch = TryStart(listened.Subscribe, DirectShowUseListener.IsOurs, ownProcessId, options, out hresult, out detail);
        if (watch == null)
        {
            // No watch took ownership, so the listener is released here.
            listened.Dispose();
            return null;
        }

        lock (watch._restartGate)
        {
            // Under the restart gate, like the listener it pairs with: Dispose releases both
            // under that gate.
            watch._owned = listened;
        }

        return watch;
    }

    /// <summary>
    /// Whether an OS listener of camera activity can be started at all.
    /// </summary>
    public static bool IsAvailable() => CameraActivityMonitor.IsAvailable();

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns here; setting the flag under _gate makes every handler and
            // timer callback that takes _gate afterwards return early.
            if (_disposed) return;
            _disposed = true;
        }

        // The timers are disposed before the listener: a timer that had not fired must never
        // fire against a watch that no longer has one. The listener is disposed under the
        // RESTART lock, so a restart already under way is finished before it is stopped here.
        _settleTimer.Dispose();
        _recheckTimer?.Dispose();
        _reviewTimer?.Dispose();

        // Waits out any Recheck already inside a swap; a Recheck entering later sees _disposed
        // through IsDisposed and disposes the listener it started.
        lock (_restartGate)
        {
            _monitor?.Dispose();
            _monitor = null;
            _owned?.Dispose();
            _owned = null;
        }
    }

    private void OnReport(IReadOnlyList<CameraActivityDevice> devices)
        => Handle(devices, again: false);

    /// <summary>Resolves the last report again: a review pass, after the review timer fires.</summary>
    private void OnReview()
    {
        IReadOnlyList<CameraActivityDevice>? last;
        lock (_gate)
        {
            if (_disposed || _failed)
                return;
            // Only the reference is read under the lock; the report is judged again outside it,
            // like a fresh one.
            last = _lastReport;
        }

        // Null until the first report has arrived, and then there is nothing to review.
        if (last != null)
            Handle(last, again: true);
    }

    /// <summary>Judges a report: this host's own activity, and anything else's.</summary>
    /// <param name="devices">The OS's own report, unresolved.</param>
    /// <param name="again">
    /// Whether this is a resolution of a report already in hand: a review. Then the report is
    /// promoted only if nothing arrived while it was being resolved.
    /// </param>
    private void Handle(IReadOnlyList<CameraActivityDevice> devices, bool again)
    {
        // "Somebody ELSE is consuming" is decided on this host's own devices only: every
        // streaming process there but this one, each counted once however many paths it
        // streams by. Streaming on a virtual camera that is not ours decides nothing, but
        // keeps the review armed.
        var others = new List<uint>();
        // Set when a process streams a virtual camera that is not this host's; it decides nothing
        // but keeps the review armed.
        var otherInUse = false;
        foreach (CameraActivityDevice device in devices)
        {
            // Asked once per device; with OwnCameras this can trigger a rate-limited rescan for an
            // unknown virtual-camera interface.
            bool ours = _isOurs(device.SymbolicLink);
            foreach (CameraActivityProcess process in device.Processes)
            {
                // A process that has the camera open without streaming, or this host's own
                // process, is not a consumer.
                if (!process.Streaming
                    || process.ProcessId == _ownProcessId)
                {
                    continue;
                }

                if (!ours)
                {
                    if (OwnCameras.IsVirtualCamera(device.SymbolicLink))
                        otherInUse = true;
                    continue;
                }

                // Deduplicates across paths and devices: process 42 streaming by two interface
                // paths of this host's camera yields one entry, 42.
                if (!others.Contains(process.ProcessId))
                    others.Add(process.ProcessId);
            }
        }

        VirtualCameraUse use;
        VirtualCameraUse? notify = null;
        // Built before taking the lock, so the lock covers only the state changes.
        var toPublish = others.ToArray();
        lock (_gate)
        {
            if (_disposed || _failed)
                return;

            if (again)
            {
                // A new report arrived while this one was being resolved: it is the news now.
                if (!ReferenceEquals(_lastReport, devices))
                    return;
            }
            else
            {
                _lastReport = devices;
                // The review runs while another virtual camera is being streamed, and is stopped
                // otherwise.
                if (_reviewTimer != null)
                    _reviewTimer.Change(otherInUse ? _options.Review : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            // Updated even on a review pass, so OnSettled judges the latest resolution.
            _latest = toPublish;
            if (_latest.Length != 0)
            {
                // Somebody is using it: whatever was pending toward "not" is over.
                _settling = false;
                _settleTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

                use = new VirtualCameraUse(true, _latest);
                // An unchanged value returns here, which keeps Changed to one raise per change and
                // not one per report.
                if (use.Equals(_published))
                    return;

                // Only the move from none to a use starts the recheck; a change in the list of
                // users while in use leaves its period running.
                bool wasUnused = !_published.InUse;
                _published = use;
                // Only the coming of a user starts the recheck.
                if (wasUnused)
                    _recheckTimer?.Change(_options.Recheck, _options.Recheck);

                notify = _published;
            }
            else if (_published.InUse && !_settling)
            {
                // Apparent no-use is not believed until it survives the settle window; a use
                // reported inside the window cancels it.
                _settling = true;
                // Example: with Settle at 2 s, an empty report at t=0 arms the timer; a use
                // reported at t=1 disarms it, and otherwise OnSettled publishes None at t=2.
                _settleTimer.Change(_options.Settle, Timeout.InfiniteTimeSpan);
            }
        }

        if (notify != null)
            Raise(notify);
    }

    private void OnSettled()
    {
        VirtualCameraUse? notify = null;
        lock (_gate)
        {
            // A timer callback that raced a cancellation finds _settling false and does nothing.
            if (_disposed || !_settling)
                return;

            _settling = false;
            // The empty check guards against a use that returned just as the timer fired.
            if (_latest.Length == 0 && _published.InUse)
            {
                _published = VirtualCameraUse.None;
                notify = _published;

                // Nothing left to recheck once nobody is using the camera.
                _recheckTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        if (notify != null)
            Raise(notify);
    }

    /// <summary>Starts the OS listener again while a use is believed; a restart that fails fails the watch.</summary>
    private void Recheck()
    {
        lock (_gate)
        {
            // Restarts happen only while a use is believed; a listener that goes quiet during a
            // use would otherwise hold "in use" forever.
            if (_disposed || _failed || !_published.InUse) return;
        }

        string? failure = null;

        lock (_restartGate)
        {
            // Null before TryStart has stored the first listener or after Dispose released it;
            // neither is a case for a restart.
            if (_monitor == null)
                return;

            IDisposable? restarted;
            int hresult;
            string? restartDetail;
            try
            {
                // The new listener reports into the same OnReport, so its reports meet the same
                // settling state.
                restarted = _startMonitor(OnReport, out hresult, out restartDetail);
            }
            catch (Exception e)
            {
                // Defensive, after the fact: an exception must not abort the session or go
                // unannounced. Logged and reported through Failed.
                restarted = null;
                hresult = e.HResult;
                restartDetail = $"{e.GetType().Name}: {e.Message}";
            }

            if (restarted == null)
                failure = $"{restartDetail} (0x{hresult:X8})";

            if (restarted != null)
            {
                var replaced = _monitor;
                // Dispose sets _disposed before waiting on _restartGate, so a true answer here
                // means Dispose is waiting and will release the current _monitor, and the new
                // listener must be released here.
                if (replaced != null && !IsDisposed())
                {
                    // The new listener is installed before the old one is disposed, so there is no
                    // moment without one.
                    _monitor = restarted;
                    replaced.Dispose();
                }
                else
                {
                    restarted.Dispose();
                }
            }
        }

        // Called after the restart gate is released, since Fail raises events.
        if (failure != null)
            Fail(failure);
    }

    /// <summary>Whether <see cref="Dispose"/> has run — asked by the restart, under the restart gate.</summary>
    private bool IsDisposed()
    {
        lock (_gate)
        {
            return _disposed;
        }
    }

    private void Fail(string detail)
    {
        VirtualCameraUse? notify = null;
        lock (_gate)
        {
            if (_disposed || _failed)
                return;

            // From here on the watch reports nothing; all timers stop and the pending state is
            // cleared.
            _failed = true;
            _settling = false;
            _latest = [];
            _settleTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _recheckTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _reviewTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            // A believed use is withdrawn, because nothing will ever settle it back to none.
            if (_published.InUse)
            {
                _published = VirtualCameraUse.None;
                notify = _published;
            }
        }

        try
        {
            _options.Log?.Invoke("camera use: Windows no longer reports it: " + detail);
        }
        catch
        {
            // A bad sink is not a reason to go quiet about the OS.
        }

        // Subscribers see the use withdrawn before they hear that the watch failed.
        if (notify != null)
            Raise(notify);

        try
        {
            Failed?.Invoke(detail);
        }
        catch
        {
            // A subscriber's fault must not escape into the OS's thread.
        }
    }

    private void Raise(VirtualCameraUse use)
    {
        try
        {
            Changed?.Invoke(use);
        }
        catch
        {
            // A subscriber's fault must not escape into the OS's thread.
        }
    }

    /// <summary>Remembers which of the OS's interfaces are THIS host's own.</summary>
    /// <remarks>
    /// The virtual cameras found by the scan are the things the watch counts. It remembers them,
    /// and asks again — rate limited — only when it sees a virtual-camera interface it has not
    /// heard of, which is how a virtual camera that appeared after the watch began is learned about.
    /// </remarks>
    internal sealed class OwnCameras
    {
        /// <summary>
        /// Matched anywhere in an interface path, ignoring case.
        /// </summary>
        private const string VirtualCameraMark = "#VCAMDEVAPI#";

        /// <summary>
        /// The shortest gap between two scans prompted by unknown interfaces.
        /// </summary>
        private static readonly TimeSpan MinRescan = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Lists the interface paths of this host's virtual cameras. They are remembered by
        /// device (<see cref="DeviceOf"/>), so every interface of the same device matches.
        /// </summary>
        private readonly Func<IReadOnlyList<string>> _listInterfaces;

        /// <summary>
        /// The clock the rate limit is measured against, so a test can substitute its own.
        /// </summary>
        private readonly TimeProvider _clock;

        private readonly object _gate = new();
        /// <summary>
        /// Device prefixes from DeviceOf, compared ignoring case; replaced as a whole by each
        /// successful scan.
        /// </summary>
        private HashSet<string> _devices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A TimeProvider timestamp of the last scan, measured with GetElapsedTime.
        /// </summary>
        private long _scannedAt;

        /// <summary>
        /// Whether a scan has been made at all: the first unknown interface is scanned for
        /// whatever the rate limit says.
        /// </summary>
        private bool _scanned;

        /// <summary>
        /// Lists the scan's interface paths, leaving out only nodes whose Present is false; a node
        /// whose presence is unknown is kept.
        /// </summary>
        public OwnCameras()
            : this(() => [.. VirtualCameraCleanup.Scan().Nodes.Where(node => node.Present != false).Select(node => node.InterfacePath)], TimeProvider.System)
        {
        }

        internal OwnCameras(Func<IReadOnlyList<string>> listInterfaces, TimeProvider clock)
        {
            _listInterfaces = listInterfaces;
            _clock = clock;
        }

        /// <summary>
        /// Whether an interface is a virtual camera of any kind — not specifically this
        /// application's own. Shared with the watch's report handling so the two cannot disagree
        /// about what counts as a virtual camera.
        /// </summary>
        internal static bool IsVirtualCamera(string symbolicLink)
            => !string.IsNullOrEmpty(symbolicLink)
                && symbolicLink.Contains(VirtualCameraMark, StringComparison.OrdinalIgnoreCase);

        public bool Contains(string symbolicLink)
        {
            // An interface that is not a virtual camera at all never costs a scan.
            if (!IsVirtualCamera(symbolicLink))
                return false;

            string device = DeviceOf(symbolicLink);
            lock (_gate)
            {
                if (_devices.Contains(device))
                    return true;

                // Example: an unknown interface at t=0 scans; another at t=0.5 s answers false
                // without scanning; one at t=1.2 s scans again.
                if (_scanned && _clock.GetElapsedTime(_scannedAt) < MinRescan)
                    return false;

                try
                {
                    // When the scan throws, the previous set stays in place.
                    _devices = new HashSet<string>(_listInterfaces().Select(DeviceOf), StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                }

                // Recorded even when the scan fails, and recorded after it: a scan that fails
                // must rate-limit too, or every report holding an unknown interface would
                // grind a failing enumeration.
                _scanned = true;
                _scannedAt = _clock.GetTimestamp();
                return _devices.Contains(device);
            }
        }

        /// <summary>
        /// Truncates an interface path at its first class-guid brace, which leaves the device
        /// the interface belongs to.
        /// </summary>
        internal static string DeviceOf(string interfacePath)
        {
            // Example: "a#b#c#{d}\e" becomes "a#b#c"; a path without "#{" is returned whole.
            int cut = interfacePath.IndexOf("#{", StringComparison.Ordinal);
            return cut >= 0 ? interfacePath[..cut] : interfacePath;
        }
    }
}
