/*
 * Holds the monitor list a test sets, starting with a single primary 1920x1080 monitor. Readers
 * get the current list without locking, and subscribers hear about each replacement. Set sorts the
 * new list and swaps it in whole, so a reader sees either the old list or the new one.
 */
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// The seat a test dresses, so it decides whether its room has a monitor and what monitor it has.
/// Built with one primary 1920x1080 monitor on a room's seat.
/// </summary>
public sealed class SimulatedPhysicalMonitors : IPhysicalMonitors
{
    private IReadOnlyList<PhysicalMonitor> _current = Array.AsReadOnly(new[] { new PhysicalMonitor(0, 1,
        @"\\.\DISPLAY1", 0, 0, 1920, 1080, 60, true, false) });

    /// <inheritdoc />
    public IReadOnlyList<PhysicalMonitor> Current => Volatile.Read(ref _current);

    /// <inheritdoc />
    public event Action<IReadOnlyList<PhysicalMonitor>>? Changed;

    /// <summary>
    /// Puts a different set of monitors on the seat, the way a cable is plugged or dressed. The
    /// primary one first, the way the real observer orders them.
    /// </summary>
    public void Set(IReadOnlyList<PhysicalMonitor> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // Sorted primary first, then by X, then by Y; a non-primary monitor at X=0 and a primary
        // one at X=1920 come out as the primary first.
        IReadOnlyList<PhysicalMonitor> ordered = Array.AsReadOnly(
            [.. monitors.OrderByDescending(monitor => monitor.Primary).ThenBy(monitor => monitor.X).ThenBy(monitor => monitor.Y)]);
        // The list is published before Changed fires, so a handler reading Current already sees
        // the new list.
        Volatile.Write(ref _current, ordered);
        Changed?.Invoke(ordered);
    }

    /// <inheritdoc />
    public ValueTask<StepResult<IReadOnlyList<PhysicalMonitor>>> ReadNowAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(StepResult.From(Current));
    }
}
