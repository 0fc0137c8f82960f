/*
 * Decides whether a playback endpoint really sounds. Listen opens a loopback on the endpoint,
 * feeds its packets into a Heard collector and marks where the tone was asked for. It then plays
 * the tone through IPlaybackDevices and waits until Heard has enough or the tone plus the patience
 * has passed. Heard converts each packet, stores it in a fixed buffer and notes the first non-zero
 * sample as the onset. Analyse measures one window after the settling time. If that fails and
 * sound was already present before the tone, it compares the tone band before and during the tone
 * instead.
 */
using Galnevia.Audio;
using Galnevia.Audio.Testing;

namespace Galnevia.Host.Platform.Audio;

/// <summary>What <see cref="ToneCheck.Listen"/> found.</summary>
public readonly record struct ToneCheckResult(
    bool Heard,
    double FrequencyHz,
    double ToneLevelDbfs,
    double ToneFraction,
    double RmsDbfs,
    int Frames,
    string Detail);

/// <summary>
/// Plays a tone over an endpoint and listens in on that same endpoint at the same time,
/// and decides whether that is what it heard.
/// </summary>
/// <remarks>
/// The tone is played through <see cref="IPlaybackDevices"/>. <see cref="Listen"/> waits
/// for the duration of the tone plus the patience, and its settling time and its analysed
/// window are measured from the first sound that came in, not from the start of the capture.
/// </remarks>
public sealed class ToneCheck : IToneCheck
{
    /// <summary>
    /// Caps the stored capture at four seconds of converted sound; a full buffer also counts as
    /// enough, so Wait returns early.
    /// </summary>
    private const int MaxSeconds = 4;

    private readonly IPlaybackDevices _devices;
    private readonly ToneCheckOptions _options;

