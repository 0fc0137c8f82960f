/*
 * Creates, removes and watches the display driver's virtual monitors for a stream. Creation and
 * removal run as steps on a dedicated thread. Creation first stops any running watch, asks the
 * driver to draw on a card, applies the layout and gives each driver monitor its GDI name, then
 * starts a background watch thread. The watch thread and the stop path share one current run,
 * guarded by a lock, so only the run that is still current can lock the workstation and report a
 * failed stream. VirtualMonitorWatch counts consecutive queries in which monitors are missing
 * before it reports a loss.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using DriverController = Galnevia.Host.Platform.Displays.IVirtualDisplayController;
using VirtualMonitor = Galnevia.Host.Platform.Displays.VirtualMonitor;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The streamer's virtual displays: creates and removes the driver's virtual monitors and
/// watches them while they stand. When they disappear the workstation is locked and the
/// stream is reported as failed.
/// </summary>
internal sealed class VirtualDisplayAdapter : Galnevia.Host.Core.IVirtualDisplayController, IDisposable
{
    /// <summary>
    /// The interval at which the watch checks the virtual monitors.
    /// </summary>
    public static readonly TimeSpan DefaultWatchInterval = TimeSpan.FromMilliseconds(250);

    private readonly DriverController _controller;
    private readonly ISessionEventSink _events;
    private readonly Func<IReadOnlyList<DisplayTarget>?> _queryTargets;
    private readonly TimeSpan _watchInterval;
    private readonly ILogger _logger;
    private readonly Func<bool> _lockWorkstation;
    private readonly Func<GraphicsCard?> _renderCard;
    private readonly Func<string?> _chosenCard;
    private readonly Func<bool> _softwareDesktop;
    /// <summary>
    /// Guards _watch. The watch thread and StopWatch both swap the run under this lock, so only one
    /// of them can claim a given run.
    /// </summary>
    private readonly object _watchGate = new();
    /// <summary>
    /// The run whose thread is current, or null when no watch runs. A run that has been replaced or
    /// cleared here no longer reports anything.
    /// </summary>
    private WatchRun? _watch;

    /// <param name="lockWorkstation">
    /// Locks the workstation; when it is null nothing is locked and the lock counts as done,
    /// so tests never lock a real workstation by accident.
    /// </param>
    /// <param name="chosenCard">
    /// The card chosen in the settings of the program; null or blank when none is chosen.
    /// </param>
    /// <param name="softwareDesktop">
    /// True while the desktop is drawn in software; the monitors then get no refresh rate
    /// above 60 Hertz.
    /// </param>
    internal VirtualDisplayAdapter(
        DriverController controller,
        ISessionEventSink events,
        Func<IReadOnlyList<DisplayTarget>?> queryTargets,
        ILogger logger,
        TimeSpan? watchInterval = null,
        Func<bool>? lockWorkstation = null,
        Func<GraphicsCard?>? renderCard = null,
        Func<string?>? chosenCard = null,
        Func<bool>? softwareDesktop = null)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _queryTargets = queryTargets ?? throw new ArgumentNullException(nameof(queryTargets));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _watchInterval = watchInterval ?? DefaultWatchInterval;
        _lockWorkstation = lockWorkstation ?? (() => true);
        // Without these callbacks no card is passed to the driver, and the desktop counts as not
        // drawn in software, so no refresh cap applies.
        _renderCard = renderCard ?? (static () => null);
        _chosenCard = chosenCard ?? (static () => null);
        _softwareDesktop = softwareDesktop ?? (static () => false);
    }

    /// <summary>
    /// The highest refresh rate of the virtual monitors in Hertz, 0 when there is no limit to
    /// set. While the desktop is drawn in software the monitors are held to 60 Hertz.
    /// </summary>
    public int MostRefreshHz
    {
        get
        {
            // A throwing software-desktop check falls back to 0, which leaves the requested rates
            // unchanged instead of letting the exception escape the getter.
            try
            {
                return _softwareDesktop() ? 60 : 0;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,
                    "The graphics cards of the PC could not be read; the virtual monitors keep their requested refresh rates");
                return 0;
            }
        }
    }

    /// <summary>
    /// No keep-alive is sent: the watch checks the monitors instead.
    /// </summary>
    public TimeSpan? KeepAliveInterval => null;

    public void KeepAlive()
    {
        // Nothing to resend: see KeepAliveInterval.
    }

    public ValueTask<StepResult<IReadOnlyList<VirtualDisplay>>> CreateAsync(
        MonitorLayout layout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The layout is checked on the caller's thread before the step is scheduled.
        return DedicatedThread.RunStep("create virtual displays", () => Create(layout), cancellationToken);
    }

    public ValueTask<StepResult> RemoveAllAsync(CancellationToken cancellationToken) =>
        DedicatedThread.RunStep("remove virtual displays", RemoveAll, cancellationToken);

    public void Dispose()
    {
        // Signals the watch thread to end before the controller is disposed.
        StopWatch();
        _controller.Dispose();
    }

    /// <summary>
    /// Removes virtual monitors an earlier streamer left behind, for example after it was
    /// killed before it could clean up. The workstation is locked before they go.
    /// Returns how many were there.
    /// </summary>
    public int RemoveLeftovers()
    {
        try
        {
            VirtualDisplayDiagnostics diagnostics = _controller.GetDiagnostics();
            // Nothing counts as a leftover when the driver is unavailable, or when this controller
            // already tracks monitors of its own.
            if (!diagnostics.Available || _controller.Monitors.Count > 0)
            {
                return 0;
            }

            int leftOvers;
            {
                // Matched by cable, not by the adapter LUID being queried.
                IReadOnlyList<DisplayTarget>? targets = SafeQuery();
                // A refused query (null) counts as no leftovers, so nothing is locked or removed
                // while the configuration is in flux.
                leftOvers = targets is null
                    ? 0
                    : CountDriverTargets(diagnostics.DevicePath, targets);
            }

            if (leftOvers == 0)
            {
                return 0;
            }

            // The lock is taken before the removal, and its outcome only goes into the log:
            // removal runs even when locking failed.
            bool locked = LockNow();
            _logger.LogWarning(
                "{Count} virtual monitor(s) are left from an earlier streamer: workstation {Outcome}, removing them",
                leftOvers, locked ? "locked" : "NOT locked");

            // RemoveAll returns how many monitors stay connected. The method still returns the
            // count it found before removal.
            int remaining = _controller.RemoveAll();
            if (remaining > 0)
            {
                _logger.LogWarning("{Count} virtual monitor(s) are still connected: another process keeps them",
                    remaining);
            }

            return leftOvers;
        }
        catch (Exception exception) when (
            exception is VirtualDisplayException or InvalidOperationException)
        {
            // Only driver and invalid-operation errors are turned into 0; any other exception
            // leaves the method.
            _logger.LogWarning("Leftover virtual monitors could not be removed: {Error}", exception.Message);
            return 0;
        }
    }

    /// <summary>
    /// How many connected cables of the display table belong to the adapter the driver's
    /// device paths name. Each virtual monitor takes its own cable, so the number is how many
    /// virtual monitors this driver's bus still has.
    /// </summary>
    internal static int CountDriverTargets(string controlDevicePath, IReadOnlyList<DisplayTarget> targets)
    {
        // The adapter instance: everything up to the last '#'. A path without one is no path
        // of this driver.
        int separator = string.IsNullOrEmpty(controlDevicePath) ? -1 : controlDevicePath.LastIndexOf('#');
        // A value of 0 or less also rejects a path that starts with '#', whose prefix would be
        // nothing but '#'.
        if (separator <= 0)
        {
            return 0;
        }

        // The prefix keeps the '#'. For a control path A#B#C the prefix is A#B#, so a target path
        // A#B#D counts but A#BX does not.
        ReadOnlySpan<char> adapterInstance = controlDevicePath.AsSpan(0, separator + 1);
        int count = 0;
        foreach (DisplayTarget target in targets)
        {
            // Disconnected cables are skipped. The prefix match ignores case.
            if (target.Connected && target.AdapterDevicePath.AsSpan().StartsWith(
                    adapterInstance, StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    private StepResult<IReadOnlyList<VirtualDisplay>> Create(MonitorLayout layout)
    {
        // The previous watch stops first, so a watch of earlier displays cannot report them lost
        // while the new layout is applied.
        StopWatch();
        IReadOnlyList<VirtualDisplay> displays;
        try
        {
            ChooseRenderCard();

            IReadOnlyList<VirtualMonitorRequest> requests = LayoutMapping.ToDriverRequests(layout);
            IReadOnlyList<VirtualMonitor> driverMonitors = _controller.ApplyLayout(requests);
            // An empty device path means Windows had not announced that monitor, and the whole
            // creation fails.
            VirtualMonitor? notAnnounced = driverMonitors.FirstOrDefault(monitor => monitor.MonitorDevicePath.Length == 0);
            if (notAnnounced is not null)
            {
                throw new VirtualDisplayException(
                    $"Windows did not announce virtual monitor {notAnnounced.Id} in time", 0);
            }

            // A refused query gives an empty list, so every display gets an empty GDI name instead
            // of the creation failing.
            IReadOnlyList<DisplayTarget>? targets = SafeQuery() ?? Array.Empty<DisplayTarget>();
            displays = LayoutMapping.ToVirtualDisplays(layout, driverMonitors,
                monitor => GdiName(monitor, targets));
        }
        catch (Exception exception) when (
            exception is VirtualDisplayException or InvalidOperationException or ArgumentException)
        {
            // Removes whatever the failed creation left standing.
            try
            {
                // Errors from this removal are only logged, so the error returned is the one from
                // the creation.
                _controller.RemoveAll();
            }
            catch (Exception removeException) when (
                removeException is VirtualDisplayException or InvalidOperationException)
            {
                _logger.LogWarning("Removing the virtual monitors after a failed creation failed too: {Error}",
                    removeException.Message);
            }

            return StepResult<IReadOnlyList<VirtualDisplay>>.Failure(exception.Message);
        }

        _logger.LogInformation("Virtual monitors created: {Monitors}", string.Join(", ",
            displays.Select(d => $"{d.MonitorId} = target {d.TargetId} {d.DeviceName}")));
        // The watch starts only after full success. A failed creation leaves no watch running,
        // because StopWatch ran at the start.
        StartWatch(displays);
        return StepResult.From(displays);
    }

    /// <summary>
    /// Which card the driver draws its virtual monitors on. The card chosen in the settings of
    /// the program is compared with the card given; when the driver does not take the card,
    /// Windows chooses.
    /// </summary>
    private void ChooseRenderCard()
    {
        GraphicsCard? card;
        string? chosen;
        try
        {
            chosen = _chosenCard();
            card = _renderCard();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                "The graphics cards could not be listed ({Error}); Windows chooses the card of the virtual monitors",
                exception.Message);
            return;
        }

        // With no card given there is nothing to ask the driver, and Windows chooses.
        if (card is null)
        {
            return;
        }

        // The card from _renderCard is sent to the driver in every case; SourceOf only labels it
        // for the logs.
        RenderCardSource source = SourceOf(card, chosen);
        if (source == RenderCardSource.ChosenButGone)
        {
            // chosen is not null here, because ChosenButGone is only returned for a name that is
            // not blank.
            _logger.LogWarning(
                "The card chosen in the settings of the program, {Chosen}, is not in this PC; the most powerful card, {Card}, is taken instead",
                chosen!.Trim(), card.Name);
        }

        if (_controller.TrySetRenderAdapter(card.Luid, out int win32Error))
        {
            _logger.LogInformation("The display driver was asked to draw the virtual monitors on {Card}, {Source}",
                card.Name,
                source == RenderCardSource.Chosen
                    ? "the card chosen in the settings of the program"
                    : "the most powerful card");
        }
        else
        {
            _logger.LogWarning(
                "The display driver did not take {Card} as the card to draw on (error {Error}); Windows chooses",
                card.Name, win32Error);
        }
    }

    /// <summary>
    /// Which card wins for <paramref name="card"/>: the most powerful card, or the card chosen
    /// in the settings of the program when its name matches, ignoring case and spaces around it.
    /// </summary>
    internal static RenderCardSource SourceOf(GraphicsCard card, string? chosen)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Example: " Card A " trims to "Card A" and matches a card named "card a", giving Chosen.
        // A null, empty or all-blank value gives MostPowerful.
        string? trimmed = chosen?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return RenderCardSource.MostPowerful;
        }

        return string.Equals(card.Name, trimmed, StringComparison.OrdinalIgnoreCase)
            ? RenderCardSource.Chosen
            : RenderCardSource.ChosenButGone;
    }

    internal enum RenderCardSource
    {
        MostPowerful,
        Chosen,
        ChosenButGone
    }

    private StepResult RemoveAll()
    {
        // The watch stops before the removal, so the removal is not seen as a loss and does not
        // lock the workstation.
        StopWatch();
        try
        {
            // A positive count is only logged; the step still succeeds.
            int remaining = _controller.RemoveAll();
            if (remaining > 0)
            {
                _logger.LogWarning("{Count} virtual monitor(s) of another process are still connected", remaining);
            }

            return StepResult.Success;
        }
        catch (Exception exception) when (
            exception is VirtualDisplayException or InvalidOperationException)
        {
            return StepResult.Failure(exception.Message);
        }
    }

    /// <summary>
    /// A virtual monitor's name in the GDI display configuration: the cable key has to be one
    /// the query reported, and the configuration is queried after the announcement.
    /// </summary>
    private static string GdiName(VirtualMonitor monitor, IReadOnlyList<DisplayTarget> targets)
    {
        foreach (DisplayTarget target in targets)
        {
            // The key is the pair of adapter LUID and target id. When nothing matches, the name is
            // empty.
            if (target.AdapterLuid == monitor.AdapterLuid && target.TargetId == monitor.TargetId)
            {
                return target.GdiDeviceName;
            }
        }

        return string.Empty;
    }

    private IReadOnlyList<DisplayTarget>? SafeQuery()
    {
        try
        {
            // Only Win32Exception becomes null. Any other exception reaches the caller, which for
            // the watch thread is outside any catch.
            return _queryTargets();
        }
        catch (Win32Exception)
        {
            // A query taken while the configuration is in flux can be refused; the next watch
            // pass tries again.
            return null;
        }
    }

    private void StartWatch(IReadOnlyList<VirtualDisplay> displays)
    {
        // Each run has its own stop event, so stopping an old run cannot end a new one.
        var run = new WatchRun(new VirtualMonitorWatch(displays));
        lock (_watchGate)
        {
            // The run is published before its thread starts, so the ownership check in WatchLoop
            // finds it current.
            _watch = run;
        }

        // As a background thread it does not keep the process alive when the process exits.
        new Thread(() => WatchLoop(run))
        {
            IsBackground = true,
            Name = "Galnevia virtual display watcher"
        }.Start();
    }

    private void StopWatch()
    {
        WatchRun? stopped;
        lock (_watchGate)
        {
            stopped = _watch;
            _watch = null;
        }

        // The event is set outside the lock and wakes the thread from its wait at once. A pass
        // already underway finishes, then fails the ownership check.
        stopped?.Stop.Set();
    }

    private void WatchLoop(WatchRun run)
    {
        // Wait returns true once Stop is set, which ends the loop. Otherwise it times out after
        // the interval and a pass runs. With 250 ms and RequiredMisses of 2, a loss is reported
        // about half a second after it starts.
        while (!run.Stop.Wait(_watchInterval))
        {
            IReadOnlyList<DisplayTarget>? targets = SafeQuery();
            if (targets is null)
            {
                // A refused query neither counts as a miss nor resets the count of misses.
                continue;
            }

            string? problem = run.Watch.Check(targets);
            if (problem is null)
            {
                continue;
            }

            lock (_watchGate)
            {
                // Only the run that is still current may report. If StopWatch or a new creation
                // replaced it in the meantime, nothing is locked or reported.
                if (!ReferenceEquals(_watch, run))
                {
                    return;
                }

                // Clearing the field claims the run, so a later StopWatch has nothing to signal
                // and the loss is reported only once.
                _watch = null;
            }

            bool locked = LockNow();
            _logger.LogError("The virtual monitors are gone: {Problem}; workstation {Outcome}",
                problem, locked ? "locked" : "NOT locked");
            _events.OnStreamFailed(problem);
            return;
        }
    }

    private bool LockNow()
    {
        try
        {
            // An exception from the lock callback becomes false, so a failed lock never stops the
            // removal or the failure report.
            return _lockWorkstation();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Locking the workstation failed");
            return false;
        }
    }

    /// <summary>One run of the watch: a watched state and the signal its thread ends on.</summary>
    private sealed record WatchRun(VirtualMonitorWatch Watch)
    {
        public ManualResetEventSlim Stop { get; } = new();
    }
}

/// <summary>
/// Detects the loss of virtual monitors. A loss only counts once displays have been missing
/// for <see cref="RequiredMisses"/> queries in a row; a query showing all of them resets the
/// count, so short gaps while the display configuration is in flux are not taken as a removal.
/// </summary>
internal sealed class VirtualMonitorWatch
{
    /// <summary>Consecutive queries displays have to be missing in to be counted as gone.</summary>
    public const int RequiredMisses = 2;

    private readonly IReadOnlyList<VirtualDisplay> _displays;

    /// <summary>
    /// Counts consecutive queries in which at least one display was missing. A query that finds all
    /// of them connected sets it back to 0.
    /// </summary>
    private int _misses;

    public VirtualMonitorWatch(IReadOnlyList<VirtualDisplay> displays)
    {
        _displays = displays ?? throw new ArgumentNullException(nameof(displays));
    }

    /// <returns>A description of the loss, null while no display has been missing long enough.</returns>
    public string? Check(IReadOnlyList<DisplayTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // The list is allocated only on a miss, so a pass with every display present allocates
        // nothing.
        List<byte>? missing = null;
        foreach (VirtualDisplay display in _displays)
        {
            if (!IsConnected(display, targets))
            {
                (missing ??= new List<byte>()).Add(display.MonitorId);
            }
        }

        if (missing is null)
        {
            _misses = 0;
            return null;
        }

        // Example: the first query missing monitor 2 gives _misses 1 and returns null, and the
        // second in a row gives 2 and the description. The count is not reset after a report, so
        // later misses keep reporting.
        if (++_misses < RequiredMisses)
        {
            return null;
        }

        // Ids appear in display order, for example "virtual monitors 1, 3 disappeared".
        return missing.Count == 1
            ? $"virtual monitor {missing[0]} disappeared"
            : "virtual monitors " + string.Join(", ", missing) + " disappeared";
    }

    private static bool IsConnected(VirtualDisplay display, IReadOnlyList<DisplayTarget> targets)
    {
        foreach (DisplayTarget target in targets)
        {
            // A target that is present but not connected counts as missing.
            if (target.AdapterLuid == display.AdapterLuid
                && target.TargetId == display.TargetId
                && target.Connected)
            {
                return true;
            }
        }

        return false;
    }
}
