/*
 * Installs one redirected printer through the backend. Under _openGate it decides where each
 * spooled job goes: held in _early until OnReady, handed to the PrintService afterwards, or
 * disposed once the relay or its session is gone. Reconcile switches whether the printer accepts
 * jobs. For a retired session it also drops the held jobs and tells the service the printer is
 * removed. Dispose applies a final reconcile, then disposes the held jobs and the device.
 */
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Brings one redirected printer from the session onto the machine.
/// </summary>
/// <remarks>
/// <para>
/// The backend is asked for the printer at once, and the session's state then decides whether
/// the machine accepts or refuses jobs for it.
/// </para>
/// <para>
/// Every job spooled before the relay is ready is held, and handed to the print service once it
/// is, or dropped if the session has been retired by then.
/// </para>
/// </remarks>
internal sealed class PrinterRelay : DeviceRelay
{
    private readonly IPrinterBackend _backend;
    private readonly PrintService _service;

    /// <summary>
    /// Guards _device, _disposed, _ready and _early. Reconcile takes it inside _reconcileGate, and
    /// this file never takes the two locks in the opposite order.
    /// </summary>
    private readonly object _openGate = new();

    /// <summary>One change of what is open at a time.</summary>
    private readonly object _reconcileGate = new();
    /// <summary>
    /// Jobs spooled before OnReady. They are owned here until OnReady, Reconcile or Dispose moves
    /// or disposes them.
    /// </summary>
    private readonly List<SpooledPrintJob> _early = [];

    /// <summary>
    /// What the slot is open for. A printer begins open; the session closes it once it is known
    /// not to be wanted.
    /// </summary>
    private bool _applied = true;
    private IPrinterDevice? _device;
    private bool _disposed;
    /// <summary>
    /// Stays false until OnReady. After that, OnJobSpooled sends jobs straight to the service.
    /// </summary>
    private bool _ready;

    /// <summary>Builds the relay but does not open the printer.</summary>
    public PrinterRelay(DeviceScope scope, DeviceSlot slot, IPrinterBackend backend, PrintService service)
        : base(scope, slot)
    {
        _backend = backend;
        _service = service;
    }

    /// <summary>The format and direction the client is offering this printer's jobs in.</summary>
    public PrinterOfferParameters Offer => Slot.Printer;

    /// <summary>
    /// Installs the printer on the machine.
    /// </summary>
    /// <remarks>
    /// Whether it ends up closed is left to the session rather than read from here: this is called
    /// in the middle of the reconcile that decides it, on the same thread that holds it.
    /// </remarks>
    public override async ValueTask OpenAsync(CancellationToken cancellationToken)
    {
        // Awaited outside the lock, so a Dispose may finish first. The check below handles that.
        var device = await _backend.AddPrinterAsync(
            new PrinterRequest(Slot.DisplayName, Slot.Printer),
            cancellationToken).ConfigureAwait(false);

        bool disposed;
        lock (_openGate)
        {
            disposed = _disposed;
            if (!disposed)
            {
                _device = device;
                // Handlers are attached only after the device is stored, so no job arrives before
                // disposal can find the device, and under the lock, so Dispose always detaches them.
                device.JobSpooled += OnJobSpooled;
                device.Failed += OnDeviceFailed;
            }
        }

        if (disposed)
        {
            // The whole session ended while this was being created. Nothing is left owning it.
            DisposeQuietly(device);
            throw new OperationCanceledException("The printer was removed while it was being created.");
        }
    }

    /// <summary>Starts handling what the native side spooled while the client was being waited for.</summary>
    public override void OnReady()
    {
        List<SpooledPrintJob> early;
        lock (_openGate)
        {
            // Setting _ready and taking the snapshot under one lock means a job spooled
            // concurrently either lands in the snapshot or sees _ready and is enqueued directly.
            // It is never lost between the two.
            _ready = true;
            early = [.. _early];
            _early.Clear();
        }

        // The service is called outside the lock.
        foreach (var job in early)
        {
            if (IsRetired)
            {
                // Dropped rather than held for when the client returns, because a job that
                // waited out a disconnect is a document nobody asked for again.
                job.Dispose();
                continue;
            }
            _service.Enqueue(job, this);
        }
    }

    /// <summary>Opens or closes the printer for jobs to agree with the session's state.</summary>
    public override void Reconcile()
    {
        lock (_reconcileGate)
        {
            var wanted = Wanted;
            if (wanted == _applied)
            {
                return;
            }
            _applied = wanted;

            IPrinterDevice? device;
            // Stays empty unless the session is retired.
            var abandoned = new List<SpooledPrintJob>();
            lock (_openGate)
            {
                device = _device;
                // A session that will never come back has nothing to deliver what is only waiting
                //  for it to, and the printer itself is taken away right afterwards, which would
                // abort them on one thread while the send is already over it on another.
                if (IsRetired)
                {
                    abandoned = [.. _early];
                    _early.Clear();
                }
            }

            try
            {
                // The device is null if OpenAsync has not stored it yet. A failure is logged, and
                // _applied still records the new state.
                device?.SetAcceptingJobs(wanted);
            }
            catch (Exception exception)
            {
                Scope.Logger.LogWarning(exception, "Telling the printer {RedirectId} to {Verb} jobs failed",
                    RedirectId, wanted ? "accept" : "refuse");
            }

            // Abandoned jobs are disposed outside _openGate.
            foreach (var job in abandoned)
            {
                job.Dispose();
            }
            // The service is woken on every change, and is told of the removal only for a retired
            // session.
            if (IsRetired)
            {
                _service.PrinterRemoved(this);
            }
            _service.Wake();
        }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Dispose goes through the gate like every other change of what is open, so a retirement
        // still waiting on it is never applied afterwards, which would reopen a printer with
        // nothing left to close it.
        Reconcile();

        IPrinterDevice? device;
        List<SpooledPrintJob> early;
        lock (_openGate)
        {
            // A second Dispose returns here, after the reconcile above has run.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            device = _device;
            _device = null;
            // Held jobs are taken under the lock so that OnReady and OnJobSpooled can no longer
            // reach them.
            early = [.. _early];
            _early.Clear();
        }

        // The service is told before the held jobs and the device are disposed.
        _service.PrinterRemoved(this);

        // What was waiting and has not started is dropped with the printer.
        foreach (var job in early)
        {
            job.Dispose();
        }

        if (device is not null)
        {
            device.Failed -= OnDeviceFailed;
            DisposeQuietly(device);
            device.JobSpooled -= OnJobSpooled;
        }
    }

    private void OnDeviceFailed(DeviceFailure failure)
    {
        ReportFailure(failure);
    }

    private void OnJobSpooled(SpooledPrintJob job)
    {
        // Set when the relay is disposed or the session retired, in which case the job is disposed
        // below instead of being enqueued.
        var hold = false;
        lock (_openGate)
        {
            // Nothing is running yet while the client is still locating itself, and what is
            // spooled then is handled once it is.
            if (!_disposed && !_ready && !IsRetired)
            {
                _early.Add(job);
                return;
            }
            hold = _disposed || IsRetired;
        }

        if (hold)
        {
            // Gone before it was handled, because either its session is dead or its printer is.
            job.Dispose();
            return;
        }

        // Reached only once the relay is ready, not disposed and not retired.
        _service.Enqueue(job, this);
    }

    private void DisposeQuietly(IDisposable device)
    {
        try
        {
            device.Dispose();
        }
        catch (Exception exception)
        {
            // Removal failures are logged and not rethrown.
            Scope.Logger.LogWarning(exception, "Removing the printer {RedirectId} failed", RedirectId);
        }
    }
}
