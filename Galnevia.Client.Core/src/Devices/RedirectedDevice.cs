/*
 * Tracks one redirected device on the client and drives it from a single owner thread. Any thread
 * may call SetFlowing or MarkFinal. Each records the wanted state in volatile fields and releases
 * a semaphore, and the first wake also creates the owner thread. The owner loop waits on that
 * semaphore, compares the wanted state with whether it last started the device, calls Run or Halt
 * to close the gap, and reports failures through the Failure callback. Once termination is seen it
 * releases the device and completes Completion. SpeakerRedirection pushes host audio packets into
 * a jitter buffer that its Run connects to the speaker through a playout reader.
 */
using System.Threading;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

/// <summary>
/// Caps one direction's notification rate. The budget recovers at
/// <paramref name="perSecond"/> up to <paramref name="burst"/>; the caller owns the clock so a manual test can
/// advance it exactly.
/// </summary>
internal sealed class RateLimiter(int perSecond, int burst, Func<long> nowMicros)
{
    readonly object _gate = new();
    /// <summary>
    /// The bucket starts full, so up to burst notifications can pass at once before the rate
    /// applies.
    /// </summary>
    double _tokens = burst;
    long _last = nowMicros();

    public bool TryTake()
    {
        lock (_gate)
        {
            var now = nowMicros();
            // Tokens are added only when the clock has moved forward; a clock that stands still or
            // steps back adds nothing and leaves _last in place. With perSecond 10 and 250000 µs
            // elapsed, 2.5 tokens are added, capped at burst.
            if (now > _last)
            {
                _tokens = Math.Min(burst, _tokens + (now - _last) * (double)perSecond / 1e6);
                _last = now;
            }
            // Fractions carry over: with 0.9 tokens the call is refused without deducting, and a
            // later refill can bring the total past 1.
            if (_tokens < 1) return false;
            _tokens -= 1;
            return true;
        }
    }
}

/// <summary>
/// One redirected device. Wraps a caller-built <see cref="IClientDevice"/> and owns its thread.
///
/// The one dedicated owner thread starts and stops the wrapped device when the delivery gate opens or closes,
/// and releases it once the device is final.
/// </summary>
internal abstract class RedirectedDevice
{
    volatile bool _flowing;
    volatile bool _final;
    /// <summary>
    /// Advanced each time the gate closes, so a reader that saved Epoch earlier can tell that a
    /// close happened since.
    /// </summary>
    int _epoch;
    /// <summary>
    /// Wake releases this only when its count is zero, so several wakes before the owner runs
    /// usually collapse into one pass; an extra pass only re-reads the same state.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0);
    readonly CancellationTokenSource _closed = new();
    int _terminate;
    /// <summary>
    /// Zero until the first Wake; the exchange there lets exactly one caller create the owner
    /// thread.
    /// </summary>
    int _threadMade;
    /// <summary>
    /// Touched only by the owner thread; true once Run has returned without throwing.
    /// </summary>
    bool _running;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run on the owner
    /// thread inside its finally block.
    /// </summary>
    readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected RedirectedDevice(byte redirectId, DeviceKind kind, IClientDevice device)
    {
        RedirectId = redirectId;
        Kind = kind;
        Device = device;
        Name = ReadName(device, kind);
        // If subscribing throws, the device is still used, but its failures are never reported.
        try { device.Failed += OnDeviceFailed; } catch { }
    }

    public byte RedirectId { get; }
    public DeviceKind Kind { get; }
    public IClientDevice Device { get; }
    public string Name { get; }
    public DeviceOfferMessage? Offer { get; protected set; }
    public string? BuildError { get; protected set; }
    public string Text { get; set; } = string.Empty;
    public HashSet<string> DiagnosticStates { get; } = new();
    /// <summary>The phase that reported the latest failure.</summary>
    public string FailureStage { get; private set; } = "device-event";
    /// <summary>The exception type behind the latest failure, or "none".</summary>
    public string FailureException { get; private set; } = "none";

    // ---- session state, touched only by the device-report thread ----
    public DeviceState State { get; set; }
    public DeviceFailureCode FailureCode { get; set; }
    /// <summary>True for a device the host starts and stops per session tab.</summary>
    public virtual bool OnDemand => false;

