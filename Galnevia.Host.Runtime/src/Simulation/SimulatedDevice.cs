/*
 * Base of every simulated device. It keeps the display name, a Failed event that tests fire
 * through Break, and a Dispose that runs only once. Dispose sets the disposed flag, stalls on the
 * owning backend's current removal gate, and then calls the derived OnDisposed.
 */
namespace Galnevia.Host.Runtime.Simulation;

using Devices;
using Protocol.Session;

/// <summary>
/// The disposed flag and the induced-failure surface shared by every simulated
/// device.
/// </summary>
public abstract class SimulatedDevice : IRedirectedDevice
{
    /// <summary>
    /// The disposed flag, 0 or 1.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Initialises a new instance of the <see cref="SimulatedDevice"/> class.
    /// </summary>
    /// <param name="displayName">
    /// The OS-visible name the simulated device is reported under.
    /// </param>
    protected SimulatedDevice(string displayName) => this.DisplayName = displayName;

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="Dispose"/> has ended the
    /// device – the assertion a supervisor's reconcile has worked.
    /// </summary>
    public bool IsDisposed => Volatile.Read(ref this._disposed) != 0;

    /// <summary>
    /// Gets or sets where the backend's removal gate is looked up – wired at
    /// creation, so <see cref="Dispose"/> stalls on whatever gate the backend
    /// holds at that moment.
    /// </summary>
    internal Func<SimulatedGate?>? GateSource { get; set; }

    /// <inheritdoc />
    public event Action<DeviceFailure>? Failed;

    /// <summary>
    /// Reports a failure of the device as if it had gone wrong on its own.
    /// </summary>
    /// <param name="code">What is wrong.</param>
    /// <param name="text">Diagnostic text that never names a fix.</param>
    public void Break(DeviceFailureCode code, string text = "simulated failure") =>
        this.Failed?.Invoke(new DeviceFailure(code, text));

    /// <summary>
    /// Ends the simulated device. Idempotent.
    /// </summary>
    public void Dispose()
    {
        // Interlocked.Exchange sets the flag and returns its old value, so only the first caller
        // continues. A second call returns at once, without waiting on the gate or for OnDisposed.
        if (Interlocked.Exchange(ref this._disposed, 1) != 0)
        {
            return;
        }

        // A closed removal gate holds the disposal until the test releases it.
        this.GateSource?.Invoke()?.Wait();

        // OnDisposed runs only after the gate opens, so while a removal is held, IsDisposed is
        // already true but OnDisposed has not run.
        this.OnDisposed();
    }

    /// <summary>
    /// Releases the adaptation's own resources; runs once.
    /// </summary>
    protected virtual void OnDisposed()
    {
    }
}
