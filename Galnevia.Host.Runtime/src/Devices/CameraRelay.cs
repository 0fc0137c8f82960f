/*
 * Receives the connected device's H.264 camera stream and shows it on the operating system's
 * camera. Enqueue copies each chunk into the bounded queue on the caller's thread. One worker
 * drains the queue, reassembles chunks into pictures, decodes them and passes them to Present, and
 * it also runs maintenance at most every 50 ms. On demand, the camera's use is read and turned
 * into a wanted or unwanted demand under _demandGate, which is then sent as a control message.
 * Reconcile and ShowLocked only clear the queue and raise _reset; the worker does the actual
 * reset, so the reassembler and decoder are touched by one thread. Where two locks are held
 * together, the code takes _reconcileGate before _demandGate and _delivery before _openGate.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using VideoFrame = Galnevia.Media.VideoFrame;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Video;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
///     Relays the camera the connection has opened: the H.264 pictures shot on the connected device come back here,
///     are decoded with FFmpeg and handed to the operating system, and keyframe requests go to the connected device
///     when a picture could not be decoded.
/// </summary>
/// <remarks>
///     The reader copies each chunk of the data stream into a bounded drop-oldest queue, and the worker thread
///     reassembles chunks into pictures and decodes them, so overload sheds chunks instead of blocking the connection.
///     The decoded pictures are pooled.
///     Keyframe requests are rate-limited, and maintenance repeats a request that is still wanted.
///     <para>
///         With <see cref="CameraAnswerParameters.OnDemand"/> the camera is only wanted while the operating system
///         reports it in use. The connected device is told so with a <see cref="DeviceDemandMessage"/> naming the
///         program that uses it, and chunks arriving while the camera is not wanted are dropped.
///         Once nothing uses the camera any more it lingers for the configured time before it is given up.
///         The demand said is resent when the data channel is ready again.
///     </para>
/// </remarks>
internal sealed partial class CameraRelay : DeviceRelay
{
    /// <summary>
    ///     The capacity of the queue towards the worker. Pictures are large and their chunks arrive at a high rate,
    ///     and dropping one picture loses nothing once the next keyframe arrives, so the queue holds a few pictures'
    ///     chunks rather than many pictures'.
    /// </summary>
    private const int QueueCapacity = 1024;

    /// <summary>
    ///     The largest picture the reassembler accepts.
    /// </summary>
    private const int MaxFrameSize = 1048576;

    /// <summary>
    ///     How often maintenance runs, also while no chunks are arriving, so incomplete pictures time out and lingering
    ///     and keyframe requests are handled while the connected device is silent.
    /// </summary>
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    ///     How old an incomplete picture may be before it is dropped, freeing its frame data.
    /// </summary>
    private static readonly TimeSpan IncompleteAge = TimeSpan.FromMilliseconds(500);

    /// <summary>
    ///     How many decode failures in a row are tolerated before a decoder failure is reported.
    /// </summary>
    private const int MaxConsecutiveFailures = 16;

    /// <summary>
    ///     How many picture failures in a row the operating system's camera gets before the failure is reported, so a
    ///     camera that rejects every picture ends instead of retrying forever.
    /// </summary>
    private const int MaxConsecutivePresentFailures = 3;

    /// <summary>
    ///     How many bytes of the occupant's name are sent as the reason the camera is in use, so an unlimited name
    ///     cannot make the message it sends an unbounded one.
    /// </summary>
    private const int MaxUsedByBytes = 160;

    /// <summary>
    ///     The operating system's camera backend.
    /// </summary>
    private readonly ICameraBackend _backend;

    /// <summary>
    ///     The advertised answer, kept for the picture size, the budget and the on-demand setting.
    /// </summary>
    private readonly CameraAnswerParameters _configuration;

    /// <summary>
    ///     The H.264 chunks of the connected device's pictures are copied into bounded items and drained by the
    ///     worker thread, overloading sheds the oldest chunk.
    /// </summary>
    private readonly DropOldestQueue<MediaItem> _queue = new(QueueCapacity, static item => item.Release());

    /// <summary>
    ///     The pictures presented on the camera, shared by the decoder and the relay.
    /// </summary>
    private readonly VideoFramePool _pool;

    /// <summary>
    ///     The decoder for the connected device's H.264 pictures.
    /// </summary>
    private readonly FfmpegH264Decoder _decoder;

    /// <summary>
    ///     Whether the camera is only wanted while the operating system reports it in use.
    /// </summary>
    private readonly bool _onDemand;

    /// <summary>
    ///     How long the camera lingers after nothing uses it any more, in timestamp ticks.
    /// </summary>
    private readonly long _lingerTicks;

    /// <summary>
    ///     The serialisation of showing pictures; clearing the queue waits on it, so a picture being shown finishes
    ///     first.
    /// </summary>
    private readonly object _delivery = new();

    /// <summary>
    ///     The serialisation of reconciling the wanted state and of showing the demand.
    /// </summary>
    private readonly object _reconcileGate = new();

    /// <summary>
    ///     Guards the operating system's camera device and its removal.
    /// </summary>
    private readonly object _openGate = new();

    /// <summary>
    ///     Guards the demand: whether the relay is ready, what the connected device was told and when lingering ends.
    /// </summary>
    private readonly object _demandGate = new();
    /// <summary>
    /// Limits how often RequestKeyframeMessage goes out, using
    /// DeviceRedirector.KeyframeRequestInterval; a request it refuses stays pending in
    /// _wantKeyframe and maintenance retries it.
    /// </summary>
    private readonly IntervalLimiter _keyframeLimiter;
    private readonly TokenBucket _byteRate;
    private readonly TokenBucket _frameRate;
    /// <summary>
    /// Read and written only under _openGate: null until OpenAsync accepts a device, and set back
    /// to null by Dispose, which takes the device out so it can be removed outside the lock.
    /// </summary>
    private ICameraDevice? _device;
    private bool _disposed;
    /// <summary>
    /// Used by the worker thread (Process, Maintain, the reset step). Dispose disposes it only
    /// after the worker has been joined.
    /// </summary>
    private readonly VideoReassembler _reassembler;
    /// <summary>
    /// The use last read from the camera, written inside _demandGate even before the relay is
    /// ready, so MaintainDemand can check whether the camera is still in use when lingering ends.
    /// </summary>
    private CameraUse _use;

    /// <summary>
    ///     The program named in the demand last told.
    /// </summary>
    private string _toldBy = string.Empty;

    /// <summary>
    ///     Whether a demand has been told at least once, so the first answer is sent even when it is "not wanted".
    /// </summary>
    private bool _saidOnce;

    private bool _skipUntilKeyframe;

    /// <summary>
    ///     The moment the lingering camera is given up, or zero while it is not lingering.
    /// </summary>
    private long _endAt;

    /// <summary>
    ///     The wanted state last reconciled, so only a change does anything.
    /// </summary>
    private bool _applied = true;
    /// <summary>
    /// Counts decode failures in a row toward MaxConsecutiveFailures. It returns to zero on a
    /// worker reset and after each failure is reported.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Changed only inside _delivery. A successfully shown picture resets it to zero.
    /// </summary>
    private int _consecutivePresentFailures;
    /// <summary>
    /// In Stopwatch ticks, not Scope.Time ticks, and read only by the worker to space maintenance
    /// runs.
    /// </summary>
    private long _lastMaintenance;

    /// <summary>
    ///     Whether the relay has been opened or reported ready, so the demand is decided and sent.
    /// </summary>
    private bool _ready;

    /// <summary>
    ///     Whether the connected device has been told the camera is wanted, so a transition is announced once.
    /// </summary>
    private volatile bool _told;
    /// <summary>
    /// Set once by Dispose. Present checks it so that no picture is shown after teardown, and
    /// OpenAsync checks it to discard a device opened too late.
    /// </summary>
    private volatile bool _stopped;
    private Thread? _worker;

    /// <summary>
    ///     Whether the demand said is known not to have reached the connected device, because a control message that
    ///     carries it could not be queued. Maintenance resends it.
    /// </summary>
    private volatile bool _unsent;
    /// <summary>
    /// Set by RequestKeyframe and by decode failures. While it is set, maintenance keeps retrying
    /// the request whenever the rate limiter allows.
    /// </summary>
    private volatile bool _wantKeyframe;

    /// <summary>
    ///     Set when the worker must reset the reassembler and the decoder before its next chunk.
    /// </summary>
    private int _reset;

    /// <summary>
    /// Fails with DeviceBackendException (DecoderUnavailable) when FFmpeg cannot create an H.264
    /// decoder. Other exceptions from the members built here propagate unchanged.
    /// </summary>
    public CameraRelay(DeviceScope scope, DeviceSlot slot, ICameraBackend backend) : base(scope, slot)
    {
        _backend = backend;
        _configuration = slot.Camera!.Value;
        _onDemand = _configuration.OnDemand;
        // Converts the configured linger into the ticks of Scope.Time. For example, 2 s at
        // 10,000,000 ticks per second gives 20,000,000. Any fraction is truncated, and a result of
        // zero or less turns lingering off in Apply.
        _lingerTicks = (long)(scope.Options.CameraDemandLinger.TotalSeconds * scope.Time.TimestampFrequency);

        // An always-on camera streams from the start, while an on-demand camera waits until something uses it.
        _told = !_onDemand;
        _keyframeLimiter = new IntervalLimiter(DeviceRedirector.KeyframeRequestInterval, scope.Time);
        // The budget is derived from the advertised answer and capped by MaxFrameSize; the frame
        // and byte token buckets below take their bursts and rates from it.
        var budget = CameraBudget.For(_configuration, MaxFrameSize);
        _frameRate = new TokenBucket(budget.FrameBurst, budget.FramesPerSecond, scope.Time);
        _byteRate = new TokenBucket(budget.ByteBurst, budget.BytesPerSecond, scope.Time);

        // The pool's pictures are aligned to 2 pixels.
        int width = _configuration.Width + 1 & ~1;
        // Adding one and clearing the low bit rounds an odd size up to even: 641 becomes 642, and
        // 640 stays 640 because (640 + 1) & ~1 is 640.
        int height = _configuration.Height + 1 & ~1;
        // The area is multiplied in long so that a large width times height cannot overflow int.
        _pool = new VideoFramePool(2, (long)width * height);
        try
        {
            _decoder = new FfmpegH264Decoder(_pool, _configuration.Width, _configuration.Height);
        }
        catch (VideoCodecException exception)
        {
            throw new DeviceBackendException(DeviceFailureCode.ComponentMissing,
                "the H.264 decoder is not available: " + exception.Message, exception);
        }

        // Accepts a single stream with at most three pictures in progress. A picture larger than
        // MaxFrameSize is not accepted.
        _reassembler = new VideoReassembler(OnFrame, new VideoReassemblerOptions
        {
            MaxStreams = 1,
            MaxFramesInProgress = 3,
            MaxFrameSize = MaxFrameSize
        });
    }

    public override async ValueTask OpenAsync(CancellationToken cancellationToken)
    {
        // The device is opened before any lock is taken, so a slow backend blocks no other caller;
        // the state checks that follow decide whether it is kept.
        var device = await _backend.OpenAsync(
            new CameraRequest(Slot.DisplayName, _configuration.Width, _configuration.Height, _configuration.Fps, _onDemand),
            cancellationToken).ConfigureAwait(false);
        var discard = false;
        try
        {
            // A relay whose session ended while it was being opened drops the device it has just opened.
            lock (_reconcileGate)
            {
                // Checked under _reconcileGate so the decision cannot interleave with Reconcile. A
                // relay that is retired, stopped, or whose session has ended keeps
                // nothing.
                if (IsRetired || _stopped || Scope.Ended)
                {
                    discard = true;
                }
                else
                {
                    device.Failed += OnDeviceFailed;
                    if (_onDemand)
                    {
                        device.UseChanged += OnUseChanged;
                    }

                    _device = device;
                    // The worker that drains the queue starts once the device is stored.
                    _worker = new Thread(RunWorker) { IsBackground = true, Name = $"Galnevia camera {RedirectId}" };
                    _worker.Start();
                }
            }
        }
        catch
        {
            // Any failure while subscribing or storing the device also discards it, so an opened
            // device is either stored in _device or disposed.
            discard = true;
        }

        if (discard)
        {
            DisposeQuietly(device);
            throw new DeviceBackendException(DeviceFailureCode.InternalError,
                "The camera was closed while it was being opened");
        }
        // On demand, the relay becomes ready and the current use decides the first demand. An
        // always-on camera instead asks for a keyframe so that decoding can start.
        if (_onDemand)
        {
            lock (_demandGate)
            {
                _ready = true;
            }
            RefreshDemand();
        }
        else
        {
            RequestKeyframe();
        }
    }

    public override void OnReady()
    {
        if (!_onDemand)
        {
            RequestKeyframe();
            return;
        }
        // On demand, the relay is now ready and the demand is decided from the camera's current use.
        lock (_demandGate)
        {
            _ready = true;
        }
        RefreshDemand();
    }

    public override void ReplayReady()
    {
        // The existing demand is said again, since a fresh channel may have lost it.
        if (!_onDemand)
        {
            RequestKeyframe();
            return;
        }
        // The stored demand and program name are resent unchanged, without being re-decided, so a
        // listener on the new channel hears the same thing.
        lock (_demandGate)
        {
            if (_ready && !IsRetired)
            {
                Send(_told, _toldBy);
            }
        }
    }

    /// <summary>
    ///     Queues one chunk of the connected device's H.264 data stream. Never blocks.
    /// </summary>
    public void Enqueue(ReadOnlySpan<byte> message, long arrivalMicros)
    {
        // The span is valid only during this call, so its bytes are copied into an item that the
        // queue or the worker must release.
        var item = MediaItem.Copy(message, arrivalMicros);
        if (!_queue.TryEnqueue(item, out var displaced))
        {
            // Only when the relay is closing, so the relay is going anyway.
            item.Release();
            DeviceCounters.Add(ref Scope.Counters.CamChunksDroppedUnknown);
            return;
        }

        // A displaced item is the oldest one, released by the queue's release callback. The new
        // chunk is always queued, and the overflow counter records what was lost.
        DeviceCounters.Add(ref Scope.Counters.CamChunksQueued);
        if (displaced)
        {
            DeviceCounters.Add(ref Scope.Counters.CamChunksDroppedOverflow);
        }
    }

    /// <summary>
    /// _applied starts as true, so the first call changes nothing while the relay is wanted and
    /// acts only once Wanted turns false.
    /// </summary>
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
            if (wanted)
            {
                if (_onDemand)
                {
                    // On demand, the demand is resent and shown again, because it may have changed
                    // while the relay was not wanted.
                    ResumeDemand();
                }
                else
                {
                    RequestKeyframe();
                }
                return;
            }

            // Not wanted: queued chunks are dropped, the decoder is reset and the paused card is shown.
            ICameraDevice? device;
            // Taking and releasing _delivery waits for any Present call already in progress, so no
            // picture is shown after the queue is cleared below.
            lock (_delivery)
            {
                // Waits for a picture being shown to finish.
            }
            _queue.Clear();
            // The worker consumes this flag before its next chunk and resets the reassembler and
            // decoder on its own thread, so they are never reset from here while it is using them.
            Interlocked.Exchange(ref _reset, 1);
            lock (_openGate)
            {
                device = _device;
            }
            try
            {
                // A failure to show the paused card is only logged, and the relay stays not
                // wanted.
                device?.ShowPaused();
                DeviceCounters.Add(ref Scope.Counters.CamPausedCards);
            }
            catch (Exception exception)
            {
                Scope.Logger.LogWarning(exception, "Showing the paused card on the camera {RedirectId} failed",
                    RedirectId);
            }
        }
    }

    public override void Dispose()
    {
        // The wanted state is settled before the relay is torn down.
        Reconcile();
        ICameraDevice? device;
        lock (_openGate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            device = _device;
            _device = null;
        }

        _stopped = true;
        // Completing the queue makes TryEnqueue refuse new items and makes the worker's TryDequeue
        // return Completed, which ends the loop.
        _queue.Complete();
        _queue.Clear();
        // Join reports whether the worker ended. If it did not, the decoder and reassembler are
        // not disposed, because the worker might still be using them.
        var drained = Join(_worker);

        if (device != null)
        {
            // Handlers are removed before the device is disposed, so late events do not reach a
            // relay that is being torn down.
            device.Failed -= OnDeviceFailed;
            if (_onDemand)
            {
                device.UseChanged -= OnUseChanged;
            }

            DisposeQuietly(device);
        }

        if (drained)
        {
            _decoder.Dispose();
            _reassembler.Dispose();
        }

        // Runs whether or not the worker was joined.
        _pool.Clear();
    }

    /// <summary>The operating system reports that the camera failed.</summary>
    private void OnDeviceFailed(DeviceFailure failure)
    {
        ReportFailure(failure);
    }

    /// <summary>The operating system noticed that the camera's use changed.</summary>
    private void OnUseChanged(CameraUse use)
    {
        RefreshDemand();
    }

    /// <summary>
    ///     Re-reads whether anything is using the camera and moves the demand towards that, its answer is always the one
    ///     most recently read, so a flipping camera settles on what it is in rather than on what it was last in.
    /// </summary>
    private void RefreshDemand()
    {
        ICameraDevice? device;
        lock (_openGate)
        {
            device = _device;
        }

        if (device == null)
        {
            return;
        }

        bool changed;
        var firstAnswer = false;
        lock (_demandGate)
        {
            CameraUse use;
            var wasTold = _told;
            try
            {
                // The use is read inside _demandGate, so concurrent refreshes act one after
                // another and the last read wins. If the read throws, the camera is treated as not
                // in use.
                use = device.Use;
            }
            catch (Exception exception)
            {
                Scope.Logger.LogWarning(exception, "The camera {RedirectId} could not say whether it is used",
                    RedirectId);
                use = CameraUse.None;
            }

            changed = Apply(use);
            // This is true only when this call turned the demand from not wanted to wanted. In
            // that case a keyframe is needed for the stream that starts now.
            firstAnswer = changed && _told && !wasTold;
        }

        if (!changed)
        {
            return;
        }

        // Outside the demand gate.
        ShowDemand();
        if (firstAnswer && Delivering)
        {
            RequestKeyframe();
        }
    }

    /// <summary>Decides the demand from the camera's use and returns whether it changed. Called inside the demand gate.</summary>
    private bool Apply(CameraUse use)
    {
        _use = use;
        // Before the relay is ready or after it retires, the use is remembered but no demand is
        // decided or sent.
        if (!_ready || IsRetired)
        {
            return false;
        }

        if (use.InUse)
        {
            // Wanted at once and stopped lingering, so a program still taking pictures gets the camera back at once.
            Volatile.Write(ref _endAt, 0);
            // The name is cleaned and shortened to at most MaxUsedByBytes before it is compared,
            // so a name that only differs past the limit does not count as a change.
            var by = DeviceText.CleanForDisplay(use.By, MaxUsedByBytes);
            // If the same program is still named and the demand is already wanted, nothing is sent
            // again.
            if (_told && string.Equals(by, _toldBy, StringComparison.Ordinal))
            {
                return false;
            }

            Tell(true, by);
            return true;
        }

        if (_told)
        {
            // Lingers before the camera is given up, unless no lingering is configured.
            if (_lingerTicks <= 0)
            {
                Tell(false, string.Empty);
                return true;
            }

            // Lingering starts only once. Repeated reports of no use do not push the deadline
            // back. Math.Max keeps the deadline away from zero, which means not lingering. For
            // example, a time of 1,000 plus 20,000,000 ticks ends at 20,001,000.
            if (_endAt == 0)
            {
                Volatile.Write(ref _endAt,
                    Math.Max(1, Scope.Time.GetTimestamp() + _lingerTicks));
            }

            return false;
        }

        // The first decision is always sent, even if it is not wanted, so the connected device
        // hears an answer once. After that, an unchanged not-wanted state sends nothing.
        if (!_saidOnce)
        {
            Tell(false, string.Empty);
            return true;
        }

        return false;
    }

    /// <summary>Remembers the demand, sends it and logs a use that began or ended.</summary>
    private void Tell(bool wanted, string by)
    {
        // These are computed before _told is overwritten, so the log and counters fire only on a
        // real transition, not on a change of program name.
        var begun = wanted && !_told;
        var ended = !wanted && _told;
        _told = wanted;
        _toldBy = by;
        _saidOnce = true;
        // Any new demand ends lingering, because a deadline left set could later give up a camera
        // that had been wanted again.
        Volatile.Write(ref _endAt, 0);
        Send(wanted, by);
        if (begun)
        {
            DeviceCounters.Add(ref Scope.Counters.CamUsesBegun);
            Scope.Logger.LogInformation("The camera {RedirectId} is wanted: {By} takes pictures from it",
                RedirectId,
                by.Length == 0 ? "a program" : by);
        }
        else if (ended)
        {
            DeviceCounters.Add(ref Scope.Counters.CamUsesEnded);
            Scope.Logger.LogInformation("The camera {RedirectId} is not wanted any more: nobody takes pictures from it",
                RedirectId);
        }
    }

    /// <summary>
    ///     Sends the current demand on the control channel. Non-blocking: a control message that could not be queued is
    ///     remembered and resent by maintenance.
    /// </summary>
    private void Send(bool wanted, string by)
    {
        // Each send overwrites the flag. A later successful send, for whatever reason, clears an
        // earlier failure.
        _unsent = !Scope.Channel.SendControl(Scope.SessionId,
            new DeviceDemandMessage(RedirectId,
                wanted ? DeviceDemandFlags.Wanted : DeviceDemandFlags.None,
                by));
    }

    /// <summary>Ends a lingering camera, and retries a demand that failed to reach the connected device at all.</summary>
    private void MaintainDemand()
    {
        // This fast path skips the lock on most worker passes: there is nothing to do unless
        // lingering is set or a send failed.
        if (!_onDemand || (Volatile.Read(ref _endAt) == 0 && !_unsent))
        {
            return;
        }

        var changed = false;
        lock (_demandGate)
        {
            if (!_ready || IsRetired)
            {
                return;
            }

            // Lingering ends only if the camera is still told as wanted, its last read use shows
            // nothing using it, and the deadline has passed. Otherwise, a demand that failed to
            // send is retried instead.
            if (_endAt != 0 && _told && !_use.InUse && Scope.Time.GetTimestamp() >= _endAt)
            {
                Tell(false, string.Empty);
                changed = true;
            }
            else if (_unsent)
            {
                Send(_told, _toldBy);
            }
        }

        if (changed)
        {
            ShowDemand();
        }
    }

    /// <summary>Resends the demand once the camera is wanted again and shows it on the operating system's camera.</summary>
    private void ResumeDemand()
    {
        bool wanted;
        lock (_demandGate)
        {
            // The stored demand is used as it is; the use is not read again here.
            wanted = _told;
            if (_ready && !IsRetired)
            {
                Send(wanted, _toldBy);
            }
        }

        ShowLocked(wanted);
        if (wanted)
        {
            RequestKeyframe();
        }
    }

    /// <summary>Shows the operating system the demand decided, if the camera is wanted.</summary>
    private void ShowDemand()
    {
        lock (_reconcileGate)
        {
            // The demand is shown on the operating system's camera only while the relay itself is
            // reconciled as wanted; otherwise the paused card from Reconcile stays.
            if (!_applied || !Wanted)
            {
                return;
            }

            ShowLocked(_told);
        }
    }

    /// <summary>Shows a demand on the camera: expecting pictures, or dropping the queue and showing the idle card.</summary>
    private void ShowLocked(bool wanted)
    {
        ICameraDevice? device;
        lock (_openGate)
        {
            device = _device;
        }

        if (device == null)
        {
            return;
        }

        // A camera that is not wanted drops its queued chunks and flags a reset the same way
        // Reconcile does, so stale pictures do not reach the idle card.
        if (!wanted)
        {
            lock (_delivery)
            {
                // Waits for a picture being shown to finish.
            }
            _queue.Clear();
            Interlocked.Exchange(ref _reset, 1);
        }

        ShowQuietly(device, wanted);
    }

    private void ShowQuietly(ICameraDevice device, bool wanted)
    {
        // A failure to show the state is only logged, and the demand sent to the connected device
        // is unchanged.
        try
        {
            if (wanted)
            {
                device.ExpectPictures();
            }
            else
            {
                device.ShowIdle();
            }
        }
        catch (Exception exception)
        {
            Scope.Logger.LogWarning(exception, "The camera {RedirectId} could not be told that it is {State}",
                RedirectId,
                wanted ? "wanted" : "not used");
        }
    }

    private void DisposeQuietly(IDisposable device)
    {
        try
        {
            // Any exception from removing the device is logged and does not prevent the rest of
            // the teardown.
            device.Dispose();
        }
        catch (Exception exception)
        {
            Scope.Logger.LogWarning(exception, "Removing the camera {RedirectId} failed", RedirectId);
        }
    }

    /// <summary>Asks for a keyframe now, which is remembered if the request is rate-limited this instant.</summary>
    private void RequestKeyframe()
    {
        // The flag is set before the attempt, so a request refused by the rate limiter is retried
        // by Maintain.
        _wantKeyframe = true;
        SendKeyframeRequestIfDue();
    }

    private void SendKeyframeRequestIfDue()
    {
        if (!_keyframeLimiter.TryAcquire())
        {
            return;
        }

        // The counter counts only requests that the control channel accepted. The limiter slot is
        // used even when the send fails.
        if (Scope.Channel.SendControl(Scope.SessionId, new RequestKeyframeMessage(RedirectId)))
        {
            DeviceCounters.Add(ref Scope.Counters.CamKeyframeRequests);
        }
    }

    /// <summary>The worker loop: dequeue with a timeout so maintenance still runs when the data stream is silent.</summary>
    private void RunWorker()
    {
        // Maintenance is spaced using Stopwatch time, independently of Scope.Time.
        _lastMaintenance = Stopwatch.GetTimestamp();

        while (true)
        {
            // This returns at least every MaintenanceInterval even when no chunk arrives, so
            // maintenance still runs while the connected device is silent.
            var result = _queue.TryDequeue(MaintenanceInterval, out var item);
            if (result == DequeueResult.Completed)
            {
                return;
            }

            try
            {
                // Interlocked.Exchange reads and clears the flag in one step, so a reset requested
                // while this one runs is not lost and happens on the next pass.
                if (Interlocked.Exchange(ref _reset, 0) != 0)
                {
                    _reassembler.Reset();
                    _decoder.Reset();
                    _consecutiveFailures = 0;
                    _skipUntilKeyframe = false;
                }

                if (result == DequeueResult.Item)
                {
                    Process(item);
                }

                Maintain();
            }
            catch (Exception exception)
            {
                // A failure handling one chunk must not end the worker.
                Scope.Logger.LogWarning(exception, "A video chunk of the camera {RedirectId} could not be handled",
                    RedirectId);
            }
            finally
            {
                // Every dequeued item is released exactly once here, whether processing succeeded
                // or threw.
                if (result == DequeueResult.Item)
                {
                    item.Release();
                }
            }
        }
    }

    private void Process(MediaItem item)
    {
        // Chunks arriving while the relay is not delivering are dropped.
        if (!Delivering)
        {
            // Dropped chunks are only counted. Once chunks are dropped, a picture can only start
            // again at a later keyframe, which maintenance asks for.
            DeviceCounters.Add(ref Scope.Counters.CamChunksDroppedPaused);
            return;
        }

        // An unwanted camera discards everything that arrives before it is wanted.
        if (!_told)
        {
            DeviceCounters.Add(ref Scope.Counters.CamChunksDroppedUnused);
            return;
        }

        // Results other than Malformed and Refused are not counted here.
        switch (_reassembler.Push(item.Span))
        {
            case VideoChunkResult.Malformed:
                DeviceCounters.Add(ref Scope.Counters.CamChunksMalformed);
                break;
            case VideoChunkResult.Rejected:
                DeviceCounters.Add(ref Scope.Counters.CamChunksRefused);
                break;
        }
    }

    private void Maintain()
    {
        var timestamp = Stopwatch.GetTimestamp();
        // This runs maintenance at most once per interval, even when chunks arrive faster.
        if (Stopwatch.GetElapsedTime(_lastMaintenance, timestamp) < MaintenanceInterval)
        {
            return;
        }
        _lastMaintenance = timestamp;

        MaintainDemand();
        // An incomplete picture older than IncompleteAge is dropped, so lost chunks do not hold
        // frame memory indefinitely.
        _reassembler.DropIncompleteOlderThan(IncompleteAge);
        // Keyframes are requested only while pictures are both delivered and wanted.
        if (Delivering && _told)
        {
            // A keyframe still wanted, or needed by the reassembler, is asked for again as the rate limit allows.
            if (_wantKeyframe || _reassembler.NeedsKeyframe(RedirectId))
            {
                SendKeyframeRequestIfDue();
            }
        }
    }

    /// <summary>
    ///     Shows one decoded picture on the camera; repeated failures to show one are reported.
    /// </summary>
    private void Present(VideoFrame picture)
    {
        // The failure is reported after _delivery is released, so ReportFailure does not run while
        // the lock is held.
        var unavailable = false;
        lock (_delivery)
        {
            // A picture decoded while the relay is not delivering, or after it stopped, is not shown.
            if (!Delivering || _stopped)
            {
                DeviceCounters.Add(ref Scope.Counters.CamFramesDroppedPaused);
                return;
            }

            // On demand, a picture arriving while the camera is not wanted is not shown.
            if (!_told)
            {
                return;
            }

            ICameraDevice? device;
            lock (_openGate)
            {
                device = _device;
            }

            if (device == null)
            {
                return;
            }

            try
            {
                device.Present(picture);
                _consecutivePresentFailures = 0;
                DeviceCounters.Add(ref Scope.Counters.CamFramesPresented);
            }
            catch (Exception exception)
            {
                // A failure is logged, and only failures in a row end the camera.
                Scope.Logger.LogWarning(exception, "The camera {RedirectId} could not show a picture", RedirectId);
                // Each success resets the count. For example, with a limit of 3, failing,
                // succeeding and then failing twice does not report, but three failures in a row
                // do.
                if (++_consecutivePresentFailures >= MaxConsecutivePresentFailures)
                {
                    unavailable = true;
                }
            }
        }

        if (unavailable)
        {
            ReportFailure(new DeviceFailure(DeviceFailureCode.ServiceUnavailable,
                "the camera cannot show pictures"));
        }
    }

    private void NoteDecodeFailure()
    {
        DeviceCounters.Add(ref Scope.Counters.CamDecodeFailures);
        _wantKeyframe = true;
        // The count restarts after each report, so a decoder that keeps failing is reported again
        // only after another 16 failures in a row.
        if (++_consecutiveFailures >= MaxConsecutiveFailures)
        {
            _consecutiveFailures = 0;
            ReportFailure(new DeviceFailure(DeviceFailureCode.InternalError,
                "the video cannot be decoded"));
        }
    }
}
