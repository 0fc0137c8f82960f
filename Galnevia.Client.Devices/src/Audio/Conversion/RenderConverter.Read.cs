/*
 * The read side of RenderConverter. ReadAtTargetRate pulls from the source exactly what one slice
 * at the device rate needs: the slice itself when the rates agree, or what the resampler still
 * lacks beyond the history it holds when they differ. The slice is left at the start of
 * _atTargetRate in the stream's own channel count, for ChannelMap to spread.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

internal sealed partial class RenderConverter
{
    /// <summary>Leaves <paramref name="frames"/> frames at the device's rate, in the stream's
    /// channels, at the start of <see cref="_atTargetRate" />.</summary>
    /// <param name="frames">At most one slice of frames.</param>
    private void ReadAtTargetRate(int frames)
    {
        var channels = _source.Channels;
        var wanted = frames * channels;
        if (_resampler is null)
        {
            // The rates agree, so the slice is read and decoded as it is.
            _reader.Read(_pcm.AsSpan(0, wanted));
            SampleCodec.Decode(_pcm.AsSpan(0, wanted), _atTargetRate.AsSpan(0, wanted));
            return;
        }

        // The read side was sized for the most one slice can need, so the cap only guards it.
        var needed = Math.Min(_resampler.InputNeeded(frames), _pcm.Length / channels) * channels;
        if (needed > 0)
        {
            _reader.Read(_pcm.AsSpan(0, needed));
            SampleCodec.Decode(_pcm.AsSpan(0, needed), _decoded.AsSpan(0, needed));
        }

        var produced = _resampler.Process(_decoded.AsSpan(0, needed), _atTargetRate.AsSpan(0, wanted));
        // Should the filter give fewer frames than the slice, the rest of it is silence.
        _atTargetRate.AsSpan(produced * channels, wanted - produced * channels).Clear();
    }
}
