/*
 * Shared base of the simulated backends. CreateAsync counts the open, stalls on CreateGate when
 * one is set, takes any pending FailNext, and otherwise builds a device through the derived
 * class's factory and records it. A lock guards the device list and the pending failure, while the
 * open counter uses Interlocked. Each recorded device can look up RemoveGate, so its disposal
 * stalls on whatever gate the backend holds at that moment.
 */
namespace Galnevia.Host.Runtime.Simulation;

using Devices;
using Protocol.Session;

/// <summary>
/// The bookkeeping shared by every simulated backend: the devices it created,
/// the gates that stall creation and removal, and a one-shot induced failure
/// of the next open.
/// </summary>
/// <typeparam name="TDevice">The simulated device the backend creates.</typeparam>
public abstract class SimulatedBackend<TDevice>
    where TDevice : SimulatedDevice
{
    /// <summary>
    /// Guards <see cref="_devices"/> and <see cref="_failNext"/>.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>
    /// Every device created so far, oldest first.
    /// </summary>
    private readonly List<TDevice> _devices = new List<TDevice>();

    /// <summary>
    /// The failure the next open reports, if any; only read or written under
    /// <see cref="_gate"/>.
    /// </summary>
    private (DeviceFailureCode Code, string Text)? _failNext;

    /// <summary>
    /// The number of opens asked for.
    /// </summary>
    private int _opened;

    /// <summary>
    /// Gets or sets the gate every open stalls on before it creates a device,
    /// or <see langword="null"/> for none.
    /// </summary>
    public SimulatedGate? CreateGate { get; set; }

    /// <summary>
    /// Gets or sets the gate every device disposal stalls on, or
    /// <see langword="null"/> for none.
    /// </summary>
    public SimulatedGate? RemoveGate { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a stall on
    /// <see cref="CreateGate"/> ends when the open is cancelled.
    /// </summary>
    public bool HonourCancellation { get; set; } = true;

    /// <summary>
    /// Gets how many opens were asked for, failed ones included.
    /// </summary>
    public int OpenCalls => Volatile.Read(ref this._opened);

    /// <summary>
    /// Gets every device created so far, oldest first, disposed ones included.
    /// </summary>
    public IReadOnlyList<TDevice> AllDevices
    {
        get
        {
            lock (this._gate)
            {
                // The list is copied under the lock, so the caller gets a snapshot that later
                // opens do not change.
                return [.. this._devices];
            }
        }
    }

    /// <summary>
    /// Gets the devices created so far that have not been disposed.
    /// </summary>
    public IReadOnlyList<TDevice> Live
    {
        get
        {
            lock (this._gate)
            {
                // Disposal is checked at read time. A device whose Dispose is stalled on a removal
                // gate already counts as disposed, because the flag is set before the stall.
                return [.. this._devices.Where(d => !d.IsDisposed)];
            }
        }
    }

    /// <summary>
    /// Gets the most recently created device, or <see langword="null"/> when
    /// none has been created.
    /// </summary>
    public TDevice? Latest
    {
        get
        {
            lock (this._gate)
            {
                return this._devices.Count != 0 ? this._devices[^1] : default;
            }
        }
    }

    /// <summary>
    /// Makes the next open fail with <paramref name="code"/>.
    /// </summary>
    /// <param name="code">What is wrong.</param>
    /// <param name="text">Diagnostic text that never names a fix.</param>
    public void FailNext(DeviceFailureCode code, string text = "simulated failure")
    {
        lock (this._gate)
        {
            // Only one failure can be pending, and a second call replaces the first. For example,
            // FailNext(A) then FailNext(B) makes the next open fail with B, and the open after
            // that succeeds.
            this._failNext = (code, text);
        }
    }

    /// <summary>
    /// Opens a device: stalls on <see cref="CreateGate"/>, reports a failure
    /// set by <see cref="FailNext"/>, and otherwise records what
    /// <paramref name="make"/> creates.
    /// </summary>
    /// <param name="make">Creates the device.</param>
    /// <param name="cancellationToken">Cancels the stall.</param>
    /// <returns>The new device.</returns>
    protected async ValueTask<TDevice> CreateAsync(Func<TDevice> make, CancellationToken cancellationToken)
    {
        // The open is counted first, so OpenCalls includes opens that stall, are cancelled or
        // fail.
        Interlocked.Increment(ref this._opened);

        // The gate is read once, so replacing CreateGate later does not affect an open that is
        // already stalled.
        SimulatedGate? gate = this.CreateGate;
        if (gate is not null)
        {
            // If cancellation is honoured and fires, OperationCanceledException leaves here. No
            // device is made, and any pending failure stays in place for the next open.
            await gate.WaitAsync(cancellationToken, this.HonourCancellation).ConfigureAwait(false);
        }

        (DeviceFailureCode Code, string Text)? failure;
        lock (this._gate)
        {
            // The failure is taken and cleared under one lock, so exactly one open uses it even
            // when several opens race.
            failure = this._failNext;
            this._failNext = null;
        }

        // The failure is checked after the stall, so a FailNext set while an open is held at the
        // gate still applies to that open.
        if (failure is { } fail)
        {
            throw new DeviceBackendException(fail.Code, fail.Text);
        }

        // If make throws, the exception leaves this method, nothing is recorded, and a pending
        // failure has already been used up.
        TDevice device = make();
        // The lambda reads RemoveGate each time it is called, so gates set or replaced after
        // creation still take effect.
        device.GateSource = () => this.RemoveGate;

        lock (this._gate)
        {
            // A device is added only once make has succeeded, so AllDevices never holds a
            // half-built device.
            this._devices.Add(device);
        }

        return device;
    }
}
