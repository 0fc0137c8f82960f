/*
 * Decides whether local input on the host should hand control back from the remote session. Key
 * presses, button presses and releases, and wheel events ask for takeover at once. Pointer moves
 * only add their length to a sliding time window, and ask for takeover once the summed travel
 * passes the threshold. Every takeover request clears the stored travel, so the next decision
 * starts from zero.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// A local input event observed on the host.
/// </summary>
public readonly record struct PhysicalInputObservation(
    PhysicalInputKind Kind,
    TimeSpan Timestamp,
    int Dx = 0,
    int Dy = 0,
    int VirtualKey = 0)
{
    public const int EnterVirtualKey = 0x0D;

    /// <summary>
    /// virtualKey defaults to 0, so IsEnterPress stays false unless the caller passes the key code.
    /// </summary>
    public static PhysicalInputObservation Key(bool down, TimeSpan timestamp, int virtualKey = 0) =>
        new(down ? PhysicalInputKind.KeyDown : PhysicalInputKind.KeyUp, timestamp, VirtualKey: virtualKey);
    public static PhysicalInputObservation Button(bool down, TimeSpan timestamp) =>
        new(down ? PhysicalInputKind.ButtonDown : PhysicalInputKind.ButtonUp, timestamp);
    public static PhysicalInputObservation Wheel(TimeSpan timestamp) =>
        new(PhysicalInputKind.Wheel, timestamp);
    public static PhysicalInputObservation Move(int dx, int dy, TimeSpan timestamp) =>
        new(PhysicalInputKind.PointerMove, timestamp, dx, dy);

    /// <summary>
    /// Key-up of the same key does not count as an Enter press.
    /// </summary>
    public bool IsEnterPress => Kind == PhysicalInputKind.KeyDown && VirtualKey == EnterVirtualKey;
}

public sealed class PhysicalInputMonitor
{
    private readonly double _thresholdPixels;
    private readonly TimeSpan _window;
    /// <summary>
    /// Moves are held in arrival order, so the oldest sits at the head for expiry; _travel is the
    /// running sum of their distances.
    /// </summary>
    private readonly Queue<(TimeSpan Time, double Distance)> _moves = new();
    private double _travel;
    /// <summary>
    /// Kept so that a timestamp earlier than the previous move can be detected.
    /// </summary>
    private TimeSpan _lastMoveAt;

    public PhysicalInputMonitor(
        int pointerTravelThresholdPixels = 50,
        TimeSpan? pointerTravelWindow = null)
    {
        // A zero threshold is allowed, and then any non-zero move exceeds it.
        ArgumentOutOfRangeException.ThrowIfNegative(pointerTravelThresholdPixels);
        _thresholdPixels = pointerTravelThresholdPixels;
        _window = pointerTravelWindow ?? TimeSpan.FromMilliseconds(500);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_window, TimeSpan.Zero, nameof(pointerTravelWindow));
    }

    public PhysicalInputMonitor(HostSessionOptions options) : this(
        (options ?? throw new ArgumentNullException(nameof(options))).PointerTravelThresholdPixels,
        options.PointerTravelWindow)
    {
    }

    /// <summary>Observes a local input event.</summary>
    /// <returns><see langword="true"/> when it requests takeover.</returns>
    public bool Observe(PhysicalInputObservation observation)
    {
        switch (observation.Kind)
        {
            // KeyUp is not listed here, so it falls to the default case and never requests
            // takeover.
            case PhysicalInputKind.KeyDown:
            case PhysicalInputKind.ButtonDown:
            case PhysicalInputKind.ButtonUp:
            case PhysicalInputKind.Wheel:
                Reset();
                return true;
            case PhysicalInputKind.PointerMove:
                return ObserveMove(observation);
            default:
                return false;
        }
    }

    public double PointerTravel => _travel;

    public void Reset()
    {
        _moves.Clear();
        _travel = 0;
    }

    private bool ObserveMove(PhysicalInputObservation observation)
    {
        // Casting to double keeps the squares from overflowing int; for example, dx=3 and dy=4
        // give 5.
        var distance = Math.Sqrt(
            observation.Dx * (double)observation.Dx +
            observation.Dy * (double)observation.Dy);
        // A zero-length move leaves the window and _lastMoveAt untouched.
        if (distance <= 0)
            return false;

        var now = observation.Timestamp;
        if (_moves.Count > 0 && now < _lastMoveAt)
            Reset(); // tidsbasen er gået baglæns; læg ikke gammel bevægelse oveni

        // The test is strictly greater than the window, so with 500 ms an entry made at 100 ms
        // survives at 600 ms and is dropped at 601 ms.
        while (_moves.Count > 0 && now - _moves.Peek().Time > _window)
            _travel -= _moves.Dequeue().Distance;
        // Setting the sum to zero on an empty queue clears floating-point residue left by the
        // subtractions.
        if (_moves.Count == 0)
            _travel = 0;

        _moves.Enqueue((now, distance));
        _lastMoveAt = now;
        _travel += distance;
        // Travel equal to the threshold does not trigger; with threshold 50, moves of 30 and then
        // 25 inside the window reach 55 and request takeover.
        if (_travel <= _thresholdPixels)
            return false;

        Reset();
        return true;
    }
}
