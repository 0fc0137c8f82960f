/*
 * Exercises the Windows microphone and speaker against an in-memory engine whose endpoints and
 * streams the tests control, and feeds the capture converter directly. A test starts a device and
 * takes the stream it opened from Engine.Opened or NextOpen. It then plays the sound system's part
 * by calling that stream's receiver or source. Finally it checks what reached the sink, the render
 * buffer or the Failed event. ManualTime replaces the clock where the device judges how soon after
 * opening a stream stopped.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Galnevia.Audio;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Audio.Conversion;
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Tests.ClientDevices;

/// <summary>The microphone and the speaker over a made-up sound system, and the capture converter.</summary>
public sealed class AudioTests
{
    /// <summary>
    /// The device format most tests announce through OnOpened: 48 kHz, two float channels.
    /// </summary>
    private static readonly EndpointFormat StereoFloat48 = new(48000, 2, SampleEncoding.Float32);

    [Fact]
    public void The_microphone_hands_the_sink_48_kHz_mono_and_nothing_after_it_stops()
    {
        var engine = new Engine { Capture = [new("mic-1", "Headset", AudioEndpointKind.Capture, true)] };
        var sink = new Sink();
        using var microphone = new WindowsMicrophone(engine, null);

        microphone.Start(sink);
        var stream = Assert.Single(engine.Opened);
        Assert.Equal("mic-1", stream.EndpointId);
        stream.Receiver!.OnOpened(StereoFloat48);
        // Two stereo frames, each with 0.5 on the left and silence on the right. The expected mono
        // sample for each frame is 8192, which is their mean of 0.25 scaled by 32768.
        stream.Receiver.OnData(Frames(0.5f, 0f, 0.5f, 0f));
        microphone.Stop();
        // Data arriving after Stop must not reach the sink, which should still hold just the two
        // samples.
        stream.Receiver.OnData(Frames(0.5f, 0f));

        Assert.Equal(CaptureConverter.OutputFormat, microphone.Format);
        Assert.Equal([8192, 8192], sink.Samples);
        Assert.True(stream.Disposed);
    }

    [Fact]
    public void A_44_1_kHz_microphone_is_resampled_to_48_kHz_without_changing_its_level()
    {
        var converter = new CaptureConverter(new EndpointFormat(44100, 1, SampleEncoding.Pcm16));
        var sink = new Sink();
        // One second of 16-bit mono at 44.1 kHz: 44100 samples of two bytes each, every one set to
        // 16384, which is half of full scale.
        var second = new byte[44100 * 2];
        MemoryMarshal.Cast<byte, short>(second.AsSpan()).Fill(16384);

        // Slices of odd sizes, as a device hands them over.
        for (var at = 0; at < second.Length; at += 882 * 2)
            converter.Convert(second.AsSpan(at, Math.Min(882 * 2, second.Length - at)), sink);

        // The filter holds back a few dozen frames of history; what comes out keeps the input's level.
        Assert.InRange(sink.Samples.Count, 47_900, 48_000);
        // The first hundred samples are skipped so that filter start-up does not count. The range
        // allows about half a percent either side of 16384.
        Assert.All(sink.Samples.Skip(100).Take(47_000), sample => Assert.InRange(sample, 16_300, 16_470));
    }

    [Theory]
    [InlineData(false, null, "There is no microphone on this PC.")]
    [InlineData(true, "\"Microphone access\" is switched off for this PC in Settings > Privacy & security > Microphone.",
        "Windows does not let programs use the microphone: \"Microphone access\" is switched off for this PC in Settings > Privacy & security > Microphone.")]
    public void A_microphone_that_cannot_be_opened_says_why_once(bool present, string? block, string expected)
    {
        // Block is the engine's text for why Windows withholds the microphone. The first row has
        // no microphone at all; the second has one, but it is blocked. In both cases the device
        // must report one failure and open no stream.
        var engine = new Engine { Block = block };
        if (present)
            engine.Capture = [new("mic-1", "Headset", AudioEndpointKind.Capture, true)];
        var failures = new List<string>();
        using var microphone = new WindowsMicrophone(engine, null);
        microphone.Failed += failures.Add;

        microphone.Start(new Sink());

        Assert.Equal([expected], failures);
        Assert.Empty(engine.Opened);
    }

    [Fact]
    public async Task An_unplugged_microphone_is_reopened_on_the_new_default_but_one_that_stops_at_once_is_given_up()
    {
        var time = new ManualTime();
        var engine = new Engine { Capture = [new("mic-1", "Headset", AudioEndpointKind.Capture, true)] };
        // Failed may be raised off the test's thread, so a blocking collection lets the test wait
        // for the failure.
        var failures = new BlockingCollection<string>();
        // The clock is passed in so that how long a stream lasted is measured on this ManualTime,
        // not in real time.
        using var microphone = new WindowsMicrophone(engine, null, time);
        microphone.Failed += failures.Add;
        microphone.Start(new Sink());
        // Opening may happen after Start returns, so the test waits for it.
        var first = await engine.NextOpen();

        // Long after opening, the headset goes and the webcam's microphone becomes the default.
        time.Advance(TimeSpan.FromSeconds(10));
        // The endpoint list is swapped before the stop is signalled, so the reopen finds mic-2 as
        // the default.
        engine.Capture = [new("mic-2", "Webcam", AudioEndpointKind.Capture, true)];
        first.Receiver!.OnStopped(new AudioEngineException(AudioFailureKind.Unplugged, "gone"));
        var reopened = await engine.NextOpen();
        Assert.Equal("mic-2", reopened.EndpointId);
        Assert.True(first.Disposed);

        // The new one stops again within a second while Windows still lists it: refused for real.
        reopened.Receiver!.OnStopped(new AudioEngineException(AudioFailureKind.Unplugged, "gone"));
        Assert.True(failures.TryTake(out var failure, TimeSpan.FromSeconds(5)));
        Assert.Equal("The microphone \"Webcam\" stopped working: it was unplugged, switched off or reconfigured.", failure);
        // Two opens in total show that no third attempt followed.
        Assert.Equal(2, engine.Opened.Count);
    }

    [Fact]
    public void The_speaker_fills_the_front_pair_of_a_surround_output_and_leaves_the_rest_silent()
    {
        var engine = new Engine { Playback = [new("out-1", "Speakers", AudioEndpointKind.Playback, true)] };
        using var speaker = new WindowsSpeaker(engine, "out-1");
        // The tone is 8192 left and -8192 right in 16-bit, which should become floats of about
        // 0.25 and -0.25.
        speaker.Start(new PcmFormat(48000, 2), new Tone(8192, -8192));

        var stream = Assert.Single(engine.Opened);
        // The output announces 44.1 kHz with six float channels, so the speaker has to resample
        // and also place stereo into a wider layout.
        stream.Source!.OnOpened(new EndpointFormat(44100, 6, SampleEncoding.Float32, 0x3F));
        // 441 frames of six four-byte floats, which is 10 ms at 44.1 kHz, plus three trailing
        // bytes, too few for another frame. The 0xAB fill exposes any byte the speaker leaves
        // untouched.
        var buffer = new byte[441 * 6 * 4 + 3];
        buffer.AsSpan().Fill(0xAB);
        stream.Source.OnFill(buffer);

        var samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, 441 * 6 * 4));
        // The last of the 441 frames: its first two channels should carry the tone and the other
        // four should be silent.
        var last = samples.Slice(440 * 6, 6).ToArray();
        Assert.InRange(last[0], 0.24f, 0.26f);
        Assert.InRange(last[1], -0.26f, -0.24f);
        Assert.Equal([0f, 0f, 0f, 0f], last[2..]);
        // The partial frame at the end is zeroed too.
        Assert.Equal([0, 0, 0], buffer[^3..]);
        Assert.Equal("Speakers", speaker.DisplayName);
    }

    [Fact]
    public void The_sound_devices_of_a_PC_without_Windows_audio_are_an_empty_list()
    {
        // On a machine without Windows audio the catalog must give an empty list rather than
        // throw.
        Assert.Empty(AudioEndpointCatalog.List(AudioEndpointKind.Capture));
    }

    /// <summary>
    /// Reinterprets the floats as raw bytes, the form a capture receiver is handed.
    /// </summary>
    private static byte[] Frames(params float[] samples) => MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();

    /// <summary>A sound system made up for the runs: its endpoints are set by the test, its streams are driven by it.</summary>
    private sealed class Engine : IAudioEngine
    {
        /// <summary>
        /// Released once for each stream opened. NextOpen takes one release and then returns the
        /// latest stream, not necessarily the one that release belonged to.
        /// </summary>
        private readonly SemaphoreSlim _opened = new(0);

        /// <summary>
        /// Volatile because a test swaps the list while the device may be reading it on another
        /// thread.
        /// </summary>
        public volatile IReadOnlyList<AudioEndpoint> Capture = [];
        public IReadOnlyList<AudioEndpoint> Playback { get; init; } = [];
        public string? Block { get; init; }
        public List<Stream> Opened { get; } = [];

        public IReadOnlyList<AudioEndpoint> GetEndpoints(AudioEndpointKind kind) =>
            kind == AudioEndpointKind.Capture ? Capture : Playback;

        public AudioEndpoint? FindEndpoint(string id) =>
            Capture.Concat(Playback).FirstOrDefault(endpoint => endpoint.Id == id);

        public AudioEndpoint? GetDefaultEndpoint(AudioEndpointKind kind) =>
            GetEndpoints(kind).FirstOrDefault(endpoint => endpoint.IsDefault);

        /// <summary>
        /// The callback is never called, so the device learns that an endpoint is gone only through
        /// a stream's OnStopped. The returned Stream is just something to dispose.
        /// </summary>
        public IDisposable WatchDefault(AudioEndpointKind kind, Action changed) => new Stream();

        public string? GetMicrophoneBlock() => Block;

        public IAudioStream OpenCapture(string? endpointId, bool loopback, ICaptureReceiver receiver) =>
            Open(new Stream { EndpointId = endpointId, Receiver = receiver });

        public IAudioStream OpenRender(string? endpointId, IRenderSource source) =>
            Open(new Stream { EndpointId = endpointId, Source = source });

        public async Task<Stream> NextOpen()
        {
            Assert.True(await _opened.WaitAsync(TimeSpan.FromSeconds(5)));
            // Streams may be opened off the test's thread, so the list is read and written under
            // its own lock.
            lock (Opened)
                return Opened[^1];
        }

        private Stream Open(Stream stream)
        {
            lock (Opened)
                Opened.Add(stream);
            // Released after the add, so a waiter woken by it finds the stream already in the
            // list.
            _opened.Release();
            return stream;
        }
    }

    /// <summary>
    /// Records which endpoint was asked for and which receiver or source the device supplied, so a
    /// test can drive the stream. Disposing it only sets a flag.
    /// </summary>
    private sealed class Stream : IAudioStream
    {
        public string? EndpointId { get; init; }
        public ICaptureReceiver? Receiver { get; init; }
        public IRenderSource? Source { get; init; }
        public bool Disposed { get; private set; }
        public string FormatText => "";
        public void Dispose() => Disposed = true;
    }

    private sealed class Sink : IPcmSink
    {
        public List<short> Samples { get; } = [];
        public PcmFormat Format => CaptureConverter.OutputFormat;
        /// <summary>
        /// Keeps every sample written, in order.
        /// </summary>
        public void Write(ReadOnlySpan<short> samples) => Samples.AddRange(samples.ToArray());
    }

    /// <summary>A stereo source whose left and right hold one value each.</summary>
    private sealed class Tone(short left, short right) : IPcmSource
    {
        public PcmFormat Format => new(48000, 2);

        public void Read(Span<short> samples)
        {
            // Fills interleaved stereo, left at even indexes and right at odd ones. The span is
            // expected to hold whole stereo frames.
            for (var i = 0; i < samples.Length; i += 2)
                (samples[i], samples[i + 1]) = (left, right);
        }
    }
}
