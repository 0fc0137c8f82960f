/*
 * Carries out the streamer's display switches (physical, virtual per the client's layout, placard
 * and per-monitor scale) as DedicatedThread steps, with every change to the topology made under
 * one lock. Each switch bumps a request counter and stops the current watcher before switching. A
 * verified virtual switch, and any placard switch, then starts a background watcher tied to that
 * request number, so a stale switch cannot install its watcher over a newer one. The watcher polls
 * targets and clone groups. On the first physical monitor it finds showing the desktop, it locks
 * the workstation and reports the stream as failed through the event sink. Window and icon
 * shepherds remember positions before a switch and place them after it, and their failures are
 * only logged.
 */
using System.ComponentModel;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Streamer.Platform;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The streamer's view of the display topology. It reads the paths, switches the station between
/// its physical monitor, the virtual monitors of the client's layout and the placard, checks that
/// each switch was verified, and watches for a physical monitor coming on during the session.
///
/// Each step runs through <see cref="DedicatedThread"/>, and the switches are serialised on one lock.
/// </summary>
internal sealed class DisplayTopologyAdapter : IDisplayTopology
{
    /// <summary>How often the streamer asks whether a physical monitor came on during the session.</summary>
    public static readonly TimeSpan DefaultWatchInterval = TimeSpan.FromMilliseconds(100);

    private readonly DisplayTopology _topology;
    private readonly ILogger _logger;
    private readonly ISessionEventSink? _events;
    /// <summary>
    /// Called once when the watcher finds a physical monitor on; its result becomes "locked" or
    /// "NOT locked" in the log.
    /// </summary>
    private readonly Func<bool> _lockWorkstation;
    private readonly Func<IReadOnlyList<DisplayTarget>> _queryTargets;
    /// <summary>
    /// Clone groups keyed by adapter LUID and target id. The watcher uses them to count a target as
    /// on even when it is not active itself, and it needs them before acting while a placard is
    /// shown.
    /// </summary>
    private readonly Func<Dictionary<(long AdapterLuid, uint TargetId), AwarePath>> _queryCloneGroups;
    private readonly TimeSpan _watchInterval;
    private readonly WindowShepherd? _shepherd;
    private readonly IconShepherd? _icons;
    /// <summary>
    /// Serialises every call that records or changes the topology, and the scale changes too, so
    /// two switches never interleave.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Guards _watchStop. _requests is changed with Interlocked outside this lock and read inside
    /// it.
    /// </summary>
    private readonly object _watchGate = new();
    /// <summary>
    /// The stop signal of the current watcher, or null when none is current. Setting it ends that
    /// watcher's wait, and the watcher clears it itself when it reports.
    /// </summary>
    private ManualResetEventSlim? _watchStop;
    /// <summary>
    /// Number of the latest switch request; StartWatch only installs a watcher for the request that
    /// is still the latest.
    /// </summary>
    private int _requests;

    /// <param name="events">
    /// Where a physical monitor coming on during a session is reported. Nothing is watched or
    /// reported when this is null.
    /// </param>
    /// <param name="lockWorkstation">
    /// Locks the host's workstation when a physical monitor comes on during a session, and says
    /// whether it did. Null locks nothing.
    /// </param>
    /// <param name="queryTargets">Where the topology is read from while the watcher runs.</param>
    /// <param name="watchInterval">How often the watcher reads the topology.</param>
    /// <param name="shepherd">
    /// Where the windows on the desktop are remembered before a switch and placed after it. Null
    /// moves nothing.
    /// </param>
    public DisplayTopologyAdapter(DisplayTopology topology, ILogger logger, ISessionEventSink? events = null,
        Func<bool>? lockWorkstation = null,
        Func<IReadOnlyList<DisplayTarget>>? queryTargets = null, TimeSpan? watchInterval = null,
        WindowShepherd? shepherd = null,
        Func<Dictionary<(long AdapterLuid, uint TargetId), AwarePath>>? queryCloneGroups = null,
        IconShepherd? icons = null)
    {
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _events = events;
        // Without a lock delegate, the watcher logs the workstation as locked.
        _lockWorkstation = lockWorkstation ?? (() => true);
        _queryTargets = queryTargets ?? (() => DisplayConfig.Query(false).Targets);
        _queryCloneGroups = queryCloneGroups ?? DisplayConfig.QueryCloneGroups;
        _watchInterval = watchInterval ?? DefaultWatchInterval;
        _shepherd = shepherd;
        _icons = icons;
    }

