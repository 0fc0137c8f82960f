/*
 * Moves the open windows onto the monitors that are up when the capture switches to virtual
 * monitors, and puts them back when it switches back. Each switch takes two calls in order. The
 * first is a blocking Remember call that notes monitors and windows on the desktop thread. The
 * second is a Place or Return call that runs in the background after a settle delay and records
 * the placements the windows were actually given. The notes, the last pass, the watch and the
 * per-window bring counts are shared state kept under one lock. After placing, a watch task
 * periodically brings back windows out of reach until the next Remember call stops it.
 */
namespace Galnevia.Host.Streamer.Platform;

using Galnevia.Host.Platform.Displays;
using Microsoft.Extensions.Logging;

/// <summary>
/// Keeps open windows where the viewer can reach them while the capture goes onto a virtual monitor and back.
/// </summary>
/// <remarks>
/// The windows are noted before each switch. After it they are placed across the monitors that are up, and
/// on the way back they are put back where they stood.
/// Everything goes through <see cref="IDesktopWindows"/> on its own thread. A window that cannot be placed
/// is logged at debug, and the rest of the windows are placed regardless.
/// </remarks>
internal sealed class WindowShepherd
{
    /// <summary>How long the devices are given after a switch before the windows are moved.</summary>
    public static readonly TimeSpan DefaultSettle = TimeSpan.FromMilliseconds(250);
    /// <summary>How long after the moves before the placements are read back.</summary>
    public static readonly TimeSpan DefaultReadBack = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// How many times one out-of-reach window is brought back during a capture. After that it is left
    /// where it is instead of being moved again on every pass.
    /// </summary>
    internal const int BringsPerWindow = 3;
    /// <summary>How long an idle capture's watch waits between the looks it keeps over the windows.</summary>
    public static readonly TimeSpan DefaultKeepEvery = TimeSpan.FromSeconds(1);
    /// <summary>How long one of the windows' own passes is waited for before going on without it.</summary>
    private static readonly TimeSpan PendingWait = TimeSpan.FromSeconds(3);

    private readonly IDesktopWindows _desktop;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards every mutable field below, including _avoid, so passes on the desktop thread, the
    /// watch task and callers on other threads see consistent notes.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeSpan _settle;
    private readonly TimeSpan _readBack;
    private readonly TimeSpan _keepEvery;

    // The monitors and windows before the switch, the virtual monitors and the placements the windows
    // were given after it, and the windows as they stood before the switch back.
    private IReadOnlyList<DesktopMonitor>? _physical;
    /// <summary>
    /// Keyed by window handle, so a window's note before the switch can be found again by handle at
    /// placing and at return.
    /// </summary>
    private Dictionary<nint, DesktopWindow>? _before;
    private IReadOnlyList<DesktopMonitor>? _virtual;
    /// <summary>
    /// Compared by equality against each window's placement at the return to tell windows left
    /// untouched from windows the viewer moved.
    /// </summary>
    private Dictionary<nint, WindowPlacement>? _given;
    private IReadOnlyList<DesktopWindow>? _beforeReturn;

    // The last placing or returning pass, waited for before the windows are noted again.
    private Task _pending = Task.CompletedTask;

    // The watch over an idle capture, bringing back windows left out of reach.
    private readonly Dictionary<nint, int> _brought = [];
    /// <summary>
    /// Set when a switch begins and cleared by StopKeeping, so a placing pass that ends after the
    /// capture was closed again starts no watch.
    /// </summary>
    private bool _mayKeep;
    private CancellationTokenSource? _keeping;
    private Task _kept = Task.CompletedTask;

