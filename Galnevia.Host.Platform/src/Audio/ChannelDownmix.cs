/*
 * Builds, for every input channel, a gain into a left output and a gain into a right output. Mono
 * and stereo are fixed cases; above two channels, the mask's set bits, taken from the lowest, give
 * each channel in turn a speaker position, and PositionGains turns that position into the two
 * gains. When the mask's bit count does not match the channel count, DefaultMask stands in for it.
 */
using System.Numerics;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Which output side a frame's samples are drawn into, per input channel.
///
/// <para>
/// The gains come from the format's own channel mask (<c>WAVEFORMATEXTENSIBLE.dwChannelMask</c> —
/// the <i>speaker positions</i>): each set bit, in channel order, places one channel. A mask that
/// does not describe exactly the format's channels is replaced by the standard mask for the
/// channel count; a format with no mask at all is taken as channel 0 left and channel 1 right.
/// </para>
/// </summary>
internal static class ChannelDownmix
{
    /// <summary>
    /// Front centre at this gain in both sides keeps its power: 0.5 + 0.5 = 1.
    /// </summary>
    private const float EqualPower = 0.70710677f; // 1/sqrt(2): the constant-power crossfeed
    private const float Half = 0.5f;              // 1/2: a centre speaker's share in each side

    /// <summary>
    /// For each input channel, its gain in the left output and in the right output.
    /// A mono source goes to both sides; a stereo one is channel 0 left and channel 1 right.
    /// </summary>
    public static (float[] ToLeft, float[] ToRight) Gains(int channels, int channelMask)
    {
        // Arrays start at zero, so a channel that is never assigned contributes to neither side.
        var left = new float[channels];
        var right = new float[channels];

        if (channels == 1)
        {
            left[0] = 1f;
            right[0] = 1f;
            return (left, right);
        }

        if (channels == 2)
        {
            left[0] = 1f;
            right[1] = 1f;
            return (left, right);
        }

        // A mask over the WRONG NUMBER of channels cannot place them: the standard mask for
        // the channel count serves instead.
        var mask = BitOperations.PopCount(unchecked((uint)channelMask)) == channels
            ? unchecked((uint)channelMask)
            : DefaultMask(channels);

        // No mask and no standard one: channel 0 left, channel 1 right.
        if (mask == 0)
        {
            // Reached for counts outside 3 to 8 when the given mask does not fit, for example 10
            // channels with mask 0: only channels 0 and 1 are heard.
            left[0] = 1f;
            right[1] = 1f;
            return (left, right);
        }

        // The channel index moves on only at a set bit. Example: 6 channels with mask 0x3F gives
        // channels 0 to 5 the gains (1,0), (0,1), (0.707,0.707), (0,0), (0.707,0) and (0,0.707).
        for (int ch = 0, bit = 0; bit < 32 && ch < channels; bit++)
        {
            if ((mask & (1u << bit)) != 0)
            {
                (left[ch], right[ch]) = PositionGains(bit);
                ch++;
            }
        }

        return (left, right);
    }

    /// <summary>
    /// The standard speaker MASK for a channel count — below 3 or above
    /// 8 channels there is no standard mask and this is 0.
    /// </summary>
    public static uint DefaultMask(int channels) => channels switch
    {
        // FL FR FC                   — 1+2+4
        // FL FR BL BR                — 1+2+16+32
        // FL FR FC LFE BL BR         — 1+2+4+8+16+32
        // FL FR FC LFE BL BR SL SR   — 1+2+4+8+16+32+512+1024
        // FL FR FC LFE BC SL SR      — 1+2+4+8+256+512+1024
        // FL FR FC BL BR             — 1+2+4+16+32
        3 => 0x0007,
        4 => 0x0033,
        6 => 0x003F,
        8 => 0x063F,
        7 => 0x070F,
        5 => 0x0037,
        _ => 0,
    };

    /// <summary>A speaker's gain in each side, BY CHANNEL POSITION, wherever it sits.</summary>
    private static (float ToLeft, float ToRight) PositionGains(int position) => position switch
    {
        0 => (1f, 0f),                 // FRONT_LEFT
        1 => (0f, 1f),                 // FRONT_RIGHT
        2 => (EqualPower, EqualPower), // FRONT_CENTER
        3 => (0f, 0f),                 // LOW_FREQUENCY: neither side
        4 => (EqualPower, 0f),         // BACK_LEFT
        5 => (0f, EqualPower),         // BACK_RIGHT
        6 => (EqualPower, 0f),         // FRONT_LEFT_OF_CENTER
        7 => (0f, EqualPower),         // FRONT_RIGHT_OF_CENTER
        8 => (Half, Half),             // BACK_CENTER
        9 => (EqualPower, 0f),         // SIDE_LEFT
        10 => (0f, EqualPower),        // SIDE_RIGHT
        11 => (Half, Half),            // TOP_CENTER
        12 => (EqualPower, 0f),        // TOP_FRONT_LEFT
        13 => (Half, Half),            // TOP_FRONT_CENTER
        14 => (0f, EqualPower),        // TOP_FRONT_RIGHT
        15 => (EqualPower, 0f),        // TOP_BACK_LEFT
        16 => (Half, Half),            // TOP_BACK_CENTER
        17 => (0f, EqualPower),        // TOP_BACK_RIGHT
        _ => (0f, 0f),                 // positions with no side
    };
}