    /// <summary>
    /// Reads without taking _gate, so it can run while a switch is in progress.
    /// </summary>
    public ValueTask<StepResult<IReadOnlyList<DisplayPath>>> QueryAsync(CancellationToken cancellationToken) =>
        DedicatedThread.RunStep("query displays", () =>
            StepResult.From<IReadOnlyList<DisplayPath>>(ToPaths(_topology.Read().Targets)), cancellationToken);

    /// <summary>
    /// Remembers which physical monitor is on before the session, without changing the topology.
    /// </summary>
    public ValueTask<StepResult> RecordPhysicalAsync(CancellationToken cancellationToken) =>
        DedicatedThread.RunStep("topology record", () =>
        {
            bool on;
            // RecordPhysical returns false when no physical monitor is on. The step still
            // succeeds, and the fallback is only noted in the log.
            lock (_gate) { on = _topology.RecordPhysical(); }
            if (!on)
            {
                _logger.LogInformation(
                    "Topology: no physical monitor is on before the session; the one on at \"virtual only\" is recorded instead");
            }

            return StepResult.Success;
        }, cancellationToken);

    /// <summary>
    /// Turns the station onto the virtual monitors of the client's layout alone. The desktop's
    /// windows and icons are remembered before the switch and placed clear of the placard after it,
    /// and then a physical monitor coming on is watched for.
    /// </summary>
    public ValueTask<StepResult> ApplyVirtualOnlyAsync(MonitorLayout layout, IReadOnlyList<VirtualDisplay> displays,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(displays);

        // The layout is mapped before the step is queued, so a mapping exception comes out of this
        // call rather than as a step failure.
        var entries = LayoutMapping.ToTopologyEntries(layout, displays);
        return DedicatedThread.RunStep("topology virtual", () =>
        {
            // Before the switch, so the watcher of an earlier switch does not see this one.
            int request = Interlocked.Increment(ref _requests);
            StopWatch();
            TopologyChange change;
            lock (_gate)
            {
                // Before the switch, while the windows are still where the user left them.
                Shepherd(s => s.RememberBeforeSwitch());
                Icons(s => s.RememberBeforeSwitch());
                // Runs inside the lock, so a concurrent placard, physical or scale step waits
                // until this switch ends.
                change = _topology.ApplyVirtualOnly(entries, default, cancellationToken);
            }

            Log("virtual only", change);
            if (!change.Verified)
            {
                // On failure the windows stay remembered but are not placed, and no watcher is
                // started for this request.
                return StepResult.Failure(change.Problem ?? "the topology was not applied");
            }

            // Avoid is set before PlaceAfterSwitch so placement keeps clear of the placard
            // monitor's rectangle; it is null when the layout has no placard monitor. These calls
            // run outside _gate.
            Shepherd(s => s.Avoid = PlacardRect(layout));
            Shepherd(s => s.PlaceAfterSwitch());
            Icons(s => s.Avoid = PlacardRect(layout));
            Icons(s => s.PlaceAfterSwitch());
            // Passing null means that, with only virtual monitors on, any physical monitor coming
            // on counts. The request number lets StartWatch drop this watcher if a later switch
            // has begun meanwhile.
            StartWatch(request, null);
            return StepResult.Success;
        }, cancellationToken);
    }

