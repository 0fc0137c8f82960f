/*
 * Backs each redirected printer with a system print queue and a printer on a loopback IPP server,
 * whose received jobs are routed to that printer's device. The server starts with the first added
 * printer, and a printer enters the device table only after its queue exists and the server lists
 * it. Leftover cleanup deletes old spool files, but only while no server runs, and asks the queue
 * manager to clean up; an incomplete cleanup wakes or starts a background thread to look again.
 * _gate guards the shared state, _sweepGate runs cleanups one at a time, and Dispose cancels that
 * work before tearing down.
 */
using System.Net.Sockets;
using Galnevia.Host.Platform.Printing;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Ipp;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Backs printers for one stream on Windows: an IPP endpoint on the loopback and, for each
/// printer, a print queue that points at it. A printer lives as long as the session's
/// device does.
/// </summary>
/// <remarks>
/// Queues and spooled documents that an earlier run left behind (its process was killed)
/// are the adapter's to remove; what can't be removed yet is looked at again later.
/// </remarks>
public sealed partial class PrinterBackendAdapter : IPrinterBackend, IDisposable
{
    /// <summary>
    /// The sweep deletes only the files in the spool directory that match this pattern.
    /// </summary>
    private const string SpoolFilePattern = "fvipp-*.spool";

    private readonly PrintQueueManager _manager;
    private readonly PrinterAdapterOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Guards _server, _devices, _disposed, _leftoverThread and _leftoverRequests. The spool sweep
    /// and the server's start also run under it, so neither can happen during the other.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keeps calls to LookForLeftovers one at a time across threads.
    /// </summary>
    private readonly object _sweepGate = new();
    /// <summary>
    /// Cancelled by Dispose and linked into every cleanup's token, so a cleanup under way is asked
    /// to stop when the backend is disposed.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Set by every LookAgainLater call to wake the thread that looks for leftovers again.
    /// </summary>
    private readonly ManualResetEventSlim _lookAgain = new();
    /// <summary>
    /// Live devices by printer id, compared ordinally; OnJobReceived finds a job's device here.
    /// </summary>
    private readonly Dictionary<string, PrinterQueueDevice> _devices = new(StringComparer.Ordinal);

    /// <summary>
    /// Created by EnsureServer on first use and set to null by Dispose, so ServerPort reads 0
    /// before the start and after disposal.
    /// </summary>
    private IppPrinterServer? _server;
    private Thread? _leftoverThread;
    /// <summary>
    /// Incremented under _gate on every ask to look again, even while the thread is already
    /// running.
    /// </summary>
    private long _leftoverRequests;
    private bool _disposed;

