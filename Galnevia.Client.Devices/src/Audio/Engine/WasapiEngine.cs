/*
 * Lists WASAPI endpoints, opens shared-mode, event-driven capture and playback streams on them,
 * and watches default-endpoint changes, all through NAudio. Every call makes its own
 * MMDeviceEnumerator, so nothing is kept between calls. An open resolves the device, builds the
 * recorder or player, tells the receiver or source the format, then hands enumerator, device and
 * recorder or player to a wrapper stream that owns all three. A failure while opening releases
 * what was made and surfaces as an AudioEngineException.
 */
using System.Diagnostics;
using Galnevia.Client.Devices.Audio.Conversion;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Role = NAudio.CoreAudioApi.Role;

namespace Galnevia.Client.Devices.Audio.Engine;

/// <summary>
/// WASAPI through NAudio's recorder and player.
/// </summary>
/// <remarks>
/// The recorder and player are built without a synchronization context, and the calling one is restored afterwards, so no
/// callback NAudio fires uses the builder's context.
/// </remarks>
internal sealed class WasapiEngine : IAudioEngine
{
    public static WasapiEngine Instance { get; } = new WasapiEngine();

    /// <summary>
    /// The role whose default endpoint is followed.
    /// </summary>
    private const Role DefaultRole = Role.Console;

    /// <summary>
    /// Capture buffer length and playback latency, in milliseconds, handed to the recorder and
    /// player builders.
    /// </summary>
    private const int CaptureBufferMilliseconds = 100;
    private const int RenderBufferMilliseconds = 40;
    /// <summary>
    /// The MMCSS task name under which both builders raise their audio threads' priority.
    /// </summary>
    private const string ThreadClass = "Audio";

    #region Endpoints

    /// <summary>
    /// Lists only active endpoints of one direction and marks the one matching the default id,
    /// which is read once beforehand. Only the per-device step is guarded: a failure creating the
    /// enumerator or the collection reaches the caller, while a failing device only loses its own
    /// row.
    /// </summary>
    public IReadOnlyList<AudioEndpoint> GetEndpoints(AudioEndpointKind kind)
    {
        using var enumerator = new MMDeviceEnumerator();
        var flow = ToFlow(kind);
        var defaultId = DefaultId(enumerator, flow);
        var endpoints = new List<AudioEndpoint>();

        using var collection = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
        for (var i = 0; i < collection.Count; i++)
        {
            try
            {
                using var device = collection[i];
                endpoints.Add(Describe(device, kind, defaultId));
            }
            catch (Exception)
            {
                // A device that cannot even report its own id is not worth a row; the rest are still listed.
            }
        }

        return endpoints;
    }

    /// <summary>
    /// Returns null for an empty id, an unknown or inactive device, a flow other than Render or
    /// Capture, or any failure. The kind comes from the device's own flow, and the default is
    /// looked up for that flow.
    /// </summary>
    public AudioEndpoint? FindEndpoint(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(id);
            if (device.State != DeviceState.Active || device.DataFlow is not (DataFlow.Render or DataFlow.Capture))
            {
                return null;
            }

            var kind = device.DataFlow == DataFlow.Render ? AudioEndpointKind.Playback : AudioEndpointKind.Capture;
            return Describe(device, kind, DefaultId(enumerator, device.DataFlow));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The endpoint is passed as its own default id, so a found endpoint is always marked default;
    /// no default or any failure gives null.
    /// </summary>
    public AudioEndpoint? GetDefaultEndpoint(AudioEndpointKind kind)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.TryGetDefaultAudioEndpoint(ToFlow(kind), DefaultRole, out var device))
            {
                return null;
            }