    /// <summary>
    /// Lights the placard's target, then watches for a physical monitor coming on, leaving the
    /// placard's own target out of it.
    /// </summary>
    public ValueTask<StepResult> ApplyPlacardAsync(VirtualDisplay placard, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(placard);
        return DedicatedThread.RunStep("topology placard", () =>
        {
            // Before the switch, so the watcher of an earlier switch does not see this one.
            int request = Interlocked.Increment(ref _requests);
            StopWatch();
            TopologyChange change;
            // The placard's adapter LUID and target id select the output that is lit.
            lock (_gate) { change = _topology.ApplyPlacard(placard.AdapterLuid, placard.TargetId, cancellationToken); }
            Log("placard", change);
            if (!change.Verified)
            {
                // The placard failed, so any physical monitor coming on now counts.
                StartWatch(request, null);
                return StepResult.Failure(change.Problem ?? "the outputs were not lit with the placard");
            }

            // With a placard given, the watcher also skips every reading for which the clone
            // groups could not be read.
            StartWatch(request, (placard.AdapterLuid, placard.TargetId));

            return StepResult.Success;
        }, cancellationToken);
    }

    /// <summary>
    /// Sets the Windows per-monitor scale of each streamed monitor to the nearest step of the asked
    /// percentage, no higher than Windows offers, and checks it by reading it back.
    /// </summary>
    public ValueTask<StepResult> ApplyScaleAsync(IReadOnlyList<DisplayScale> scales,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scales);
        return DedicatedThread.RunStep("topology scale", () =>
        {
            // Under the switches' lock, attached to the input desktop.
            lock (_gate)
            {
                // RunAttached runs ApplyScales attached to the input desktop and passes its
                // StepResult back. Holding the lock keeps a switch from changing the paths while
                // scales are read and set.
                return Galnevia.Host.Platform.Sessions.InputDesktop.RunAttached(_ => ApplyScales(scales));
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Tries every display even after one of them fails. A display counts as set when it is already
    /// at the target value or when a read-back matches the value written.
    /// </summary>
    private StepResult ApplyScales(IReadOnlyList<DisplayScale> scales)
    {
        int set = 0;
        string? failure = null;
        foreach (DisplayScale wanted in scales)
        {
            var display = wanted.Display;
            // Names the monitor for the logs by its device name, or by its target id when the
            // device name is empty.
            string name = $"monitor {display.MonitorId} ({(display.DeviceName.Length > 0 ? display.DeviceName : $"target {display.TargetId}")})";
            DisplayScaleInfo info;
            int value;
            try
            {
                info = DisplayConfig.GetScale(display.AdapterLuid, display.TargetId);
            }
            catch (Exception ex)
            {
                failure = $"{name}: the scale could not be read: {ex.Message}";
                _logger.LogWarning("Topology scale not applied: {Problem}", failure);
                continue;
            }

            // Rounds the asked percent with NearestStep, then caps it at the maximum Windows
            // reports. For example, if NearestStep gives 175 and Maximum is 150, then 150 is used.
            value = Math.Min(DisplayConfig.NearestStep(wanted.Percent), info.Maximum);
            // A display already at the target value counts as set without any write.
            if (info.Current == value)
            {
                _logger.LogInformation("Topology scale: {Name} is at {Current} % already (asked {Asked} %, Windows recommends {Recommended} %, offers up to {Maximum} %)",
                    name, info.Current, wanted.Percent, info.Recommended, info.Maximum);
                set++;
                continue;
            }

            try
            {
                DisplayConfig.SetScale(display.AdapterLuid, display.TargetId, value, info);
                // Read back because Windows can accept the request and still show another value;
                // only a matching reading counts as set.
                var after = DisplayConfig.GetScale(display.AdapterLuid, display.TargetId);
                if (after.Current == value)
                {
                    _logger.LogInformation("Topology scale: {Name} asked {Asked} %, set {Wanted} %, was {Before} % (Windows recommends {Recommended} %, offers up to {Maximum} %)",
                        name, wanted.Percent, value, info.Current, info.Recommended, info.Maximum);
                    set++;
                    continue;
                }
                failure = $"{name}: Windows took the request for {value} % but shows {after.Current} %";
            }
            catch (Exception ex)
            {
                failure = $"{name}: {ex.Message}";
            }

            // A scale Windows refuses is reported, and the monitor is put back at 100 %.
            try
            {
                var current = DisplayConfig.GetScale(display.AdapterLuid, display.TargetId);
                if (current.Current != 100)
                {
                    DisplayConfig.SetScale(display.AdapterLuid, display.TargetId, 100,
                        current);
                }

                _logger.LogWarning("Topology scale not applied: {Problem}; the monitor is at 100 %", failure);
            }
            catch (Exception ex)
            {
                // A failed fallback is only logged, and the display does not count as set.
                _logger.LogWarning("Topology scale not applied: {Problem}; and 100 % could not be set either: {Error}",
                    failure, ex.Message);
            }
        }

        // An empty list succeeds. A non-empty list fails only when no display counted as set, and
        // it reports the last problem met. For example, with three displays where one is set and
        // two are refused, the step succeeds and the refusals appear only in the log.
        if (set <= 0 && scales.Count > 0)
        {
            return StepResult.Failure(failure ?? "no display took its scale");
        }

        return StepResult.Success;
    }

    /// <summary>
    /// The placard monitor's region in the layout, in desktop pixels, or null when the layout has
    /// no placard monitor.
    /// </summary>
    internal static PixelRect? PlacardRect(MonitorLayout layout)
    {
        // Takes the first monitor whose Id is 255 and turns its expected rectangle from
        // LayoutMapping into a PixelRect.
        foreach (var monitor in layout.Monitors)
        {
            if (monitor.Id == 255)
            {
                var rect = LayoutMapping.ExpectedRect(layout, monitor);
                return PixelRect.FromSize(rect.X, rect.Y, rect.Width, rect.Height);
            }
        }
        return null;
    }

    /// <summary>
    /// Puts the physical monitor back, for the handoff back to the operator. When no physical
    /// monitor is connected there is nothing to switch back to, and that counts as done.
    /// </summary>
    public ValueTask<StepResult> ApplyPhysicalAsync(CancellationToken cancellationToken) =>
        DedicatedThread.RunStep("topology physical", () =>
        {
            // Before the switch, so the virtuals turning off on the way is not seen by the watcher,
            // and the windows are remembered while they are still on the desktop they leave.
            Interlocked.Increment(ref _requests);
            // The watcher is stopped and no new one is started, so nothing watches once the step
            // ends.
            StopWatch();
            TopologyChange change;
            lock (_gate)
            {
                // Avoid is cleared so the return is not placed around the virtual layout's placard
                // region.
                Shepherd(s => s.Avoid = null);
                Shepherd(s => s.RememberBeforeReturn());
                Icons(s => s.Avoid = null);
                Icons(s => s.RememberBeforeReturn());
                change = _topology.ApplyPhysical();
            }

            Log("physical", change);
            if (change.Verified)
            {
                // After the screen is back.
                Shepherd(s => s.ReturnAfterSwitch());
                Icons(s => s.ReturnAfterSwitch());
                return StepResult.Success;
            }

            // change.After is the reading taken after the attempt, so the no-monitor case is
            // judged on the state the switch left.
            if (!HasPhysicalTarget(change.After.Targets))
            {
                _logger.LogInformation("No physical display is connected: nothing to switch back to");
                return StepResult.Success;
            }

            return StepResult.Failure(change.Problem ?? "the topology was not applied");
        }, cancellationToken);

    /// <summary>Runs one window operation, logging a failure instead of passing it on.</summary>
    private void Shepherd(Action<WindowShepherd> call)
    {
        if (_shepherd is null)
        {
            return;
        }

        try
        {
            call(_shepherd);
        }
        catch (Exception ex)
        {
            // A window that could not be moved does not end a session whose screen already changed.
            _logger.LogWarning(ex, "The windows of the desktop could not be attended to");
        }
    }

    /// <summary>
    /// Works like Shepherd for the desktop icons: a null IconShepherd does nothing, and an
    /// exception is logged and swallowed.
    /// </summary>
    private void Icons(Action<IconShepherd> call)
    {
        if (_icons is null)
        {
            return;
        }

        try
        {
            call(_icons);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The icons of the desktop could not be attended to");
        }
    }

    /// <summary>True when a non-virtual target is connected.</summary>
    internal static bool HasPhysicalTarget(IReadOnlyList<DisplayTarget> targets)
    {
        // Checks Connected rather than Active, so a monitor that is plugged in but not showing the
        // desktop still counts as something to return to.
        foreach (var target in targets)
        {
            if (!target.IsVirtual && target.Connected)
            {
                return true;
            }
        }

        return false;
    }

    internal static IReadOnlyList<DisplayPath> ToPaths(IReadOnlyList<DisplayTarget> targets)
    {
        // Makes one path per target, in the same order. The kind follows IsVirtual, and the
        // refresh rate is rounded to whole hertz, so 59.94 becomes 60.
        var paths = new DisplayPath[targets.Count];
        for (int i = 0; i < paths.Length; i++)
        {
            var t = targets[i];
            paths[i] = new DisplayPath(
                t.AdapterLuid, t.TargetId, t.GdiDeviceName, t.FriendlyName,
                t.IsVirtual ? DisplayPathKind.Virtual : DisplayPathKind.Physical,
                t.Active, t.X, t.Y, t.Width, t.Height, (int)Math.Round(t.RefreshHz), t.Primary);
        }
        return paths;
    }

    /// <summary>
    /// The friendly and GDI name of the physical monitor showing the desktop now, for the message
    /// saying a physical monitor came on. Null when there is none.
    /// </summary>
    internal static string? ActivePhysicalTarget(IReadOnlyList<DisplayTarget> targets) =>
        ActivePhysicalTarget(targets, null);

    /// <summary>
    /// With <paramref name="groups"/>, a target that the clone groups show as on is counted even
    /// when it is not active itself.
    /// </summary>
    internal static string? ActivePhysicalTarget(IReadOnlyList<DisplayTarget> targets,
        IReadOnlyDictionary<(long, uint), AwarePath>? groups)
    {
        // Returns the first non-virtual target found on, in list order. The name is the quoted
        // friendly name followed by the GDI name in brackets, or the GDI name alone when the
        // friendly name is empty.
        foreach (var target in targets)
        {
            if (target.IsVirtual)
            {
                continue;
            }
            // For a target that is not active itself, DisplayTopology.IsOn decides from the clone
            // groups, using the target's adapter LUID and target id.
            if (target.Active ||
                (groups is not null && DisplayTopology.IsOn(targets, groups, (target.AdapterLuid, target.TargetId))))
            {
                return target.FriendlyName.Length > 0
                    ? $"'{target.FriendlyName}' ({target.GdiDeviceName})"
                    : target.GdiDeviceName;
            }
        }
        return null;
    }

    /// <param name="placard">
    /// The placard's target, or null when there is none. The placard being shown is not a physical
    /// display coming on, and not a reason to stop.
    /// </param>
    private void StartWatch(int request, (long AdapterLuid, uint TargetId)? placard)
    {
        if (_events is null)
        {
            return;
        }

        // The event is created before the lock is taken. If the request is stale, it is dropped
        // and no thread is started.
        var stop = new ManualResetEventSlim();
        lock (_watchGate)
        {
            // A switch that started later already made the watcher it needs.
            if (request != Volatile.Read(ref _requests))
            {
                return;
            }
            // Setting the previous stop ends any watcher still waiting, so only one watcher at a
            // time is the current one.
            _watchStop?.Set();
            _watchStop = stop;
        }

        // A background thread does not keep the process alive. It runs until its stop event is
        // set, it is replaced, or it reports once.
        new Thread(() => WatchLoop(stop, placard))
        {
            IsBackground = true,
            Name = "Galnevia topology watcher",
        }.Start();
    }

    /// <summary>
    /// Ends the current watcher, if there is one, and leaves none current until StartWatch installs
    /// the next one.
    /// </summary>
    private void StopWatch()
    {
        lock (_watchGate)
        {
            _watchStop?.Set();
            _watchStop = null;
        }
    }

    /// <summary>
    /// Reads the topology until the watcher is stopped, and reports the first time a physical
    /// monitor is showing the desktop. The workstation is locked before the client is told.
    /// </summary>
    private void WatchLoop(ManualResetEventSlim stop, (long AdapterLuid, uint TargetId)? placard)
    {
        // Wait returns true once stop is set, which ends the loop; otherwise it times out after
        // the interval and one reading follows. With the default 100 ms, a monitor coming on is
        // seen within about a tenth of a second plus the time for the read.
        while (!stop.Wait(_watchInterval))
        {
            IReadOnlyList<DisplayTarget> targets;
            try
            {
                targets = _queryTargets();
            }
            catch (Win32Exception)
            {
                // One read can fail while a monitor is switching over; the next one decides.
                continue;
            }

            Dictionary<(long, uint), AwarePath>? groups = null;
            try
            {
                // A failed clone-group read leaves groups null. Without a placard, the reading is
                // then judged on Active alone.
                groups = _queryCloneGroups();
            }
            catch (Win32Exception)
            {
            }

            string? active = ActivePhysicalTarget(targets, groups);
            if (active is null)
            {
                continue;
            }

            // With a placard, a reading without clone groups is not acted on, and the placard
            // being shown is not a physical monitor coming on.
            if (placard is { } p &&
                (groups is null || DisplayTopology.ShowsPlacard(targets, groups, p)))
            {
                continue;
            }

            // Claims the watcher under the lock before acting, so a switch that stopped or
            // replaced it meanwhile wins and no stale report is made. Clearing _watchStop makes
            // this the watcher's only report.
            lock (_watchGate)
            {
                if (!ReferenceEquals(_watchStop, stop))
                {
                    return; // the watcher was stopped or replaced meanwhile
                }
                _watchStop = null;
            }

            bool locked = false;
            try
            {
                // The lock is attempted before the client is told. An exception from it is logged
                // and counted as not locked.
                locked = _lockWorkstation();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Locking the workstation failed");
            }

            string message = $"the physical monitor {active} came on during the session";
            _logger.LogError("Topology: {Problem}; workstation {Outcome}", message,
                locked ? "locked" : "NOT locked");
            // After one report through OnStreamFailed the loop ends; watching resumes only with a
            // later switch.
            _events.OnStreamFailed(message);
            return;
        }
    }

    /// <summary>
    /// A verified change logs its strategy and timings. The attempts are also logged when there are
    /// more of them than expected or the set took over 3 s. For example, a TwoStep change with
    /// three attempts logs its attempts list.
    /// </summary>
    private void Log(string what, TopologyChange change)
    {
        if (change.Verified)
        {
            _logger.LogInformation("Topology {What}: {Strategy}, set in {Set:0} ms, verified after {Verified:0} ms on desktop {Desktop}",
                what, change.Strategy, change.SetTime.TotalMilliseconds, change.VerifiedAfter.TotalMilliseconds, change.Desktop);
            // "TwoStep" takes two calls and any other strategy one; more calls, or a slow set, are logged.
            int expected = change.Strategy == "TwoStep" ? 2 : 1;
            if (change.Attempts.Count > expected || change.SetTime > TimeSpan.FromSeconds(3))
            {
                _logger.LogInformation("Topology {What} took {Calls} calls: {Attempts}",
                    what, change.Attempts.Count, string.Join("; ", change.Attempts));
            }
        }
        else
        {
            _logger.LogWarning("Topology {What} not applied: {Problem} (calls: {Attempts})",
                what, change.Problem, string.Join("; ", change.Attempts));
        }
    }
}
