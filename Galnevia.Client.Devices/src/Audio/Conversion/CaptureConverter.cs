/*
 * Converts captured device frames to 48 kHz mono 16-bit in slices of at most 2048 frames.
 * SampleCodec.DecodeMean averages each slice to mono floats, a Resampler runs only when the device
 * rate differs, SampleCodec.Encode quantizes the result, and it is written to the IPcmSink. All
 * buffers are sized once in the constructor, so Convert allocates nothing. The resampler keeps
 * history between calls, so successive Convert calls must carry one continuous stream in order.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

using Galnevia.Audio;

/// <summary>Turns the frames captured from an input device into 48 kHz mono 16-bit: frames become
/// mono, are resampled when the device reports another rate, and are handed to a PCM sink.
/// </summary>
/// <remarks>Not safe for use from more than one thread at a time.</remarks>
internal sealed class CaptureConverter
{
    /// <summary>The 48 kHz mono 16-bit format this converter produces.</summary>
    public static readonly PcmFormat OutputFormat = new(OutputRate, 1);

    /// <summary>The rate of the converted stream, in Hz.</summary>
    public const int OutputRate = 48000;

    /// <summary>How many frames are converted at once.</summary>
    private const int SliceFrames = 2048;

    /// <summary>The format of the captured frames.</summary>
    private readonly EndpointFormat _input;

    /// <summary>The resampler, or null when the device reports the output rate and nothing needs
    /// to be resampled.</summary>
    private readonly Resampler? _resampler;

    /// <summary>Where the resampler's output is written, before the frames are quantized.</summary>
    private readonly float[] _resampled;

    /// <summary>Where the quantized output is written.</summary>
    private readonly short[] _pcm;

    /// <summary>The mono frames of one slice, as floats.</summary>
    private readonly float[] _mono = new float[SliceFrames];

    /// <summary>Creates a converter for the given capture format.</summary>
    /// <param name="input">The format the device captures frames in.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="input" /> is not a valid
    /// format.</exception>
    public CaptureConverter(EndpointFormat input)
    {
        // Validation runs first, so a bad rate fails here and a channel count of 0 cannot later
        // make BlockAlign 0 and divide frame counts by zero.
        input.Validate();
        _input = input;
        var outputFrames = SliceFrames;
        if (input.SampleRate != OutputRate)
        {
            _resampler = new Resampler(input.SampleRate, OutputRate, 1, SliceFrames);
            // For a 44100 Hz device the ratio reduces to 147:160, so a full 2048-frame slice
            // yields at most 2048 * 160 / 147 = 2229 frames plus 2, and the output buffers take
            // 2231 entries.
            outputFrames = _resampler.MaxOutputFrames(SliceFrames);
        }

        // Without a resampler each slice maps one to one, so 2048 entries suffice.
        _resampled = new float[outputFrames];
        _pcm = new short[outputFrames];
    }

    /// <summary>Converts captured frames and hands them to a sink.</summary>
    /// <param name="frames">Frames in the device's capture format.</param>
    /// <param name="sink">Where the converted frames go.</param>
    public void Convert(ReadOnlySpan<byte> frames, IPcmSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var blockAlign = _input.BlockAlign;
        // Bytes past the last whole frame are ignored: with a BlockAlign of 4, a 10-byte span
        // gives 2 frames.
        var inputFrames = frames.Length / blockAlign;
        var done = 0;
        while (done < inputFrames)
        {
            // Slicing bounds each pass by the size of _mono and by the resampler's maxInputFrames,
            // so a span of any length can be converted.
            var count = Math.Min(inputFrames - done, SliceFrames);
            SampleCodec.DecodeMean(_input, frames.Slice(done * blockAlign, count * blockAlign), _mono.AsSpan(0, count));
            done += count;
            var current = (ReadOnlySpan<float>)_mono.AsSpan(0, count);
            if (_resampler is not null)
            {
                // The resampler holds input back as filter history, so what it returns lags the
                // input and may be fewer frames than the slice; from here on count means output
                // frames.
                count = _resampler.Process(current, _resampled);
                current = _resampled.AsSpan(0, count);
            }

            // A slice that yields no output writes nothing to the sink.
            if (count > 0)
            {
                SampleCodec.Encode(current, _pcm);
                sink.Write(_pcm.AsSpan(0, count));
            }
        }
    }
}
