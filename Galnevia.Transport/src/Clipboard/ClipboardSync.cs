/*
 * Carries clipboard clips between two link ends. Send records the latest clip and wakes a sending
 * task, which encodes it and pushes ordered chunks through the port; each chunk holds a window
 * slot until OnDelivered frees it. OnData puts arriving chunks together and wakes a reading task,
 * which decodes the whole clip and raises Received. A generation counter, bumped under the gate by
 * every Send, lets the sender see at each step that a newer clip has replaced its own. The gate
 * guards the hand-over slots between callers and tasks, and counters use Interlocked so Statistics
 * can be read from any thread.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Clipboard;

/// <summary>
/// Keeps a link's two ends holding the same clipboard.
/// </summary>
/// <remarks>
/// <para>
/// One of these belongs to a connection. It sends every clip it is given through an
/// <see cref="IClipboardPort"/>, and it hands a clip that arrives whole to <see cref="Received"/>.
/// </para>
/// <para>
/// <b>Sending.</b> A clip is encoded once and sent as chunks of at most 16384 bytes, in order, one clip at a
/// time, so two clips' chunks are never interleaved. <c>Send</c> records only the <b>latest</b> clip: a clip
/// that is made while another is being sent is not queued behind it — the one being sent is given up, counted
/// in <see cref="ClipboardStatistics.ClipsSuperseded"/>, and the later one is sent instead. The chunks in
/// flight are bounded by a window of <see cref="ClipboardSyncOptions.WindowChunks"/> slots, each freed by
/// <see cref="OnDelivered"/>. A chunk the port refuses is tried again after
/// <see cref="ClipboardSyncOptions.RetryDelay"/>; once nothing has been taken for
/// <see cref="ClipboardSyncOptions.GiveUpAfter"/> the clip is given up, counted in
/// <see cref="ClipboardStatistics.ClipsDropped"/>. A clip too large for a session is replaced by an empty
/// clip, so the peer does not keep a stale one.
/// </para>
/// <para>
/// <b>Arriving.</b> Chunks of a clip are stored into one buffer sized from the first chunk, growing when
/// needed; a clip is whole when its last byte has come, and only then is it read and handed to
/// <see cref="Received"/>, so the handler never takes half a clip. A new clip that begins before the one being
/// assembled is whole, or that arrives while an earlier whole one still waits to be read, supersedes it. A
/// chunk of a clip other than the awaited one, or <b>out of order</b>, says the link has missed one of its
/// messages and the clip is given up — counted in <see cref="ClipboardStatistics.ClipsDropped"/>.
/// </para>
/// </remarks>
public sealed class ClipboardSync : IAsyncDisposable
{
    /// <summary>The most bytes a clip's buffer takes when its first chunk arrives.</summary>
    private const int FirstBuffer = 256 * 1024;

    private readonly IClipboardPort _port;
    private readonly ClipboardSyncOptions _options;
    private readonly Lock _gate = new();
    /// <summary>
    /// Counts free chunk slots. The sender takes one before each chunk and OnDelivered gives it
    /// back, so at most WindowChunks chunks are outstanding at the port.
    /// </summary>
    private readonly SemaphoreSlim _window;
    /// <summary>
    /// Wake releases these only while their count is 0. Any number of Send calls or whole-clip
    /// arrivals between two loop passes therefore leave a single pending wake-up, and the loop
    /// reads only the latest slot.
    /// </summary>
    private readonly SemaphoreSlim _wakeSender = new(0);
    private readonly SemaphoreSlim _wakeReader = new(0);
    /// <summary>
    /// Passed as the tag with every chunk, so OnDelivered can tell this exchange's delivery reports
    /// from others by reference.
    /// </summary>
    private readonly object _tag;
    private readonly Task _sending;
    private readonly Task _reading;
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// The clip waiting to be sent. The sender reads and clears it under the gate, and a later Send
    /// overwrites it.
    /// </summary>
    private ClipboardContent? _next;
    /// <summary>
    /// Incremented by each Send. The sender keeps the value it read along with its clip and
    /// compares against it to detect a newer one.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Stamped on every chunk of one clip and advanced only by the sending task, so the first clip
    /// sent has serial 1.
    /// </summary>
    private uint _serial;

    /// <summary>
    /// A whole arrived clip waiting for the reading task. It is guarded by the gate because OnData
    /// and the reading task both touch it.
    /// </summary>
    private byte[]? _arrived;

    // One clip's chunks are put together in one buffer: the first chunk sizes it (up to FirstBuffer), each
    // chunk stores its bytes at the place it declares, and the buffer grows when a chunk does not fit. The
    // last chunk has the clip whole.
    private byte[]? _incoming;
    /// <summary>
    /// The serial, the next expected offset and the declared length of the clip being assembled; a
    /// continuing chunk must match all three.
    /// </summary>
    private uint _incomingSerial;
    private int _incomingFilled;
    private int _incomingTotal;

    private long _clipsSent, _clipsReceived, _bytesSent, _bytesReceived, _clipsSuperseded, _clipsDropped;
    /// <summary>
    /// Set to 1 once by DisposeAsync. After that, Send and OnData return without effect.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Starts the two tasks, which wait until there is something to do.
    /// </summary>
    /// <param name="port">The link's end, already open for the clipboard channel.</param>
    /// <param name="options">How it waits and for how long; defaults where omitted.</param>
    public ClipboardSync(IClipboardPort port, ClipboardSyncOptions? options = null)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _options = options ?? new ClipboardSyncOptions();
        // A window of zero would block the sender forever on its first chunk, so it is refused
        // here.
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.WindowChunks, 1);
        // Starts full: all slots are free, and the maximum keeps a stray extra release from
        // growing the window.
        _window = new SemaphoreSlim(_options.WindowChunks, _options.WindowChunks);
        _tag = new DeliveryTag(this);
        // Both loops start at once and block on their wake semaphores until Send or OnData signals
        // them.
        _sending = Task.Run(SendLoopAsync);
        _reading = Task.Run(ReadLoopAsync);
    }

    /// <summary>A way of saying a turn of the exchange to a log; it takes nothing a clip carries.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>
    /// A clip that has arrived whole, on the reading task.
    /// </summary>
    /// <remarks>
    /// A handler that throws is logged through <see cref="Trace"/> and does not stop the exchange.
    /// </remarks>
    public event Action<ClipboardContent>? Received;

    /// <summary>What the exchange has carried, counted since it began.</summary>
    public ClipboardStatistics Statistics => new(
        Interlocked.Read(ref _clipsSent),
        Interlocked.Read(ref _clipsReceived),
        Interlocked.Read(ref _bytesSent),
        Interlocked.Read(ref _bytesReceived),
        Interlocked.Read(ref _clipsSuperseded),
        Interlocked.Read(ref _clipsDropped));

    /// <summary>
    /// Queues a clip to be the next one sent; a clip the link has not taken is forgotten for it.
    /// </summary>
    public void Send(ClipboardContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_gate)
        {
            // The clip is stored and the generation bumped together under the gate, so the sender
            // never pairs a clip with another clip's generation.
            _next = content;
            _generation++;
        }

        // If the sender is in the middle of a clip, the new generation makes it give that clip up
        // at its next slot wait or retry.
        Wake(_wakeSender);
    }

    /// <summary>
    /// Takes an arrived chunk off the link's polling thread and returns at once.
    /// </summary>
    /// <remarks>
    /// The clip it carries is stored in one buffer sized from the first chunk, and is handed over once its
    /// last chunk is in. A clip that is set aside for one that has come in its place — by a new clip starting,
    /// or by a whole clip arriving while an earlier one still waits to be read — is counted as superseded. A
    /// chunk of any other clip, or one out of order, gives up the clip being assembled — counted among the
    /// drops — since the link has missed one of its messages and the rest would be waited for in vain.
    /// </remarks>
    /// <param name="header">The chunk's header.</param>
    /// <param name="payload">The chunk's bytes.</param>
    public void OnData(in ClipboardDataHeader header, ReadOnlySpan<byte> payload)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // The bounds are checked in unsigned arithmetic. Offset ≤ TotalLength is tested first, so
        // TotalLength − Offset cannot wrap, and TotalLength ≤ Array.MaxLength makes the later int
        // casts hold. Example: TotalLength 100, Offset 90 and a 20-byte payload give 20 > 10, so
        // the chunk is refused.
        if (header.TotalLength > (uint)Array.MaxLength || header.Offset > header.TotalLength
            || (uint)payload.Length > header.TotalLength - header.Offset)
        {
            // A chunk whose bytes do not lie within the length its clip declares cannot be stored; the clip
            // it belongs to is given up.
            Trace?.Invoke($"clipboard: a chunk of clip {header.Serial} at {header.Offset} does not lie within its {header.TotalLength} bytes; the clip is dropped");
            Interlocked.Increment(ref _clipsDropped);
            // The clip being assembled is abandoned too, since later chunks would no longer line
            // up with it.
            _incoming = null;
            return;
        }

        // Offset 0 always starts a clip afresh, even when its serial equals the one in progress.
        if (header.Offset == 0)
        {
            // The first chunk of a clip: it sizes the clip's buffer.
            if (_incoming is not null) Interlocked.Increment(ref _clipsSuperseded);
            // The buffer is capped rather than sized to the whole declared length: a 600000-byte
            // clip gets 262144 bytes here and grows as its chunks come in.
            _incoming = new byte[Math.Min((int)header.TotalLength, FirstBuffer)];
            _incomingSerial = header.Serial;
            _incomingFilled = 0;
            _incomingTotal = (int)header.TotalLength;
        }
        else if (_incoming is null || header.Serial != _incomingSerial || (int)header.Offset != _incomingFilled
                                   || (int)header.TotalLength != _incomingTotal)
        {
            // A chunk of a clip in the middle of one being assembled, or out of order, means the link has
            // missed one of its own messages, and the rest of what is being assembled would be waited for
            // in vain; it is given up rather than the link being taken down.
            if (_incoming is not null)
            {
                Trace?.Invoke($"clipboard: a chunk of clip {header.Serial} at {header.Offset} does not go on with clip {_incomingSerial} at {_incomingFilled}; the clip is dropped");
                Interlocked.Increment(ref _clipsDropped);
                _incoming = null;
            }

            // A continuing chunk that arrives while nothing is being assembled, such as the tail
            // of a clip already dropped, is ignored without being counted.
            return;
        }

        // Growth doubles the buffer, but never past the declared total and never below what this
        // chunk needs. Example with a total of 600000: with 262144 bytes filled, a 16384-byte
        // chunk grows the buffer to min(600000, max(524288, 278528)) = 524288; with 524288 filled,
        // it grows to 600000.
        if (_incoming.Length < _incomingFilled + payload.Length)
        {
            var grown = new byte[(int)Math.Min(_incomingTotal, Math.Max(_incoming.Length * 2L,
                _incomingFilled + (long)payload.Length))];
            // Only the filled prefix is copied, because the rest of the old buffer was never
            // written.
            _incoming.AsSpan(0, _incomingFilled).CopyTo(grown);
            _incoming = grown;
        }

        payload.CopyTo(_incoming.AsSpan(_incomingFilled));
        _incomingFilled += payload.Length;
        // Received bytes are counted per chunk, so a clip dropped midway still leaves the bytes it
        // stored in the tally.
        Interlocked.Add(ref _bytesReceived, payload.Length);
        // Each chunk must start exactly at _incomingFilled and stay within the total, so reaching
        // the total means every byte arrived once and in order.
        if (_incomingFilled < _incomingTotal) return;

        // The buffer is handed off and _incoming cleared before the gate is taken, so the next
        // chunk starts a fresh clip.
        var arrived = _incoming;
        _incoming = null;
        lock (_gate)
        {
            // A whole clip the reading task has not yet taken is replaced, not queued.
            if (_arrived is not null) Interlocked.Increment(ref _clipsSuperseded);
            _arrived = arrived;
        }

        Wake(_wakeReader);
    }

    /// <summary>A chunk the port took has been delivered or thrown away: makes room in the window for the next one.</summary>
    /// <remarks>A tag that is not one of this exchange's own is ignored.</remarks>
    public void OnDelivered(object tag)
    {
        // Drops any tag not made by this exchange, so another exchange's delivery reports cannot
        // free this window's slots.
        if (tag is not DeliveryTag delivered || !ReferenceEquals(delivered.Owner, this)) return;
        try
        {
            // Each delivery report gives back the one slot the sender took before the port
            // accepted that chunk.
            _window.Release();
        }
        catch (Exception ex) when (ex is SemaphoreFullException or ObjectDisposedException)
        {
            // The window is already full or gone: nothing waits on it.
        }
    }

    /// <summary>Stops the tasks and waits for them to end.</summary>
    /// <remarks>No clip is sent or handed over once the tasks are stopped.</remarks>
    public async ValueTask DisposeAsync()
    {
        // The exchange lets disposal run only once, even if it is called repeatedly or
        // concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopping.Cancel();
        try
        {
            await Task.WhenAll(_sending, _reading).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stopped: a clip that had not finished going out is simply not finished.
        }

        // Disposed only after both tasks have returned, so neither is still waiting on its token.
        _stopping.Dispose();
    }

    private static void Wake(SemaphoreSlim signal)
    {
        try
        {
            // Releasing only from zero makes the semaphore a one-shot flag: ten quick Sends
            // between sender passes cause one wake-up, not ten loop turns.
            if (signal.CurrentCount == 0) signal.Release();
        }
        catch (Exception ex) when (ex is SemaphoreFullException or ObjectDisposedException)
        {
            // A task that is no longer waiting on the signal.
        }
    }

    /// <summary>
    /// True once any Send has happened since the sender read its clip.
    /// </summary>
    private bool Superseded(int generation) => Volatile.Read(ref _generation) != generation;

    // Takes what is made, in order: a clip made while another is being sent is remembered as the latest to
    // send (overwriting any earlier clip that had not been started), the clip in flight is given up at its
    // next chunk, and only then is the latest one taken and its chunks sent — two clips' chunks are never
    // given to the port interleaved.
    private async Task SendLoopAsync()
    {
        var token = _stopping.Token;
        // One chunk's message is rebuilt in this buffer for each chunk: 16384 bytes of clip plus the
        // 13-byte chunk header.
        var message = new byte[16384 + 13];
        try
        {
            while (true)
            {
                await _wakeSender.WaitAsync(token).ConfigureAwait(false);
                ClipboardContent? content;
                int generation;
                // The clip and its generation are read together and _next is cleared, so a Send
                // that comes right after this is seen as newer.
                lock (_gate)
                {
                    content = _next;
                    _next = null;
                    generation = _generation;
                }

                // A wake-up can find no clip when an earlier pass already took the clip this
                // signal announced.
                if (content is null) continue;
                byte[] encoded;
                if (content.FitsInSession)
                {
                    encoded = content.Encode();
                }
                else
                {
                    // A clip the session cannot carry: say so and still tell the peer the clipboard is
                    // empty, so a stale clip on the other end is replaced.
                    Trace?.Invoke($"clipboard: {content.PackedLength} bytes are more than a session carries; the peer is told the clipboard is empty");
                    encoded = ClipboardContent.Empty.Encode();
                }

                // Encoding takes time, and a Send during it makes this clip stale before any of
                // its chunks goes out, so it is counted as superseded and skipped.
                if (Superseded(generation))
                {
                    Interlocked.Increment(ref _clipsSuperseded);
                    continue;
                }

                // Each clip that is actually started gets a new serial, so the receiver can tell
                // its chunks from an abandoned clip's.
                var serial = ++_serial;
                await SendClipAsync(encoded, serial, generation, message, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Stopped for this connection with a chunk waiting to be let in.
        }
    }

    private async Task SendClipAsync(byte[] encoded, uint serial, int generation, byte[] message, CancellationToken token)
    {
        // Chunks go at offsets 0, 16384, 32768 and so on. A 40000-byte clip goes as chunks of
        // 16384, 16384 and 7232 bytes.
        var offset = 0;
        while (offset < encoded.Length)
        {
            // One window slot per chunk: a chunk frees its slot when its delivery is reported.
            await _window.WaitAsync(token).ConfigureAwait(false);
            // Checked after the slot wait, because that wait can be long and a newer clip may have
            // arrived meanwhile; the slot just taken is returned.
            if (Superseded(generation))
            {
                _window.Release();
                Interlocked.Increment(ref _clipsSuperseded);
                break;
            }

            var payloadLength = Math.Min(16384, encoded.Length - offset);
            // Every chunk declares the clip's serial, its own offset and the full encoded length,
            // which is what OnData checks for continuity.
            var length = new ClipboardDataHeader(serial, (uint)offset, (uint)encoded.Length)
                .Write(encoded.AsSpan(offset, payloadLength), message);

            // The giving-up is judged by time rather than by attempts: a port with a full backlog refuses
            // the chunk, which is ordinary back-pressure, so the chunk is tried again until nothing has been
            // taken for GiveUpAfter.
            var giveUpAt = Environment.TickCount64 + (long)_options.GiveUpAfter.TotalMilliseconds;
            // A refused chunk is offered again from the same message bytes, which stay untouched
            // until the port takes them.
            while (!_port.SendData(message.AsSpan(0, length), _tag))
            {
                // Retrying stops on timeout or on a newer clip. In both cases the slot this chunk
                // held is given back, since the port never took the chunk.
                if (Environment.TickCount64 >= giveUpAt || Superseded(generation))
                {
                    _window.Release();
                    if (Superseded(generation))
                    {
                        Interlocked.Increment(ref _clipsSuperseded);
                    }
                    else
                    {
                        Trace?.Invoke($"clipboard: the connection took no chunk of clip {serial} for {_options.GiveUpAfter.TotalSeconds:0} s; the clip is given up");
                        Interlocked.Increment(ref _clipsDropped);
                    }
                    return;
                }

                // The delay observes the stopping token, so disposal interrupts a retry wait.
                await Task.Delay(_options.RetryDelay, token).ConfigureAwait(false);
            }

            // Counted as sent once the port has taken the chunk.
            Interlocked.Add(ref _bytesSent, payloadLength);
            // Advancing by the full chunk size makes the last step overshoot: for a 40000-byte
            // clip, offset ends at 49152, which is still at least the length.
            offset += 16384;
        }

        // Only a loop that ran to its end reaches here with offset ≥ length. A break for a newer
        // clip leaves offset short, so that clip is not counted as sent.
        if (offset >= encoded.Length)
        {
            Interlocked.Increment(ref _clipsSent);
            Trace?.Invoke($"clipboard: clip {serial} sent ({encoded.Length} bytes)");
        }
    }

    // Takes arrived clips and hands them to the handler, and goes around again only when another one is
    // waiting: an idle exchange is not a polling loop. A handler that throws does not end the loop; a clip
    // that cannot be read at all is dropped.
    private async Task ReadLoopAsync()
    {
        var token = _stopping.Token;
        while (true)
        {
            try
            {
                // Cancellation during this wait is the loop's only way out.
                await _wakeReader.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }

            byte[]? arrived;
            // Taking and clearing the slot under the gate pairs with OnData's replacement, so each
            // whole clip is read at most once.
            lock (_gate)
            {
                arrived = _arrived;
                _arrived = null;
            }

            if (arrived is null) continue;
            ClipboardContent content = default;
            // Decoded outside the gate, so a slow decode never holds up OnData's hand-off.
            if (!ClipboardContent.TryDecode(arrived, out content))
            {
                // A clip that cannot be read is dropped rather than handed over as an empty one.
                Trace?.Invoke($"clipboard: a clip of {arrived.Length} bytes cannot be read; it is dropped");
                Interlocked.Increment(ref _clipsDropped);
                continue;
            }

            // Counted before the handlers run, so a clip whose handler throws is still counted as
            // received.
            Interlocked.Increment(ref _clipsReceived);
            try
            {
                // Handlers run on the reading task, not on the link's polling thread that called
                // OnData.
                Received?.Invoke(content);
            }
            catch (Exception ex)
            {
                Trace?.Invoke($"clipboard: a handler of a clip failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Private, so only this class can make a tag that passes the owner check in OnDelivered.
    /// </summary>
    private sealed class DeliveryTag(ClipboardSync owner)
    {
        public ClipboardSync Owner { get; } = owner;
    }
}