    /// <param name="settle">How long after the switch before the windows are moved; default
    /// <see cref="DefaultSettle"/>. Zero reads them at once.</param>
    /// <param name="readBack">How long after the re-placing before they are read back to be remembered;
    /// default <see cref="DefaultReadBack"/>.</param>
    /// <param name="keepEvery">How long an idle capture's watch waits between its looks; default
    /// <see cref="DefaultKeepEvery"/>, or <see cref="Timeout.InfiniteTimeSpan"/> to turn the watch off.</param>
    public WindowShepherd(
        IDesktopWindows desktop,
        ILogger logger,
        TimeSpan? settle = null,
        TimeSpan? readBack = null,
        TimeSpan? keepEvery = null)
    {
        ArgumentNullException.ThrowIfNull(desktop);
        ArgumentNullException.ThrowIfNull(logger);

        _desktop = desktop;
        _logger = logger;
        // A null argument means the default, while an explicit zero means no wait at all, since
        // Thread.Sleep of zero returns at once.
        _settle = settle ?? DefaultSettle;
        _readBack = readBack ?? DefaultReadBack;
        _keepEvery = keepEvery ?? DefaultKeepEvery;
    }

    /// <summary>
    /// The region windows are kept off: monitors overlapping it are not placed onto while another is free.
    /// </summary>
    public PixelRect? Avoid
    {
        get { lock (_gate) { return _avoid; } }
        set { lock (_gate) { _avoid = value; } }
    }
    private PixelRect? _avoid;

