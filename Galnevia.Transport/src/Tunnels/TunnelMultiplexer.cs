/*
 * Runs many tunnels over one session. A requester registers a tunnel under a fresh id and sends an
 * open request. The accepting side asks its acceptor on a separate task, and the answer starts two
 * loops per tunnel. The read loop pulls from the local stream only as far as the peer's per-tunnel
 * credit and the shared Budget allow, and each data message's DeliveryTag frees both again through
 * OnDelivered. The write loop pushes received chunks into the local stream and returns credit in
 * window messages. Each tunnel moves once from Pending through Established to Closed by atomic
 * exchange, so only the path that wins removes it from the shared table and completes its end.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Tunnels;

/// <summary>
/// Runs the tunnels of one session: it owns their ids, their half-close (a finished side),
/// their flow control and their end, and maps them onto the session channels
/// (<see cref="SessionChannels.Control"/> and <see cref="SessionChannels.Data"/>).
///
/// It sits between three callers:
/// <list type="bullet">
///   <item><description>the side that opens a tunnel (the client's <c>-L</c>): <see cref="OpenAsync(TunnelKind, string, ushort, Stream, ReadOnlyMemory{byte}, CancellationToken)"/>,</description></item>
///   <item><description>the side that answers (the host): it gives it an <see cref="ITunnelAcceptor"/>,</description></item>
///   <item><description>and the two message loops, which feed it the messages: <see cref="OnOpen"/>, <see cref="OnOpened"/>,
///     <see cref="OnData"/>, <see cref="OnWindow"/>, <see cref="OnClose"/> and <see cref="OnDelivered"/> (the callback of a
///     data message, which gives back its credit).</description></item>
/// </list>
/// It is thread-safe; its methods do not block.
/// </summary>
public sealed class TunnelMultiplexer : IAsyncDisposable
{
    /// <summary>
    /// The receive window of each tunnel, 262144 bytes: the sender starts with this much credit,
    /// and the receiver closes the tunnel once more than this sits unwritten.
    /// </summary>
    private const int TargetWindowBytes = 256 * 1024;
    /// <summary>
    /// Largest payload of one data message; the read buffer is rented at header size plus this.
    /// </summary>
    private const int MaxDataBytesPerMessage = 16 * 1024;

    /// <summary>
    /// Bounds each wait on the way down: the writer and the reader in FinishAsync, and all tunnels
    /// together in DisposeAsync, so an end never hangs on a stuck stream.
    /// </summary>
    private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(3);

    private readonly ITunnelPort _port;
    private readonly ITunnelAcceptor? _acceptor;
    private readonly TunnelMultiplexerOptions _options;
    /// <summary>
    /// Shared by every tunnel's read loop: bytes are taken before a send and given back by
    /// OnDelivered, by a refused send, or for the unused part of a short read.
    /// </summary>
    private readonly Budget _budget;
    /// <summary>
    /// Holds tunnels from request to end, guarded by _gate; ids allocated here and ids chosen by
    /// the peer share this table, so a peer open that reuses a live id is detected.
    /// </summary>
    private readonly Dictionary<ushort, Tunnel> _tunnels = [];
    private readonly Lock _gate = new();
    /// <summary>
    /// Cancelled by DisposeAsync to end acceptor calls still running.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// The last id handed out; starting at zero, the first allocation yields 1, and after 65535 it
    /// wraps to 1, so this side never allocates 0.
    /// </summary>
    private ushort _nextId;
    private bool _disposed;

    // Counters; read as one each (TunnelStatistics).
    private long _opened, _refused, _closed;
    /// <summary>
    /// Changed only through Interlocked, since tunnels update them from their own tasks.
    /// </summary>
    private long _bytesSent, _bytesReceived, _dataDropped, _protocolErrors;

    /// <param name="port">How this multiplexer sends on the session.</param>
    /// <param name="acceptor">The side that takes on the tunnels, the host's (<see cref="ITunnelAcceptor"/>);
    /// <c>null</c> for the side that only opens them (the client's), which refuses any that comes.</param>
    public TunnelMultiplexer(ITunnelPort port, ITunnelAcceptor? acceptor = null, TunnelMultiplexerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(port);

        _port = port;
        _acceptor = acceptor;
        _options = options ?? new TunnelMultiplexerOptions();
        // The shared budget must hold at least one full data message, and the update threshold
        // must lie between 1 byte and the whole window, so the bytes the peer may send without a
        // window message can always reach it and credit keeps flowing.
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.MaxTunnels, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.MaxOutstandingBytes, MaxDataBytesPerMessage);
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.WindowUpdateBytes, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(_options.WindowUpdateBytes, TargetWindowBytes);
        _budget = new Budget(_options.MaxOutstandingBytes);
    }

    /// <summary>
    /// A line of text for each tunnel's opening, refusal and end. Called on whichever thread
    /// met it: be quick.
    /// </summary>
    public Action<string>? Trace { get; set; }

    /// <summary>Raised, once, when a tunnel is over, with its id.</summary>
    public event Action<ushort>? TunnelFinished;

    /// <summary>How many tunnels are open or opening now.</summary>
    public int Count
    {
        // Includes tunnels still waiting for an answer or for the acceptor.
        get { lock (_gate) return _tunnels.Count; }
    }

    /// <summary>Reads the counters of the tunnels that have come and gone on this connection.</summary>
    public TunnelStatistics Statistics => new(
        Count,
        Interlocked.Read(ref _opened),
        Interlocked.Read(ref _refused),
        Interlocked.Read(ref _closed),
        Interlocked.Read(ref _bytesSent),
        Interlocked.Read(ref _bytesReceived),
        Interlocked.Read(ref _dataDropped),
        Interlocked.Read(ref _protocolErrors));

    #region Opening on this side

    /// <summary>
    /// Opens a tunnel over <paramref name="local"/> and returns the peer's answer. When the open
    /// is refused, fails, times out or is cancelled, <paramref name="local"/> is disposed.
    /// </summary>
    public async Task<TunnelOpenedMessage> OpenAsync(TunnelKind kind, string host, ushort port, Stream local, ReadOnlyMemory<byte> parameters = default, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(local);

        Tunnel tunnel;
        // Allocation and registration happen under one lock, so no concurrent open, local or from
        // the peer, can take the same id before it is in the table.
        lock (_gate)
        {
            if (_disposed)
            {
                // The stream is disposed here too, keeping the rule that every failing path
                // disposes what the caller handed over.
                local.Dispose();
                throw new ObjectDisposedException(nameof(TunnelMultiplexer));
            }
            var id = AllocateIdLocked();
            tunnel = new Tunnel(this, id, local);
            _tunnels[id] = tunnel;
        }

        Trace?.Invoke($"tunnel {tunnel.Id}: opening ({kind} {host}:{port})");
        // When the request is not taken, Abandon removes the tunnel and disposes the stream before
        // the Refused answer is returned.
        if (!_port.SendControl(new TunnelOpenMessage(tunnel.Id, kind, host, port, parameters)))
        {
            tunnel.Abandon("the connection could not take the request");
            return new TunnelOpenedMessage(tunnel.Id, TunnelOpenStatus.Refused, "the connection could not take the request");
        }

        try
        {
            // Answer is completed by OnOpened, or with Refused by Abandon, Close or ClosedByPeer;
            // the timeout and the token only end this wait, which is why the handlers below
            // abandon the tunnel themselves.
            return await tunnel.Answer.Task.WaitAsync(_options.OpenTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A timeout is returned as Unsupported rather than thrown; the :0 format prints whole
            // seconds, so an OpenTimeout of 10.4 s reads as 10.
            var text = $"no answer within {_options.OpenTimeout.TotalSeconds:0} s: the host knows no tunnels";
            tunnel.Abandon(text);
            return new TunnelOpenedMessage(tunnel.Id, TunnelOpenStatus.Unsupported, text);
        }
        catch (OperationCanceledException)
        {
            // The id and the stream are released before the cancellation reaches the caller.
            tunnel.Abandon("cancelled");
            throw;
        }
    }

    /// <summary>Completes when the tunnel is over; at once when it is unknown.</summary>
    public Task ClosedOf(ushort tunnelId) => Find(tunnelId)?.Done.Task ?? Task.CompletedTask;

    #endregion

    #region Incoming bytes (called by the loop that reads the session)

    /// <summary>
    /// The peer asks for a tunnel: refused at once when this side takes none, when the id is in
    /// use or when there is no room; otherwise handed to the acceptor.
    /// </summary>
    public void OnOpen(TunnelOpenMessage open)
    {
        ArgumentNullException.ThrowIfNull(open);

        // Refused before the table is touched, so no id is reserved on this side.
        if (_acceptor is null)
        {
            Interlocked.Increment(ref _refused);
            Answer(open.TunnelId, TunnelOpenStatus.Unsupported, "this side takes no tunnel");
            return;
        }

        Tunnel tunnel;
        lock (_gate)
        {
            // After dispose the open is dropped without an answer.
            if (_disposed)
                return;
            // An id already present, from either side, counts as a protocol error rather than a
            // plain refusal.
            if (_tunnels.ContainsKey(open.TunnelId))
            {
                Interlocked.Increment(ref _protocolErrors);
                Answer(open.TunnelId, TunnelOpenStatus.Malformed, "the tunnel id is in use");
                return;
            }
            // The limit counts every entry of the table, including tunnels this side opened and
            // ones still pending.
            if (_tunnels.Count >= _options.MaxTunnels)
            {
                Interlocked.Increment(ref _refused);
                Answer(open.TunnelId, TunnelOpenStatus.LimitReached, $"at most {_options.MaxTunnels} tunnels at a time");
                return;
            }
            // Registered in Pending with no stream, which holds the id while the acceptor decides;
            // the stream comes later through TryEstablish.
            tunnel = new Tunnel(this, open.TunnelId, stream: null);
            _tunnels[open.TunnelId] = tunnel;
        }

        // The acceptor runs on the thread pool so this call returns at once; the task is not
        // observed, and AcceptAsync turns acceptor failures into refusals itself.
        _ = Task.Run(() => AcceptAsync(tunnel, open));
    }

    /// <summary>The peer's answer to a tunnel this side asked for: the tunnel starts or ends.</summary>
    public void OnOpened(TunnelOpenedMessage opened)
    {
        ArgumentNullException.ThrowIfNull(opened);

        var tunnel = Find(opened.TunnelId);
        if (tunnel is null)
        {
            // The open was given up before its answer came (the peer is late): the tunnel it
            // answers for is not ours any more, so the half it just opened closes.
            if (opened.Status == TunnelOpenStatus.Open)
                _port.SendControl(new TunnelCloseMessage(opened.TunnelId, TunnelCloseReason.Closed, "the open was given up"));
            // Nothing else is done for an unknown id: a refusal needs no reply.
            return;
        }

        if (opened.Status == TunnelOpenStatus.Open)
        {
            // TryEstablish fails when an end path already moved the tunnel out of Pending; then no
            // loops start and only the answer below is attempted.
            if (tunnel.TryEstablish(stream: null))
            {
                Interlocked.Increment(ref _opened);
                Trace?.Invoke($"tunnel {tunnel.Id}: open");
                tunnel.Start();
            }
        }
        else
        {
            Interlocked.Increment(ref _refused);
            Trace?.Invoke($"tunnel {tunnel.Id}: refused ({opened.Status}: {opened.Text})");
            // The local stream here is the caller's; Refused removes the tunnel, disposes it and
            // completes Done.
            tunnel.Refused();
        }

        // Set after the state change, so the awaiting OpenAsync resumes on a started or removed
        // tunnel; TrySetResult because an end path may have answered first, and asynchronous
        // continuations keep OpenAsync off the read loop.
        tunnel.Answer.TrySetResult(opened);
    }

    /// <summary>A chunk of one tunnel: its bytes to what is on the other side of it.</summary>
    public void OnData(in TunnelDataHeader header, ReadOnlySpan<byte> payload)
    {
        // The payload span is only valid during this call, so Receive copies what it keeps.
        var tunnel = Find(header.TunnelId);
        if (tunnel is null)
        {
            // The tunnel is already over on this side: its late chunks are counted and dropped.
            Interlocked.Add(ref _dataDropped, payload.Length);
            return;
        }

        tunnel.Receive(payload);
    }

    /// <summary>The peer reads: the credit back.</summary>
    public void OnWindow(TunnelWindowMessage window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Grants for ids not in the table are ignored.
        Find(window.TunnelId)?.Grant(window.Bytes);
    }

    /// <summary>The peer ends its side.</summary>
    public void OnClose(TunnelCloseMessage close)
    {
        ArgumentNullException.ThrowIfNull(close);

        var tunnel = Find(close.TunnelId);
        if (tunnel is null)
            return; // Already over here (both sides ended at once): nothing to tell anyone.
        Trace?.Invoke($"tunnel {tunnel.Id}: closed by the peer ({close.Reason}{(close.Text.Length > 0 ? ": " + close.Text : string.Empty)})");
        // Marks the tunnel closed, wakes a waiting open and lets the writer flush what already
        // arrived before the stream is disposed.
        tunnel.ClosedByPeer(close);
    }

    /// <summary>The outcome of one data message written (as its callback tag): the credit comes back.</summary>
    public void OnDelivered(object? tag)
    {
        // Tags of another multiplexer, or of other messages, are ignored; the byte count frees the
        // shared budget first, then the tunnel's outstanding count, which may wake a drain waiting
        // in DrainAndCloseAsync.
        if (tag is DeliveryTag delivery && ReferenceEquals(delivery.Tunnel.Owner, this))
        {
            _budget.Release(delivery.Bytes);
            delivery.Tunnel.Delivered(delivery.Bytes);
        }
    }

    #endregion

    #region End

    /// <summary>Ends every tunnel: the session is over. Tells the peer with <paramref name="reason"/> when <paramref name="notifyPeer"/> is set.</summary>
    public void CloseAll(TunnelCloseReason reason, string text, bool notifyPeer)
    {
        // Works on a snapshot because each Close removes its tunnel from the table; unlike
        // DisposeAsync it neither cancels acceptor calls nor stops new tunnels.
        foreach (var tunnel in Snapshot())
            tunnel.Close(reason, text, notifyPeer);
    }

    /// <summary>Ends every tunnel, waits for them to be done and refuses the new ones. Idempotent.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            // Set under the same lock that OpenAsync and OnOpen check, so no tunnel enters the
            // table after this.
            _disposed = true;
        }

        // Acceptor calls in progress end, and their AcceptAsync refuses with Refused.
        _stopping.Cancel();

        // Pending tunnels are in the snapshot too; closing them answers their OpenAsync waits with
        // Refused.
        var tunnels = Snapshot();
        foreach (var tunnel in tunnels)
            tunnel.Close(TunnelCloseReason.Closed, string.Empty, notifyPeer: false);

        try
        {
            // Done completes at the end of FinishAsync, which may itself wait up to two
            // FinishTimeouts, so some tunnels can still be finishing when this returns.
            await Task.WhenAll(tunnels.Select(t => t.Done.Task)).WaitAsync(FinishTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The connection is ending anyway: no longer waiting for them.
        }

        _stopping.Dispose();
    }

    #endregion

    #region The other side

    /// <summary>
    /// Asks the acceptor, then answers: the half opens on this side, a refusal is sent
    /// otherwise. Runs on its own task, so the read loop does not wait for the acceptor.
    /// </summary>
    private async Task AcceptAsync(Tunnel tunnel, TunnelOpenMessage open)
    {
        TunnelAcceptance acceptance;
        try
        {
            // _acceptor is set here, since OnOpen only starts this task when it has one.
            acceptance = await _acceptor!.AcceptAsync(open, _stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from _stopping during dispose.
            acceptance = TunnelAcceptance.Refuse(TunnelOpenStatus.Refused, "the connection is ending");
        }
        catch (Exception ex)
        {
            // Any acceptor exception becomes a refusal carrying its message, which Answer trims to
            // the codec's reason limit.
            acceptance = TunnelAcceptance.Refuse(TunnelOpenStatus.Refused, ex.Message);
        }

        if (!acceptance.IsOpen)
        {
            // A refusal may still carry a stream; it is disposed here since no tunnel takes it.
            acceptance.Stream?.Dispose();
            Interlocked.Increment(ref _refused);
            // Removed before the answer goes out, so an open with the same id that follows the
            // refusal is not taken for a duplicate.
            Remove(tunnel);
            // An acceptance that is not open but says Open would tell the peer the tunnel
            // exists, so it goes out as Refused.
            var status = acceptance.Status == TunnelOpenStatus.Open ? TunnelOpenStatus.Refused : acceptance.Status;
            Trace?.Invoke($"tunnel {tunnel.Id}: refused ({status}: {acceptance.Text})");
            Answer(tunnel.Id, status, acceptance.Text, acceptance.Parameters);
            return;
        }

        // Fails when Close ran on the pending tunnel, for instance from DisposeAsync, while the
        // acceptor was deciding.
        if (!tunnel.TryEstablish(acceptance.Stream))
        {
            // The open was given up meanwhile (the connection is ending): the socket is not wanted.
            acceptance.Stream!.Dispose();
            return;
        }

        // Data the peer sends after reading this answer may arrive before Start below; Receive
        // queues it in the channel until the writer runs.
        if (!_port.SendControl(new TunnelOpenedMessage(tunnel.Id, TunnelOpenStatus.Open, string.Empty, acceptance.Parameters)))
        {
            // The answer does not go out: the side that asked stays waiting, as with any other
            // lost message. This side does not proceed alone: the tunnel ends here.
            tunnel.Close(TunnelCloseReason.Closed, string.Empty, notifyPeer: false);
            return;
        }

        Interlocked.Increment(ref _opened);
        Trace?.Invoke($"tunnel {tunnel.Id}: open ({open.Kind} {open.Host}:{open.Port})");
        // Both loops start only after the answer went out.
        tunnel.Start();
    }

    #endregion

    #region Internals

    /// <summary>
    /// Used for ids that are not, or no longer, in the table; the result of SendControl is not
    /// checked.
    /// </summary>
    private void Answer(ushort tunnelId, TunnelOpenStatus status, string text, ReadOnlyMemory<byte> parameters = default)
        => _port.SendControl(new TunnelOpenedMessage(tunnelId, status, SessionMessageCodec.LimitText(text, SessionMessageCodec.MaxNameBytes), parameters));

    // Lock held.
    private ushort AllocateIdLocked()
    {
        // Below 65535 entries at least one of the ids 1 to 65535 is free, so the loop below ends.
        if (_tunnels.Count >= ushort.MaxValue)
            throw new InvalidOperationException("Every tunnel id is in use.");
        // Skips every id in use, including ones the peer chose; 65535 is handled before the
        // increment, so the checked cast never overflows.
        do
            _nextId = _nextId == ushort.MaxValue ? (ushort)1 : checked((ushort)(_nextId + 1));
        while (_tunnels.ContainsKey(_nextId));
        return _nextId;
    }

    private Tunnel? Find(ushort id)
    {
        lock (_gate)
            return _tunnels.TryGetValue(id, out var tunnel) ? tunnel : null;
    }

    private void Remove(Tunnel tunnel)
    {
        // Removes only this very object, leaving a newer tunnel registered under the same id in
        // place.
        lock (_gate)
            if (_tunnels.TryGetValue(tunnel.Id, out var current) && ReferenceEquals(current, tunnel))
                _tunnels.Remove(tunnel.Id);
    }

    private Tunnel[] Snapshot()
    {
        lock (_gate)
            return [.. _tunnels.Values];
    }

    /// <summary>The delivery tag of one data message: the tunnel and the bytes whose credit comes back.</summary>
    private sealed record DeliveryTag(Tunnel Tunnel, int Bytes);

    /// <summary>
    /// The outstanding bytes on the way out, shared by every tunnel: one that awaits it waits
    /// for a delivery to return its credit instead of growing the send queue without limit.
    /// Taking it in pieces (never more than is there at once) is how one tunnel does not make
    /// its peers wait through its whole window.
    /// </summary>
    private sealed class Budget(int max)
    {
        private readonly Lock _gate = new();
        private int _used;
        /// <summary>
        /// One signal shared by all waiters: the first to find the budget empty creates it, and
        /// Release swaps it out and wakes every waiter to try again.
        /// </summary>
        private TaskCompletionSource? _signal;

        /// <summary>Waits until some bytes are free and takes up to <paramref name="wanted"/> of them.</summary>
        public async Task<int> AcquireAsync(int wanted, CancellationToken cancellationToken)
        {
            while (true)
            {
                TaskCompletionSource signal;
                lock (_gate)
                {
                    // Example: a budget of 65536 with 61440 in use leaves 4096 free; a wanted
                    // 16384 yields 4096, and the read that follows reads at most that.
                    var free = max - _used;
                    if (free > 0)
                    {
                        var taken = Math.Min(free, wanted);
                        _used += taken;
                        return taken;
                    }
                    signal = _signal ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                // Awaited outside the lock; a Release between the lock and this await has already
                // completed this signal, so no wake-up is lost, and a cancelled wait leaves
                // nothing taken.
                await signal.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Gives <paramref name="bytes"/> back and wakes whoever waits for them.</summary>
        public void Release(int bytes)
        {
            TaskCompletionSource? signal;
            lock (_gate)
            {
                // Clamped at zero, so returning more than is in use never makes the free room
                // exceed max.
                _used = Math.Max(0, _used - bytes);
                signal = _signal;
                _signal = null;
            }

            // Completed outside the lock; the asynchronous continuation option keeps waiters off
            // the releasing thread.
            signal?.TrySetResult();
        }
    }

    /// <summary>
    /// One tunnel: its socket and its two tasks. The read loop sends only what the peer's
    /// credit and the shared budget allow; data received beyond the window closes the tunnel
    /// rather than being followed.
    /// </summary>
    private sealed class Tunnel(TunnelMultiplexer owner, ushort id, Stream? stream)
    {
        /// <summary>
        /// States only move forward; each end path swaps in Closed and goes on only if it made the
        /// change.
        /// </summary>
        private const int Pending = 0, Established = 1, Closed = 2;

        private readonly Lock _gate = new();
        /// <summary>
        /// Unbounded by itself; its size is held to the window by _unconsumed in Receive.
        /// </summary>
        private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource _reading = new();

        /// <summary>
        /// Null on the accepting side until TryEstablish; the requester's own stream from the
        /// start.
        /// </summary>
        private Stream? _stream = stream;
        private int _state = Pending;
        /// <summary>
        /// Bytes the peer still lets this side send: lowered per send, raised by Grant.
        /// </summary>
        private int _credit = TargetWindowBytes;
        /// <summary>
        /// Bytes received and queued but not yet written to the stream.
        /// </summary>
        private int _unconsumed;
        /// <summary>
        /// Bytes sent whose delivery has not come back; DrainAndCloseAsync waits for this to reach
        /// zero.
        /// </summary>
        private int _outstanding;
        private TaskCompletionSource? _creditSignal;
        private TaskCompletionSource? _drained;
        /// <summary>
        /// Completed tasks until Start, so FinishAsync on a tunnel that never started waits on
        /// nothing.
        /// </summary>
        private Task _reader = Task.CompletedTask;
        private Task _writer = Task.CompletedTask;

        /// <summary>
        /// Created with asynchronous continuations so completing it never runs a waiter inline on
        /// the completing thread.
        /// </summary>
        public TaskCompletionSource<TunnelOpenedMessage> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TunnelMultiplexer Owner { get; } = owner;
        public ushort Id { get; } = id;

        /// <summary>Takes the open on the accepting side's <paramref name="stream"/>, or confirms the requesting side's own (null): once.</summary>
        public bool TryEstablish(Stream? stream)
        {
            // Only the first call wins; a tunnel already closed stays closed.
            if (Interlocked.CompareExchange(ref _state, Established, Pending) != Pending)
                return false;
            if (stream is not null)
                _stream = stream;
            return true;
        }

        /// <summary>Runs the two tasks: the read that sends, the write that receives.</summary>
        public void Start()
        {
            // Both loops run on the thread pool and rely on _stream being set before this call.
            _reader = Task.Run(ReadLoopAsync);
            _writer = Task.Run(WriteLoopAsync);
        }

        /// <summary>The peer refuses the open this side asked for.</summary>
        public void Refused()
        {
            // Whichever of the end paths swaps first runs; later ones return at once.
            if (Interlocked.Exchange(ref _state, Closed) == Closed)
                return;
            Owner.Remove(this);
            DisposeStream();
            Done.TrySetResult();
        }

        /// <summary>The open dies before the peer answers: the socket is disposed and the open answered as failed.</summary>
        public void Abandon(string text)
        {
            // The stream is the caller's: disposing it here keeps the rule stated on OpenAsync.
            if (Interlocked.Exchange(ref _state, Closed) == Closed)
                return;
            Owner.Remove(this);
            DisposeStream();
            Answer.TrySetResult(new TunnelOpenedMessage(Id, TunnelOpenStatus.Refused, text));
            Done.TrySetResult();
        }

        /// <summary>Bytes of the peer: onto the write side; dropped when the tunnel is already over, closing it when they go beyond the window.</summary>
        public void Receive(ReadOnlySpan<byte> payload)
        {
            bool overran;
            lock (_gate)
            {
                if (_state == Closed)
                {
                    Interlocked.Add(ref Owner._dataDropped, payload.Length);
                    return;
                }
                // Example: with 250 KiB unconsumed, a 16 KiB chunk brings it to 266 KiB, above the
                // 256 KiB window, so the tunnel closes.
                _unconsumed += payload.Length;
                overran = _unconsumed > TargetWindowBytes;
            }

            if (overran)
            {
                // The peer does not respect what it agreed to read: the tunnel ends rather
                // than let a badly-coded/compromised peer eat memory.
                Interlocked.Increment(ref Owner._protocolErrors);
                Close(TunnelCloseReason.Protocol, "data beyond the window", notifyPeer: true);
                return;
            }

            Interlocked.Add(ref Owner._bytesReceived, payload.Length);
            // Copied because the span belongs to the caller only for this call.
            _incoming.Writer.TryWrite(payload.ToArray());
        }

        /// <summary>The peer consumes what it was sent: the credit goes up.</summary>
        public void Grant(uint bytes)
        {
            TaskCompletionSource? signal;
            lock (_gate)
            {
                // An int plus a uint is added in 64 bits and capped at the window before the cast,
                // so a huge grant cannot wrap; 250 KiB of credit plus 16 KiB yields 256 KiB.
                _credit = (int)Math.Min(TargetWindowBytes, _credit + bytes);
                signal = _creditSignal;
                _creditSignal = null;
            }

            // Wakes a read loop waiting in WaitCreditAsync.
            signal?.TrySetResult();
        }

        /// <summary>The peer closes its side: the half, the socket and the task.</summary>
        public void ClosedByPeer(TunnelCloseMessage close)
        {
            if (Interlocked.Exchange(ref _state, Closed) == Closed)
                return;
            Interlocked.Increment(ref Owner._closed);
            // Removed at once, so later chunks for this id are counted as dropped in OnData.
            Owner.Remove(this);

            // Wakes the open on this side too: a peer that gives it a stream and closes at
            // once does not leave the request waiting until its timeout.
            Answer.TrySetResult(new TunnelOpenedMessage(Id, TunnelOpenStatus.Refused, "closed by the peer: " + close.Text));
            // Not awaited: the caller returns while the writer drains received bytes into the
            // stream.
            FinishAsync(cancelReader: true);
        }

        /// <summary>One data message of this tunnel has been written: its bytes no longer count as outstanding.</summary>
        public void Delivered(int bytes)
        {
            TaskCompletionSource? drained = null;
            lock (_gate)
            {
                // Clamped at zero, so more bytes reported than outstanding never make it negative.
                _outstanding = Math.Max(0, _outstanding - bytes);
                if (_outstanding == 0)
                {
                    drained = _drained;
                    _drained = null;
                }
            }

            // Completed outside the lock, waking DrainAndCloseAsync once everything sent has been
            // delivered.
            drained?.TrySetResult();
        }

        /// <summary>Ends this tunnel (once): its opening waiting is answered, a closing given, the tasks finished or cancelled.</summary>
        public void Close(TunnelCloseReason reason, string text, bool notifyPeer)
        {
            if (Interlocked.Exchange(ref _state, Closed) == Closed)
                return;
            Interlocked.Increment(ref Owner._closed);
            Owner.Remove(this);
            Owner.Trace?.Invoke($"tunnel {Id}: closed ({reason}{(text.Length > 0 ? ": " + text : string.Empty)})");

            // The peer hears of the end before the loops stop, even while the writer still
            // flushes.
            if (notifyPeer)
                Owner._port.SendControl(new TunnelCloseMessage(Id, reason, SessionMessageCodec.LimitText(text, SessionMessageCodec.MaxNameBytes)));

            // Answers a still-waiting OpenAsync with Refused; for an open already answered this has
            // no effect.
            Answer.TrySetResult(new TunnelOpenedMessage(Id, TunnelOpenStatus.Refused, text));
            FinishAsync(cancelReader: true);
        }

        /// <summary>Waits for the writer (it may be flushing what was received), drops the socket, waits for the reader, and announces the end.</summary>
        private async Task FinishAsync(bool cancelReader)
        {
            if (cancelReader)
                _reading.Cancel(); // the read loop sends no more: the close is the message that follows

            // Completing the channel lets the writer finish what is queued and leave its loop.
            _incoming.Writer.TryComplete();

            try
            {
                // Waited first so bytes already received reach the stream before it is disposed.
                await _writer.WaitAsync(FinishTimeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Over its timeout: the socket is dropped below, which ends the writer.
            }

            // Disposing the stream also ends a reader blocked in ReadAsync.
            DisposeStream();

            try
            {
                await _reader.WaitAsync(FinishTimeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Over its timeout: nothing is left to wait for.
            }

            _reading.Dispose();
            Done.TrySetResult();
            // Raised after Done completes; Refused and Abandon do not pass through here.
            Owner.TunnelFinished?.Invoke(Id);
        }

        private void DisposeStream()
        {
            try
            {
                _stream?.Dispose();
            }
            catch (Exception)
            {
                // Nobody is left to bring it down to: the end goes through regardless.
            }
        }

        /// <summary>Sends the bytes that arrive, waiting for the peer's credit and for the shared budget.</summary>
        private async Task ReadLoopAsync()
        {
            // Captured once; set before Start on both sides.
            var stream = _stream!;
            // The header goes at the front and the payload is read right after it, so one span
            // carries the whole message.
            var buffer = ArrayPool<byte>.Shared.Rent(TunnelDataHeader.Size + MaxDataBytesPerMessage);
            try
            {
                var cancellationToken = _reading.Token;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Credit first, then budget: ask is at most 16384 and at most the credit,
                    // granted at most ask; with 10240 of credit and 4096 of budget free, the read
                    // takes at most 4096.
                    var ask = await WaitCreditAsync(cancellationToken).ConfigureAwait(false);
                    var granted = await Owner._budget.AcquireAsync(ask, cancellationToken).ConfigureAwait(false);

                    int read;
                    try
                    {
                        read = await stream.ReadAsync(buffer.AsMemory(TunnelDataHeader.Size, granted), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException or OperationCanceledException)
                    {
                        // Nothing was sent, so the whole grant goes back; when the token is
                        // cancelled, whoever cancelled it does the close.
                        Owner._budget.Release(granted);
                        if (!cancellationToken.IsCancellationRequested)
                            Close(TunnelCloseReason.Reset, ex.Message, notifyPeer: true);
                        return;
                    }

                    // The local side finished: what was sent is drained before the close goes out.
                    if (read == 0)
                    {
                        Owner._budget.Release(granted);
                        await DrainAndCloseAsync().ConfigureAwait(false);
                        return;
                    }

                    // Example: granted 16384 and read 3072, so 13312 go back to the budget at once
                    // and only 3072 wait for delivery.
                    if (read < granted)
                        Owner._budget.Release(granted - read);

                    lock (_gate)
                    {
                        // read is at most the credit seen and only this loop lowers credit, so it
                        // never goes below zero.
                        _credit -= read;
                        _outstanding += read;
                    }

                    new TunnelDataHeader(Id).Write(buffer);
                    // The tag carries exactly read, which OnDelivered later returns to the budget
                    // and the outstanding count.
                    if (!Owner._port.SendData(buffer.AsSpan(0, TunnelDataHeader.Size + read), new DeliveryTag(this, read)))
                    {
                        // The message did not go out, so its budget and outstanding bytes are
                        // returned here as for a delivery.
                        Owner._budget.Release(read);
                        Delivered(read);
                        Close(TunnelCloseReason.Error, "the connection did not take the data", notifyPeer: true);
                        return;
                    }

                    Interlocked.Add(ref Owner._bytesSent, read);
                }
            }
            catch (OperationCanceledException)
            {
                // The tunnel is closing: whoever cancelled the reading closes it.
            }
            catch (Exception ex)
            {
                // Any other failure, such as from the port, ends the tunnel and tells the peer.
                Close(TunnelCloseReason.Error, ex.Message, notifyPeer: true);
            }
            finally
            {
                // Returned on every path, after the last use of the buffer.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// The local end: the tunnel closes once what was sent has been delivered, with a small
        /// timeout.
        /// </summary>
        private async Task DrainAndCloseAsync()
        {
            TaskCompletionSource? drained = null;
            lock (_gate)
            {
                // With nothing outstanding the close is sent at once.
                if (_outstanding > 0)
                    drained = _drained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            if (drained is not null)
            {
                try
                {
                    // Bounded by CloseDrainTimeout; cancelling _reading also ends the wait when
                    // another path already closed the tunnel.
                    await drained.Task.WaitAsync(Owner._options.CloseDrainTimeout, _reading.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Not delivered within its time, or the tunnel is already over by another path: the close goes on.
                }
            }

            // Closed tells the peer of an orderly end; if another path closed first, this call
            // does nothing.
            Close(TunnelCloseReason.Closed, string.Empty, notifyPeer: true);
        }

        /// <summary>Waits until the peer grants room, up to one data message's worth.</summary>
        private async Task<int> WaitCreditAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                TaskCompletionSource signal;
                lock (_gate)
                {
                    // Example: 10240 of credit yields 10240; 200000 yields 16384.
                    if (_credit > 0)
                        return Math.Min(_credit, MaxDataBytesPerMessage);
                    // Waits for Grant to swap out and complete this signal; a grant racing the
                    // lock has already raised the credit checked above.
                    signal = _creditSignal ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                await signal.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Writes the bytes received into the socket and gives the credit back, in batches (one message each few bytes would be noise).</summary>
        private async Task WriteLoopAsync()
        {
            // The socket captured once: a racing Close disposes it, and the write that strikes
            // it fails where it is used (Close goes on the task).
            var stream = _stream!;
            // Bytes written since the last window message.
            var taken = 0;

            try
            {
                // Returns false only once the channel is completed and empty, so queued bytes are
                // written before the loop ends.
                while (await _incoming.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // Everything there is first: the socket is flushed only when the wait follows.
                    while (_incoming.Reader.TryRead(out var chunk))
                    {
                        await stream.WriteAsync(chunk).ConfigureAwait(false);

                        // Lowered only after the write, so Receive still counts bytes that are
                        // being written.
                        lock (_gate)
                            _unconsumed -= chunk.Length;
                        taken += chunk.Length;

                        // Example: with WindowUpdateBytes at 65536 and 16384-byte chunks, one
                        // window message goes out every four chunks; leftover bytes below the
                        // threshold wait for later chunks, and none are granted once the tunnel is
                        // Closed.
                        if (taken >= Owner._options.WindowUpdateBytes && _state != Closed)
                        {
                            Owner._port.SendControl(new TunnelWindowMessage(Id, (uint)taken));
                            taken = 0;
                        }
                    }

                    // One flush per batch, after the queue was emptied.
                    await stream.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException)
            {
                // A failing stream counts as a reset; Close does nothing if the tunnel is already
                // ending.
                Close(TunnelCloseReason.Reset, ex.Message, notifyPeer: true);
            }
            catch (Exception ex)
            {
                Close(TunnelCloseReason.Error, ex.Message, notifyPeer: true);
            }
        }
    }

    #endregion
}
