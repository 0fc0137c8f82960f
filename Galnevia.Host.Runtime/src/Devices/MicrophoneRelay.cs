/*
 * Receives redirected microphone audio and plays it out to the local microphone device. Each
 * incoming packet passes a token bucket, is copied into a pooled item and goes on a bounded queue
 * that drops its oldest entries. A background worker parses each item's header and pushes its Opus
 * data into the shared jitter buffer. The device pulls PCM through GatedSource, which reads that
 * buffer through the PlayoutReader or returns silence. The _delivery lock is shared by Push,
 * GatedSource.Read and the reader swap in Reconcile, and _openGate keeps OpenAsync and Dispose
 * agreeing on who disposes the device.
 */
using Galnevia.Audio;
using Galnevia.Audio.Codec;
using Galnevia.Audio.Playout;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Brings the sound a client's microphone records into the machine, as one redirected microphone.
/// </summary>
/// <remarks>
/// <para>
/// The machine has no microphone of its own, so nothing native will open one on this host. The only
/// one there is comes over the session, and even it is only opened once it is wanted, because an
/// open microphone is what puts the recording indicator on. Until then the slot is light enough to
/// be free.
/// </para>
/// <para>
/// It is wired like the others from the side it is on. Recordings arrive on the dedicated
/// datagram stream as [AudioPacketHeader | Opus]; every one goes through the rate limiter first,
/// because however the client behaves this host cannot be held up by a misbehaving one, and a
/// packet is copied out of the receive buffer into a pooled frame and queued for the worker,
/// dropping the oldest ones once the worker falls behind. The native side pulls samples at its own
/// pace from the same queue.
/// </para>
/// <para>
/// What is played is decoded by the same jitter buffer the client plays the host's sound with, and
/// shared with the meter the status displays, which reports how many packets the program actually
/// takes and what they cost it rather than how many were offered about.
/// </para>
/// </remarks>
internal sealed class MicrophoneRelay : DeviceRelay
{
    /// <summary>How many recordings can wait for the native side before the oldest are dropped.</summary>
    const int QueueCapacity = 64;

    /// <summary>How many packets a client can be sending before some are dropped, per second.</summary>
    const double PacketsPerSecond = 100;

    /// <summary>How many packets can arrive at once before any are being dropped.</summary>
    const double PacketBurst = 100;

    private readonly IMicrophoneBackend _backend;

    /// <summary>What it is given is decoded here and played to the program in the order it was made.</summary>
    private readonly IAudioDecoder _decoder;
    /// <summary>
    /// Decodes through _decoder and is published to the counters for the meter. Reconcile resets it
    /// on a close.
    /// </summary>
    private readonly AudioJitterBuffer _buffer;

    /// <summary>One delivery at a time, because the reader reuses one buffer and is not safe to share.</summary>
    private readonly object _delivery = new();
    /// <summary>
    /// Not readonly because Reconcile replaces it. It is only read or replaced while _delivery is
    /// held.
    /// </summary>
    private PlayoutReader _reader;
    private readonly GatedSource _source;

    /// <summary>
    /// Evicted and cleared items are released through this callback, so pooled frames return even
    /// when they are never played.
    /// </summary>
    private readonly DropOldestQueue<MediaItem> _queue = new(QueueCapacity, item => item.Release());
    private readonly TokenBucket _rate;
    /// <summary>
    /// Serialises Reconcile, so comparing _applied with Wanted and updating it happen as one step.
    /// </summary>
    private readonly object _reconcileGate = new();
    /// <summary>
    /// Guards _device and _disposed between OpenAsync, Reconcile and Dispose.
    /// </summary>
    private readonly object _openGate = new();
    /// <summary>
    /// Stays null until OpenAsync succeeds.
    /// </summary>
    private Thread? _worker;

    /// <summary>
    /// What the slot is open for. A microphone begins in that state, because that is what makes it
    /// something a program can list before it has ever been asked for; the session tells it to
    /// close once it is known not to be wanted.
    /// </summary>
    private bool _applied = true;
    private IMicrophoneDevice? _device;
    private bool _disposed;

