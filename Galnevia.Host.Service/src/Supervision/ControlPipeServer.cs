/*
 * Serves a single streamer client over a randomly named, ACL-protected byte pipe: Start launches a
 * loop that waits for the connection and then reads chunks and splits them into newline-terminated
 * lines, while a separate write loop drains a bounded outgoing queue. Each line loses a trailing
 * CR, is parsed by ControlProtocol.Parse with a clock timestamp, and goes to the callback, as do
 * connect and disconnect events. Disposal completes the queue, cancels both loops, awaits them,
 * then releases the pipe. Oversized and unparseable lines are counted, and only the first few are
 * logged.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// One client on the per-process control pipe. Holds no authority over whether the process runs; every
/// line it surfaces is a claim the service checks against its own observation.
/// </summary>
public sealed class ControlPipeServer : IAsyncDisposable
{
    /// <summary>
    /// Once this many lines are waiting behind a slow writer, Send drops new ones instead of
    /// blocking the caller.
    /// </summary>
    private const int OutgoingCapacity = 256;
    /// <summary>
    /// Each bad-line counter logs only its first five occurrences, so a noisy client cannot flood
    /// the log.
    /// </summary>
    private const int MaxLoggedBadLines = 5;

    private readonly NamedPipeServerStream _pipe;
    private readonly CancellationTokenSource _stop = new();

    private readonly Channel<string> _outgoing = Channel.CreateBounded<string>(new BoundedChannelOptions(
        OutgoingCapacity)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropWrite,
    });

    /// <summary>
    /// Holds the current partial line across reads; 16384 bytes is the longest line accepted.
    /// </summary>
    private readonly byte[] _line = new byte[16384];
    private readonly Action<ControlPipeEvent> _onEvent;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    private Task _loop = Task.CompletedTask;
    private int _lineLength;
    /// <summary>
    /// True while the rest of an over-long line is being skipped until its newline arrives.
    /// </summary>
    private bool _discarding;
    private long _malformedLines;
    private long _oversizedLines;
    private int _started;
    private int _disposed;

    public ControlPipeServer(
        string pipeName,
        PipeSecurity security,
        Action<ControlPipeEvent> onEvent,
        TimeProvider clock,
        ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);
        ArgumentNullException.ThrowIfNull(security);

        PipeName = pipeName;
        _onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Allows a single instance, so no second client can connect under the same name while this
        // one is held.
        _pipe = NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            4096,
            4096,
            security);
    }

    public string PipeName { get; }

    public long MalformedLines => Interlocked.Read(ref _malformedLines);

    public long OversizedLines => Interlocked.Read(ref _oversizedLines);

    /// <summary>A fresh per-process name, which also keeps a stale client from reaching the new pipe.</summary>
    public static string NewPipeName() =>
        $"galnevia-host-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}";

    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Start may run only once; the atomic exchange makes a second call throw even when two
        // calls race.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("The pipe server was already started.");
        }

        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Queues a line for the streamer. Drops it when the client has stopped reading, which only ever
    /// delays a restart the service would have decided anyway.
    /// </summary>
    public bool Send(string line) => _outgoing.Writer.TryWrite(line);

    public async ValueTask DisposeAsync()
    {
        // Makes repeated disposal a no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Completing the queue and cancelling before the await lets both loops finish, and the
        // pipe is disposed only afterwards, so no loop touches a disposed stream.
        _outgoing.Writer.TryComplete();
        _stop.Cancel();
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A failure in the loop is logged at debug level instead of escaping disposal.
            _logger.LogDebug("The control pipe loop ended with: {Error}", error.Message);
        }

        await _pipe.DisposeAsync().ConfigureAwait(false);
        _stop.Dispose();
    }

    private async Task RunAsync()
    {
        try
        {
            await _pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // Cancellation during the wait means disposal came first, so neither a connect nor a
            // disconnect event is raised.
            return;
        }

        Raise(new ControlPipeEvent.ClientConnected());
        // Writes run concurrently, so a blocked write never stalls reading.
        var writing = Task.Run(WriteLoopAsync);
        try
        {
            var buffer = new byte[4096];
            while (true)
            {
                var read = await _pipe.ReadAsync(buffer, _stop.Token).ConfigureAwait(false);
                // Zero bytes means the client has closed its end.
                if (read == 0)
                {
                    break;
                }

                Consume(buffer.AsSpan(0, read));
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }

        // A disconnect is reported only when the client left on its own, not when disposal
        // cancelled the loop.
        if (!_stop.IsCancellationRequested)
        {
            Raise(new ControlPipeEvent.ClientDisconnected());
        }

        // Cancels the write loop so it stops, then waits for it before RunAsync completes.
        _stop.Cancel();
        await writing.ConfigureAwait(false);
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var line in _outgoing.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // Each queued string goes out as UTF-8 with a newline appended, the same framing
                // Consume splits incoming data on.
                await _pipe.WriteAsync(Utf8.GetBytes(line + "\n"), _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }

    private void Consume(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            var newline = data.IndexOf((byte)'\n');
            // Takes bytes up to the next newline, or the whole chunk when there is none, so one
            // line may span several reads.
            var take = newline < 0 ? data : data[..newline];
            if (!_discarding)
            {
                // For example, 16000 buffered bytes plus a 500-byte piece exceeds 16384, so the
                // line is abandoned and its buffer reset.
                if (_lineLength + take.Length > _line.Length)
                {
                    // Drop a line too long to be any message, rather than buffering it. The rest of it
                    // still arrives, so one loud line cannot grow memory.
                    _discarding = true;
                    _lineLength = 0;
                }
                else
                {
                    take.CopyTo(_line.AsSpan(_lineLength));
                    _lineLength += take.Length;
                }
            }

            if (newline < 0)
            {
                return;
            }

            // When the newline arrives, an abandoned line is counted and forgotten instead of
            // dispatched.
            if (_discarding)
            {
                _discarding = false;
                if (Interlocked.Increment(ref _oversizedLines) <= MaxLoggedBadLines)
                {
                    _logger.LogWarning("Dropping an oversized line from the streamer");
                }
            }
            else
            {
                Dispatch(_line.AsSpan(0, _lineLength));
            }

            _lineLength = 0;
            // Continues after the newline, so one chunk can yield several lines.
            data = data[(newline + 1)..];
        }
    }

    private void Dispatch(ReadOnlySpan<byte> line)
    {
        // Accepts CRLF endings by dropping a single trailing CR; blank lines are then ignored.
        if (line is [.., (byte)'\r'])
        {
            line = line[..^1];
        }

        if (line.IsEmpty)
        {
            return;
        }

        // The receive timestamp comes from the injected clock rather than from the system time.
        var message = ControlProtocol.Parse(Utf8.GetString(line), _clock.GetTimestamp());
        if (message is null)
        {
            if (Interlocked.Increment(ref _malformedLines) <= MaxLoggedBadLines)
            {
                _logger.LogWarning("Dropping a line from the streamer that is not a known message");
            }

            return;
        }

        Raise(message);
    }

    private void Raise(ControlPipeEvent message)
    {
        try
        {
            // A throwing handler is logged and swallowed, so the read loop keeps going.
            _onEvent(message);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A control pipe handler failed");
        }
    }

    /// <summary>
    /// Shared by both directions; invalid incoming bytes decode to replacement characters instead
    /// of throwing.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
}