    /// <summary>
    /// Notes the monitors and windows before the switch. They stay where they are until
    /// <see cref="PlaceAfterSwitch"/> moves them. Stops the watch, waits for a pass still running, and
    /// waits for the noting to finish on the desktop thread.
    /// </summary>
    public void RememberBeforeSwitch()
    {
        // The watch is stopped first so BringBack cannot move windows while they are being noted,
        // and the earlier pass is awaited so its late writes to the notes cannot land after they
        // are reset below.
        StopKeeping();
        WaitPending();
        lock (_gate)
        {
            // Bring counts are per capture, so each new switch gives every window its full number
            // of bring-backs again.
            _brought.Clear();
            _mayKeep = true;
        }

        // Run logs and swallows failures, so GetResult never throws here. If the noting fails, the
        // fields keep whatever they held before.
        Run("noting the windows", () =>
        {
            var monitors = _desktop.Monitors();
            var windows = _desktop.Windows();
            lock (_gate)
            {
                _physical = monitors;
                _before = windows.ToDictionary(w => w.Handle);
                // A position left over from an earlier switch means nothing in this one.
                _virtual = null;
                _given = null;
                _beforeReturn = null;
            }
            _logger.LogInformation(
                "Windows: {Count} on {Monitors} monitor(s) before the switch ({Layout})", windows.Count, monitors.Count, Describe(monitors));
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// After the switch: waits for the devices to settle, places the noted windows still present across
    /// the destinations, reads back what they were given and then starts the watch. Returns without
    /// waiting for the pass.
    /// </summary>
    public Task PlaceAfterSwitch()
    {
        // Because Run never faults, the continuation starts the watch after every placing pass,
        // successful or not. The returned task is that continuation, so a later WaitPending also
        // waits for StartKeeping.
        var task = Run("placing the windows", () =>
        {
            // Sleeps on the desktop thread itself, so nothing else queued there runs during the
            // settle delay.
            Thread.Sleep(_settle);

            IReadOnlyList<DesktopMonitor>? physical;
            Dictionary<nint, DesktopWindow>? before;
            lock (_gate)
            {
                physical = _physical;
                before = _before;
            }

            var monitors = _desktop.Monitors();
            var present = _desktop.Windows().Select(w => w.Handle).ToHashSet();
            // Windows closed since they were noted are left out.
            var windows = before is null
                ? []
                : before.Values.Where(w => present.Contains(w.Handle)).ToList();

            // From the monitors they stood on onto the destinations among the monitors now up.
            var plan = WindowPlan.Across(windows, physical ?? monitors, Destinations(monitors));
            var applied = ApplyAll(plan);

            // Read back once Windows has settled them, because what is remembered for after the return
            // is what the placements were given, not where they were asked for.
            Thread.Sleep(_readBack);
            // Every window's placement is read back, not only the moved ones, so a window the plan
            // left alone still counts as untouched at the return if it stays put.
            var given = _desktop.Windows().ToDictionary(w => w.Handle, w => w.Placement);

            lock (_gate)
            {
                _virtual = monitors;
                _given = given;
            }

            _logger.LogInformation(
                "Windows: {Moved} of {Count} placed on {Monitors} virtual monitor(s) ({Layout}), {Applied} taken",
                plan.Count, windows.Count, monitors.Count, Describe(monitors), applied);
        }).ContinueWith(_ => StartKeeping(), TaskScheduler.Default);

        lock (_gate)
        {
            _pending = task;
        }
        return task;
    }

    /// <summary>
    /// Notes the windows before the switch back. Stops the watch, waits for a pass still running, and
    /// waits for the noting to finish on the desktop thread.
    /// </summary>
    public void RememberBeforeReturn()
    {
        StopKeeping();
        WaitPending();

        Run("noting the windows", () =>
        {
            var windows = _desktop.Windows();
            lock (_gate)
            {
                _beforeReturn = windows;
            }
            _logger.LogInformation("Windows: {Count} before the switch back", windows.Count);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// After the switch back: waits for the devices to settle, then puts back where they stood the windows
    /// untouched since they were placed, and places the others from the virtual monitors onto the monitors
    /// now up. Returns without waiting for the pass.
    /// </summary>
    public Task ReturnAfterSwitch()
    {
        var task = Run("returning the windows", () =>
        {
            Thread.Sleep(_settle);

            IReadOnlyList<DesktopMonitor>? physical, virtualMonitors;
            Dictionary<nint, DesktopWindow>? before;
            Dictionary<nint, WindowPlacement>? given;
            IReadOnlyList<DesktopWindow>? viewers;
            // The notes are taken and cleared in one step so each switch's notes are used once. A
            // BringBack after this finds _given null and records nothing.
            lock (_gate)
            {
                physical = _physical;
                virtualMonitors = _virtual;
                before = _before;
                given = _given;
                viewers = _beforeReturn;
                _physical = null;
                _before = null;
                _virtual = null;
                _given = null;
                _beforeReturn = null;
            }

            var monitors = _desktop.Monitors();
            var present = _desktop.Windows().Select(w => w.Handle).ToHashSet();

            var restore = new List<DesktopWindow>();
            var place = new List<DesktopWindow>();
            foreach (var now in viewers ?? [])
            {
                if (!present.Contains(now.Handle))
                {
                    continue;
                }
                // For example, a window noted at A and given P after placing is put back at A if
                // it still stands at P. If the viewer dragged it to Q, it is placed from Q
                // instead. A window with no note, such as one opened during the capture, always
                // goes to the place list.
                if (before is not null && given is not null
                    && before.TryGetValue(now.Handle, out var original) && given.TryGetValue(now.Handle, out var set)
                    && set == now.Placement)
                {
                    // Untouched since it was placed: back where it stood before the switch.
                    restore.Add(original);
                }
                else
                {
                    // Opened or moved during the capture: placed from where it is now.
                    place.Add(now);
                }
            }
            // Left exactly as they stood when the monitors came back as they were; placed across the
            // monitors now up otherwise.
            var same = physical is not null && physical.Count == monitors.Count
                && physical.Zip(monitors).All(pair => pair.First.SameAs(pair.Second));
            var moves = same
                    ? restore.Select(w => new WindowMove(w, w.Placement, "back where it stood")).ToList()
                    : [.. WindowPlan.Across(restore, physical ?? monitors, monitors)];
            // Moved or new windows stood on the virtual monitors, so those are the origins they
            // are mapped from.
            moves.AddRange(WindowPlan.Across(place, virtualMonitors ?? monitors, monitors));

            var applied = ApplyAll(moves);
            _logger.LogInformation(
                "Windows: {Restored} put back, {Placed} placed on {Monitors} monitor(s) ({Layout}), {Applied} taken, {Gone} gone",
                same ? restore.Count : moves.Count - place.Count, place.Count, monitors.Count, Describe(monitors), applied, viewers?.Count(w => !present.Contains(w.Handle)) ?? 0);
        });

        lock (_gate)
        {
            _pending = task;
        }
        return task;
    }

    /// <summary>
    /// The monitors the windows are placed across: those that do not overlap <see cref="Avoid"/>.
    /// When none is clear of it, all of them are used rather than placing nothing at all.
    /// </summary>
    internal IReadOnlyList<DesktopMonitor> Destinations(IReadOnlyList<DesktopMonitor> monitors)
    {
        // Read through the locked getter, so a value set from another thread is seen whole.
        if (Avoid is not { } avoid)
        {
            return monitors;
        }

        // A monitor counts as clear only when it shares no area with the region. For example, with
        // monitors 1 and 2 and the region touching only 1, just 2 is returned. If the region
        // touches both, both are returned.
        var clear = monitors.Where(m => m.Bounds.Overlap(avoid) == 0L).ToList();
        return clear.Count > 0 ? clear : monitors;
    }

    /// <summary>
    /// Brings windows that are out of reach back onto the destinations, each at most
    /// <see cref="BringsPerWindow"/> times per capture. Returns how many placements were taken.
    /// </summary>
    internal int BringBack()
    {
        var monitors = _desktop.Monitors();
        var reachable = Destinations(monitors);
        // Reach is judged against all monitors and the destinations, so a window on an avoided
        // monitor counts as out of reach while a clear one exists.
        var stuck = _desktop.Windows().Where(w => WindowPlan.OutOfReach(w.Placement, monitors, reachable)).ToList();
        if (stuck.Count == 0)
        {
            return 0;
        }

        var moves = new List<WindowMove>();
        lock (_gate)
        {
            // Brought back a few times and then left where it is, so a window something else keeps
            // moving is not wrestled with on every pass.
            foreach (var move in WindowPlan.Across(stuck, monitors, reachable))
            {
                // Worked through: on the third bring a window's count goes from 2 to 3 and its
                // reason gains ", the last time". On the fourth pass the count of 3 meets
                // BringsPerWindow and the window is skipped.
                var brought = _brought.GetValueOrDefault(move.Window.Handle);
                if (brought >= BringsPerWindow)
                {
                    continue;
                }
                _brought[move.Window.Handle] = brought + 1;
                moves.Add(move with { Why = "out of reach, " + move.Why + (brought + 1 == BringsPerWindow ? ", the last time" : "") });
            }
        }
        if (moves.Count == 0)
        {
            return 0;
        }

        // Applied outside the lock, since each placement calls into the desktop and logs.
        var applied = ApplyAll(moves);

        // What it was given is remembered as its placement, so the return still puts it back where it
        // stood rather than taking it as moved by the viewer. Read back after a moment, like the
        // placements themselves.
        Thread.Sleep(_readBack);
        var given = _desktop.Windows().ToDictionary(w => w.Handle, w => w.Placement);
        lock (_gate)
        {
            foreach (var move in moves)
            {
                // Only while a capture's placements are held, between placing and the return, and
                // only for windows still present at the read-back.
                if (_given is not null && given.TryGetValue(move.Window.Handle, out var set))
                {
                    _given[move.Window.Handle] = set;
                }
            }
        }
        _logger.LogInformation(
            "Windows: {Count} out of reach brought back onto {Layout}, {Applied} taken", moves.Count, Describe(reachable), applied);
        // Counts placements the desktop accepted, not moves attempted, so refused and failed moves
        // are excluded.
        return applied;
    }

    /// <summary>Looks over the windows while the capture stays open on nothing, until it closes again.</summary>
    private void StartKeeping()
    {
        // Only the exact InfiniteTimeSpan value turns the watch off. Any other value is used as
        // the delay between looks.
        if (_keepEvery == Timeout.InfiniteTimeSpan)
        {
            return;
        }

        lock (_gate)
        {
            if (!_mayKeep || _keeping is not null)
            {
                // The capture closed again while its windows were being placed, or the watch is already up.
                return;
            }
            var stop = new CancellationTokenSource();
            _keeping = stop;
            // Started under the lock so two passes ending together cannot both start a watch.
            // KeepAsync waits one interval before its first look.
            _kept = Task.Run(() => KeepAsync(stop.Token));
        }
    }

    /// <summary>
    /// Stops the watch over the windows and waits a while for it to end.
    /// </summary>
    private void StopKeeping()
    {
        CancellationTokenSource? stop;
        Task? kept;
        lock (_gate)
        {
            // Cleared even when no watch is running, so a placing pass still in flight will not
            // start one afterwards.
            _mayKeep = false;
            stop = _keeping;
            kept = _kept;
            _keeping = null;
        }
        if (stop is null)
        {
            return;
        }

        stop.Cancel();
        // The watch may be inside BringBack on the desktop thread, so it gets up to PendingWait to
        // see the cancellation and end.
        if (kept.Wait(PendingWait))
        {
            stop.Dispose();
            return;
        }
        // Not disposed while the watch may still be using it.
        _logger.LogWarning("Windows: the watch has not stopped in {Seconds} s; going on without it", PendingWait.TotalSeconds);
    }

    private async Task KeepAsync(CancellationToken stop)
    {
        var failing = false;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A cancelled delay throws OperationCanceledException. The filter below ends the
                // loop only when this watch's own token was cancelled, and any other cancellation
                // counts as a failed pass.
                await Task.Delay(_keepEvery, stop).ConfigureAwait(false);
                // BringBack runs on the desktop thread like the other passes. Its count is not
                // used here because BringBack logs its own work.
                await _desktop.OnDesktop(() => { BringBack(); }).ConfigureAwait(false);
                failing = false;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Logged once, and again only after a pass has succeeded in between.
                if (!failing)
                {
                    _logger.LogWarning(ex, "Windows: the watch over the windows failed");
                }
                failing = true;
            }
        }
    }

    /// <summary>Placed one at a time, a window that refuses or has gone away not taking the rest down.</summary>
    private int ApplyAll(IReadOnlyList<WindowMove> moves)
    {
        var applied = 0;
        foreach (var move in moves)
        {
            bool took;
            try
            {
                // False means the desktop refused the placement, and it is logged as refused. A
                // throw skips the window without counting it and without the before-and-after
                // line.
                took = _desktop.Apply(move.Window.Handle, move.Placement);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Window {Window} could not be placed", move.Window.Describe());
                continue;
            }
            if (took)
            {
                applied++;
            }
            // Each one's before and after, for tracing a layout that came back wrong.
            _logger.LogInformation(
                "Window {Window}: {From} -> {To} ({Why}){Refused}", move.Window.Describe(), move.Window.Placement, move.Placement, move.Why, took ? "" : ", refused");
        }
        return applied;
    }

    private async Task Run(string what, Action work)
    {
        try
        {
            // Completes once the work has run on the desktop thread, so callers that block on it
            // block until the desktop thread gets to it.
            await _desktop.OnDesktop(work).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged rather than thrown, so the caller goes on.
            _logger.LogWarning(ex, "Windows: {What} failed", what);
        }
    }

    private void WaitPending()
    {
        Task pending;
        lock (_gate)
        {
            pending = _pending;
        }
        // On timeout the earlier pass keeps running, and its writes to the notes may still land
        // after the caller goes on.
        if (!pending.Wait(PendingWait))
        {
            _logger.LogWarning("Windows: the placing before has not finished in {Seconds} s; going on without it", PendingWait.TotalSeconds);
        }
    }

    /// <summary>
    /// Joins each monitor's ToString with commas for the log lines, and gives an empty string when
    /// no monitors are up.
    /// </summary>
    private static string Describe(IReadOnlyList<DesktopMonitor> monitors) =>
        string.Join(", ", monitors.Select(m => m.ToString()));
}
