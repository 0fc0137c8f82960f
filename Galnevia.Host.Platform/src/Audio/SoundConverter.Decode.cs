/*
 * The first stage of SoundConverter: one chunk of interleaved device samples, read by the reader
 * its sample kind chose, mixed down through the channel gains into _stereo as left and right
 * floats. Only the channels with a gain are read.
 */
namespace Galnevia.Host.Platform.Audio;

internal sealed partial class SoundConverter
{
    /// <summary>
    /// Mixes <paramref name="frames"/> frames of <paramref name="bytes"/> into the stereo staging
    /// buffer: each output side is the sum of every active channel times its gain on that side.
    /// </summary>
    private void Decode<TReader>(ReadOnlySpan<byte> bytes, int frames)
        where TReader : struct, ISampleReader
    {
        int size = TReader.Size;
        var stereo = _stereo.AsSpan(0, frames * OutputFormat.Channels);

        for (int frame = 0; frame < frames; frame++)
        {
            var samples = bytes.Slice(frame * _blockAlign, _blockAlign);
            float left = 0f;
            float right = 0f;

            foreach (int channel in _active)
            {
                float sample = TReader.Read(samples.Slice(channel * size, size));
                left += sample * _leftGain[channel];
                right += sample * _rightGain[channel];
            }

            stereo[2 * frame] = left;
            stereo[2 * frame + 1] = right;
        }
    }
}
