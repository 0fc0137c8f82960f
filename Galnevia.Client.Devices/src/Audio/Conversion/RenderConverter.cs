/*
 * Pulls a received 16-bit stream and writes it into a device buffer in the device's own layout.
 * Fill splits the buffer into slices of at most 1024 device frames. For each slice,
 * ReadAtTargetRate is relied on to leave that many frames, still in the stream's channel count, in
 * _atTargetRate. ChannelMap then spreads them across the device channels, and SampleCodec.Encode
 * writes the device encoding straight into the output bytes. The resampler, when present, keeps
 * history across Fill calls, so one instance must serve one continuous stream.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

using Galnevia.Audio;

/// <summary>Fills a playback device's buffers with a received stream: frames are read from a PCM
/// source, resampled when the device reports another rate, mapped onto the device's channels and
/// quantized to its sample format.</summary>
/// <remarks>Not safe for use from more than one thread at a time.</remarks>
internal sealed partial class RenderConverter
{
    /// <summary>How many frames are converted at once.</summary>
    private const int SliceFrames = 1024;

    /// <summary>The format the received stream is in.</summary>
    private readonly PcmFormat _source;

    /// <summary>The format of the buffers the device supplies.</summary>
    private readonly EndpointFormat _target;

    /// <summary>Where the stream comes from.</summary>
    private readonly IPcmSource _reader;

    /// <summary>The resampler, or null when the device runs at the stream's rate and nothing needs
    /// to be resampled.</summary>
    private readonly Resampler? _resampler;

    /// <summary>Maps the stream's channels onto the device's.</summary>
    private readonly ChannelMap _map;

    /// <summary>Where frames are read into.</summary>
    private readonly short[] _pcm;

    /// <summary>The frames that were read, as floats.</summary>
    private readonly float[] _decoded;

    /// <summary>The frames read after resampling, before they are mapped.</summary>
    private readonly float[] _atTargetRate;

    /// <summary>The slice after mapping, ready to be quantized.</summary>
    private readonly float[] _mapped;

    /// <summary>Creates a converter from a stream to a device format.</summary>
    /// <param name="source">The stream.</param>
    /// <param name="target">The device.</param>
    /// <param name="reader">Where the stream comes from.</param>
    public RenderConverter(PcmFormat source, EndpointFormat target, IPcmSource reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        source.Validate();
        target.Validate();
        _source = source;
        _target = target;
        _reader = reader;
        // ChannelMap throws here if the stream has more than two channels.
        _map = new ChannelMap(source.Channels, target.Channels, target.ChannelMask);
        var sliceFrames = SliceFrames;
        if (source.SampleRate != target.SampleRate)
        {
            // The read side is sized for the most input one 1024-frame output slice can need: for
            // a 48000 Hz stream on a 44100 Hz device that is 1024 * 48000 / 44100 = 1114 frames,
            // plus 2 * 38 for the filter span and 8, giving 1198.
            sliceFrames = Resampler.MaxInputNeeded(source.SampleRate, target.SampleRate, SliceFrames);
            _resampler = new Resampler(source.SampleRate, target.SampleRate, source.Channels, sliceFrames);
        }

        _pcm = new short[sliceFrames * source.Channels];
        _decoded = new float[sliceFrames * source.Channels];
        // These two buffers hold one slice after resampling, so they are sized by the 1024-frame
        // output slice and not by sliceFrames.
        _atTargetRate = new float[SliceFrames * source.Channels];
        _mapped = new float[SliceFrames * target.Channels];
    }

    /// <summary>Fills a buffer with converted audio, leaving the rest silent.</summary>
    /// <param name="output">Where the device's frames are written.</param>
    public void Fill(Span<byte> output)
    {
        var blockAlign = _target.BlockAlign;
        // Only whole device frames are converted; any trailing bytes are handled after the loop.
        var outputFrames = output.Length / blockAlign;
        var done = 0;
        while (done < outputFrames)
        {
            var count = Math.Min(outputFrames - done, SliceFrames);
            ReadAtTargetRate(count);
            _map.Apply(_atTargetRate, _mapped, count);
            SampleCodec.Encode(_target.Encoding, _mapped.AsSpan(0, count * _target.Channels),
                output.Slice(done * blockAlign, count * blockAlign));
            done += count;
        }

        // Bytes after the last whole frame are zeroed, so an output length that is not a multiple
        // of BlockAlign ends in silence rather than stale data.
        output.Slice(outputFrames * blockAlign).Clear();
    }
}
