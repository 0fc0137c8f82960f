/*
 * Forms the base of one redirected device. It keeps a three-phase lifecycle (opening, live,
 * retired) in an int that it reads with Volatile and changes with Interlocked. Wanted and
 * Delivering combine that phase with the scope's gate, so a device is cut off whenever either
 * closes. Failures reported before MarkInstalled are held, only the first one, and handed back by
 * it; after installation every report goes straight to Scope.Owner.OnRelayFailed. Join waits a
 * bounded time for a worker thread and never waits on the calling thread itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// One redirected device inside a session's app module.
/// </summary>
internal abstract class DeviceRelay : IDisposable
{
    /// <summary>
    /// _phase holds one of these values and no shown code moves it backwards. MarkLive moves it
    /// from Opening to Live, and Retire moves it from any phase to Retired.
    /// </summary>
    private const int Opening = 0;
    private const int Live = 1;
    private const int Retired = 2;

    /// <summary>
    /// Guards _installed and _earlyFailure together, so a failure report cannot fall between
    /// MarkInstalled setting the flag and reading the held failure.
    /// </summary>
    private readonly object _failureGate = new();

    private int _phase;
    private bool _installed;
    private DeviceFailure? _earlyFailure;

    protected DeviceRelay(DeviceScope scope, DeviceSlot slot)
    {
        Scope = scope;
        Slot = slot;
    }

    public DeviceScope Scope { get; }

    public DeviceSlot Slot { get; }

    public byte RedirectId => Slot.RedirectId;

    public Galnevia.Protocol.Session.DeviceKind Kind => Slot.Kind;

    /// <summary>
    /// Whether the device is live.
    /// </summary>
    public bool IsLive => Volatile.Read(in _phase) == Live;

    /// <summary>
    /// Whether the device stopped for good.
    /// </summary>
    public bool IsRetired => Volatile.Read(in _phase) == Retired;

    /// <summary>
    /// Whether the scope's gate is open and the device is not retired.
    /// </summary>
    protected bool Wanted => Scope.GateOpen && !IsRetired;

    /// <summary>
    /// Whether captured data may be sent to the client.
    /// </summary>
    protected bool Delivering => Scope.GateOpen && IsLive;

    /// <summary>
    /// Starts the device.
    /// </summary>
    public abstract ValueTask OpenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reports that sources settled and the device must decide again.
    /// </summary>
    public abstract void Reconcile();

    public abstract void Dispose();

    /// <summary>
    /// Starts a device the earlier phases left stopped.
    /// </summary>
    public virtual void ReplayReady()
    {
    }

    /// <summary>
    /// The pipeline settled and the pause state of the session is final.
    /// </summary>
    public virtual void OnReady()
    {
    }

    /// <summary>
    /// The compare-exchange changes the phase only from Opening, so a relay that is already retired
    /// is never made live.
    /// </summary>
    internal void MarkLive() =>
        Interlocked.CompareExchange(ref _phase, Live, Opening);

    /// <summary>
    /// Returns whether this call is the one that retired the relay.
    /// </summary>
    internal bool Retire() => Interlocked.Exchange(ref _phase, Retired) != Retired;

    /// <summary>
    /// Reports a device that failed.
    /// </summary>
    /// <remarks>
    /// A report made before the relay is installed is kept, the first one only, and
    /// returned by <see cref="MarkInstalled"/>.
    /// </remarks>
    protected void ReportFailure(DeviceFailure failure)
    {
        // Before installation only the first failure is kept. For example, two reports made before
        // MarkInstalled leave the first one stored and drop the second.
        lock (_failureGate)
        {
            if (!_installed)
            {
                _earlyFailure ??= failure;
                return;
            }
        }

        // The call is made outside the lock, so the owner's handler never runs while _failureGate
        // is held. After installation every report is forwarded, repeats included.
        Scope.Owner.OnRelayFailed(Scope, this, failure);
    }

    /// <summary>
    /// Sets the flag and returns the held failure, or null if none, in one step. The caller must
    /// act on that failure itself, because it is never forwarded. A later call returns the same
    /// failure again, since the field is not cleared.
    /// </summary>
    internal DeviceFailure? MarkInstalled()
    {
        lock (_failureGate)
        {
            _installed = true;
            return _earlyFailure;
        }
    }

    /// <summary>
    /// Waits for a relay worker to end, unless the caller is the worker itself.
    /// </summary>
    protected bool Join(Thread? worker)
    {
        // A null worker, or one that has already ended, counts as joined.
        if (worker is null || !worker.IsAlive)
        {
            return true;
        }

        // A thread waiting on itself would never return. So the worker gets false, meaning it is
        // still running.
        if (ReferenceEquals(worker, Thread.CurrentThread))
        {
            return false;
        }

        // The wait is a fixed 3 seconds, separate from the option timeouts. On timeout the thread
        // keeps running, a warning is logged and the caller gets false.
        if (!worker.Join(TimeSpan.FromSeconds(3)))
        {
            Scope.Logger.LogWarning(
                "The worker of device {RedirectId} did not end in time and is left behind",
                RedirectId);
            return false;
        }

        return true;
    }
}