    /// <summary>
    /// Whether this device's demand arrives in host reports. A device the client watches for itself has none: the
    /// client decides when it is wanted.
    /// </summary>
    public virtual bool HostTellsDemand => true;

    public DeviceDemand Demand { get; set; }

    /// <summary>The host mode count when the device was last offered, so a change can be seen.</summary>
    public long OfferedAtActive { get; set; }

    /// <summary>A failure the device reported before media flowed; finalized once the handshake completes.</summary>
    public string? EarlyFailure { get; set; }

    /// <summary>Whether the device has ever been Ready, so a redundancy check has something to compare against.</summary>
    public bool WasReady { get; set; }
    /// <summary>Whether the device's device-report has already gone out at least once after that first Ready.</summary>
    public bool ReadyReplaySent { get; set; }
    /// <summary>What still makes the device unusable, if the latest read found it anything but working.</summary>
    public string? DiagnosticProblem { get; set; }
    /// <summary>How many straight unnamed reads have repeated a problem already reported.</summary>
    public int UnnamedOccupancyRepeats { get; set; }
    /// <summary>The system code behind the latest reported failure, for the record only.</summary>
    public int FailureHResult { get; private set; }
    /// <summary>How many times the device was retried while busy.</summary>
    public int BusyRetries { get; set; }
    /// <summary>When a waiting device is next read, in the same clock the session timestamps use; zero when not waiting.</summary>
    public long RetryAtMicros { get; set; }
    /// <summary>Who was there the last time the device was asked, or null when nothing has been found to be using it.</summary>
    public DeviceOccupants? Occupants { get; set; }
    /// <summary>The occupant request the host last sent.</summary>
    public OccupantRequest? OccupantRequest { get; set; }
    /// <summary>A replacement offer should be sent at once even though this device is still being waited on.</summary>
    public bool OfferAgainAtOnce { get; set; }
    /// <summary>Whether the device is waiting for its occupants to finish rather than stopped for good.</summary>
    public bool WaitsForOccupant => Occupants != null && RetryAtMicros != 0;

    /// <summary>Forgets everything about an occupancy, including the repeat count, so it does not carry over to
    /// the next one.</summary>
    public void EndParking()
    {
        UnnamedOccupancyRepeats = 0;
        Occupants = null;
        OccupantRequest = null;
        OfferAgainAtOnce = false;
    }

    /// <summary>
    /// Reports a failure with the device, the local text and the text for the host. <see cref="FailureStage"/>
    /// names the phase that reported it.
    /// </summary>
    public Action<RedirectedDevice, string, string>? Failure { get; set; }

    public bool IsFinal => _final;
    public bool Flowing => _flowing;
    public int Epoch => Volatile.Read(ref _epoch);
    public CancellationToken Closed => _closed.Token;
    public Task Completion => _done.Task;

    public abstract bool TryConfigure(ReadOnlySpan<byte> block, out string error);
    public abstract void Release();

    // ---- anything-thread hooks ----

    public virtual void Run() { }
    public virtual void Halt() { }

    /// <summary>Called when the gate closes, after the epoch advanced, so a sound device can
    /// clear its queued playback.</summary>
    protected virtual void OnGateClosed() { }

    /// <summary>
    /// Opens or closes the delivery gate and wakes the owner thread. May be called from any thread.
    /// </summary>
    public void SetFlowing(bool flowing)
    {
        // A repeated call with the same value does nothing: no epoch change and no wake.
        if (_flowing == flowing)
            return;
        _flowing = flowing;
        if (!flowing)
        {
            // The epoch advances before OnGateClosed, so a subclass clearing queued playback
            // already sees the new epoch.
            Interlocked.Increment(ref _epoch);
            OnGateClosed();
        }
        Wake();
    }

    /// <summary>Marks the device final (stop sent, or session ended) and asks the owner to stop and release it.</summary>
    public void MarkFinal()
    {
        // Terminate is set before the gate closes, so the wake from SetFlowing already finds it
        // and the loop stops the device and exits in that pass.
        _final = true;
        Interlocked.Exchange(ref _terminate, 1);
        SetFlowing(false);
        // Cancels anything waiting on Closed.
        _closed.CancelAsync();
        Wake();
    }

    protected void Wake()
    {
        if (_wake.CurrentCount == 0)
            _wake.Release();
        // The owner thread is created lazily here, so Completion stays pending until some wake has
        // started the loop and the loop has ended.
        if (Interlocked.Exchange(ref _threadMade, 1) == 0)
            OwnThread.Start($"Galnevia {Kind.ToString().ToLowerInvariant()} {RedirectId}", ControlLoop);
    }

