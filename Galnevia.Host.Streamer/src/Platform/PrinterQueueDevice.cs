/*
 * Bridges one IPP printer on the host's server, and its spooler queue, to the device interface.
 * Received jobs are mapped and handed to JobSpooled handlers, and a lost queue is reported once
 * through Failed. All changing state is guarded by _gate, while handlers, the server and the queue
 * are called outside the lock. Jobs that come before any handler are held up to MaxEarlyJobs and
 * given to the next handler added, and a failure that comes before any Failed handler is replayed
 * to the first one. Dispose tears down in a fixed order: it stops accepting, removes the queue,
 * removes the printer, then calls _forget.
 */
using Galnevia.Ipp;
using Galnevia.Host.Platform.Printing;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// One printer carried to the machine behind it: an IPP printer on the
/// server and the spooler queue that accepts from it.
/// </summary>
internal sealed class PrinterQueueDevice : IPrinterDevice
{
    // A job may arrive before anyone listens for jobs. Up to this many are
    // kept until a handler is added; past that they are dropped.
    private const int MaxEarlyJobs = 8;

    private readonly IppPrinterServer _server;
    private readonly string _printerId;
    private readonly PrinterOfferParameters _offer;
    private readonly ILogger _logger;
    /// <summary>
    /// _forget runs at the end of the first Dispose that finds the device neither disposed nor
    /// abandoned, even when queue removal fails; _removalFailed runs only when removal reports
    /// failure or throws.
    /// </summary>
    private readonly Action<PrinterQueueDevice> _forget;
    private readonly Action _removalFailed;
    /// <summary>
    /// These jobs are still owned by this device and are disposed here if they are never delivered.
    /// </summary>
    private readonly List<SpooledPrintJob> _early = new();
    private readonly object _gate = new();

    private Action<SpooledPrintJob>? _jobHandlers;
    private Action<DeviceFailure>? _failedHandlers;
    private DeviceFailure? _failure;
    /// <summary>
    /// This flag records whether the stored _failure has reached any handler, so it is replayed at
    /// most once.
    /// </summary>
    private bool _failureRaised;
    private PrintQueue? _queue;
    private bool _disposed;

    public PrinterQueueDevice(
        IppPrinterServer server,
        string printerId,
        PrinterOfferParameters offer,
        ILogger logger,
        Action<PrinterQueueDevice> forget,
        Action removalFailed)
    {
        _server = server;
        _printerId = printerId;
        _offer = offer;
        _logger = logger;
        _forget = forget;
        _removalFailed = removalFailed;
    }

    public string PrinterId => _printerId;

    public event Action<SpooledPrintJob>? JobSpooled
    {
        add
        {
            List<SpooledPrintJob> early;
            lock (_gate)
            {
                _jobHandlers += value;
                // Buffered jobs go only to the handler being added, after the lock is released; if
                // the handler is null, Deliver disposes them.
                early = _early.ToList();
                _early.Clear();
            }

            foreach (var job in early)
            {
                Deliver(value, job);
            }
        }
        remove
        {
            lock (_gate)
            {
                _jobHandlers -= value;
            }
        }
    }

    public event Action<DeviceFailure>? Failed
    {
        add
        {
            DeviceFailure? replay = null;
            lock (_gate)
            {
                _failedHandlers += value;
                // A failure that no handler has seen yet is replayed to this handler and marked as
                // raised, so a second late handler gets nothing.
                if (_failure is { } failure && !_failureRaised && value is not null)
                {
                    _failureRaised = true;
                    replay = failure;
                }
            }

            if (replay is { } late)
            {
                RaiseFailed(value, late);
            }
        }
        remove
        {
            lock (_gate)
            {
                _failedHandlers -= value;
            }
        }
    }

    /// <summary>
    /// Attached once the queue exists: the place the queue's disappearance
    /// is listened for, and the queue to remove on close.
    /// </summary>
    public void Attach(PrintQueue queue)
    {
        lock (_gate)
        {
            _queue = queue;
        }

        // Dispose unsubscribes before it calls Remove, and Fail ignores any loss once the device
        // is disposed.
        queue.Lost += OnLost;
    }

    /// <summary>
    /// A job from the peer.
    /// </summary>
    public void OnJob(IppReceivedJob job)
    {
        SpooledPrintJob presented;
        try
        {
            // If mapping fails, the received job is disposed directly, because no SpooledPrintJob
            // has taken it over.
            presented = PrinterJobMapping.ToSpooledJob(job, _offer);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A print job for printer {PrinterId} could not be taken over and is dropped", _printerId);
            job.Dispose();
            return;
        }

        Action<SpooledPrintJob>? handler;
        lock (_gate)
        {
            // After disposal the handler is forced to null, so the job is disposed below instead
            // of being buffered. With no handler, the first 8 jobs wait in _early and a ninth is
            // disposed at once.
            handler = _disposed ? null : _jobHandlers;
            if (!_disposed && handler is null && _early.Count < MaxEarlyJobs)
            {
                _early.Add(presented);
                return;
            }
        }

        if (handler is null)
        {
            presented.Dispose();
            return;
        }

        Deliver(handler, presented);
    }