    /// <param name="manager">The app's print queues.</param>
    /// <param name="options">Where the print server's spool directory is.</param>
    /// <param name="logger">Logs the queues and their documents.</param>
    internal PrinterBackendAdapter(PrintQueueManager manager, PrinterAdapterOptions options,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The queues this printer's devices live in.</summary>
    public PrintQueueManager Manager => _manager;

    /// <summary>Where the server started here listens (loopback), or 0 before it has started.</summary>
    public int ServerPort => Volatile.Read(ref _server)?.Port ?? 0;

    public async ValueTask<IPrinterDevice?> AddPrinterAsync(PrinterRequest request, CancellationToken cancellationToken)
    {
        // Checked up front so that a disposed backend throws before any server or queue is made;
        // EnsureServer checks again under the lock.
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        PrinterQueueDevice? device = null;
        try
        {
            // EnsureServer runs first because the queue points at the server's port, so the
            // first printer is what starts the server.
            var server = EnsureServer();
            var id = PrinterDescriptions.NewId();
            var uuid = Guid.NewGuid();
            var description = PrinterDescriptions.FromRequest(request, id, uuid);
            // The device forgets itself through Forget when it is disposed, and a queue it could
            // not remove is looked for again later.
            device = new PrinterQueueDevice(server, id, request.Offer, _logger, Forget, LookAgainLater);

            string queueName;
            try
            {
                // Makes the queue, then hands it to the server and the device table. The queue
                // points at the printer's path on the loopback server.
                var queue = await _manager.AddQueueAsync(uuid,
                    new Uri($"http://127.0.0.1:{server.Port}/ipp/print/{id}"),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                if (queue is null)
                {
                    // The add was called off: the printer is given up without a queue.
                    Withdraw(device);
                    return null;
                }

                queueName = queue.QueueName;
                device.Attach(queue);
                // EnsureServer is called again rather than reusing the earlier server, so a
                // backend disposed during the await throws here and the outer catch undoes the
                // device.
                AddToServer(EnsureServer(), description);
                // Entered last, so OnJobReceived finds a device only once its queue exists and the
                // server lists it; an earlier entry under the same id is replaced.
                lock (_gate) { _devices[id] = device; }
            }
            catch (PrintQueueException exception)
            {
                // Queue failures become device failures through FailureCodeOf; other exceptions
                // pass through unchanged.
                throw new DeviceBackendException(FailureCodeOf(exception.Outcome), exception.Message, exception);
            }
            _logger.LogInformation("Added print queue '{QueueName}' for printer {PrinterId} - {Name}",
                queueName, id, description.Name);
            return device;
        }
        catch
        {
            // Any failure, including the mapped one above, disposes the device and takes it off
            // the server, and off the table if it is the entry there.
            device?.Dispose();
            if (device is not null) { Forget(device); }
            throw;
        }
    }

    /// <summary>
    /// Removes the print queues and spooled documents that an earlier run left behind, and
    /// looks again later when not everything could be removed.
    /// </summary>
    public PrinterCleanupResult RemoveLeftovers(CancellationToken cancellationToken = default)
    {
        var cleanup = LookForLeftovers(cancellationToken);
        if (!cleanup.Complete)
        {
            // Only an incomplete result starts or wakes the later look.
            LookAgainLater();
        }
        return cleanup;
    }

    /// <summary>Looks for leftovers later when the manager's journal lists queues, or can't be read.</summary>
    public void WatchLeftovers()
    {
        try
        {
            // An empty journal means there are no earlier queues to remove; an unreadable one
            // falls through to look again, since it can't rule leftovers out.
            if (_manager.Journal.Read().Count == 0) { return; }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        LookAgainLater();
    }

    /// <summary>Whether the thread that looks for leftovers again is running.</summary>
    internal bool IsLookingForLeftovers
    {
        get { lock (_gate) { return _leftoverThread is not null; } }
    }

    /// <summary>Takes the queues down and closes the print server; running documents end with the queues.</summary>
    public void Dispose()
    {
        IppPrinterServer? server;
        List<PrinterQueueDevice> remaining;
        Thread? leftover;
        lock (_gate)
        {
            // A second Dispose returns here. Setting _disposed first makes later EnsureServer,
            // sweep and LookAgainLater calls throw or do nothing.
            if (_disposed) { return; }
            _disposed = true;
            server = _server;
            _server = null;
            remaining = _devices.Values.ToList();
            leftover = _leftoverThread;
        }
        // Cancelled before the join, so the linked token of a cleanup under way fires before the
        // wait starts.
        _stopping.Cancel();
        // A thread that's still running holds the handles; they are left to it.
        if (leftover is null || leftover.Join(TimeSpan.FromSeconds(10)))
        {
            _lookAgain.Dispose();
            _stopping.Dispose();
        }
        // Devices are disposed outside the lock from the snapshot taken above, and the queue
        // manager after them.
        foreach (var devices in remaining) { devices.Dispose(); }
        _manager.Dispose();
        // The caller may be a thread with a synchronization context, so the server is
        // disposed on a thread pool thread.
        if (server is not null)
        {
            Task.Run(() => server.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
    }

    private bool IsDisposed
    {
        get { lock (_gate) { return _disposed; } }
    }

    /// <summary>
    /// Any other outcome maps to UnsupportedSystem.
    /// </summary>
    internal static DeviceFailureCode FailureCodeOf(PrintQueueOutcome outcome) => outcome switch
    {
        PrintQueueOutcome.AccessDenied => DeviceFailureCode.AccessDenied,
        PrintQueueOutcome.Missing => DeviceFailureCode.NoSuchDevice,
        PrintQueueOutcome.Invalid => DeviceFailureCode.MalformedParameters,
        PrintQueueOutcome.ServiceUnavailable => DeviceFailureCode.Busy,
        _ => DeviceFailureCode.UnsupportedSystem,
    };

    private IppPrinterServer EnsureServer()
    {
        // The lock makes concurrent first adds share one server.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_server is { } server) { return server; }
            // Port 0 lets the system choose a free port; Start returns the port it bound, and the
            // log shows it on the loopback.
            var created = new IppPrinterServer(new IppServerOptions
            {
                Port = 0,
                SpoolDirectory = _options.SpoolDirectory,
                Limits = new IppServerLimits { MaxDocumentBytes = _options.MaxDocumentBytes },
            }, line => _logger.LogInformation("Print server: {Line}", line));
            // The handler is set before Start, so a job that arrives as soon as the server listens
            // is routed.
            created.JobReceived = OnJobReceived;
            try
            {
                var port = created.Start();
                _logger.LogInformation("Print server listens on 127.0.0.1:{Port}, spool directory '{Directory}'",
                    port, _options.SpoolDirectory);
            }
            catch (Exception exception) when (exception is SocketException or IOException or UnauthorizedAccessException)
            {
                // A server that fails to start is disposed and never stored, so _server stays null
                // and the next call tries again. Access errors map to PermissionDenied, and socket
                // and IO errors map to Busy.
                created.DisposeAsync().AsTask().GetAwaiter().GetResult();
                throw new DeviceBackendException(
                    exception is UnauthorizedAccessException ? DeviceFailureCode.AccessDenied : DeviceFailureCode.Busy,
                    $"the print server cannot be started: {exception.Message}", exception);
            }
            _server = created;
            return created;
        }
    }

    private static void AddToServer(IppPrinterServer server, IppPrinterDescription description)
    {
        try { server.AddPrinter(description); }
        catch (InvalidOperationException exception)
        {
            throw new DeviceBackendException(DeviceFailureCode.Occupied, exception.Message, exception);
        }
        catch (ArgumentException exception)
        {
            throw new DeviceBackendException(DeviceFailureCode.MalformedParameters, exception.Message, exception);
        }
    }

    /// <summary>Takes out the documents that were left by a print server that didn't remove them (its process was killed).</summary>
    /// <remarks>
    /// Only before this backend's print server starts and while the backend isn't disposed.
    /// </remarks>
    /// <returns>The removed files and the files that remain and weren't removed.</returns>
    private (int Removed, int Left) SweepSpoolDirectory()
    {
        lock (_gate)
        {
            // Holding _gate keeps EnsureServer from starting the server mid-sweep. Once a server
            // runs, or after Dispose, nothing is deleted, because the files may be this run's
            // documents.
            if (_server is not null || _disposed) { return (0, 0); }
            var removed = 0;
            var left = 0;
            try
            {
                // A missing directory means nothing was left, so the result is (0, 0) and nothing
                // is logged.
                if (!Directory.Exists(_options.SpoolDirectory)) { return (0, 0); }
                // For example, three matching files with one still locked give (2, 1); an
                // enumeration error partway through returns the counts reached so far.
                foreach (var file in Directory.EnumerateFiles(_options.SpoolDirectory, SpoolFilePattern))
                {
                    try
                    {
                        File.Delete(file);
                        removed++;
                    }
                    // Still locked or not ours to delete; counted as left.
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        left++;
                        _logger.LogWarning(exception,
                            "A document that an earlier streamer left in the spool directory could not be deleted");
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception,
                    "The spool directory '{Directory}' could not be looked at for documents that an earlier streamer left",
                    _options.SpoolDirectory);
            }
            if (removed + left > 0)
            {
                _logger.LogInformation(
                    "Documents left in the spool directory by an earlier streamer: {Removed} deleted, {Left} not deleted",
                    removed, left);
            }
            return (removed, left);
        }
    }

    /// <summary>Takes out the spooled documents and the print queues that an earlier run left behind.</summary>
    private PrinterCleanupResult LookForLeftovers(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // Linked so that either the caller's token or Dispose cancels the queue cleanup; the
        // source is disposed when this method returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _stopping.Token);
        lock (_sweepGate)
        {
            var (removedDocuments, leftDocuments) = SweepSpoolDirectory();
            var queues = _manager.CleanUp(cancellation.Token);
            if (queues.Entries.Count > 0 || queues.Problem != null)
            {
                _logger.LogInformation(
                    "Print queues left by an earlier streamer: {Removed} removed, {AlreadyGone} gone already, "
                    + "{Pending} too young to tell, {Failed} not removed",
                    queues.Removed, queues.AlreadyGone, queues.Pending, queues.Failed);
            }
            // The result is complete only when the queue cleanup is complete and no spool file was
            // left, and RemoveLeftovers uses that to decide on a later look.
            return new PrinterCleanupResult(queues, removedDocuments, leftDocuments);
        }
    }

    /// <summary>Asks the leftover thread to look for leftovers again, starting it if it isn't running.</summary>
    /// <remarks>Does nothing when looking again is turned off or the backend is disposed.</remarks>
    private void LookAgainLater()
    {
        // An infinite interval turns looking again off entirely, so no thread is started and the
        // count isn't raised.
        if (_options.LeftoverRetryInterval == Timeout.InfiniteTimeSpan) { return; }
        lock (_gate)
        {
            if (_disposed) { return; }
            _leftoverRequests++;
            // The event is set on every ask, so a thread that is already running is woken rather
            // than a second one started. The thread starts once and is a background thread, which
            // doesn't keep the process alive.
            _lookAgain.Set();
            if (_leftoverThread is not null) { return; }
            _leftoverThread = new Thread(LookAgainLoop) { IsBackground = true, Name = "Galnevia print leftovers" };
            _leftoverThread.Start();
        }
    }

    /// <summary>The next interval for looking again: twice <paramref name="current"/>, at most <paramref name="most"/>, never below <paramref name="current"/>.</summary>
    internal static TimeSpan NextLeftoverDelay(TimeSpan current, TimeSpan most)
        => TimeSpan.FromTicks(Math.Max(current.Ticks, Math.Min(current.Ticks << 1, most.Ticks)));

    /// <summary>Gives up a device whose queue was withdrawn, takes it off the print server and looks for leftovers later.</summary>
    private void Withdraw(PrinterQueueDevice device)
    {
        // Runs through the callback handed to each device. It gives the device up, drops it from
        // the table and the server, and asks for a later look for leftovers.
        device.Abandon();
        Forget(device);
        _logger.LogInformation("Printer {PrinterId} leaves the print server: no queue was made for it",
            device.PrinterId);
        LookAgainLater();
    }

    private void Forget(PrinterQueueDevice device)
    {
        IppPrinterServer? server;
        lock (_gate)
        {
            // ReferenceEquals keeps a newer device that is registered under the same printer id in
            // the table and on the server.
            if (_devices.TryGetValue(device.PrinterId, out var current))
            {
                if (!ReferenceEquals(current, device)) { return; }
                _devices.Remove(device.PrinterId);
            }
            server = _server;
        }
        // The server is read under the lock but called outside it; with no server, nothing is
        // removed.
        server?.RemovePrinter(device.PrinterId);
    }

    private void OnJobReceived(IppReceivedJob job)
    {
        PrinterQueueDevice? device;
        // Looked up under the lock and handled outside it, so handling a job doesn't hold the lock
        // against other adds or jobs.
        lock (_gate) { _devices.TryGetValue(job.PrinterId, out device); }
        if (device is null)
        {
            // Documents for a printer that has no live device are turned away.
            job.Dispose();
            return;
        }
        device.OnJob(job);
    }
}

/// <summary>How the printer factory makes its backends; replaceable for tests.</summary>
internal sealed class PrinterBackendEnvironment
{
    /// <summary>
    /// The default builds the adapter from the data directory and the logger; tests swap in their
    /// own.
    /// </summary>
    public Func<string, Microsoft.Extensions.Logging.ILogger, PrinterBackendAdapter> MakeBackend { get; init; }
        = (dataDirectory, logger) => new PrinterBackendAdapter(dataDirectory, logger);
}

/// <summary>Makes a streamer's printer backend and removes what an earlier run left behind.</summary>
internal static class PrinterBackendFactory
{
    public static IPrinterBackend Create(Microsoft.Extensions.Logging.ILoggerFactory loggers, string dataDirectory,
        PrinterBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(environment);
        // Create doesn't remove leftovers itself: WatchLeftovers only reads the journal and asks
        // for a later look when it lists queues or can't be read.
        var backend = environment.MakeBackend(dataDirectory, loggers.CreateLogger("Printers"));
        backend.WatchLeftovers();
        return backend;
    }

    /// <summary>Removes the print queues and spooled documents that an earlier run left behind.</summary>
    public static void RemoveLeftovers(Microsoft.Extensions.Logging.ILoggerFactory loggers, string dataDirectory,
        PrinterBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(environment);
        // A throwaway backend whose server never starts, so its spool sweep isn't skipped.
        // Disposing it cancels any later look that was asked for and waits up to ten seconds for
        // that thread.
        using var backend = environment.MakeBackend(dataDirectory, loggers.CreateLogger("Printers"));
        backend.RemoveLeftovers(default);
    }
}