    /// <summary>Builds the relay but does not open the microphone.</summary>
    public MicrophoneRelay(DeviceScope scope, DeviceSlot slot, IMicrophoneBackend backend)
        : base(scope, slot)
    {
        _backend = backend;
        _decoder = OpusCodec.CreateDecoder(AudioStreamProfile.Voice);
        _buffer = new AudioJitterBuffer(AudioStreamProfile.Voice, _decoder);
        _reader = new PlayoutReader(_buffer);
        _source = new GatedSource(this);
        _rate = new TokenBucket(PacketsPerSecond, PacketBurst, scope.Time);
        // Publishes this buffer for the meter. Dispose removes it with a compare-exchange, so only
        // this relay's own buffer is ever cleared.
        System.Threading.Volatile.Write(ref scope.Counters.MicPlayout, _buffer);
    }

    /// <summary>
    /// Opens the microphone and starts the worker.
    /// </summary>
    public override async ValueTask OpenAsync(CancellationToken cancellationToken)
    {
        // A program should not be watching the start of a call arrive as a pause while the
        // decoder is set up, so the same profile the client's decoder uses is run here first.
        OpusCodec.WarmUp(AudioStreamProfile.Voice, TimeSpan.Zero);
        // Awaited outside every lock, so Dispose can run while the device is still being created.
        var device = await _backend.OpenAsync(
            new MicrophoneRequest(Slot.DisplayName, AudioStreamProfile.Voice.Format, _source),
            cancellationToken).ConfigureAwait(false);

        bool disposed;
        // The check and the store share the lock that Dispose sets _disposed under. Either Dispose
        // finds the device and disposes it, or this path sees _disposed and disposes it here.
        lock (_openGate)
        {
            disposed = _disposed;
            if (!disposed)
            {
                _device = device;
                // The failure handler is attached with the store, so Dispose always detaches it.
                device.Failed += OnDeviceFailed;
            }
        }

        if (disposed)
        {
            DisposeQuietly(device);
            throw new OperationCanceledException("The microphone was removed while it was being created.");
        }

        // The worker is only started after the device is stored. The cancelled path above starts
        // no worker.
        _worker = new Thread(RunWorker) { IsBackground = true, Name = $"Galnevia microphone {RedirectId}" };
        _worker.Start();
    }

    /// <summary>
    /// Takes a recording off the stream and queues it for the worker.
    /// </summary>
    public void Enqueue(ReadOnlySpan<byte> message, long arrivalMicros)
    {
        // Packets refused by the bucket are counted and never copied. With a burst of 100 at 100
        // per second, roughly the first hundred back-to-back packets pass and any beyond that are
        // counted in MicDroppedRate.
        if (!_rate.TryTake())
        {
            DeviceCounters.Add(ref Scope.Counters.MicDroppedRate);
            return;
        }

        // Copied because the span points into a receive buffer that is reused once this returns.
        var item = MediaItem.Copy(message, arrivalMicros);
        // A false result means the queue never took ownership, so the item is released here. An
        // overflow means the item was accepted and an older one was evicted and released by the
        // callback.
        if (!_queue.TryEnqueue(item, out var overflowed))
        {
            item.Release();
            DeviceCounters.Add(ref Scope.Counters.MicDroppedUnknown);
            return;
        }

        DeviceCounters.Add(ref Scope.Counters.MicPacketsQueued);
        if (overflowed)
        {
            DeviceCounters.Add(ref Scope.Counters.MicDroppedOverflow);
        }
    }

    /// <summary>Opens or closes the microphone to agree with the session, and flushes on a close.</summary>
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
            // Reopening only records the new state. The cleanup below applies to a close only.
            if (wanted)
            {
                return;
            }

