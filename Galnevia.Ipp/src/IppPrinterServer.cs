/*
 * Runs the loopback IPP endpoint behind the host's redirected printers. Start binds the listener
 * on the loopback and accepts connections, each served by its own task: one HTTP exchange after
 * another, each carrying one IPP request to the printer its path names. The printers are kept by
 * id under _gate, each job under its printer's Gate. A job's document is spooled to a file and
 * handed to JobReceived through the SpoolLedger, which deletes the file once the host disposes the
 * job. DisposeAsync stops the listener, ends the connections and disposes the jobs the host still
 * holds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Galnevia.Ipp.Http;
using SharpIpp.Protocol;
using SharpIpp.Protocol.Models;

namespace Galnevia.Ipp;

/// <summary>
/// The IPP printers of one host, served on the loopback: applications print to them through the
/// system's print queues, and each document that arrives is handed to <see cref="JobReceived"/>.
/// </summary>
/// <remarks>
/// <para>Printers come and go with <see cref="AddPrinter"/> and <see cref="RemovePrinter"/> while
/// the server runs. A received job holds its spool file until it is disposed.</para>
/// </remarks>
public sealed partial class IppPrinterServer : IAsyncDisposable
{
    /// <summary>How much of a body that no answer needs is read past to keep the connection.</summary>
    private const int SkipLimit = 64 * 1024;

    /// <summary>How often spool files whose delete failed are tried again.</summary>
    private static readonly TimeSpan SpoolRetryInterval = TimeSpan.FromSeconds(5);

    private readonly IppServerOptions _options;
    private readonly IppServerLimits _limits;
    private readonly Action<string> _log;
    private readonly TimeProvider _clock;
    private readonly DateTimeOffset _startedAt;
    /// <summary>Guards _printers and _listener.</summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, PrinterEntry> _printers = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, byte> _openSpools = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Task, byte> _connections = new();
    private readonly SpoolLedger _ledger;
    private Socket? _listener;
    private Task _acceptLoop = Task.CompletedTask;
    private int _connectionCount;
    private int _lastJobId;
    private int _disposed;

    /// <param name="options">Port, spool directory and limits.</param>
    /// <param name="log">Takes one line for each thing worth telling.</param>
    /// <exception cref="ArgumentOutOfRangeException">A limit or the port is out of range.</exception>
    public IppPrinterServer(IppServerOptions options, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(options.Limits);
        ArgumentException.ThrowIfNullOrEmpty(options.SpoolDirectory);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Port, IPEndPoint.MinPort);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.Port, IPEndPoint.MaxPort);
        options.Limits.Validate();
        _options = options;
        _limits = options.Limits;
        _log = log;
        _clock = options.TimeProvider ?? TimeProvider.System;
        _startedAt = _clock.GetUtcNow();
        _ledger = new SpoolLedger(_limits.MaxSpooledDocuments, Log, SpoolRetryInterval, _stop.Token);
    }

    /// <summary>
    /// Takes each received job; the handler owns the job from then on and disposes it once the
    /// document has been read. Without a handler, jobs are refused.
    /// </summary>
    public Action<IppReceivedJob>? JobReceived { get; set; }

    /// <summary>The port the server listens on, or 0 before <see cref="Start"/>.</summary>
    public int Port { get; private set; }

    /// <summary>Binds the loopback port and starts accepting connections.</summary>
    /// <returns>The port bound: the one asked for, or a free one for port 0.</returns>
    /// <exception cref="SocketException">The port cannot be bound.</exception>
    /// <exception cref="IOException">The spool directory cannot be made.</exception>
    public int Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_listener is not null)
            {
                throw new InvalidOperationException("The print server is already started.");
            }

            Directory.CreateDirectory(_options.SpoolDirectory);
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, _options.Port));
                listener.Listen();
            }
            catch
            {
                listener.Dispose();
                throw;
            }

            _listener = listener;
            Port = ((IPEndPoint)listener.LocalEndPoint!).Port;
            _acceptLoop = Task.Run(() => AcceptLoopAsync(listener));
        }

        Log($"listening on port {Port}.");
        return Port;
    }

    /// <summary>Puts a printer on the server.</summary>
    /// <exception cref="ArgumentException">The description is not valid.</exception>
    /// <exception cref="InvalidOperationException">A printer with the same id or uuid is on the server.</exception>
    public void AddPrinter(IppPrinterDescription description)
    {
        ArgumentNullException.ThrowIfNull(description);
        description.Validate();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_printers.ContainsKey(description.Id))
            {
                throw new InvalidOperationException($"A printer with the id '{description.Id}' is already on the print server.");
            }

            if (_printers.Values.Any(printer => printer.Description.Uuid == description.Uuid))
            {
                throw new InvalidOperationException($"A printer with the uuid {description.Uuid} is already on the print server.");
            }

            _printers.Add(description.Id, new PrinterEntry(description, _clock.GetUtcNow()));
        }

        Log($"printer {description.Id} added.");
    }

    /// <summary>
    /// Takes a printer off the server: its unfinished jobs are aborted and their uploads stopped.
    /// Jobs already handed to the host stay the host's.
    /// </summary>
    /// <returns>False if no such printer is on the server.</returns>
    public bool RemovePrinter(string printerId)
    {
        PrinterEntry? printer;
        lock (_gate)
        {
            if (!_printers.Remove(printerId, out printer))
            {
                return false;
            }
        }

        var now = _clock.GetUtcNow();
        lock (printer.Gate)
        {
            printer.Removed = true;
            printer.Accepting = false;
            foreach (var job in printer.Jobs.Values.Where(job => !job.IsFinished))
            {
                PrinterEntry.Finish(job, JobState.Aborted, "aborted-by-system", now);
            }
        }

        printer.RemovedScope.Cancel();
        Log($"printer {printerId} removed.");
        return true;
    }

    /// <summary>Lets a printer take new jobs, or refuses them with the printer stopped.</summary>
    /// <returns>False if no such printer is on the server.</returns>
    public bool SetAccepting(string printerId, bool accepting)
    {
        var printer = Find(printerId);
        if (printer is null)
        {
            return false;
        }

        lock (printer.Gate)
        {
            if (printer.Removed)
            {
                return false;
            }

            if (printer.Accepting != accepting)
            {
                printer.Accepting = accepting;
                printer.StateChangedAt = _clock.GetUtcNow();
            }
        }

        return true;
    }

    /// <summary>
    /// Stops listening, ends every connection and disposes the jobs that the host has not
    /// disposed, so that their spool files go.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Socket? listener;
        List<PrinterEntry> printers;
        lock (_gate)
        {
            listener = _listener;
            printers = _printers.Values.ToList();
            _printers.Clear();
        }

        _stop.Cancel();
        listener?.Dispose();
        foreach (var printer in printers)
        {
            printer.RemovedScope.Cancel();
        }

        await _acceptLoop.ConfigureAwait(false);
        // The connection tasks end their own errors; only their end is waited for.
        await Task.WhenAll(_connections.Keys).ConfigureAwait(false);
        _ledger.DisposeJobs();
        await _ledger.WaitForRetryLoopAsync().ConfigureAwait(false);
        Log("stopped.");
    }

    private PrinterEntry? Find(string printerId)
    {
        lock (_gate)
        {
            return _printers.GetValueOrDefault(printerId);
        }
    }

    private async Task AcceptLoopAsync(Socket listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (SocketException exception)
            {
                Log($"accepting a connection failed: {exception.SocketErrorCode}.");
                continue;
            }

            if (!Admit(socket))
            {
                socket.Dispose();
                continue;
            }

            var connection = ServeAsync(socket);
            _connections[connection] = 0;
            _ = connection.ContinueWith(done => _connections.TryRemove(done, out _), TaskScheduler.Default);
        }
    }

    /// <summary>A connection is served when the peer filter lets it in and a connection slot is free.</summary>
    private bool Admit(Socket socket)
    {
        try
        {
            if (_options.AcceptPeer is { } accept && (socket.RemoteEndPoint is not IPEndPoint peer || !accept(peer)))
            {
                return false;
            }
        }
        catch (Exception exception)
        {
            Log($"the peer filter failed ({exception.GetType().Name}); the connection is refused.");
            return false;
        }

        if (Interlocked.Increment(ref _connectionCount) > _limits.MaxConnections)
        {
            Interlocked.Decrement(ref _connectionCount);
            return false;
        }

        return true;
    }

    private async Task ServeAsync(Socket socket)
    {
        // The first await lets the accept loop go on at once.
        await Task.Yield();
        try
        {
            await using var connection = new HttpConnection(socket);
            while (await connection.WaitForRequestAsync(_limits.IdleTimeout, _stop.Token).ConfigureAwait(false))
            {
                using var exchange = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                exchange.CancelAfter(_limits.RequestTimeout);
                if (!await ExchangeAsync(connection, exchange.Token).ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException
            or HttpDisconnectedException or IOException or SocketException or ObjectDisposedException)
        {
            // The client went quiet or away, or the server stops: the connection just ends.
        }
        catch (Exception exception)
        {
            Log($"a connection failed: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            Interlocked.Decrement(ref _connectionCount);
        }
    }

    /// <summary>One request and its answer; false when the connection ends after it.</summary>
    private async Task<bool> ExchangeAsync(HttpConnection connection, CancellationToken cancellationToken)
    {
        HttpRequestHead head;
        HttpBodyStream body;
        try
        {
            head = await connection.ReadHeadAsync(_limits.MaxHeaderBytes, _limits.HeaderTimeout, cancellationToken)
                .ConfigureAwait(false);
            body = new HttpBodyStream(connection, head.ContentLength, _limits.MaxBodyBytes, _limits.MaxChunkBytes,
                _limits.IdleTimeout, head.ExpectsContinue ? connection.WriteContinueAsync : null);
        }
        catch (HttpRefusalException refusal)
        {
            await RefuseAsync(connection, refusal, close: true, cancellationToken).ConfigureAwait(false);
            return false;
        }

        byte[] answer;
        try
        {
            var printer = Route(head);
            answer = await AnswerAsync(printer, head.Authority(connection.LocalAuthority), body, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRefusalException refusal)
        {
            var keep = !refusal.CloseConnection && head.KeepAlive
                && await TrySkipAsync(body, cancellationToken).ConfigureAwait(false);
            await RefuseAsync(connection, refusal, !keep, cancellationToken).ConfigureAwait(false);
            return keep;
        }

        var keepAlive = head.KeepAlive && await TrySkipAsync(body, cancellationToken).ConfigureAwait(false);
        await connection.WriteResponseAsync(200, "application/ipp", answer, !keepAlive, cancellationToken)
            .ConfigureAwait(false);
        return keepAlive;
    }

    /// <summary>The printer a request is for, once its method, path, type and size pass.</summary>
    private PrinterEntry Route(HttpRequestHead head)
    {
        if (head.Method != "POST")
        {
            throw new HttpRefusalException((int)HttpStatusCode.MethodNotAllowed, "Only POST is served.", closeConnection: false);
        }

        if (!IppRoutes.TryMatch(head.Path, out var printerId) || Find(printerId) is not { } printer)
        {
            throw new HttpRefusalException((int)HttpStatusCode.NotFound, "There is no such printer.", closeConnection: false);
        }

        var type = head.Header("Content-Type") ?? string.Empty;
        if (!type.Split(';')[0].Trim().Equals("application/ipp", StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRefusalException((int)HttpStatusCode.UnsupportedMediaType, "The body is not application/ipp.", closeConnection: false);
        }

        if (head.ContentLength > _limits.MaxBodyBytes)
        {
            throw new HttpRefusalException((int)HttpStatusCode.RequestEntityTooLarge, "The request body is too large.", closeConnection: true);
        }

        return printer;
    }

    /// <summary>Reads the IPP request, carries it out and encodes the IPP response.</summary>
    private async Task<byte[]> AnswerAsync(
        PrinterEntry printer, string authority, HttpBodyStream body, CancellationToken cancellationToken)
    {
        IppMessage request;
        using (var attributes = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            attributes.CancelAfter(_limits.AttributeTimeout);
            try
            {
                request = await IppProtocol.ReadMessageAsync(body, _limits.MaxIppAttributeBytes,
                    _limits.MaxIppAttributeCount, attributes.Token).ConfigureAwait(false);
            }
            catch (IppDecodeException exception)
            {
                throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "The IPP request is malformed: " + exception.Message, closeConnection: true);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new HttpRefusalException((int)HttpStatusCode.RequestTimeout, "The IPP attributes came too slowly.", closeConnection: true);
            }
        }

        var response = await CarryOutAsync(printer, authority, request, body, cancellationToken).ConfigureAwait(false);
        using var encoded = new MemoryStream();
        IppProtocol.Write(response, encoded);
        return encoded.ToArray();
    }

    /// <summary>
    /// Reads past what is left of a body, if little is left, so that the connection can serve the
    /// next request; false when the connection cannot be kept.
    /// </summary>
    private static async Task<bool> TrySkipAsync(HttpBodyStream body, CancellationToken cancellationToken)
    {
        if (body.IsComplete)
        {
            return true;
        }

        if (!body.IsWorthSkipping(SkipLimit))
        {
            return false;
        }

        var buffer = new byte[8 * 1024];
        var skipped = 0;
        try
        {
            int read;
            while (skipped <= SkipLimit && (read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                skipped += read;
            }
        }
        catch (Exception exception) when (exception is HttpRefusalException or HttpDisconnectedException or TimeoutException)
        {
            return false;
        }

        return body.IsComplete;
    }

    private static ValueTask RefuseAsync(
        HttpConnection connection, HttpRefusalException refusal, bool close, CancellationToken cancellationToken) =>
        connection.WriteResponseAsync(refusal.StatusCode, "text/plain; charset=utf-8",
            System.Text.Encoding.UTF8.GetBytes(refusal.Message), close, cancellationToken);

    /// <summary>A log that throws must not break the server.</summary>
    private void Log(string line)
    {
        try
        {
            _log(line);
        }
        catch (Exception)
        {
        }
    }
}
