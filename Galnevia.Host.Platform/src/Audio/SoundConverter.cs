/*
 * Converts raw device bytes into interleaved 48 kHz stereo 16-bit samples, one chunk of at most
 * ChunkFrames frames at a time. For each chunk, Convert calls Decode with a struct reader chosen
 * by the sample kind, and Finish then reads that chunk's stereo frames from _stereo, resamples
 * them when the rates differ, limits them when the source had more than two channels, and writes
 * shorts. ConvertSilence sends zeroed chunks down the same Finish path. Both entry points check
 * output capacity against MaxOutputSamples before writing. Every call on one instance shares
 * _stereo and _resampled, and the resampler and limiter keep their state between calls until
 * Reset.
 */
using System.Buffers.Binary;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Turns the format a device delivered into the <see cref="OutputFormat"/> the
/// viewer plays: 48 kHz stereo PCM16.
///
/// A device may hand a source a mix format of its choosing, floats being common,
/// and the device rate only sometimes. Multichannel sources are downmixed here,
/// because a viewer plays stereo, and other rates are resampled to the output rate.
/// </summary>
internal sealed partial class SoundConverter
{
    /// <summary>
    /// What this writes and the viewer plays.
    /// </summary>
    public static Galnevia.Audio.PcmFormat OutputFormat { get; } = new(48_000, 2);

    /// <summary>
    /// Input frames converted per step, so the staging buffers are sized from
    /// this instead of the packet.
    /// </summary>
    internal const int ChunkFrames = 2048;

    /// <summary>
    /// Bytes per input frame, cached from the format. For example, six Float32 channels give 24, so
    /// a 100-byte packet holds 4 frames and its last 4 bytes are dropped.
    /// </summary>
    private readonly int _blockAlign;
    /// <summary>
    /// Left and right gains, indexed by input channel, as returned by ChannelDownmix.Gains for this
    /// channel count and mask.
    /// </summary>
    private readonly float[] _leftGain;
    private readonly float[] _rightGain;
    /// <summary>
    /// Indices of the input channels whose left or right gain is nonzero, in ascending order.
    /// </summary>
    private readonly int[] _active;

    // Allocated once rather than per packet: one chunk after the downmix,
    // ChunkFrames stereo frames.
    private readonly float[] _stereo = new float[ChunkFrames * OutputFormat.Channels];

    // Nothing is built for a source already in the output format: resampling to
    // a rate it is at would spend work to change nothing.
    private readonly SincResampler? _resampler;

    // The resampler writes here, and the limiter reads it. Sized once from
    // MaxOutputFrames for a whole chunk.
    private readonly float[] _resampled = Array.Empty<float>();

    /// <summary>
    /// Non-null only when the input has more than two channels.
    /// </summary>
    private readonly PeakLimiter? _limiter;

    /// <summary>
    /// Vets the input format before anything is sized from it.
    /// </summary>
    public SoundConverter(SoundFormat input)
    {
        // Must run before BlockAlign is cached, because Validate guarantees at least one channel,
        // which keeps _blockAlign positive for the division in Convert.
        input.Validate();
        Input = input;
        _blockAlign = input.BlockAlign;

        (var left, var right) = ChannelDownmix.Gains(input.Channels, input.ChannelMask);
        _leftGain = left;
        _rightGain = right;

        // Channels with no gain contribute nothing; skipping them per frame was
        // the whole inner loop.
        _active = [.. Enumerable.Range(0, input.Channels).Where(c => left[c] != 0f || right[c] != 0f)];

        // A 44,100 Hz source gets a 44,100-to-48,000 resampler, while a 48,000 Hz source leaves
        // _resampler null and _resampled empty.
        if (input.SampleRate != OutputFormat.SampleRate)
        {
            _resampler = new SincResampler(input.SampleRate, OutputFormat.SampleRate);
            // Doubled because the resampled floats are interleaved stereo, two per frame.
            _resampled = new float[2 * _resampler.MaxOutputFrames(ChunkFrames)];
        }

        // A limiter only for sources downmixed from more than two channels.
        if (input.Channels > 2)
            _limiter = new PeakLimiter(OutputFormat.SampleRate);
    }

    public SoundFormat Input { get; }

    /// <summary>
    /// The most <see cref="Convert"/> can write for a given number of input
    /// frames, so a caller can size its buffer once.
    /// </summary>
    public int MaxOutputSamples(int inputFrames)
    {
        // Without resampling, each input frame yields one stereo frame, so 2048 frames need 4096
        // shorts.
        if (_resampler == null)
            return 2 * inputFrames;

        // Rounds up. For example, 5000 frames form 3 chunks of 2048, 2048 and 904 frames.
        int chunks = (inputFrames + ChunkFrames - 1) / ChunkFrames;

        // Two frames of slack per chunk, since each chunk is resampled on its own.
        return 2 * (_resampler.MaxOutputFrames(inputFrames) + (2 * chunks));
    }

    /// <summary>
    /// Clears what was carried between packets, so a device change or a gap in
    /// the stream cannot join two unrelated signals.
    /// </summary>
    public void Reset()
    {
        // Converters built without a resampler or limiter have nothing to clear for that stage.
        _resampler?.Reset();
        _limiter?.Reset();
    }

    private interface ISampleReader
    {
        /// <summary>
        /// Static abstract members let Decode call T.Size and T.Read on the type argument without
        /// an instance.
        /// </summary>
        static abstract int Size { get; }

        static abstract float Read(ReadOnlySpan<byte> bytes);
    }

