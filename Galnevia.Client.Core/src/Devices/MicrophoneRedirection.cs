/*
 * Offers a 48 kHz mono or stereo microphone to the host as Opus, then carries its sound to the
 * session. The capture sink runs on the microphone's thread: it adapts the channel count, writes
 * into a frame cutter and signals a semaphore. One encoder thread waits on that semaphore, reads
 * whole frames, encodes them, stamps them with the session clock and sends them as media. Flowing
 * and Epoch from the base class decide whether frames go out, and a changed epoch clears the
 * cutter and pauses the sender. Release disposes the encoder only after the thread has ended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Audio;
using Galnevia.Audio.Capture;
using Galnevia.Audio.Codec;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   The host record and the encoding thread of a microphone redirection. The capture
///   sink cuts the sound into frames, which are encoded and sent off the device's thread;
///   what arrives while the device is not flowing is discarded.
/// </summary>
internal sealed class MicrophoneRedirection : RedirectedDevice
{
    private const int MinBitrateBps = 6000;
    private const int MaxBitrateBps = 128000;
    /// <summary>
    /// This is passed to the frame cutter as the number of frames it holds for the encoder thread.
    /// </summary>
    private const int QueuedFrames = 16;

    /// <summary>
    /// This is how long Release waits for the encoder thread before going on without disposing the
    /// encoder.
    /// </summary>
    private static readonly TimeSpan WorkerStopTimeout = TimeSpan.FromMilliseconds(750);

    private readonly IMicrophoneDevice _microphone;
    private readonly IDeviceSession _session;
    private readonly DeviceCounters _counters;
    private readonly PcmFormat _format;
    private AudioStreamProfile? _profile;
    private PcmFrameCutter? _cutter;
    private AudioSender? _sender;
    private IAudioEncoder? _encoder;
    private CaptureSink? _sink;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// This flag is 1 while a release of _data is pending, so many writes between two waits add
    /// only one count to the semaphore.
    /// </summary>
    private int _signalled;
    /// <summary>
    /// This is the epoch the encoder thread last acted on. After Run sets it, only that thread
    /// reads and writes it.
    /// </summary>
    private int _seenEpoch;
    private readonly SemaphoreSlim _data = new(0);
    /// <summary>
    /// The task stays completed until Run starts the thread, so a Release before any Run waits for
    /// nothing.
    /// </summary>
    private Task _worker = Task.CompletedTask;

    public MicrophoneRedirection(byte redirectId, IMicrophoneDevice microphone, IDeviceSession session, DeviceCounters counters)
        : base(redirectId, DeviceKind.Microphone, microphone)
    {
        _microphone = microphone;
        _session = session;
        _counters = counters;
        try
        {
            _format = microphone.Format;
            // Only 48000 Hz in one or two channels passes. A 44100 Hz or four-channel microphone
            // ends in BuildError instead of an exception leaving the constructor.
            if (_format.SampleRate != 48000 || _format.Channels is < 1 or > 2)
            {
                throw new ArgumentException(
                    $"the session sends 48 kHz sound in one or two channels, and the microphone delivers {_format.SampleRate} Hz in {_format.Channels}");
            }

            byte[] parameters = new AudioOfferParameters(
                (uint)_format.SampleRate,
                (byte)_format.Channels,
                AudioCodecMask.Opus).ToArray();
            Offer = new(redirectId,
                DeviceKind.Microphone,
                DeviceOfferFlags.None,
                Name,
                parameters);
        }
        catch (Exception failure)
        {
            // A failure while reading the format or building the offer leaves Offer unassigned and
            // records the reason instead.
            BuildError = "the microphone cannot be offered: " + DeviceText.Clean(failure.Message);
        }
    }

    /// <summary>
    /// Takes the host's answer: Opus at the microphone's own rate and channel count in 20 ms
    /// frames. The bitrate is kept within 6 to 128 kbit/s; zero leaves the voice preset's.
    /// </summary>
    public override bool TryConfigure(ReadOnlySpan<byte> block, out string error)
    {
        if (!AudioAnswerParameters.TryRead(block, out var answer))
        {
            error = "the configuration cannot be read";
            return false;
        }

        if (answer.Codec != AudioCodec.Opus || answer.SampleRateHz != (uint)_format.SampleRate
            || answer.Channels != _format.Channels
            || answer.FrameMicros != AudioStreamProfile.FrameMilliseconds * 1000)
        {
            error = "the codec or the format is not the one offered";
            return false;
        }

        error = string.Empty;
        _profile = AudioStreamProfile.Voice with
        {
            Format = _format,
            BitrateBps = answer.BitrateBps == 0
                ? AudioStreamProfile.Voice.BitrateBps
                : (int)Math.Clamp(answer.BitrateBps, MinBitrateBps, MaxBitrateBps),
        };
        return true;
    }

    public override void Run()
    {
        // Run needs the stream profile. Without it nothing is built and the microphone is not
        // started.
        AudioStreamProfile profile = _profile
            ?? throw new InvalidOperationException("The microphone was started before the host configured it.");

        // The pipeline is built only once. A later Run after Halt reuses the same sink, cutter,
        // encoder and thread, and only restarts the microphone.
        if (_sink is null)
        {
            _cutter = new PcmFrameCutter(profile, QueuedFrames);
            _encoder = OpusCodec.CreateEncoder(profile);
            _sender = new AudioSender(_encoder, 0u);
            _sink = new CaptureSink(this, _cutter, _format);
            _stop = new CancellationTokenSource();
            // Recording the epoch now keeps the thread's first pass from treating the current
            // epoch as a change and clearing sound that has just arrived.
            _seenEpoch = Epoch;

            // The thread gets its objects as arguments rather than reading the fields from another
            // thread.
            CancellationToken token = _stop.Token;
            PcmFrameCutter cutter = _cutter;
            AudioSender sender = _sender;
            _worker = OwnThread.Start($"Galnevia microphone {RedirectId} encoder",
                () => EncodeLoop(profile, cutter, sender, token));
        }

        _microphone.Start(_sink);
    }

    /// <summary>
    /// Halt only stops capture. The thread and encoder stay ready for the next Run.
    /// </summary>
    public override void Halt() => _microphone.Stop();

    public override void Release()
    {
        // Cancelling makes the thread's wait on the semaphore throw, and the signal also wakes it,
        // so the loop leaves at its next wait.
        _stop?.Cancel();
        Signal();

        // The encoder is let go only once the thread that uses it has ended.
        if (_worker.Wait(WorkerStopTimeout))
        {
            (_encoder as IDisposable)?.Dispose();
        }

        // The device is disposed either way, even when the thread did not end in time and the
        // encoder was kept.
        DisposeDevice();
    }

    /// <summary>
    /// This wakes the encoder thread so it runs SendQueuedFrames at once. That pass clears the
    /// cutter and pauses the sender if the device no longer flows.
    /// </summary>
    protected override void OnGateClosed() => Signal();

    private void Signal()
    {
        // Only the call that turns the flag from 0 to 1 releases the semaphore. The thread resets
        // the flag after each wait, so a later write releases again.
        if (Interlocked.Exchange(ref _signalled, 1) == 0)
        {
            _data.Release();
        }
    }

    private void EncodeLoop(AudioStreamProfile profile, PcmFrameCutter cutter, AudioSender sender, CancellationToken token)
    {
        // The buffers are allocated once per thread and reused for every frame. The message buffer
        // is 15 bytes longer than the payload buffer, because the header is written into it along
        // with the payload.
        short[] frame = new short[profile.FrameSamples];
        byte[] payload = new byte[1100];
        byte[] message = new byte[1115];
        try
        {
            // The loop ends when an encode fails, after which this thread sends no more sound, or
            // when cancellation makes the wait throw.
            do
            {
                _data.Wait(token);
                // The flag is cleared before frames are read, so sound written during this pass
                // signals again rather than waiting unnoticed.
                Volatile.Write(ref _signalled, 0);
            }
            while (SendQueuedFrames(cutter, sender, frame, payload, message));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private bool SendQueuedFrames(PcmFrameCutter cutter, AudioSender sender, short[] frame, byte[] payload, byte[] message)
    {
        // The epoch is read once per pass. A change since the last pass drops the buffered sound
        // and pauses the sender.
        int epoch = Epoch;
        if (epoch != _seenEpoch)
        {
            _seenEpoch = epoch;
            cutter.Clear();
            sender.Pause();
        }

        // While the device is not flowing, buffered sound is dropped and true keeps the thread
        // waiting rather than ending it.
        if (!Flowing)
        {
            cutter.Clear();
            sender.Pause();
            return true;
        }

        while (cutter.TryReadFrame(frame, out bool discontinuity))
        {
            // Flow and epoch are checked again for each frame because they can change while frames
            // are read. Frames read after a change are counted as discarded, not sent.
            if (!Flowing || Epoch != epoch)
            {
                sender.Pause();
                Interlocked.Increment(ref _counters.AudioFramesDiscarded);
                continue;
            }

            SentPacket packet;
            try
            {
                packet = sender.Encode(frame, payload, discontinuity);
            }
            catch (Exception failure)
            {
                // The failure is reported once, and returning false ends the encoder thread.
                ReportFailure(
                    "the sound of the microphone cannot be coded: " + DeviceText.Clean(failure.Message),
                    DeviceText.SoundNotCodedForHost,
                    "encode",
                    failure);
                return false;
            }

            AudioPacketFlags flags = packet.Discontinuity ? AudioPacketFlags.Discontinuity : AudioPacketFlags.None;
            // The timestamp is the session clock clamped at zero, so a negative reading is sent as
            // 0 rather than as a huge unsigned value.
            AudioPacketHeader header = new(RedirectId, flags, packet.Sequence, (ulong)Math.Max(0L, _session.NowMicros()));
            // The header and the encoded payload are written into the message buffer, and length
            // is how much of it to send.
            int length = header.Write(payload.AsSpan(0, packet.Length), message);

            // Flow and epoch are checked a third time just before sending. A frame dropped here,
            // or one the session refuses, is counted as discarded and pauses the sender.
            if (Flowing && Epoch == epoch && _session.SendMedia(message.AsSpan(0, length)))
            {
                Interlocked.Increment(ref _counters.AudioPacketsSent);
            }
            else
            {
                sender.Pause();
                Interlocked.Increment(ref _counters.AudioFramesDiscarded);
            }
        }

        // True keeps the encoder thread waiting for the next signal.
        return true;
    }

    /// <summary>
    ///   Takes the microphone's sound while the device is flowing, turning it into the
    ///   channel count of the stream where the two differ.
    /// </summary>
    private sealed class CaptureSink : IPcmSink
    {
        /// <summary>
        /// This is the number of frames converted per chunk. The buffer holds twice as many
        /// samples, enough for stereo output.
        /// </summary>
        private const int ConvertedFrames = 960;

        private readonly MicrophoneRedirection _owner;
        private readonly PcmFrameCutter _cutter;
        private readonly PcmFormat _deviceFormat;
        private short[]? _converted;

        public CaptureSink(MicrophoneRedirection owner, PcmFrameCutter cutter, PcmFormat deviceFormat)
        {
            _owner = owner;
            _cutter = cutter;
            _deviceFormat = deviceFormat;
        }

        public PcmFormat Format => _deviceFormat;

        public void Write(ReadOnlySpan<short> samples)
        {
            // Sound that arrives while the device is not flowing is dropped before it reaches the
            // cutter, and no signal is raised.
            if (!_owner.Flowing)
            {
                return;
            }

            try
            {
                // When the channel counts are equal, the samples pass straight through. Otherwise
                // mono and stereo are converted.
                if (_deviceFormat.Channels == _cutter.Format.Channels)
                {
                    _cutter.Write(samples);
                }
                else
                {
                    WriteConverted(samples);
                }
            }
            catch (ArgumentException)
            {
                // A write that the cutter or the conversion rejects is dropped whole, without
                // signalling the encoder thread.
                return;
            }

            _owner.Signal();
        }

        private void WriteConverted(ReadOnlySpan<short> samples)
        {
            int deviceChannels = _deviceFormat.Channels;
            int streamChannels = _cutter.Format.Channels;
            // A write must hold whole frames, so 5 samples from a stereo microphone are refused.
            if (samples.Length % deviceChannels != 0)
            {
                throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));
            }

            short[] converted = _converted ??= new short[ConvertedFrames * 2];
            while (!samples.IsEmpty)
            {
                // Conversion goes in chunks of at most 960 frames so the fixed buffer is never
                // exceeded. For example, 2000 stereo samples are 1000 frames, handled as 960 and
                // then 40.
                int frames = Math.Min(ConvertedFrames, samples.Length / deviceChannels);
                Span<short> target = converted.AsSpan(0, frames * streamChannels);
                if (deviceChannels > streamChannels)
                {
                    for (int i = 0; i < frames; i++)
                    {
                        // The two samples are added as ints, so the sum cannot overflow, and the
                        // shift rounds down: 100 and 301 give 200, and -1 and 0 give -1.
                        target[i] = (short)((samples[2 * i] + samples[2 * i + 1]) >> 1);
                    }
                }
                else
                {
                    for (int i = 0; i < frames; i++)
                    {
                        // Each mono sample is copied to both channels.
                        target[2 * i] = samples[i];
                        target[2 * i + 1] = samples[i];
                    }
                }

                _cutter.Write(target);
                samples = samples.Slice(frames * deviceChannels);
            }
        }
    }
}
