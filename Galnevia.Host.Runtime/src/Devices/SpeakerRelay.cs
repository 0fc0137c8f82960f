/*
 * Takes the sound the host plays on a created speaker device and sends it, encoded, to the client.
 * The device writes PCM into Sink, which cuts it into fixed frames in FrameQueue and wakes a
 * dedicated background thread. That thread reads each frame, encodes it through AudioSender, puts
 * an AudioPacketHeader in front of it and hands it to Scope.Channel.SendAudio. Reconcile pauses or
 * resumes the device, empties the queue when delivery stops, and sets _restart so the next encoded
 * frame starts a fresh stream. OpenAsync must finish before the worker exists. Dispose stops and
 * joins the worker before it removes the device and disposes the encoder.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Galnevia.Audio;
using Galnevia.Audio.Capture;
using Galnevia.Audio.Codec;
using Galnevia.Media.Diagnostics;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// A sound reaching the client. What it plays on the Host is the ordinary Host sound card's business and
/// continues to.
/// </summary>
internal sealed class SpeakerRelay : DeviceRelay
{
    /// <summary>
    /// Capacity of the frame ring; when all 25 slots are full, Complete drops the oldest frame to
    /// make room for the newest.
    /// </summary>
    private const int QueueFrames = 25;

    /// <summary>
    /// How long apart two bursts of sound until the pause between them is what is meant.
    /// </summary>
    private const int GapFrames = 2;

    /// <summary>How long the sender waits between looking at what is to be played again even when nothing comes.</summary>
    private const int IdleWaitMilliseconds = 100;

    private readonly ISpeakerBackend _backend;
    /// <summary>
    /// One profile is shared by the encoder, the queue, the sink's format and the device request,
    /// so frame size and sample format agree everywhere.
    /// </summary>
    private readonly AudioStreamProfile _profile = AudioStreamProfile.Sound;
    private readonly IAudioEncoder _encoder;
    private readonly AudioSender _sender;

    /// <summary>Woken when sound arrives and when the sender must look again, so it does not poll.</summary>
    private readonly ManualResetEventSlim _wake = new(false);

    /// <summary>
    /// Taken for every packet sent, so the queue is not cleared while one is being handed to the channel.
    /// </summary>
    private readonly object _delivery = new();

    /// <summary>Brackets "apply what is wanted and bring the captures into step", so the two cannot be interleaved.</summary>
    private readonly object _reconcileGate = new();

    /// <summary>
    /// Taken around opening and removing the device, so it cannot be kept after the speaker has been removed.
    /// </summary>
    private readonly object _openGate = new();
    /// <summary>
    /// The pause state last applied to the device; starting at true means Reconcile acts only when
    /// Wanted changes from what a fresh device is assumed to be doing.
    /// </summary>
    private bool _applied = true;
    /// <summary>
    /// Null until OpenAsync keeps the device and null again once Dispose takes it; always read and
    /// written under _openGate.
    /// </summary>
    private ISpeakerDevice? _device;
    /// <summary>
    /// Set once under _openGate; OpenAsync checks it after the backend returns, so a device created
    /// while removal was under way is disposed instead of kept.
    /// </summary>
    private bool _disposed;
    private readonly FrameQueue _queue;
    private readonly Sink _sink;
    /// <summary>
    /// Read without a lock by the worker loop, EncodeAndSend and the sink, hence volatile.
    /// </summary>
    private volatile bool _stopped;

    /// <summary>
    /// A desired restart arrived for this: the next frame sent starts afresh, so a problem on the
    /// previous side does not spill into the first sound after it.
    /// </summary>
    private int _restart;
    /// <summary>
    /// Null until OpenAsync starts the thread; Dispose joins it.
    /// </summary>
    private Thread? _worker;

    public SpeakerRelay(DeviceScope scope, DeviceSlot slot, ISpeakerBackend backend)
        : base(scope, slot)
    {
        _backend = backend;
        _encoder = OpusCodec.CreateEncoder(_profile);
        _sender = new AudioSender(_encoder);
        // The 40 ms gap is how long writes may stop before the queue pads and sends a partly
        // filled frame and flags the next one as starting afresh.
        _queue = new FrameQueue(_profile, capacityFrames: QueueFrames, scope.Time, gap: TimeSpan.FromMilliseconds(40));
        _sink = new Sink(this);
    }

    /// <summary>
    /// Opens the device through the backend, keeps it unless the relay was disposed meanwhile, then
    /// subscribes to failures and starts the sending thread.
    /// </summary>
    public override async ValueTask OpenAsync(CancellationToken cancellationToken)
    {
        OpusCodec.WarmUp(_profile);

        ISpeakerDevice device = await _backend
            .OpenAsync(new SpeakerRequest(Slot.DisplayName, _profile.Format, _sink), cancellationToken)
            .ConfigureAwait(false);

        bool disposed;
        // This lock pairs with the one in Dispose: either Dispose sees the device and removes it,
        // or this code sees _disposed and removes the device itself.
        lock (_openGate)
        {
            disposed = _disposed;
            if (!disposed)
            {
                _device = device;
                // Subscribed only once the device is kept; Dispose unsubscribes before disposing it.
                device.Failed += OnDeviceFailed;
            }
        }

        if (disposed)
        {
            DisposeQuietly(device);
            // The caller learns of the race as a cancellation; the device is already gone by then.
            throw new OperationCanceledException("The speaker was removed while it was being created.");
        }

        // A background thread, so it cannot keep the process alive on its own.
        _worker = new Thread(RunWorker) { IsBackground = true, Name = $"Galnevia speaker {RedirectId}" };
        _worker.Start();
    }

    /// <summary>Stop playing what the client sends while this caller is away, and start again when it returns.</summary>
    public override void Reconcile()
    {
        lock (_reconcileGate)
        {
            bool wanted = Wanted;
            // Nothing is done when the wanted state is already applied, so repeated calls do not
            // pause or resume twice.
            if (wanted == _applied)
                return;

            _applied = wanted;

            ISpeakerDevice? device;
            // The device may still be null before OpenAsync has kept it; Call then does nothing.
            lock (_openGate)
                device = _device;

            if (!wanted)
            {
                // Waits for a packet being sent to be handed over.
                lock (_delivery)
                {
                }

                // Once any in-flight send has finished, frames captured before the pause are
                // discarded, so they are not sent after a later resume.
                _queue.Clear();

                // The worker reads this flag with Interlocked.Exchange and then calls
                // _sender.Pause, so the first frame after resuming starts a new stream.
                Interlocked.Exchange(ref _restart, 1);
                Call(device, d => d.Pause(), "Pausing");
            }
            else
            {
                Interlocked.Exchange(ref _restart, 1);
                Call(device, d => d.Resume(), "Resuming");
            }
        }
    }

    /// <summary>
    /// Marks the relay disposed under _openGate, so a second call returns early. Then it stops and
    /// joins the worker, and only then removes the device and frees the encoder.
    /// </summary>
    public override void Dispose()
    {
        Reconcile();

        ISpeakerDevice? device;
        lock (_openGate)
        {
            if (_disposed)
                return;

            _disposed = true;
            device = _device;
            _device = null;
        }

        _stopped = true;
        // Waking the event ends the worker's Wait at once, so Join does not have to wait out the
        // idle period.
        _wake.Set();
        Join(_worker);

        if (device is not null)
        {
            device.Failed -= OnDeviceFailed;
            DisposeQuietly(device);
        }

        // The encoder is disposed last, after Join, so no frame can still be encoding with it.
        _encoder.Dispose();
    }

    private void OnDeviceFailed(DeviceFailure failure) => ReportFailure(failure);

    /// <summary>
    /// Failures of Pause or Resume are logged instead of thrown, so Reconcile and Dispose always
    /// finish their own bookkeeping.
    /// </summary>
    private void Call(ISpeakerDevice? device, Action<ISpeakerDevice> action, string what)
    {
        try
        {
            if (device is not null)
                action(device);
        }
        catch (Exception exception)
        {
            Scope.Logger.LogWarning(exception, "{What} the speaker {RedirectId} failed", what, RedirectId);
        }
    }

    private void DisposeQuietly(IDisposable device)
    {
        try
        {
            device.Dispose();
        }
        catch (Exception exception)
        {
            Scope.Logger.LogWarning(exception, "Removing the speaker {RedirectId} failed", RedirectId);
        }
    }

    /// <summary>
    /// The buffers are allocated once and reused for every frame. The frame buffer is exactly
    /// FrameSamples long, which TryRead requires.
    /// </summary>
    private void RunWorker()
    {
        short[] frame = new short[_profile.FrameSamples];
        byte[] packet = new byte[1100];
        byte[] message = new byte[1115];

        while (!_stopped)
        {
            _wake.Wait(WaitTime());
            // The reset comes before the queue is drained, so a frame written after this point is
            // still read by the loop below or wakes the next Wait.
            _wake.Reset();

            // Put a finished burst's last frame out right away rather than at the next sound's start.
            _queue.EndBurstIfOver();

            // Drains every waiting frame before waiting again, and stops early once Dispose sets
            // _stopped.
            while (!_stopped && _queue.TryRead(frame, out bool startsAfresh, out Guid pair))
            {
                try
                {
                    EncodeAndSend(frame, startsAfresh, packet, message, pair);
                }
                catch (Exception exception)
                {
                    // A failed frame stops any diagnostic capture, counts the failure and requests
                    // a restart, so the next frame begins a fresh stream; the loop goes on.
                    Scope.Owner.DiagnosticCapture?.Stop(
                        DiagnosticMediaStopReason.HostError,
                        Scope.SessionId);

                    DeviceCounters.Add(ref Scope.Counters.SpeakerEncodeFailures);
                    Interlocked.Exchange(ref _restart, 1);
                    Scope.Logger.LogWarning(exception, "A frame of the speaker {RedirectId} could not be sent", RedirectId);
                }
            }
        }
    }

    /// <summary>How long the sender waits before looking again.</summary>
    /// <remarks>
    /// Until it is time to put the pause between two sounds out whether or not another sound arrives
    /// first, when that is earlier than the next report would have been looked at.
    /// </remarks>
    private TimeSpan WaitTime()
    {
        // Example: the gap is 40 ms and the last write was 15 ms ago, so UntilBurstIsOver gives 25
        // ms. That plus 1 ms is 26 ms, which is under 100 ms, so the worker waits 26 ms and
        // EndBurstIfOver then sees more than 40 ms elapsed. The extra millisecond is needed
        // because EndBurstIfOver tests strictly greater than the gap.
        TimeSpan wait = TimeSpan.FromMilliseconds(IdleWaitMilliseconds);
        if (_queue.UntilBurstIsOver() is { } untilBurstIsOver)
        {
            TimeSpan sooner = untilBurstIsOver + TimeSpan.FromMilliseconds(1);
            return sooner < wait ? sooner : wait;
        }

        return wait;
    }

    /// <summary>Encode one full frame and send it to the client.</summary>
    private void EncodeAndSend(ReadOnlySpan<short> frame, bool gapBefore, byte[] packet, byte[] message, Guid pair)
    {
        // While delivery is not wanted, the frame is dropped and counted, and the sender is paused
        // so the next frame that does go out starts a new stream.
        if (!Delivering)
        {
            DeviceCounters.Add(ref Scope.Counters.SpeakerFramesDroppedPaused, 1);
            _sender.Pause();
            return;
        }

        // Exchange reads and clears the flag in one step, so each requested restart is consumed
        // exactly once.
        if (Interlocked.Exchange(ref _restart, 0) != 0)
            _sender.Pause();

        // Encodes into packet, whose first sent.Length bytes then hold the encoded frame;
        // gapBefore comes from the queue's starts-afresh flag.
        SentPacket sent = _sender.Encode(frame, packet, gapBefore);
        DeviceCounters.Add(ref Scope.Counters.SpeakerFramesEncoded, 1);

        // The header carries the relay id, a discontinuity flag when the sender reports one, the
        // sender's sequence and the host clock in microseconds.
        AudioPacketHeader header = new(
            RedirectId,
            sent.Discontinuity ? AudioPacketFlags.Discontinuity : AudioPacketFlags.None,
            sent.Sequence,
            (ulong)HostClock.NowMicros);

        // Writes the header followed by the encoded bytes into message and returns the total
        // length to send.
        int length = header.Write(packet.AsSpan(0, sent.Length), message);

        bool accepted;
        bool connected;
        // Delivering and _stopped are checked again under _delivery, so nothing is sent once
        // Reconcile or Dispose has changed them. Reconcile's empty lock waits on this block.
        lock (_delivery)
        {
            connected = Delivering && !_stopped;
            accepted = connected && Scope.Channel.SendAudio(Scope.SessionId, message.AsSpan(0, length));
        }

        if (accepted)
        {
            // Only frames cut from a single pair are reported to the diagnostic capture.
            if (pair != Guid.Empty && Delivering && !_stopped)
                Scope.Owner.DiagnosticCapture?.SentAudio(Scope.SessionId, this, pair, sent.Sequence, frame);

            DeviceCounters.Add(ref Scope.Counters.SpeakerPacketsSent, 1);
            if (sent.Discontinuity)
                DeviceCounters.Add(ref Scope.Counters.SpeakerDiscontinuities, 1);

            return;
        }

        // Refused is a gap on the other side of the channel: start again at the next frame rather
        // than tell the client an amount of sound that never arrived.
        _sender.Pause();

        // A refusal while connected counts as not sent; a frame dropped because delivery stopped
        // meanwhile counts as dropped while paused.
        if (connected)
            DeviceCounters.Add(ref Scope.Counters.SpeakerPacketsNotSent, 1);
        else
            DeviceCounters.Add(ref Scope.Counters.SpeakerFramesDroppedPaused, 1);
    }

    /// <summary>What the device writes what it plays.</summary>
    private sealed class Sink : IPcmSink
    {
        private readonly SpeakerRelay _owner;

        public Sink(SpeakerRelay owner) => _owner = owner;

        public PcmFormat Format => _owner._profile.Format;

        /// <summary>
        /// Called by the device whenever it plays something; it must not block for long, since it
        /// only copies into the queue and wakes the worker.
        /// </summary>
        public void Write(ReadOnlySpan<short> samples)
        {
            if (samples.IsEmpty)
                return;

            // While delivery is off or the relay is stopping, samples are counted and discarded,
            // not queued.
            if (!_owner.Delivering || _owner._stopped)
            {
                DeviceCounters.Add(ref _owner.Scope.Counters.SpeakerSamplesDroppedPaused, samples.Length);
                return;
            }

            try
            {
                // The pair the frames this becomes will be reported with, so what was played lines up
                // with what was sent.
                Guid pair = _owner.Scope.Owner.DiagnosticCapture?.AudioPair(_owner.Scope.SessionId, _owner)
                    ?? Guid.Empty;

                // The queue throws ArgumentException when the length is not a multiple of the
                // channel count; that case is caught below.
                _owner._queue.Write(samples, pair);
                // Wakes the worker so it sends the frame at once instead of after its idle wait.
                _owner._wake.Set();
            }
            catch (ArgumentException)
            {
                // The device handed over something other than what was asked for.
                DeviceCounters.Add(ref _owner.Scope.Counters.SpeakerSamplesDroppedPaused, samples.Length);
            }
        }
    }

    /// <summary>Fixed-size frames of what the device delivered, playable whenever the sender has the time for them.</summary>
    internal sealed class FrameQueue
    {
        /// <summary>
        /// Guards every field below, since the device thread writes while the worker reads.
        /// </summary>
        private readonly object _gate = new();
        private readonly TimeSpan _gap;
        private readonly int _frameSamples;
        private readonly int _channels;
        /// <summary>
        /// Holds capacityFrames frames back to back, with frame i at offset i times _frameSamples.
        /// _startsAfresh.Length serves as the capacity throughout.
        /// </summary>
        private readonly short[] _ring;

        /// <summary>For each frame in the ring, whether it begins a sound after the one before it ended.</summary>
        private readonly bool[] _startsAfresh;

        /// <summary>For each frame in the ring, the pair it is part of, so a report can be tied to what reached it.</summary>
        private readonly Guid[] _pairs;

        /// <summary>The pair the frame being filled is part of.</summary>
        private Guid _openPair;

        /// <summary>
        /// The frame being filled; _filled counts the samples already in it, and it moves to the
        /// ring only when full or when a burst ends.
        /// </summary>
        private readonly short[] _open;
        private readonly TimeProvider _time;

        /// <summary>
        /// Index of the oldest queued frame; the next free slot is (_head + _queued) modulo the
        /// capacity.
        /// </summary>
        private int _head;
        private int _queued;
        private int _filled;
        /// <summary>
        /// True at the start and after a burst, a Clear or an emptying drop, so the next completed
        /// frame is flagged as starting afresh.
        /// </summary>
        private bool _afreshNext = true;
        /// <summary>
        /// True while writes are arriving; _lastWrite holds the TimeProvider timestamp of the
        /// latest one.
        /// </summary>
        private bool _burst;
        private long _lastWrite;

        public FrameQueue(AudioStreamProfile profile, int capacityFrames, TimeProvider time, TimeSpan gap)
        {
            // A capacity of zero would make every modulo by the capacity fail.
            ArgumentOutOfRangeException.ThrowIfLessThan(capacityFrames, 1);
            _time = time;
            _gap = gap;
            _frameSamples = profile.FrameSamples;
            _channels = profile.Format.Channels;
            _ring = new short[capacityFrames * _frameSamples];
            _startsAfresh = new bool[capacityFrames];
            _pairs = new Guid[capacityFrames];
            _open = new short[_frameSamples];
        }

        public int Queued
        {
            get { lock (_gate) return _queued; }
        }

        /// <summary>
        /// Queue samples as they were delivered, cutting them into frames as they fill them.
        /// </summary>
        /// <param name="samples">Interleaved samples; their length is a multiple of the channel count.</param>
        /// <param name="pair">
        /// The pair the samples are part of, for what was heard to be tied to what was sent; samples from two
        /// different pairs mixed together ties to neither.
        /// </param>
        public void Write(ReadOnlySpan<short> samples, Guid pair = default)
        {
            // Example with two channels: 7 samples throw, while 8 are accepted.
            if (samples.Length % _channels != 0)
                throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));

            lock (_gate)
            {
                long now = _time.GetTimestamp();
                // A write arriving more than the gap after the previous one first closes the old
                // burst, so the earlier partial frame is padded and queued, and this sound starts
                // afresh.
                if (_burst && _time.GetElapsedTime(_lastWrite, now) > _gap)
                    EndBurst();

                _lastWrite = now;
                _burst = true;

                while (!samples.IsEmpty)
                {
                    // A frame takes the pair of the samples that start it; if a later chunk brings
                    // a different pair, the frame is tied to none.
                    if (_filled == 0)
                        _openPair = pair;
                    else if (_openPair != pair)
                        _openPair = Guid.Empty;

                    // Example with 100-sample frames: if 90 are filled and 30 arrive, 10 complete
                    // this frame and the other 20 start the next one.
                    int take = Math.Min(samples.Length, _frameSamples - _filled);
                    samples[..take].CopyTo(_open.AsSpan(_filled));
                    _filled += take;
                    samples = samples[take..];

                    if (_filled == _frameSamples)
                        Complete();
                }
            }
        }

        /// <summary>Put out what an ongoing sound has left partly filled, once nothing more has come for a beat.</summary>
        public bool EndBurstIfOver()
        {
            // Returns true only when a partial frame was queued. An ended burst with nothing
            // partial still marks the next frame afresh but returns false.
            lock (_gate)
                return _burst && _time.GetElapsedTime(_lastWrite) > _gap && EndBurst();
        }

        /// <summary>How long until the current sound has certainly paused, zero if it already has.</summary>
        public TimeSpan? UntilBurstIsOver()
        {
            lock (_gate)
            {
                // Null means no burst is in progress, so the worker falls back to its idle wait.
                if (!_burst)
                    return null;

                TimeSpan until = _gap - _time.GetElapsedTime(_lastWrite);
                // Clamped so a burst that is already over reports zero rather than a negative
                // time.
                return until > TimeSpan.Zero ? until : TimeSpan.Zero;
            }
        }

        /// <summary>Take the next frame in order, false when none is waiting.</summary>
        public bool TryRead(Span<short> frame, out bool startsAfresh)
        {
            // For callers that do not need the pair.
            return TryRead(frame, out startsAfresh, out _);
        }

        /// <summary>
        /// Take the next frame in order, false when none is waiting, reporting with it the pair it was
        /// cut from so what sent it can be told what played it.
        /// </summary>
        public bool TryRead(Span<short> frame, out bool startsAfresh, out Guid pair)
        {
            pair = Guid.Empty;
            // Checked before the lock; the buffer must hold exactly one frame.
            if (frame.Length != _frameSamples)
                throw new ArgumentException($"A frame is {_frameSamples} samples.", nameof(frame));

            lock (_gate)
            {
                if (_queued == 0)
                {
                    startsAfresh = false;
                    return false;
                }

                _ring.AsSpan(_head * _frameSamples, _frameSamples).CopyTo(frame);
                startsAfresh = _startsAfresh[_head];
                pair = _pairs[_head];
                // Wraps around, for example from slot 24 to slot 0 with 25 slots.
                _head = (_head + 1) % _startsAfresh.Length;
                _queued--;
                return true;
            }
        }

        /// <summary>Forget what is waiting, for when the speaker is stopped accepting.</summary>
        public void Clear()
        {
            // Also drops the partial frame, and flags the next frame afresh, so nothing from
            // before the clear is joined to what comes after it.
            lock (_gate)
            {
                _head = 0;
                _queued = 0;
                _filled = 0;
                _afreshNext = true;
                _burst = false;
            }
        }

        /// <summary>Put out what is partly filled, the gap after it then being one the client counts too.</summary>
        private bool EndBurst()
        {
            // Returns whether a partial frame was queued; either way the burst is closed and the
            // next frame starts afresh.
            bool started = _filled > 0;
            if (started)
            {
                // The part that never arrived fills in as silence.
                _open.AsSpan(_filled).Clear();
                Complete();
            }

            // Even with nothing partial, the next frame is flagged afresh, so the client treats
            // the silence before it as a real gap.
            _afreshNext = true;
            _burst = false;
            return started;
        }

        private void Complete()
        {
            // When the ring is full, the oldest frame is dropped and the new oldest is flagged
            // afresh. If dropping left nothing queued, which only happens with a capacity of 1,
            // the flag goes to the frame being added instead.
            if (_queued == _startsAfresh.Length)
            {
                // Drop the oldest rather than what the device is giving now, and say outright where
                // the sound lost its place instead of the client guessing from the jump.
                _head = (_head + 1) % _startsAfresh.Length;
                _queued--;
                if (_queued > 0)
                    _startsAfresh[_head] = true;
                else
                    _afreshNext = true;
            }

            // Example: with 25 slots, _head at 3 and 24 frames queued, the new frame goes into
            // slot (3 + 24) % 25 = 2.
            int slot = (_head + _queued) % _startsAfresh.Length;
            _open.AsSpan().CopyTo(_ring.AsSpan(slot * _frameSamples));
            _startsAfresh[slot] = _afreshNext;
            _pairs[slot] = _openPair;
            // Later frames of the same burst follow on without a flag.
            _afreshNext = false;
            _queued++;
            _filled = 0;
        }
    }
}
