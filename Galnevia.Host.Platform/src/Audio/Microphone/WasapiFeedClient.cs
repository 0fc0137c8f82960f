/*
 * Opens one render endpoint in shared, event-driven mode for 48 kHz 16-bit mono PCM. It exposes
 * the buffer and period sizes, a wait handle signalled when space frees up, the queued padding,
 * and Render, which lends the endpoint buffer to a fill callback. The instance owns the MMDevice
 * it is given and disposes it, along with the client and event, on Dispose or when construction
 * fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// A WASAPI endpoint the microphone path feeds through.
/// </summary>
internal sealed class WasapiFeedClient : IFeedClient, IDisposable
{
    private const int BytesPerFrame = 2;            // 16-bit mono.
    private const long HundredNanosecondsPerSecond = 10_000_000;

    private readonly MMDevice _device;
    private readonly AudioClient _client;
    private readonly AudioRenderClient _render;
    /// <summary>
    /// Its raw handle is given to the audio client, which is why Dispose releases the client before
    /// this event.
    /// </summary>
    private readonly EventWaitHandle _ready = new(initialState: false, EventResetMode.AutoReset);

    private int _disposed;

    public WasapiFeedClient(MMDevice device, FeedClientOptions options)
    {
        _device = device;

        AudioClient? client = null;
        try
        {
            client = device.CreateAudioClient();

            var format = new WaveFormat(48000, 16, 1);

            // Without a requested duration, the device's default period is used.
            var defaultPeriod = client.DefaultDevicePeriod;
            // A positive BufferMilliseconds becomes hundred-nanosecond units, so 20 gives 200,000;
            // zero or less uses the default period.
            var bufferDuration = options.BufferMilliseconds <= 0
                ? defaultPeriod
                : options.BufferMilliseconds * 10_000L;     // Milliseconds to hundred-nanoseconds.

            client.Initialize(
                AudioClientShareMode.Shared,
                AudioClientStreamFlags.AutoConvertPcm
                    | AudioClientStreamFlags.SrcDefaultQuality
                    | AudioClientStreamFlags.EventCallback,
                bufferDuration,
                0,                                          // 0 for shared mode.
                format,
                Guid.Empty);

            // Initialized in event-driven mode, so the render client's buffer is refilled only when
            // the endpoint asks for more.
            client.SetEventHandle(_ready.SafeWaitHandle.DangerousGetHandle());

            _render = client.AudioRenderClient;

            BufferFrames = client.BufferSize;
            // The default period in frames at 48 kHz: 100,000 units (10 ms) gives 100,000 × 48000
            // / 10,000,000 = 480.
            PeriodFrames = (int)(defaultPeriod * format.SampleRate / HundredNanosecondsPerSecond);
            _client = client;
        }
        catch
        {
            // The device handed in is disposed on failure too, so the caller must not dispose it
            // again.
            client?.Dispose();
            _ready.Dispose();
            device.Dispose();

            throw;
        }
    }

    /// <summary>The endpoint buffer's size, in frames.</summary>
    public int BufferFrames { get; }

    /// <summary>How many frames the endpoint asks to be refilled with at a time.</summary>
    public int PeriodFrames { get; }

    /// <summary>Event-driven: signalled when more of the buffer can be given.</summary>
    public WaitHandle BufferReady => _ready;

    /// <summary>
    /// Frames still queued in the endpoint buffer; the space Render may fill is BufferFrames minus
    /// this.
    /// </summary>
    public int GetPaddingFrames() => _client.CurrentPadding;

    public void Render(int frames, FeedFill fill)
    {
        ArgumentNullException.ThrowIfNull(fill);

        var lease = _render.GetBufferLease(frames, BytesPerFrame);

        var written = 0;
        try
        {
            fill(MemoryMarshal.Cast<byte, short>(lease.Buffer));
            // Set only after fill returns, so an exception releases the lease with zero frames.
            written = frames;
        }
        finally
        {
            // 0 flags: the buffer holds data, so nothing downstream is told it is silence.
            lease.Release(written, AudioClientBufferFlags.None);
        }
    }

    public void Start() => _client.Start();

    public void Stop() => _client.Stop();

    public void Reset() => _client.Reset();

    public void Dispose()
    {
        // Only the first call disposes; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            _render.Dispose();
            _client.Dispose();
        }
        finally
        {
            // Reached even if releasing the render or audio client throws.
            _device.Dispose();
            _ready.Dispose();
        }
    }
}
