/*
 * Joins two tunnel multiplexers through an in-memory Link that replays each side's control and
 * data messages on one pump task, keeping their order and handing delivery tags back to the
 * sender. The tests check that over a megabyte arrives intact, and that held window messages stop
 * the sender at the window until credit arrives. A lone multiplexer fed past its window closes the
 * tunnel as a protocol error, and a tunnel closed mid-read frees its budget for the next. A side
 * without an acceptor answers Unsupported, and EndStream plays each tunnel's end.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Tunnels;

namespace Galnevia.Tests.Transport;

/// <summary>
/// Two tunnel multiplexers joined by an in-order link, as a session's two ends are: the bytes of a
/// tunnel cross whole, and the receive window holds the sender and the receiver to 256 KiB.
/// </summary>
public class TunnelWindowTests
{
    /// <summary>
    /// 256 KiB; the held-window test checks that the client stops at exactly this many data bytes.
    /// </summary>
    const int Window = 256 * 1024;

    [Fact]
    public async Task BytesCrossWholeWhileWindowMessagesReturnTheCredit()
    {
        // A little over four windows, so the transfer can only finish once window credit flows
        // back; the extra 123 bytes leave a partial last chunk.
        var payload = new byte[1024 * 1024 + 123];
        // A seeded Random keeps the payload the same on every run.
        new Random(3).NextBytes(payload);
        // The host's end has nothing to send and does not end after its data, so it waits until it
        // is closed.
        var hostEnd = new EndStream([], endAfterData: false);
        await using var link = new Link(acceptor: new Acceptor(hostEnd));

        // The client's stream ends after its data, and the test then expects a Closed close
        // message on the way to the host.
        var opened = await link.Client.OpenAsync(TunnelKind.Address, "localhost", 22, new EndStream(payload, endAfterData: true));
        Assert.Equal(TunnelOpenStatus.Open, opened.Status);
        // The host's end is disposed once its writer has flushed everything that arrived.
        Assert.True(SpinWait.SpinUntil(() => hostEnd.IsDisposed, 10000));

        Assert.Equal(payload, hostEnd.Received.ToArray());
        // Window messages travel from host to client.
        Assert.Contains(link.ToClient, m => m is TunnelWindowMessage);
        Assert.Contains(link.ToHost, m => m is TunnelCloseMessage { Reason: TunnelCloseReason.Closed });
    }

    [Fact]
    public async Task WithoutWindowMessagesTheSenderStopsAtTheWindowUntilCreditComes()
    {
        var hostEnd = new EndStream([], endAfterData: false);
        // HoldWindows records window messages but never delivers them, so no credit reaches the
        // client.
        await using var link = new Link(acceptor: new Acceptor(hostEnd)) { HoldWindows = true };

        // Twice the window is offered and the stream never ends, so only the window can stop the
        // sender.
        var opened = await link.Client.OpenAsync(TunnelKind.Address, "localhost", 22, new EndStream(new byte[Window * 2], endAfterData: false));
        await link.SettlesAt(Window);
        // A 64 KiB window message delivered by hand lets exactly that many more bytes through.
        link.Client.OnWindow(new TunnelWindowMessage(opened.TunnelId, 64 * 1024));
        await link.SettlesAt(Window + 64 * 1024);

        Assert.Equal(Window + 64 * 1024, hostEnd.Received.Length);
    }

    [Fact]
    public async Task APeerThatSendsPastTheWindowLosesTheTunnel()
    {
        // The peer's side is only recorded: this side takes the open and then the peer's chunks.
        var stalled = new EndStream([], endAfterData: false, stallWrites: true);
        var sent = new Recorder();
        // A standalone multiplexer whose accepted stream never takes writes, so what arrives is
        // never drained and the window never reopens.
        await using var host = new TunnelMultiplexer(sent, new Acceptor(stalled));
        // Opens tunnel 9 as if the peer had asked for it.
        host.OnOpen(new TunnelOpenMessage(9, TunnelKind.Address, "localhost", 22, default));
        Assert.True(SpinWait.SpinUntil(() => sent.Any(m => m is TunnelOpenedMessage { Status: TunnelOpenStatus.Open }), 5000));

        // The loop sends at 0, 16 KiB and so on up to 256 KiB: seventeen 16 KiB chunks, 272 KiB in
        // all, one chunk past the window.
        var chunk = new byte[16 * 1024];
        for (var bytes = 0; bytes <= Window; bytes += chunk.Length)
            host.OnData(new TunnelDataHeader(9), chunk);

        // Going past the window closes tunnel 9 with reason Protocol, counts one protocol error
        // and leaves no tunnel open.
        Assert.Contains(sent, m => m is TunnelCloseMessage { TunnelId: 9, Reason: TunnelCloseReason.Protocol });
        Assert.Equal(1, host.Statistics.ProtocolErrors);
        Assert.Equal(0, host.Count);
        // Disposing the stalled stream releases its pending write.
        stalled.Dispose();
    }

    [Fact]
    public async Task ATunnelClosedWhileItsReadWaitsGivesItsBudgetBack()
    {
        // The budget holds one message: the first tunnel takes all of it and waits in its read.
        var idle = new EndStream([], endAfterData: false);
        var busy = new EndStream(new byte[1000], endAfterData: false);
        var sent = new Recorder();
        // The acceptor gives tunnel 1 the idle stream and tunnel 2 the busy one, in that order.
        await using var host = new TunnelMultiplexer(sent, new Acceptor(idle, busy), new TunnelMultiplexerOptions { MaxOutstandingBytes = 16 * 1024 });
        host.OnOpen(new TunnelOpenMessage(1, TunnelKind.Address, "localhost", 22, default));
        Assert.True(SpinWait.SpinUntil(() => sent.Any(m => m is TunnelOpenedMessage { TunnelId: 1 }), 5000));
        // Gives tunnel 1 time to reach its pending read before it is closed.
        await Task.Delay(200);
        host.OnClose(new TunnelCloseMessage(1, TunnelCloseReason.Closed, ""));

        host.OnOpen(new TunnelOpenMessage(2, TunnelKind.Address, "localhost", 22, default));

        // Tunnel 2's 1000 bytes can only go out if closing tunnel 1 returned its budget.
        Assert.True(SpinWait.SpinUntil(() => host.Statistics.BytesSent == 1000, 5000));
        busy.Dispose();
    }

    [Fact]
    public async Task ASideWithoutAcceptorRefusesAndTheOpenerDisposesItsStream()
    {
        // The host side gets no acceptor.
        await using var link = new Link(acceptor: null);
        var local = new EndStream([], endAfterData: false);

        var opened = await link.Client.OpenAsync(TunnelKind.Address, "localhost", 22, local);

        Assert.Equal(TunnelOpenStatus.Unsupported, opened.Status);
        // After the refusal, the opener has disposed its local stream and keeps no tunnel.
        Assert.True(local.IsDisposed);
        Assert.Equal(0, link.Client.Count);
    }

    /// <summary>Takes each open on the next of <c>streams</c>.</summary>
    sealed class Acceptor(params Stream[] streams) : ITunnelAcceptor
    {
        /// <summary>
        /// Streams are handed out in order; once the queue is empty, every further open gets the
        /// last stream again.
        /// </summary>
        readonly ConcurrentQueue<Stream> _next = new(streams);

        public ValueTask<TunnelAcceptance> AcceptAsync(TunnelOpenMessage open, CancellationToken cancellationToken)
            => ValueTask.FromResult(TunnelAcceptance.Accept(_next.TryDequeue(out var stream) ? stream : streams[^1]));
    }

    /// <summary>
    /// Records control messages and accepts data without keeping it, so a test can see what a lone
    /// multiplexer sent.
    /// </summary>
    sealed class Recorder : ConcurrentQueue<SessionMessage>, ITunnelPort
    {
        public bool SendControl(SessionMessage message)
        {
            Enqueue(message);
            return true;
        }

        public bool SendData(ReadOnlySpan<byte> message, object? tag) => true;
    }

    /// <summary>Carries each side's messages to the other in order, and hands delivery tags back.</summary>
    sealed class Link : IAsyncDisposable
    {
        /// <summary>
        /// A single reader runs each queued action in turn, so deliveries in both directions keep
        /// one order.
        /// </summary>
        readonly Channel<Action> _pump = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
        readonly Task _pumping;
        /// <summary>
        /// Counts the payload bytes sent from client to host; SettlesAt reads it with Interlocked.
        /// </summary>
        long _dataBytes;

        public Link(ITunnelAcceptor? acceptor)
        {
            // The client's port delivers to Host and the host's port delivers to Client, and only
            // the host gets the acceptor.
            Client = new TunnelMultiplexer(new Port(this, toHost: true));
            Host = new TunnelMultiplexer(new Port(this, toHost: false), acceptor);
            _pumping = Task.Run(async () =>
            {
                await foreach (var action in _pump.Reader.ReadAllAsync())
                    action();
            });
        }

        public TunnelMultiplexer Client { get; }
        public TunnelMultiplexer Host { get; }
        public ConcurrentQueue<SessionMessage> ToHost { get; } = new();
        public ConcurrentQueue<SessionMessage> ToClient { get; } = new();
        public bool HoldWindows { get; init; }

        /// <summary>Waits until the client has sent this many data bytes and sends no more.</summary>
        public async Task SettlesAt(long bytes)
        {
            // Waits up to 5 s for the count to reach the target, then 200 ms more; if any more
            // arrives, the equality check fails.
            Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref _dataBytes) >= bytes, 5000));
            await Task.Delay(200);
            Assert.Equal(bytes, Interlocked.Read(ref _dataBytes));
        }

        public async ValueTask DisposeAsync()
        {
            // The multiplexers are disposed before the pump is completed, so whatever they queue
            // while closing is still run before the pump ends.
            await Client.DisposeAsync();
            await Host.DisposeAsync();
            _pump.Writer.TryComplete();
            await _pumping;
        }

        sealed class Port(Link link, bool toHost) : ITunnelPort
        {
            /// <summary>
            /// The multiplexer on the far side of this port.
            /// </summary>
            TunnelMultiplexer To => toHost ? link.Host : link.Client;

            public bool SendControl(SessionMessage message)
            {
                (toHost ? link.ToHost : link.ToClient).Enqueue(message);
                // Every control message is recorded first; when HoldWindows is set, window
                // messages are then dropped, while the call still reports success.
                if (message is TunnelWindowMessage && link.HoldWindows)
                    return true;
                // Delivery runs later on the pump, after everything queued before it.
                return link._pump.Writer.TryWrite(() =>
                {
                    switch (message)
                    {
                        case TunnelOpenMessage open: To.OnOpen(open); break;
                        case TunnelOpenedMessage opened: To.OnOpened(opened); break;
                        case TunnelWindowMessage window: To.OnWindow(window); break;
                        case TunnelCloseMessage close: To.OnClose(close); break;
                    }
                });
            }

            public bool SendData(ReadOnlySpan<byte> message, object? tag)
            {
                // A span cannot be captured by the deferred action, so the bytes are copied.
                var copy = message.ToArray();
                // Each data message must parse as a tunnel data header; only client-to-host
                // payloads are counted.
                Assert.True(TunnelDataHeader.TryRead(copy, out _, out var payload));
                if (toHost)
                    Interlocked.Add(ref link._dataBytes, payload.Length);
                var from = toHost ? link.Client : link.Host;
                return link._pump.Writer.TryWrite(() =>
                {
                    TunnelDataHeader.TryRead(copy, out var header, out var bytes);
                    To.OnData(header, bytes);
                    // After the receiver takes the data, the sending side gets its tag back.
                    from.OnDelivered(tag);
                });
            }
        }
    }

    /// <summary>
    /// One end of a tunnel: reads out <c>toSend</c>, then ends or waits for its close; keeps what is
    /// written to it, or holds every write until it is disposed.
    /// </summary>
    sealed class EndStream(byte[] toSend, bool endAfterData, bool stallWrites = false) : Stream
    {
        readonly MemoryStream _source = new(toSend);
        /// <summary>
        /// Completed on dispose, which wakes a waiting read or a stalled write. Continuations run
        /// asynchronously, so Dispose does not run them inline.
        /// </summary>
        readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public MemoryStream Received { get; } = new();
        public bool IsDisposed => _closed.Task.IsCompleted;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Returns data while there is any left. Once the data runs out, it returns 0 only if
            // endAfterData is set; otherwise it waits for dispose and then throws
            // ObjectDisposedException.
            var read = _source.Read(buffer.Span);
            if (read > 0 || endAfterData)
                return read;
            await _closed.Task.WaitAsync(cancellationToken);
            throw new ObjectDisposedException(nameof(EndStream));
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // A stalled end never accepts a write; each one waits until the stream is disposed and
            // then throws.
            if (stallWrites)
            {
                await _closed.Task;
                throw new ObjectDisposedException(nameof(EndStream));
            }
            // Writes to Received are serialized with a lock.
            lock (Received)
                Received.Write(buffer.Span);
        }

        protected override void Dispose(bool disposing)
        {
            // IsDisposed reports exactly this completion.
            _closed.TrySetResult();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The synchronous members block on the async ones.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().Result;
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().Wait();
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