    // ---- owner-thread mechanics ----

    protected void DisposeDevice()
    {
        // Detaching first means a failure raised while disposing is not reported.
        Detach();
        Device.Dispose();
    }

    /// <summary>Unsubscribes from the device's Failed event so a failure that arrives afterwards reports nothing.
    /// Safe repeatedly and before the device is disposed.</summary>
    public void Detach()
    {
        try { Device.Failed -= OnDeviceFailed; } catch { }
    }

    protected void ReportFailure(string text, string hostText, string stage = "device-event", Exception? exception = null)
    {
        // The stage and exception details are stored before the callback runs, so the callback can
        // read them from the device; exceptions from the callback are swallowed.
        FailureStage = stage;
        FailureException = exception?.GetType().Name ?? "none";
        FailureHResult = exception?.HResult ?? 0;
        try { Failure?.Invoke(this, text, hostText); } catch { }
    }

    private void ControlLoop()
    {
        try
        {
            Control();
        }
        finally
        {
            // Completion is set even if Control exits by an exception.
            _done.TrySetResult();
        }
    }

    private void Control()
    {
        bool terminate;
        do
        {
            _wake.Wait();
            terminate = Volatile.Read(ref _terminate) != 0;
            // After termination the wanted state is always stopped, so a running device gets Halt
            // in the final pass.
            var want = !terminate && _flowing;
            string? failed = null;
            var hostText = string.Empty;
            Exception? exception = null;
            var stage = "start";
            if (want && !_running)
            {
                // _running is set only after Run returns, so a failed start leaves it false and
                // the next wake with the gate open tries Run again.
                try { Run(); _running = true; }
                catch (Exception e)
                {
                    exception = e;
                    failed = $"the device could not be started: {DeviceText.Clean(e.Message)}";
                    hostText = "the device could not be started";
                }
            }
            else if (!want && _running)
            {
                stage = "stop";
                // _running is cleared before Halt, so a Halt that throws is not retried, and the
                // next opening calls Run again.
                _running = false;
                try { Halt(); }
                catch (Exception e)
                {
                    exception = e;
                    failed = $"the device could not be stopped: {DeviceText.Clean(e.Message)}";
                    hostText = "the device could not be stopped";
                }
            }
            if (failed != null)
                ReportFailure(failed, hostText, stage, exception);
        }
        while (!terminate);

        // Release runs once, on the owner thread, after the device has been halted; its exceptions
        // are swallowed.
        try { Release(); } catch { }
    }

    private void OnDeviceFailed(string? text)
    {
        ReportFailure(DeviceText.Or(text, "the device failed"), "the device failed");
    }

    private static string ReadName(IClientDevice device, DeviceKind kind)
    {
        try
        {
            var name = DeviceText.ForMessage(device.DisplayName);
            if (name.Length > 0) return name;
        }
        catch { }
        // Used when reading the display name throws or yields an empty name, e.g. "speaker" for a
        // speaker.
        return kind.ToString().ToLowerInvariant();
    }
}

/// <summary>Redirected speaker. Packets are submitted from the network read loop into the jitter buffer.</summary>
internal sealed partial class SpeakerRedirection : RedirectedDevice
{
    /// <summary>
    /// The format advertised in the offer; the codec mask offers Opus only.
    /// </summary>
    static readonly Galnevia.Audio.PcmFormat OfferedFormat =
        Galnevia.Audio.AudioStreamProfile.Sound.Format;

    private readonly ISpeakerDevice _speaker;
    private readonly DeviceCounters _counters;
    private readonly IDeviceSession? _session;
    Galnevia.Audio.AudioStreamProfile? _profile;
    /// <summary>
    /// Volatile because OnPacket reads it on the network thread while the owner thread creates it
    /// and Release clears it.
    /// </summary>
    volatile Galnevia.Audio.Playout.AudioJitterBuffer? _buffer;
    Galnevia.Audio.Codec.IAudioDecoder? _decoder;
    Galnevia.Audio.Playout.PlayoutReader? _reader;