    public ToneCheck(IPlaybackDevices devices, ToneCheckOptions? options = null)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _options = options ?? new ToneCheckOptions();
        // The bound keeps FrequencyHz * 2, the top of the band Analyse searches, below half the
        // output sample rate; at a sample rate of 48000 the tone must stay under 12000 Hz.
        if (_options.FrequencyHz <= 0 || _options.FrequencyHz >= SoundConverter.OutputFormat.SampleRate / 4d)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The frequency of the tone has to be above 0 and below a quarter of the sample rate.");
        }
        // A negative settling time would start the analysed window before the first sound.
        if (_options.Window < TimeSpan.FromMilliseconds(20) || _options.Settle < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The window is at least 20 ms and the settling time is not negative.");
        }
    }

    public ToneCheckResult Listen(string endpointId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        cancellationToken.ThrowIfCancellationRequested();

        Heard heard;
        // Disposing the stream stops the capture; Heard keeps its samples, so Analyse runs after
        // both the tone and the stream are closed.
        using (var stream = _devices.OpenLoopback(endpointId))
        {
            heard = new Heard(stream.Format, _options);
            // Capture is running before the tone is played, so the start of the tone cannot be
            // missed.
            stream.Start(heard.OnPacket, heard.OnStopped);

            // Everything captured before this point came in before the tone was asked for.
            heard.ToneStarts();
            using (_devices.PlayTone(endpointId, _options.FrequencyHz, _options.LevelDbfs, _options.ToneDuration))
            {
                // Past the end of the tone the capture is only given the patience to
                // deliver what is still on its way.
                heard.Wait(_options.ToneDuration + _options.Patience, cancellationToken);
            }
        }
        // Wait's result is not checked: a timeout just means Analyse judges what arrived, and
        // cancellation throws out of Wait before this point.
        return heard.Analyse();
    }

    /// <summary>The sound that came in, and the judgement over it.</summary>
    /// <remarks>
    /// The analysed window starts once the settling time after the first sound has gone by.
    /// When other sound came in before the tone was asked for, the decision also waits for
    /// the endpoint's latency on top of the settling time and the window, counted from the
    /// moment the tone was asked for.
    /// </remarks>
    private sealed class Heard
    {
        private readonly ToneCheckOptions _options;
        private readonly SoundConverter _converter;
        /// <summary>
        /// Bytes per captured frame, used to count whole frames in each packet.
        /// </summary>
        private readonly int _blockAlign;
        /// <summary>
        /// These counts are in converted samples, not frames; Analyse halves them, treating the
        /// buffer as two interleaved channels.
        /// </summary>
        private readonly int _settleSamples;
        private readonly int _windowSamples;
        private readonly int _latencySamples;
        private readonly int _capacity;
        /// <summary>
        /// Converted sound in arrival order; index _count is the next free slot.
        /// </summary>
        private readonly short[] _samples;
        /// <summary>
        /// Reused for every packet that fits, so ordinary packets allocate nothing.
        /// </summary>
        private readonly short[] _scratch;

        /// <summary>
        /// OnPacket and OnStopped are called by the stream, ToneStarts and Analyse by Listen; this
        /// lock keeps them from interleaving.
        /// </summary>
        private readonly object _gate = new();
        private int _count;
        /// <summary>
        /// -1 until ToneStarts; then the sample count at the moment the tone was asked for.
        /// </summary>
        private int _toneStart = -1;
        /// <summary>
        /// Set once enough has been collected or the capture stopped; Wait returns on it.
        /// </summary>
        private readonly ManualResetEventSlim _enough = new();
        private bool _stopped;
        private Exception? _stopReason;
        /// <summary>
        /// Sample index of the first non-zero sample, rounded to a frame start; -1 while only zeros
        /// have come.
        /// </summary>
        private int _onset = -1;

        public Heard(SoundFormat format, ToneCheckOptions options)
        {
            _options = options;
            _converter = new SoundConverter(format);
            _blockAlign = format.BlockAlign;

            var out48 = SoundConverter.OutputFormat;
            _settleSamples = out48.Samples((int)options.Settle.TotalMilliseconds);
            _windowSamples = out48.Samples((int)options.Window.TotalMilliseconds);
            _latencySamples = out48.Samples((int)options.Latency.TotalMilliseconds);
            // With MaxSeconds at 4, room for 4000 ms of converted sound.
            _capacity = out48.Samples(MaxSeconds * 1000);
            _samples = new short[_capacity];

            // Room for a fifth of a second of the capture at once, converted. Larger
            // packets get an array of their own.
            _scratch = new short[_converter.MaxOutputSamples(format.SampleRate / 5)];
        }

        /// <summary>
        /// Marks where the tone is being played from here, so that only sound that came in
        /// before it counts as something else.
        /// </summary>
        public void ToneStarts()
        {
            lock (_gate) _toneStart = _count;
        }

        /// <summary>
        /// Whether sound was heard before the tone was asked for.
        /// </summary>
        private bool OtherSoundFirst => _toneStart >= 0 && _onset >= 0 && _onset < _toneStart;

        public void OnPacket(ReadOnlySpan<byte> data, bool silent, bool discontinuity)
        {
            lock (_gate)
            {
                // After the decision or a stop the buffer is frozen, so later packets cannot shift
                // what Analyse sees.
                if (_enough.IsSet || _stopped)
                {
                    return;
                }
                if (discontinuity)
                {
                    // The capture reported a gap, so the converter starts afresh with this packet
                    // rather than continuing from the previous one.
                    _converter.Reset();
                }

                // A packet whose length is not a multiple of the block align loses its last
                // partial frame.
                var frames = data.Length / _blockAlign;
                if (frames == 0)
                {
                    return;
                }

                var needed = _converter.MaxOutputSamples(frames);
                var wave = needed <= _scratch.Length
                    ? _scratch.AsSpan(0, needed)
                    : new short[needed];

                // A packet flagged as silent is taken as silence, whatever its bytes hold.
                int written = silent
                    ? _converter.ConvertSilence(frames, wave)
                    : _converter.Convert(data, wave);
                // Once the buffer is full, the rest of the packet is dropped; taken can be 0.
                int taken = Math.Min(written, _capacity - _count);
                wave[..taken].CopyTo(_samples.AsSpan(_count));

                if (_onset < 0)
                {
                    // Only the stored part is searched, so the onset never points past _count.
                    int at = wave[..taken].IndexOfAnyExcept<short>(0);
                    // Clearing the low bit rounds down to an even index: a first sound at index 5,
                    // the right channel of the third frame, gives an onset of _count + 4.
                    if (at >= 0)
                    {
                        // Rounded down to the start of its frame.
                        _onset = _count + (at & ~1);
                    }
                }

                _count += taken;

                // Once there is enough after the onset, or the capture is out of room.
                int decisionAt = OtherSoundFirst
                    ? _toneStart + _latencySamples + _settleSamples + _windowSamples
                    : -1;
                // Without other sound first, decisionAt is -1 and only the onset test counts.
                // Example: with settle 4800 and window 9600 samples and the onset at 1000, enough
                // is reached at _count 15400; with other sound first, the tone asked for at 20000
                // and latency 2400, not before 36800.
                if ((_onset >= 0
                        && _count - _onset >= _settleSamples + _windowSamples
                        && _count >= decisionAt)
                    || _count >= _capacity)
                {
                    _enough.Set();
                }
            }
        }

        public void OnStopped(Exception? reason)
        {
            lock (_gate)
            {
                _stopped = true;
                // A null reason is replaced, so Analyse always has an inner exception to pass on.
                _stopReason = reason ?? new InvalidOperationException("The capture ended.");
            }
            // Set outside the lock, since waking Wait needs nothing the lock guards.
            _enough.Set();
        }

        public void Wait(TimeSpan timeout, CancellationToken cancellationToken)
            => _enough.Wait(timeout, cancellationToken);

        public ToneCheckResult Analyse()
        {
            lock (_gate)
            {
                // A capture that ended on its own fails the whole check, even if enough sound came
                // in before it ended.
                if (_stopped)
                {
                    throw new InvalidOperationException("The capture ended during the check.", _stopReason);
                }

                // Two samples per frame.
                int frames = _count / 2;
                if (_onset < 0)
                {
                    // -120 is used as the level when nothing was measured.
                    return new ToneCheckResult(false, 0, -120, 0, -120, frames,
                        frames == 0 ? "The capture delivered nothing" : $"The capture delivered {frames} frames, all of them silence");
                }

                // What the analysis is given starts once the settling time after the onset
                // has gone by.
                var heardAt = _onset + _settleSamples;
                // If the capture ended inside the settling time, _count - heardAt is negative and
                // so is length; the Math.Max below shows that as 0.
                int length = Math.Min(_windowSamples, _count - heardAt) / 2;
                // Fewer than 256 frames after settling are too few to measure, and the result is
                // not heard.
                if (length < 256)
                {
                    return new ToneCheckResult(false, 0, -120, 0, -120, frames,
                        $"Sound came through, but ended after {Math.Max(0, length)} frames of the {_windowSamples / 2} that are analysed");
                }

                // Searches from half to twice the tone frequency, for example 500 to 2000 Hz for a
                // 1000 Hz tone, so a strong sound near the tone is still found and then rejected
                // by the frequency tolerance.
                var meter = new FrequencyMeter(
                    SoundConverter.OutputFormat.SampleRate,
                    _windowSamples / 2,
                    _options.FrequencyHz / 2,
                    _options.FrequencyHz * 2);
                var reading = meter.Measure(_samples.AsSpan(heardAt, length * 2), channels: 2);

                double error = Math.Abs(reading.FrequencyHz - _options.FrequencyHz);
                // All four must hold: sound is present, the frequency is within tolerance, enough
                // of the sound is the tone, and the tone is loud enough.
                bool heard = !reading.IsSilent
                    && error <= _options.FrequencyToleranceHz
                    && reading.ToneFraction >= _options.MinToneFraction
                    && reading.ToneLevelDbfs >= _options.MinLevelDbfs;

                string detail = reading.IsSilent
                    ? "Only silence came through"
                    : $"{reading.FrequencyHz:F1} Hz at {reading.ToneLevelDbfs:F1} dBFS, {reading.ToneFraction:P0} of the sound is that tone";

                // Without sound before the tone there is nothing to separate the tone from, so a
                // miss here is final.
                if (heard || !OtherSoundFirst)
                {
                    return new ToneCheckResult(heard, reading.FrequencyHz, reading.ToneLevelDbfs,
                        reading.ToneFraction, reading.RmsDbfs, frames, detail);
                }

                // Other sound came in before the tone did. Whether the tone got through is
                // then how strong the tone frequency is while it sounds against how strong
                // the same frequency was before, judged window by window.
                return AnalyseOverOtherSound(reading, frames);
            }
        }

        /// <summary>
        /// Measures only a band of ±BandHz around the tone, so other sound outside that band does
        /// not count.
        /// </summary>
        private ToneCheckResult AnalyseOverOtherSound(FrequencyReading whole, int frames)
        {
            int windowFrames = _windowSamples / 2;
            var meter = new FrequencyMeter(
                SoundConverter.OutputFormat.SampleRate,
                windowFrames,
                _options.FrequencyHz - _options.BandHz,
                _options.FrequencyHz + _options.BandHz);

            double before = -120;
            // At most one window, taken from just before ToneStarts, where the tone cannot be yet.
            int beforeFrames = Math.Min(windowFrames, _toneStart / 2);
            // With fewer than 256 frames before the tone there is no reference; before stays at
            // -120, so any tone at least ToneRiseDb above that passes the rise test.
            if (beforeFrames >= 256)
            {
                before = meter.Measure(
                    _samples.AsSpan(_toneStart - beforeFrames * 2, beforeFrames * 2),
                    channels: 2).ToneLevelDbfs;
            }

            FrequencyReading during = default;
            bool judged = false;
            // Windows start at the tone start plus the settling time and continue while a full
            // window still fits in the buffer; the loudest in-band window is kept.
            for (int at = _toneStart + _settleSamples; at + windowFrames * 2 <= _count; at += windowFrames)
            {
                var window = meter.Measure(_samples.AsSpan(at, windowFrames * 2), channels: 2);
                if (!judged || window.ToneLevelDbfs > during.ToneLevelDbfs)
                {
                    during = window;
                    judged = true;
                }
            }

            // No full window fitted after the tone start plus the settling time.
            if (!judged)
            {
                return new ToneCheckResult(false, whole.FrequencyHz, whole.ToneLevelDbfs,
                    whole.ToneFraction, whole.RmsDbfs, frames,
                    $"Other sound came through ({whole.FrequencyHz:F1} Hz at {whole.ToneLevelDbfs:F1} dBFS), and the capture ended before the tone could be looked for");
            }

            double error = Math.Abs(during.FrequencyHz - _options.FrequencyHz);
            // ToneFraction is not required here, since other sound shares the capture; the tone
            // must instead rise ToneRiseDb over the same band before the tone. Example: before at
            // -90 dBFS and a rise of 10 dB need at least -80 dBFS during the tone, as well as
            // MinLevelDbfs.
            bool heard = !during.IsSilent
                && error <= _options.FrequencyToleranceHz
                && during.ToneLevelDbfs >= _options.MinLevelDbfs
                && during.ToneLevelDbfs >= before + _options.ToneRiseDb;

            string over = $"{during.FrequencyHz:F1} Hz at {during.ToneLevelDbfs:F1} dBFS over other sound, {before:F1} dBFS at that frequency before the tone";
            // The strongest sound over the whole window is added only when the tone was not heard,
            // to show what came through instead.
            string againstWhole = heard ? "" : $"; the strongest sound is {whole.FrequencyHz:F1} Hz at {whole.ToneLevelDbfs:F1} dBFS";
            return new ToneCheckResult(heard, during.FrequencyHz, during.ToneLevelDbfs,
                during.ToneFraction, whole.RmsDbfs, frames, over + againstWhole);
        }
    }
}
