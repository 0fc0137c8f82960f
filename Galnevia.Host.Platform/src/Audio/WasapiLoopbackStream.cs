/*
 * Captures what a render endpoint plays, through an NAudio WASAPI recorder in loopback, shared,
 * event-driven mode. Start hooks the recorder's events to the caller's handlers once. It then
 * spins until the recorder is capturing, has stopped or three seconds have passed. Each packet is
 * passed on with its silent and discontinuity flags. Dispose stops the recorder, waits for its
 * stop event, then disposes the recorder and the device, which the stream owns from construction.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// The loopback of a render endpoint. The endpoint cannot be opened for capture, only for
/// loopback – what comes out of the endpoint, not what goes into it.
/// </summary>
/// <remarks>
/// Event-driven rather than polled: a polled capture asks on a fixed cadence and hands over
/// whatever waited in the buffer since, and waiting in the buffer is latency the
/// measurement is supposed to be free of. Shared mode, so that what is captured is what the
/// endpoint actually carries.
/// </remarks>
internal sealed class WasapiLoopbackStream : ILoopbackStream
{
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(3);

    private readonly MMDevice _device;
    private readonly WasapiRecorder _recorder;
    private LoopbackPacketHandler? _onPacket;
    private Action<Exception?>? _onStopped;
    private int _started;
    private int _disposed;
    private readonly ManualResetEventSlim _ended = new();
    private volatile bool _recording;

    public WasapiLoopbackStream(MMDevice device, int bufferMilliseconds)
    {
        _device = device;
        // If building fails, the device handed in is disposed here too, since the caller has given
        // it up.
        try
        {
            EndpointId = device.ID;
            _recorder = new WasapiRecorderBuilder()
                .WithDevice(device)
                .WithLoopbackCapture()
                .WithSharedMode()
                .WithEventSync()
                .WithBufferLength(bufferMilliseconds)
                .WithMmcssThreadPriority("Audio")
                .Build();
            Format = WaveFormats.FromWaveFormat(_recorder.WaveFormat);
        }
        catch
        {
            // _recorder is still null when Build itself threw.
            _recorder?.Dispose();
            device.Dispose();
            throw;
        }
    }

    public string EndpointId { get; }

    public SoundFormat Format { get; }

    public void Start(LoopbackPacketHandler onPacket, Action<Exception?> onStopped)
    {
        ArgumentNullException.ThrowIfNull(onPacket);
        ArgumentNullException.ThrowIfNull(onStopped);
        // Only the first call gets through; a second start throws even if the first one failed.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("The loopback was started already.");
        }
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        _onPacket = onPacket;
        _onStopped = onStopped;
        // Handlers are stored before the events are hooked, so OnData and OnRecordingStopped never
        // see them null.
        _recorder.DataAvailable += OnData;
        _recorder.RecordingStopped += OnRecordingStopped;
        _recorder.StartRecording();
        // Tells Dispose there is a recording to stop; a stream that was never started skips the
        // stop loop.
        _recording = true;

        var started = Stopwatch.GetTimestamp();
        var spin = new SpinWait();
        while (_recorder.CaptureState != CaptureState.Capturing
            && !_ended.IsSet
            && Stopwatch.GetElapsedTime(started) < StartWait)
        {
            spin.SpinOnce();
        }
        // A capture that has not got going yet by now hands over silence at first, which
        // the wait for the tone allows for.
    }

    public void Dispose()
    {
        // Only the first Dispose does the work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            var started = Stopwatch.GetTimestamp();
            // StopRecording is repeated every 10 ms until RecordingStopped has fired, for at most
            // three seconds.
            while (_recording && !_ended.IsSet && Stopwatch.GetElapsedTime(started) < StopWait)
            {
                try
                {
                    _recorder.StopRecording();
                }
                catch (Exception)
                {
                    // A recorder that refuses the stop is not waited for any longer.
                    break;
                }
                _ended.Wait(TimeSpan.FromMilliseconds(10));
            }
            _recorder.Dispose();
        }
        finally
        {
            // The device is disposed even if the recorder's own Dispose throws.
            _device.Dispose();
        }
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
        => _onPacket!(buffer, (flags & AudioClientBufferFlags.Silent) != 0, (flags & AudioClientBufferFlags.DataDiscontinuity) != 0);

    private void OnRecordingStopped(object? _, StoppedEventArgs e)
    {
        _ended.Set();
        // After Dispose the stop was asked for, so it is not reported: ToneCheck.Listen disposes
        // the stream before Analyse, which throws once OnStopped has been called.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        _onStopped!(e.Exception);
    }
}