    public SpeakerRedirection(byte redirectId, ISpeakerDevice speaker,
                              DeviceCounters counters, IDeviceSession? session = null)
        : base(redirectId, DeviceKind.Speaker, speaker)
    {
        _speaker = speaker;
        _counters = counters;
        _session = session;
        try
        {
            var parameters = new AudioOfferParameters((uint)OfferedFormat.SampleRate,
                (byte)OfferedFormat.Channels, AudioCodecMask.Opus).ToArray();
            Offer = new DeviceOfferMessage(redirectId, DeviceKind.Speaker, DeviceOfferFlags.None, Name, parameters);
        }
        catch (Exception e)
        {
            // A failure to build the offer leaves Offer null and records the reason instead of
            // throwing from the constructor.
            BuildError = $"the speaker cannot be offered: {DeviceText.Clean(e.Message)}";
        }
    }

    public void OnPacket(in AudioPacketHeader header, ReadOnlySpan<byte> payload, long arrivalMicros)
    {
        // Taken once into a local so a concurrent Release that clears the field cannot change it
        // partway through this call.
        var buffer = _buffer;
        // Packets that arrive before the first start, after release, or while the gate is closed
        // are counted as dropped.
        if (buffer == null || !Flowing)
        {
            Interlocked.Increment(ref _counters.AudioPacketsDropped);
            return;
        }
        var result = buffer.Push(header.Sequence, header.IsDiscontinuity, payload, arrivalMicros);
        // Only Rejected counts as a drop; every other push result counts as received.
        if (result == Galnevia.Audio.Playout.PushResult.Rejected)
        {
            Interlocked.Increment(ref _counters.AudioPacketsDropped);
            return;
        }
        Interlocked.Increment(ref _counters.AudioPacketsReceived);
    }

    /// <summary>
    /// Takes the host's answer: Opus at 48 kHz, mono or stereo, in 20 ms frames. The bitrate is
    /// the host encoder's business; the decoder only needs the format.
    /// </summary>
    public override bool TryConfigure(ReadOnlySpan<byte> block, out string error)
    {
        if (!AudioAnswerParameters.TryRead(block, out var answer))
        {
            error = "the configuration cannot be read";
            return false;
        }

        if (answer.Codec != AudioCodec.Opus || answer.SampleRateHz != (uint)OfferedFormat.SampleRate
            || answer.Channels is < 1 or > 2
            || answer.FrameMicros != Galnevia.Audio.AudioStreamProfile.FrameMilliseconds * 1000)
        {
            error = "the codec or the format is not one the speaker can play";
            return false;
        }

        error = string.Empty;
        var format = new Galnevia.Audio.PcmFormat(OfferedFormat.SampleRate, answer.Channels);
        _profile = Galnevia.Audio.AudioStreamProfile.Sound with { Format = format };
        return true;
    }

    public override void Run()
    {
        // Run requires a profile; if none is set it throws, and the owner loop reports a start
        // failure.
        var profile = _profile ?? throw new InvalidOperationException("The speaker was started before the host configured it.");
        // The decoder and buffer are created on the first start and reused on later ones; Halt
        // only resets the buffer.
        if (_buffer == null)
        {
            // The parameter validated at configure time, so this resolves.
            _decoder = Galnevia.Audio.Codec.OpusCodec.CreateDecoder(profile);
            _buffer = new Galnevia.Audio.Playout.AudioJitterBuffer(profile, _decoder);
        }
        // Each start gets a fresh reader over the same buffer.
        _reader = new Galnevia.Audio.Playout.PlayoutReader(_buffer);
        // On a backend that reports what it played, the played audio is passed to the session for observation
        // before it reaches the speaker.
        Galnevia.Audio.IPcmSource playerSource;
        if (_session != null && _speaker.ReportsPlayedBuffers)
        {
            var session = _session;
            playerSource = new ObservedSpeakerSource(_reader, () => session.PlaybackPair,
                session.ObserveSpeakerPcm);
        }
        else
        {
            playerSource = _reader;
        }
        _speaker.Start(profile.Format, playerSource);
    }

    public override void Halt()
    {
        try { _speaker.Stop(); }
        finally { _buffer?.Reset(); }
    }

    public override void Release()
    {
        // Clearing the buffer first makes OnPacket drop from now on; the decoder is disposed even
        // if disposing the device throws.
        _buffer = null;
        try { DisposeDevice(); }
        finally { _decoder?.Dispose(); }
    }
}
