/*
 * Keeps a published list of this PC's active physical monitors. The display targets are read once
 * in the constructor and then every second on a timer. Each poll holds the list while a virtual
 * monitor or a display of the driver is connected; otherwise a reading must agree twice, through
 * _candidate, before Publish stores it in _current and calls every Changed handler. _polling keeps
 * timer callbacks from overlapping, so only one poll at a time touches _candidate, and _disposed
 * stops polling and late publishes after Dispose. ReadNowAsync reads the same targets on demand,
 * without the hold or the guard, and leaves the published list unchanged.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Reads the physical monitors of this PC and keeps the list current, polling on a timer.
/// </summary>
/// <remarks>
/// <para>
/// A sway guard keeps an unstable reading from becoming a flickering list: a new reading that
/// differs from the published one is published only after the next reading agrees. The list is
/// read again once a second.
/// </para>
/// </remarks>
internal sealed class PhysicalMonitorWatch : IPhysicalMonitors, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// ToMonitors compares each target's rotation with this value; any other rotation sets the
    /// monitor's last flag to true.
    /// </summary>
    private const uint IdentityRotation = 1;
    /// <summary>
    /// Rounded refresh rates from this value up to 1000 are kept; anything outside that range
    /// becomes UnknownRefreshHz.
    /// </summary>
    private const int MinPlausibleRefreshHz = 20;
    private const int UnknownRefreshHz = 60;

    private readonly Func<IReadOnlyList<DisplayTarget>> _queryTargets;
    private readonly ILogger _logger;
    private readonly ITimer _timer;
    /// <summary>
    /// Stays null until the first reading that is neither held nor failed; that reading is then
    /// published without waiting for agreement.
    /// </summary>
    private IReadOnlyList<PhysicalMonitor>? _current;
    /// <summary>
    /// The differing reading that is waiting for the next poll to confirm it; it is reset whenever
    /// a poll holds, fails, matches the published list or publishes.
    /// </summary>
    private IReadOnlyList<PhysicalMonitor>? _candidate;
    /// <summary>
    /// Set to 1 while a poll runs; a timer callback that finds it already set returns at once
    /// instead of running in parallel.
    /// </summary>
    private int _polling;
    private int _disposed;

    /// <summary>
    /// Starts reading: <see cref="Current"/> is already the first reading when this returns, and
    /// the timer keeps it current afterwards. While a virtual monitor, or a display of the driver
    /// named by <paramref name="driverDevicePath"/>, is connected, the list is held.
    /// </summary>
    /// <param name="queryTargets">Reads the display targets of this PC's display configuration.</param>
    /// <param name="time">
    /// The time provider whose single timer repeats the reading, reached through
    /// <see cref="TimeProvider.CreateTimer"/> so the loop can be faked in tests.
    /// </param>
    /// <param name="logger">Records what was read and the sway guard decisions.</param>
    /// <param name="driverDevicePath">The display driver's device path, or empty when there is none.</param>
    public PhysicalMonitorWatch(
        Func<IReadOnlyList<DisplayTarget>> queryTargets,
        TimeProvider time,
        ILogger logger,
        string driverDevicePath = "")
    {
        _queryTargets = queryTargets ?? throw new ArgumentNullException(nameof(queryTargets));
        ArgumentNullException.ThrowIfNull(time);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _driverDevicePath = driverDevicePath;

        // The first poll runs before the timer exists, so Current already holds the first reading
        // on return unless that reading was held or failed.
        Poll();
        _timer = time.CreateTimer(_ => Poll(), null, PollInterval, PollInterval);
    }

    /// <summary>
    /// The display driver's device path, or empty when there is none.
    /// </summary>
    private readonly string _driverDevicePath;

    /// <inheritdoc />
    public IReadOnlyList<PhysicalMonitor>? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Raised when a changed reading survives the sway guard.
    /// </summary>
    public event Action<IReadOnlyList<PhysicalMonitor>>? Changed;

    /// <inheritdoc />
    public ValueTask<StepResult<IReadOnlyList<PhysicalMonitor>>> ReadNowAsync(CancellationToken cancellationToken) =>
        DedicatedThread.RunStep(
            "read physical monitors",
            () => StepResult.From(ToMonitors(_queryTargets())),
            cancellationToken);

    /// <inheritdoc />
    public void Dispose()
    {
        // The exchange lets only the first Dispose stop the timer; later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _timer.Dispose();
        }
    }

    private void Poll()
    {
        // Polls are skipped after disposal, and while another poll is still running.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _polling, 1) != 0)
        {
            return;
        }

        try
        {
            var targets = _queryTargets();

            // While a virtual monitor or a display of the driver is connected, the reading is not
            // of the physical monitors alone, so the list is held.
            if (targets.Any(static target => DisplayConfig.IsVirtualMonitor(target.MonitorDevicePath))
                || VirtualDisplayAdapter.CountDriverTargets(_driverDevicePath, targets) > 0)
            {
                _candidate = null;
                _logger.LogDebug("The physical monitor list is held while a SudoVDA monitor is connected");
                return;
            }

            var reading = ToMonitors(targets);
            // Example: with [A] published, a reading [B] only becomes the candidate. If the next
            // reading is also [B], it falls through and is published. If it is [C] instead, [C]
            // replaces [B] as the candidate.
            var published = Current;

            if (published is not null)
            {
                if (published.SequenceEqual(reading))
                {
                    _candidate = null;
                    return;
                }

                if (_candidate is null || !_candidate.SequenceEqual(reading))
                {
                    _candidate = reading;
                    return;
                }
            }

            _candidate = null;

            // Closed while the display configuration was being asked: a reading already started
            // must not land after the service itself has moved on.
            if (Volatile.Read(ref _disposed) == 0)
            {
                Publish(reading);
            }
        }
        catch (Exception error)
        {
            _candidate = null;
            _logger.LogDebug(error, "The physical monitors could not be read");
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    private void Publish(IReadOnlyList<PhysicalMonitor> reading)
    {
        Volatile.Write(ref _current, reading);
        _logger.LogInformation(
            "Physical monitors: {Count} ({Sizes})",
            reading.Count,
            string.Join(", ", reading.Select(static monitor => $"{monitor.Width}x{monitor.Height}@{monitor.RefreshHz}")));

        var changed = Changed;

        if (changed is null)
        {
            return;
        }

        // Each handler is called on its own and its failure is only logged, so one failing handler
        // neither skips the others nor reaches the timer callback.
        foreach (var handler in changed.GetInvocationList().Cast<Action<IReadOnlyList<PhysicalMonitor>>>())
        {
            try
            {
                handler(reading);
            }
            catch (Exception error)
            {
                _logger.LogDebug(error, "A physical monitor change handler failed");
            }
        }
    }

    private static IReadOnlyList<PhysicalMonitor> ToMonitors(IReadOnlyList<DisplayTarget> targets)
    {
        // Only active, non-virtual targets with a device name are kept, grouped by name without
        // regard to case. The primary monitor comes first, then the others from left to right and
        // top to bottom, and at most 16 are kept.
        return Array.AsReadOnly(
            targets
                .Where(static target => target.Active && !target.IsVirtual && target.GdiDeviceName.Length > 0)
                .GroupBy(static target => target.GdiDeviceName, StringComparer.OrdinalIgnoreCase)
                .Select(static group =>
                {
                    // One display can be reported more than once; the first report gives its place
                    // and size, the highest refresh among them its refresh.
                    var first = group.First();

                    return new PhysicalMonitor(
                        first.AdapterLuid,
                        first.TargetId,
                        first.GdiDeviceName,
                        first.X,
                        first.Y,
                        first.Width,
                        first.Height,
                        RefreshOf(group.Max(static clone => clone.RefreshHz)),
                        first.Primary,
                        first.Rotation != IdentityRotation);
                })
                .OrderByDescending(static monitor => monitor.Primary)
                .ThenBy(static monitor => monitor.X)
                .ThenBy(static monitor => monitor.Y)
                .Take(16)
                .ToArray());
    }

    private static int RefreshOf(double hz)
    {
        // Example: 59.94 rounds to 60 and is kept, 144 stays 144, and 0, 5000 or NaN (taken as 0)
        // each give 60.
        var rounded = double.IsFinite(hz) ? Math.Round(hz) : 0;

        return rounded is >= MinPlausibleRefreshHz and <= 1000 ? (int)rounded : UnknownRefreshHz;
    }
}
