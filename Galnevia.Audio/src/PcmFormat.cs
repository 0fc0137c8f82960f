/*
 * Describes interleaved 16-bit PCM by rate and channel count, and turns a duration into samples
 * and bytes. For 48000 Hz stereo, BlockAlign is 4 and BytesPerSecond is 192000. SamplesPerChannel
 * multiplies in long before dividing, then truncates: 44100 Hz over 10 ms gives 441, and over 1 ms
 * gives 44.
 */
namespace Galnevia.Audio;

/// <summary>
/// The shape of an interleaved 16-bit PCM stream.
/// </summary>
public readonly record struct PcmFormat(int SampleRate, int Channels)
{
    /// <summary>Bytes one sample of one channel takes.</summary>
    public const int BytesPerSample = 2;

    /// <summary>Most channels a stream may have.</summary>
    public const int MaxChannels = 2;

    /// <summary>Bytes one frame takes.</summary>
    public int BlockAlign => Channels * BytesPerSample;

    /// <summary>Bytes the stream moves per second.</summary>
    public int BytesPerSecond => SampleRate * BlockAlign;

    /// <summary>Samples per channel held by the stretch of time.</summary>
    public int SamplesPerChannel(int milliseconds) => (int)((long)SampleRate * milliseconds / 1000);

    /// <summary>Interleaved samples held by the stretch of time.</summary>
    public int Samples(int milliseconds) => SamplesPerChannel(milliseconds) * Channels;

    /// <summary>Checks the shape, throws rather than clamping.</summary>
    public void Validate()
    {
        // A zero or negative rate would make every derived sample count zero or negative.
        if (SampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(SampleRate), SampleRate, "The sample rate must be positive.");
        }

        // The upper bound is MaxChannels, 2, the count the stereo preset uses.
        if (Channels is < 1 or > MaxChannels)
        {
            throw new ArgumentOutOfRangeException(nameof(Channels), Channels, $"The channel count must be 1 to {MaxChannels}.");
        }
    }
}
