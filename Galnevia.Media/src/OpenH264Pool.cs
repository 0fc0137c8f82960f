/*
 * Serializes every software encoder open and close in the process through one monitor and counts
 * the open encoders, so the shared thread pool is sized by the first open and ends with the last
 * close. EnterOpen returns holding that monitor; inside it the opener is expected to take Threads,
 * open, call Opened, then dispose the returned lock. A reconfiguration claims the pool with
 * TryReserve, closes its old encoders until the count reaches zero, then opens its new ones, while
 * foreign opens wait up to two seconds for the reservation's Dispose.
 */
using System.Diagnostics;

namespace Galnevia.Media;

/// <summary>
/// Reserves the drained software encoder pool for one reconfiguration; foreign
/// opens wait until it is released.
/// </summary>
public sealed class SoftwareEncoderReconfiguration : IDisposable
{
    /// <summary>
    /// Completed by Dispose; RunContinuationsAsynchronously keeps waiters' continuations off the
    /// disposing thread.
    /// </summary>
    readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Only touched under OpenH264Pool.Sync.
    internal bool Drained;

    /// <summary>
    /// Starts true when nothing was open at reservation time; otherwise the last Close sets it.
    /// </summary>
    internal SoftwareEncoderReconfiguration(bool drained) => Drained = drained;
    internal bool IsReleased => _released.Task.IsCompleted;

    internal bool WaitForRelease(TimeSpan timeout) => _released.Task.Wait(timeout);

    /// <summary>Releases the reservation.</summary>
    public void Dispose() => _released.TrySetResult();
}

/// <summary>
/// The one lock and census around libopenh264's process global thread pool.
/// Every open and every close of a software encoder takes a lock shared by all
/// encoders of the process; only the first open sizes the pool and only the
/// last close releases it. A reconfiguration can reserve the drained pool so
/// that its own encoders open before any foreign one.
/// </summary>
internal static class OpenH264Pool
{
    internal static int ActiveCount => Volatile.Read(ref _active);

    static readonly object Sync = new();

    // The reservation currently protecting the drained pool, if any. Only
    // touched under Sync.
    static SoftwareEncoderReconfiguration? _reservation;
    static readonly TimeSpan ForeignOpenWait = TimeSpan.FromSeconds(2);

    // Only ever written under Sync.
    static int _active;

    // The thread count the live pool was opened with.
    static int _threads;

    /// <summary>
    /// Reserves the pool for a reconfiguration when no other reservation exists
    /// and <paramref name="expectedActiveCount"/> encoders are still open.
    /// </summary>
    internal static bool TryReserve(
        int expectedActiveCount,
        out SoftwareEncoderReconfiguration? reservation)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expectedActiveCount);

        reservation = null;
        // A busy lock reports failure at once instead of waiting.
        if (!Monitor.TryEnter(Sync)) return false;
        try
        {
            ForgetReleasedReservation();
            // The reserver must name exactly how many encoders are still open; reserving with 2
            // while 3 are open fails.
            if (_reservation is not null || _active != expectedActiveCount) return false;
            reservation = _reservation = new(Volatile.Read(ref _active) == 0);
            return true;
        }
        finally { Monitor.Exit(Sync); }
    }

    /// <summary>Enters the global lock for an open; disposing the result leaves it.</summary>
    internal static IDisposable EnterOpen(SoftwareEncoderReconfiguration? reservation)
    {
        var started = Stopwatch.GetTimestamp();
        TimeSpan Remaining() => ForeignOpenWait - Stopwatch.GetElapsedTime(started);

        // Waits for a foreign reservation to be released until the deadline;
        // a reservation is never adopted by anyone but its owner.
        TimeSpan remaining;
        SoftwareEncoderReconfiguration? owner;
        do
        {
            remaining = Remaining();
            if (remaining <= TimeSpan.Zero || !Monitor.TryEnter(Sync, remaining))
                throw new VideoCodecException(
                    "the shared software encoder pool is busy opening or closing another encoder.");
            try
            {
                ForgetReleasedReservation();
                owner = _reservation;
                // The pool is free or belongs to this caller's reservation; either way the monitor
                // stays held until OpenLock releases it.
                if (owner is null || owner == reservation)
                {
                    // A reservation holder may open only while its reservation is current, not
                    // disposed, and every earlier encoder has closed.
                    if (reservation is not null &&
                        (reservation.IsReleased || owner != reservation || !reservation.Drained))
                        throw new VideoCodecException(
                            "the software encoder reconfiguration was released or its previous encoders are still open.");
                    return new OpenLock();
                }
            }
            catch
            {
                // The monitor was entered above, so it must be left before the exception escapes.
                Monitor.Exit(Sync);
                throw;
            }
            Monitor.Exit(Sync);
            // Waits outside the lock for the foreign reservation's Dispose within what remains of
            // the two seconds, then retries; a timeout falls through to the exception below.
            remaining = Remaining();
        }
        while (remaining > TimeSpan.Zero && owner.WaitForRelease(remaining));

        throw new VideoCodecException(
            "the shared software encoder pool is being reconfigured.");
    }

    /// <summary>The team count an Open under the lock should request.</summary>
    internal static int Threads(int requested) => _active == 0 ? requested : _threads;

    /// <summary>Counts an Open that the whole process now holds.</summary>
    internal static void Opened(int threads)
    {
        // Relies on the caller still holding the monitor from EnterOpen; only the first open
        // records the team size that later opens reuse.
        if (_active == 0) _threads = threads;
        Volatile.Write(ref _active, _active + 1);
    }

    /// <summary>
    /// Counts a Close and runs it under the lock; the last Close marks a
    /// pending reservation as drained.
    /// </summary>
    internal static void Close(Action free)
    {
        lock (Sync)
        {
            // free runs inside the monitor so a native free never overlaps another encoder's open.
            free();
            Volatile.Write(ref _active, _active - 1);
            if (_active == 0)
            {
                _threads = 0;
                // Marks the reservation drained so its owner's EnterOpen calls can now succeed.
                if (_reservation is not null) _reservation.Drained = true;
            }
        }
    }

    static void ForgetReleasedReservation()
    {
        var previous = _reservation;
        // A disposed reservation is dropped here, lazily, so Dispose itself needs no lock.
        if (previous is not null && previous.IsReleased) _reservation = null;
    }

    sealed class OpenLock : IDisposable
    {
        public void Dispose() => Monitor.Exit(OpenH264Pool.Sync);
    }
}