    public void SetAcceptingJobs(bool accepting)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
        }

        // A printer that is already gone from the server is only reported.
        if (!_server.SetAccepting(_printerId, accepting))
        {
            _logger.LogWarning(
                "Printer {PrinterId} is not on the server any more: it cannot be told to {Verb} jobs",
                _printerId,
                accepting ? "accept" : "refuse");
        }
    }

    public void Dispose()
    {
        List<SpooledPrintJob> early;
        PrintQueue? queue;
        lock (_gate)
        {
            // A second Dispose, or one after Abandon, returns here and touches neither the server
            // nor the queue.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            early = _early.ToList();
            _early.Clear();
            queue = _queue;
        }

        foreach (var job in early)
        {
            job.Dispose();
        }

        // the server stops taking jobs first.
        _server.SetAccepting(_printerId, false);
        try
        {
            if (queue is not null)
            {
                queue.Lost -= OnLost;
                // A reported failure and a thrown exception both lead to _removalFailed; either
                // way, the finally block still removes the printer from the server.
                var removal = queue.Remove();
                if (removal.Succeeded)
                {
                    _logger.LogInformation("Print queue of printer {PrinterId} removed: {Removal}", _printerId, removal.Message);
                }
                else
                {
                    // Reported, and the queue is looked for again.
                    _logger.LogWarning(
                        "Print queue of printer {PrinterId} could not be removed, it is looked for again in the background: {Removal}",
                        _printerId,
                        removal);
                    _removalFailed();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Removing the print queue of printer {PrinterId} failed, it is looked for again in the background", _printerId);
            _removalFailed();
        }
        finally
        {
            // the printer leaves the server only after its queue.
            _server.RemovePrinter(_printerId);
            _forget(this);
        }
    }

    /// <summary>
    /// Clears the jobs kept before a handler came and stops taking more,
    /// for where the queue that would have fed them was never taken.
    /// </summary>
    /// <remarks>
    /// Neither the server nor a queue is touched.
    /// </remarks>
    public void Abandon()
    {
        List<SpooledPrintJob> early;
        lock (_gate)
        {
            // Setting _disposed makes later OnJob calls dispose their jobs and makes a later
            // Dispose return at once, so the server printer and any attached queue are left as
            // they are.
            _disposed = true;
            early = _early.ToList();
            _early.Clear();
        }

        foreach (var job in early)
        {
            job.Dispose();
        }
    }

    private void OnLost(PrintQueueLoss loss)
    {
        // A stopped spooler or an unreadable print system counts as ServiceUnavailable; a removed
        // queue counts as NoSuchDevice.
        var code = loss.Kind is PrintQueueLossKind.SpoolerStopped or PrintQueueLossKind.SystemUnavailable
            ? DeviceFailureCode.ServiceUnavailable
            : DeviceFailureCode.NoSuchDevice;

        _logger.LogWarning("The print queue of printer {PrinterId} is lost: {Reason}", _printerId, loss.Message);
        Fail(new DeviceFailure(code, loss.Message));
    }

    private void Fail(DeviceFailure failure)
    {
        Action<DeviceFailure>? handlers;
        lock (_gate)
        {
            // Only the first failure is kept, and one that comes after disposal is ignored. With
            // no handler yet, _failureRaised stays false, so the first Failed subscriber receives
            // it.
            if (_disposed || _failure is not null)
            {
                return;
            }

            _failure = failure;
            handlers = _failedHandlers;
            _failureRaised = handlers is not null;
        }

        RaiseFailed(handlers, failure);
    }

    private void RaiseFailed(Action<DeviceFailure>? handlers, DeviceFailure failure)
    {
        try
        {
            // Exceptions from handlers are logged and swallowed, so neither the queue's Lost
            // notification nor the subscribe call that replayed the failure sees them.
            handlers?.Invoke(failure);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A handler of the failure of printer {PrinterId} failed", _printerId);
        }
    }

    private void Deliver(Action<SpooledPrintJob>? handler, SpooledPrintJob job)
    {
        try
        {
            // If the handler throws, its job is disposed in the catch, even if the handler had
            // already started using it.
            handler?.Invoke(job);

            // an unclaimed job is released, never left on the spool.
            if (handler is null)
            {
                job.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A handler of the jobs of printer {PrinterId} failed; the job is dropped", _printerId);
            job.Dispose();
        }
    }
}