    private readonly struct FloatReader : ISampleReader
    {
        public static int Size => 4;

        public static float Read(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadSingleLittleEndian(bytes);
    }

    private readonly struct Pcm16Reader : ISampleReader
    {
        public static int Size => 2;

        /// <summary>
        /// Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
        /// </summary>
        public static float Read(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadInt16LittleEndian(bytes) * (1f / 32768f);
    }

    private readonly struct Pcm24Reader : ISampleReader
    {
        public static int Size => 3;

        public static float Read(ReadOnlySpan<byte> bytes)
        {
            // Sign-extend by moving into the top of an int, so no branch takes
            // the sign bit.
            int sample = (bytes[0] << 8) | (bytes[1] << 16) | (bytes[2] << 24);
            // An arithmetic right shift brings the value back to 24 bits while keeping the sign
            // copied from bit 31.
            return (sample >> 8) * (1f / (1 << 23));
        }
    }

    private readonly struct Pcm32Reader : ISampleReader
    {
        public static int Size => 4;

        public static float Read(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadInt32LittleEndian(bytes) * (1f / 2147483648f);
    }

    /// <summary>
    /// Converts a whole packet, chunk by chunk, with the reader a type argument
    /// instead of a run-time parameter: a struct generic inlines, a <c>Func</c>
    /// does not. The two stages -- the matrix, and the resampler with the limiter
    /// over its output -- run per chunk rather than one after the other over the
    /// whole packet.
    /// </summary>
    public int Convert(ReadOnlySpan<byte> input, Span<short> output)
    {
        // Integer division, so a partial trailing frame is ignored.
        int frames = input.Length / _blockAlign;
        // Checking the worst case before the loop means an undersized buffer throws before
        // anything has been written.
        RequireRoom(frames, output);

        int written = 0;

        for (int start = 0; start < frames; start += ChunkFrames)
        {
            int chunk = Math.Min(ChunkFrames, frames - start);
            var bytes = input.Slice(start * _blockAlign, chunk * _blockAlign);

            // Every kind not listed uses the 32-bit integer reader.
            switch (Input.Kind)
            {
                case SoundSampleKind.Float32:
                    Decode<FloatReader>(bytes, chunk);
                    break;
                case SoundSampleKind.Pcm16:
                    Decode<Pcm16Reader>(bytes, chunk);
                    break;
                case SoundSampleKind.Pcm24:
                    Decode<Pcm24Reader>(bytes, chunk);
                    break;
                default:
                    Decode<Pcm32Reader>(bytes, chunk);
                    break;
            }

            // Finish returns the number of shorts it wrote, which moves the write position forward
            // for the next chunk.
            written += Finish(chunk, output[written..]);
        }

        return written;
    }

    /// <summary>
    /// What a stream of nothing converts into, so a gap in the packets is as
    /// long in the viewer's audio as the seconds the host went without sending.
    /// Only the decoding is skipped.
    /// </summary>
    public int ConvertSilence(int inputFrames, Span<short> output)
    {
        RequireRoom(inputFrames, output);

        int written = 0;

        for (int start = 0; start < inputFrames; start += ChunkFrames)
        {
            int chunk = Math.Min(ChunkFrames, inputFrames - start);
            // Only the floats this chunk will read are cleared, which is two per frame.
            _stereo.AsSpan(0, chunk * OutputFormat.Channels).Clear();
            // Zeros go through the resampler and limiter rather than being written straight out.
            // That way the count of shorts follows the rate conversion, and both stages' carried
            // state moves through the gap.
            written += Finish(chunk, output[written..]);
        }

        return written;
    }

    /// <summary>
    /// The second stage: resample (or take the chunk as it is) and limit.
    /// </summary>
    private int Finish(int frames, Span<short> output)
    {
        if (_resampler == null)
        {
            // The limiter, when present, works in place on _stereo.
            var direct = _stereo.AsSpan(0, frames * OutputFormat.Channels);
            _limiter?.Process(direct);
            return ToShorts(direct, output);
        }

        // Returns the number of frames produced, which is converted to floats on the next line.
        int produced = _resampler.Process(_stereo.AsSpan(0, frames * OutputFormat.Channels), _resampled);
        var samples = _resampled.AsSpan(0, produced * OutputFormat.Channels);
        _limiter?.Process(samples);
        return ToShorts(samples, output);
    }

    /// <summary>The whole worst case, vetted before any channel is written.</summary>
    private void RequireRoom(int frames, Span<short> output)
    {
        // Compares against the maximum this input could produce, not the count actually written.
        if (output.Length < MaxOutputSamples(frames))
            throw new ArgumentException("The output cannot hold everything this input can produce.", nameof(output));
    }

    /// <summary>
    /// A sample that parses as NaN silences, rather than becoming whatever the
    /// integer conversion makes of it -- negative full-scale, which is an
    /// audible click.
    /// </summary>
    internal static int ToShorts(ReadOnlySpan<float> samples, Span<short> output)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            float sample = samples[i];

            // Values are clamped to [-1, 1], scaled by 32768 and rounded. So +1.0 gives 32768,
            // which is capped at 32767; -1.0 gives -32768; and 0.5 gives 16384.
            output[i] = float.IsNaN(sample)
                ? (short)0
                : (short)Math.Min((int)MathF.Round(Math.Clamp(sample, -1f, 1f) * 32768f), 32767);
        }

        // Always equal to the input length, so the output must be at least that long.
        return samples.Length;
    }
}