            using (device)
            {
                return Describe(device, kind, defaultId: device.ID);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reports only the machine and desktop-apps switches; the per-user switch is consulted only
    /// when a capture fails to open.
    /// </summary>
    public string? GetMicrophoneBlock() => MicrophonePrivacy.DescribeBlock();

    /// <summary>
    /// Resolves an id when opening a stream. A failure the mapping recognises keeps its kind. One
    /// it files as Other is rethrown as NotFound naming the id, so an unknown or stale id reads
    /// as a lost endpoint.
    /// </summary>
    private static MMDevice GetDevice(MMDeviceEnumerator enumerator, string id)
    {
        try
        {
            return enumerator.GetDevice(id);
        }
        catch (Exception ex)
        {
            var mapped = AudioEngineException.From(ex);

            throw mapped.Kind == AudioFailureKind.Other
                ? new AudioEngineException(AudioFailureKind.NotFound, $"no endpoint has the id \"{id}\"", ex)
                : mapped;
        }
    }

    /// <summary>
    /// Null when the direction has no default for the Console role; the default device is disposed
    /// once its id has been read.
    /// </summary>
    private static string? DefaultId(MMDeviceEnumerator enumerator, DataFlow flow)
    {
        if (!enumerator.TryGetDefaultAudioEndpoint(flow, DefaultRole, out var device))
        {
            return null;
        }

        using (device)
        {
            return device.ID;
        }
    }

    private static AudioEndpoint Describe(MMDevice device, AudioEndpointKind kind, string? defaultId)
    {
        var id = device.ID;

        return new AudioEndpoint(id, NameOf(device, id), kind, string.Equals(id, defaultId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The friendly name, falling back to the device's own name and finally to the id - so a row never renders empty and
    /// the device can still be told apart.
    /// </summary>
    private static string NameOf(MMDevice device, string id)
    {
        // A getter that throws or returns blank yields null, which passes on to the next fallback;
        // values are trimmed. E.g. a FriendlyName of " Speakers " gives "Speakers", and a throwing
        // FriendlyName with a blank DeviceFriendlyName gives the id.
        string? GetName(Func<string> get)
        {
            try
            {
                var value = get();

                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        return GetName(() => device.FriendlyName) ?? GetName(() => device.DeviceFriendlyName) ?? id;
    }

    private static DataFlow ToFlow(AudioEndpointKind kind) =>
        kind == AudioEndpointKind.Capture ? DataFlow.Capture : DataFlow.Render;

    #endregion

    #region Streams

    /// <summary>
    /// The device is resolved, the recorder built and its format passed to OnOpened before
    /// recording starts, so the receiver knows the format before the first data arrives. Until this
    /// returns, any failure releases whatever was created.
    /// </summary>
    public IAudioStream OpenCapture(string? endpointId, bool loopback, ICaptureReceiver receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);

        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        WasapiRecorder? recorder = null;

        try
        {
            enumerator = new MMDeviceEnumerator();
            device = GetDevice(enumerator, endpointId!);

            var builder = new WasapiRecorderBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithEventSync()
                .WithBufferLength(CaptureBufferMilliseconds)
                .WithMmcssThreadPriority(ThreadClass);

            if (loopback)
            {
                builder.WithLoopbackCapture();
            }

            recorder = WithoutSynchronizationContext(builder.Build);

            var format = EndpointFormats.From(recorder.WaveFormat);
            receiver.OnOpened(format);

            var stream = new CaptureStream(enumerator, device, recorder, receiver, format);
            stream.Start();

            return stream;
        }
        catch (Exception ex)
        {
            Release(recorder, device, enumerator);

            // Only a microphone capture hands DescribeCause, which also checks the per-user
            // switch, to the failure mapping.
            throw AudioEngineException.From(ex, loopback ? null : MicrophonePrivacy.DescribeCause);
        }
    }

    /// <summary>
    /// Works like OpenCapture: the format is the player's device mix format, given to the source
    /// before playback starts, and the RenderStream then owns enumerator, device and player. No
    /// privacy describer is passed here.
    /// </summary>
    public IAudioStream OpenRender(string? endpointId, IRenderSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        WasapiPlayer? player = null;

        try
        {
            enumerator = new MMDeviceEnumerator();
            device = GetDevice(enumerator, endpointId!);

            player = WithoutSynchronizationContext(new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithEventSync()
                .WithLatency(RenderBufferMilliseconds)
                .WithMmcssThreadPriority(ThreadClass)
                .Build);

            var waveFormat = player.DeviceMixFormat;
            var format = EndpointFormats.From(waveFormat);
            source.OnOpened(format);

            var stream = new RenderStream(enumerator, device, player, source, waveFormat, format);
            stream.Start();

            return stream;
        }
        catch (Exception ex)
        {
            Release(player, device, enumerator);

            throw AudioEngineException.From(ex);
        }
    }

    #endregion

    #region Device changes

    /// <summary>
    /// The returned Watch owns the enumerator and the notification client, and disposing it ends
    /// the watch. Events are not raised on the main thread. If setup fails before the Watch exists,
    /// the enumerator is disposed and the exception rethrown.
    /// </summary>
    public IDisposable WatchDefault(AudioEndpointKind kind, Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);

        var enumerator = new MMDeviceEnumerator();

        try
        {
            var flow = ToFlow(kind);
            var client = enumerator.CreateNotificationClient(useSynchronizationContext: false);

            void OnChanged(object? sender, DefaultDeviceChangedEventArgs e)
            {
                // Only this direction's default for the followed role matters; the other roles report defaults of their own.
                if (e.Flow != flow || e.Role != DefaultRole)
                {
                    return;
                }

                try
                {
                    changed();
                }
                catch (Exception)
                {
                    // A failing listener never takes the notification thread with it.
                }
            }

            client.DefaultDeviceChanged += OnChanged;

            return new Watch(enumerator, client);
        }
        catch (Exception)
        {
            enumerator.Dispose();

            throw;
        }
    }

    #endregion

    /// <summary>
    /// Dispose acts only on the first call, even when calls race, and it releases the client before
    /// the enumerator it came from.
    /// </summary>
    private sealed class Watch(MMDeviceEnumerator enumerator, MMDeviceNotificationClient client) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Release(client, device: null, enumerator);
        }
    }

    #region Wrappers

    /// <summary>
    /// Forwards whole frames to the receiver until disposed. _ended is set on RecordingStopped and
    /// ends the waits in Start and Dispose; _disposing silences data and stop reports; _stopped
    /// lets at most one stop reach the receiver.
    /// </summary>
    private sealed class CaptureStream : IAudioStream
    {
        private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(3);

        private readonly MMDeviceEnumerator _enumerator;
        private readonly MMDevice _device;
        private readonly WasapiRecorder _recorder;
        private readonly ICaptureReceiver _receiver;
        private readonly int _blockAlign;
        private readonly ManualResetEventSlim _ended = new();

        private volatile bool _started;
        private volatile bool _disposing;
        private int _disposed;
        private int _stopped;

        public string FormatText { get; }

        public CaptureStream(
            MMDeviceEnumerator enumerator,
            MMDevice device,
            WasapiRecorder recorder,
            ICaptureReceiver receiver,
            EndpointFormat format)
        {
            _enumerator = enumerator;
            _device = device;
            _recorder = recorder;
            _receiver = receiver;
            _blockAlign = format.BlockAlign;
            FormatText = format.ToString();

            recorder.DataAvailable += OnData;
            recorder.RecordingStopped += OnStopped;
        }

        /// <summary>
        /// Returns once the recorder reports Capturing, has already stopped, or three seconds pass.
        /// A timeout is not an error, and a recorder that stops meanwhile is reported through
        /// OnStopped.
        /// </summary>
        public void Start()
        {
            _recorder.StartRecording();
            _started = true;

            var start = Stopwatch.GetTimestamp();
            var spin = new SpinWait();
            while (_recorder.CaptureState != CaptureState.Capturing && !_ended.IsSet && Stopwatch.GetElapsedTime(start) < StartWait)
            {
                spin.SpinOnce();
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Raised first so callbacks already in flight drop their data and report no stop.
            _disposing = true;

            // The stop is repeated until the recorder reports that it has ended, or until the wait runs out.
            var start = Stopwatch.GetTimestamp();
            // Exits when the stream never started, the recorder has ended, three seconds pass, or
            // StopRecording throws; each round waits up to 10 ms for the stop event.
            while (_started && !_ended.IsSet && Stopwatch.GetElapsedTime(start) < StopWait)
            {
                try
                {
                    _recorder.StopRecording();
                }
                catch (Exception)
                {
                    break;
                }

                _ended.Wait(TimeSpan.FromMilliseconds(10));
            }

            Release(_recorder, _device, _enumerator);
        }

        private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
        {
            if (_disposing)
            {
                return;
            }

            // Drops a trailing partial frame: with a block align of 8, a 1,002-byte buffer passes
            // on 1,000 bytes and discards 2.
            var whole = buffer[..(buffer.Length - buffer.Length % _blockAlign)];
            _receiver.OnData(whole);
        }

        private void OnStopped(object? sender, StoppedEventArgs e)
        {
            // Set before the checks, so Dispose's wait ends even for a stop it requested. A stop
            // nobody requested becomes Unplugged when NAudio gives no exception, and otherwise
            // becomes the mapped exception.
            _ended.Set();

            if (_disposing || Interlocked.Exchange(ref _stopped, 1) != 0)
            {
                return;
            }

            _receiver.OnStopped(e.Exception is null
                ? new AudioEngineException(AudioFailureKind.Unplugged, "the capture ended although nobody stopped it")
                : AudioEngineException.From(e.Exception));
        }
    }

    /// <summary>
    /// The player pulls from this wrapper as its wave provider, and the wrapper asks the source to
    /// fill whole frames.
    /// </summary>
    private sealed class RenderStream : IAudioStream, IWaveProvider
    {
        private readonly MMDeviceEnumerator _enumerator;
        private readonly MMDevice _device;
        private readonly WasapiPlayer _player;
        private readonly IRenderSource _source;
        private readonly WaveFormat _waveFormat;
        private readonly int _blockAlign;

        private volatile bool _disposing;
        private int _disposed;
        private int _stopped;

        public string FormatText { get; }

        public RenderStream(
            MMDeviceEnumerator enumerator,
            MMDevice device,
            WasapiPlayer player,
            IRenderSource source,
            WaveFormat waveFormat,
            EndpointFormat format)
        {
            _enumerator = enumerator;
            _device = device;
            _player = player;
            _source = source;
            _waveFormat = waveFormat;
            _blockAlign = format.BlockAlign;
            FormatText = format.ToString();

            player.PlaybackStopped += OnStopped;
        }

        public WaveFormat WaveFormat => _waveFormat;

        public void Start()
        {
            _player.Init(this);
            _player.Play();
        }

        public int Read(Span<byte> buffer)
        {
            // Only whole frames go to the source; the remainder stays silent, and the full buffer is always reported.
            var whole = buffer.Length - buffer.Length % _blockAlign;
            // Once disposing, the source is no longer called and the whole buffer is silence.
            if (_disposing)
            {
                buffer.Clear();

                return buffer.Length;
            }

            // E.g. block align 4 and a 1,026-byte buffer: the source fills 1,024 bytes, the last 2
            // are cleared, and 1,026 is returned.
            _source.OnFill(buffer[..whole]);
            buffer[whole..].Clear();

            return buffer.Length;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Raised before the release so a Read or stop event that arrives meanwhile leaves the
            // source alone.
            _disposing = true;

            Release(_player, _device, _enumerator);
        }

        private void OnStopped(object? sender, StoppedEventArgs e)
        {
            // As in capture, at most one stop nobody requested is reported, as Unplugged or as
            // the mapped exception.
            if (_disposing || Interlocked.Exchange(ref _stopped, 1) != 0)
            {
                return;
            }

            _source.OnStopped(e.Exception is null
                ? new AudioEngineException(AudioFailureKind.Unplugged, "the playback ended although nobody stopped it")
                : AudioEngineException.From(e.Exception));
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Runs a step without a synchronization context, restoring the caller's afterwards.
    /// </summary>
    private static T WithoutSynchronizationContext<T>(Func<T> build)
    {
        var original = SynchronizationContext.Current;
        if (original is null)
        {
            return build();
        }

        SynchronizationContext.SetSynchronizationContext(null);

        try
        {
            return build();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(original);
        }
    }

    /// <summary>
    /// Disposes stream, then device, then enumerator, so the recorder or player goes before the
    /// device and enumerator it came from. Nulls are skipped, so a half-finished open can pass
    /// whatever it created.
    /// </summary>
    private static void Release(IDisposable? stream, IDisposable? device, IDisposable? enumerator)
    {
        foreach (var disposable in new[] { stream, device, enumerator })
        {
            try
            {
                disposable?.Dispose();
            }
            catch (Exception)
            {
                // Releasing must not surface a second failure over the one that started the release.
            }
        }
    }

    #endregion
}