            IMicrophoneDevice? device;
            // The new reader is swapped in under _delivery, so a concurrent Read or Push never
            // sees a half-replaced reader.
            lock (_delivery)
            {
                // A program already holding a read gets the silence that it reads once the
                // microphone is gone rather than a recording left over from the last use.
                _reader = new PlayoutReader(_buffer);
            }
            // Packets still queued from the closed use are released instead of being played into
            // the next one.
            _queue.Clear();
            // The buffer is the sender's way of running: one that kept it would be dragged to
            // the sequence the last call had reached.
            _buffer.Reset();
            // _device can still be null if OpenAsync has not stored it yet, hence the
            // null-conditional flush.
            lock (_openGate)
            {
                device = _device;
            }
            // A flush failure is logged rather than thrown, so the new _applied state still
            // stands.
            try
            {
                device?.Flush();
            }
            catch (Exception exception)
            {
                Scope.Logger.LogWarning(exception, "Flushing the microphone {RedirectId} failed", RedirectId);
            }
        }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Runs a reconcile first, so a pending close still resets the buffer and flushes before
        // teardown.
        Reconcile();
        IMicrophoneDevice? device;
        lock (_openGate)
        {
            // A repeated Dispose stops here.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            device = _device;
            _device = null;
        }

        // Completing the queue makes the worker's dequeue return Completed, so the join can
        // finish. Clear then releases whatever was left.
        _queue.Complete();
        _queue.Clear();
        Join(_worker);

        if (device is not null)
        {
            // The handler is detached before disposing, so a failure raised during teardown is not
            // reported.
            device.Failed -= OnDeviceFailed;
            DisposeQuietly(device);
        }

        Interlocked.CompareExchange(ref Scope.Counters.MicPlayout, null, _buffer);
        // The decoder is disposed last, after the worker has been joined, so no Push can still be
        // decoding with it.
        _decoder.Dispose();
    }

    private void OnDeviceFailed(DeviceFailure failure)
    {
        ReportFailure(failure);
    }

    private void DisposeQuietly(IDisposable device)
    {
        try
        {
            device.Dispose();
        }
        catch (Exception exception)
        {
            Scope.Logger.LogWarning(exception, "Removing the microphone {RedirectId} failed", RedirectId);
        }
    }

    private void RunWorker()
    {
        while (true)
        {
            // The 250 ms timeout only loops back. The worker exits only once the queue is
            // completed.
            var result = _queue.TryDequeue(TimeSpan.FromMilliseconds(250), out var item);
            if (result == DequeueResult.Completed)
            {
                return;
            }
            if (result == DequeueResult.Timeout)
            {
                continue;
            }

            // A failing packet is logged and the loop goes on. The finally clause releases every
            // dequeued item exactly once.
            try
            {
                Push(item);
            }
            catch (Exception exception)
            {
                Scope.Logger.LogWarning(exception, "A microphone packet could not be handled");
            }
            finally
            {
                item.Release();
            }
        }
    }

    private void Push(MediaItem item)
    {
        // Items whose header cannot be parsed are counted and skipped.
        if (!AudioPacketHeader.TryRead(item.Span, out var header, out var opus))
        {
            DeviceCounters.Add(ref Scope.Counters.MicMalformed);
            return;
        }

        lock (_delivery)
        {
            // Checked under the same lock that GatedSource.Read and the reader swap use.
            if (!Delivering || _disposed)
            {
                // Decoding a packet nobody is about to play would leave it in the buffer for
                // whatever starts next, as sound that never was sent.
                DeviceCounters.Add(ref Scope.Counters.MicDroppedPaused);
                return;
            }
            // The sequence number and the discontinuity flag let the jitter buffer order the
            // packets and recover from gaps.
            _buffer.Push(header.Sequence, header.IsDiscontinuity, opus, item.ArrivalMicros);
        }
        DeviceCounters.Add(ref Scope.Counters.MicPacketsPushed);
    }

    /// <summary>
    /// What the microphone device is given: the sound that was recorded, or silence once the
    /// microphone is no longer wanted.
    /// </summary>
    private sealed class GatedSource : IPcmSource
    {
        private readonly MicrophoneRelay owner;

        /// <summary>Wraps one microphone's sound.</summary>
        public GatedSource(MicrophoneRelay owner)
        {
            this.owner = owner;
        }

        /// <inheritdoc />
        public PcmFormat Format => AudioStreamProfile.Voice.Format;

        /// <inheritdoc />
        public void Read(Span<short> samples)
        {
            // A read that fails does not fail the call: the program gets silence over it, which
            // is what any microphone does when its source stops producing.
            try
            {
                lock (owner._delivery)
                {
                    // The reader is used under the relay's _delivery lock, so it is never shared
                    // with a Push or a reader swap at the same moment.
                    if (owner.Delivering && !owner._disposed)
                    {
                        owner._reader.Read(samples);
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // What could not be read is replaced by silence below.
            }
            // Reached when delivery is off, the relay is disposed or the read threw. Each of these
            // cases leaves the caller's span all zeros.
            samples.Clear();
        }
    }
}
