/*
 * Mixes interleaved float frames from a mono or stereo stream onto a device's channel count. The
 * constructor builds a table in which each target channel takes up to two source channels, each
 * with its own weight, or stays silent. It works that table out from the two counts and the device
 * channel mask, through FrontPair. Apply then reads the table for every frame, with no branching
 * on channel layout.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

using System.Numerics;

/// <summary>Maps interleaved frames of one channel count onto frames of another.</summary>
/// <remarks>A mono target receives the mean of a stereo source; a target of more channels receives
/// the source on its front-left and front-right channels and silence elsewhere.</remarks>
internal sealed class ChannelMap
{
    /// <summary>The front-left bit in a device channel mask.</summary>
    private const int FrontLeft = 0x1;

    /// <summary>The front-right bit in a device channel mask.</summary>
    private const int FrontRight = 0x2;

    /// <summary>The channel count of the source frames.</summary>
    private readonly int _sourceChannels;

    /// <summary>The channel count of the target frames.</summary>
    private readonly int _targetChannels;

    /// <summary>For each target channel, the first source channel it mixes in: -1 for a channel
    /// that receives nothing.</summary>
    private readonly int[] _firstSource;

    /// <summary>The weight the first source channel is mixed in with.</summary>
    private readonly float[] _firstWeight;

    /// <summary>For each target channel, the source channel mixed in on top of the first: -1 for
    /// none.</summary>
    private readonly int[] _secondSource;

    /// <summary>The weight the second source channel is mixed in with.</summary>
    private readonly float[] _secondWeight;

    /// <summary>Creates a map between two channel counts.</summary>
    /// <param name="sourceChannels">The channel count of the frames given to
    /// <see cref="Apply" />.</param>
    /// <param name="targetChannels">The channel count of the frames it produces.</param>
    /// <param name="targetMask">The device channel mask ordering <paramref name="targetChannels" />
    /// channels: which positions the stream's channels occupy.</param>
    /// <exception cref="ArgumentOutOfRangeException">The channel counts are out of range, or the
    /// source is neither mono nor two channels.</exception>
    public ChannelMap(int sourceChannels, int targetChannels, int targetMask)
    {
        // Only one or two source channels are accepted, because the table gives each target
        // channel at most two inputs; the target count has no upper bound here.
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceChannels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sourceChannels, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(targetChannels, 1);
        _sourceChannels = sourceChannels;
        _targetChannels = targetChannels;
        _firstSource = new int[targetChannels];
        _firstWeight = new float[targetChannels];
        _secondSource = new int[targetChannels];
        _secondWeight = new float[targetChannels];
        // Every target channel starts silent (-1), and only the channels set below receive audio.
        Array.Fill(_firstSource, -1);
        Array.Fill(_secondSource, -1);
        if (targetChannels == 1)
        {
            _firstSource[0] = 0;
            // A mono target takes the source as it is, or the mean of a stereo pair: left 0.8 and
            // right 0.2 give 0.5 * 0.8 + 0.5 * 0.2 = 0.5.
            _firstWeight[0] = sourceChannels == 1 ? 1f : 0.5f;
            if (sourceChannels == 2)
            {
                _secondSource[0] = 1;
                _secondWeight[0] = 0.5f;
            }
        }
        else
        {
            // For two or more target channels only the front pair is fed: a 6-channel target with
            // mask 0x3F gives the pair (0, 1), and channels 2 to 5 stay silent.
            var (leftFront, rightFront) = FrontPair(targetChannels, targetMask);
            _firstSource[leftFront] = 0;
            _firstWeight[leftFront] = 1;
            // A mono source is copied to both front channels at full weight; a stereo source sends
            // left to left and right to right.
            _firstSource[rightFront] = sourceChannels == 1 ? 0 : 1;
            _firstWeight[rightFront] = 1;
        }
    }

    /// <summary>Locates the left and right front channels among the positions a device mask
    /// orders its channels into.</summary>
    /// <param name="channels">The channel count the mask orders.</param>
    /// <param name="mask">The device channel mask, or 0 when it is unknown.</param>
    /// <returns>The target channel indexes of the two front channels, which are 0 and 1 unless the
    /// mask puts them elsewhere.</returns>
    internal static (int Left, int Right) FrontPair(int channels, int mask)
    {
        // The mask is used only when it names exactly as many positions as there are channels; a
        // mask of 0, or one whose bit count disagrees, falls back to (0, 1).
        if (mask != 0 && BitOperations.PopCount((uint)mask) == channels)
        {
            // Position counts the mask's set bits below the wanted bit, since channels are ordered
            // by ascending bit: in mask 0x33 with four channels, the front-right bit has one set
            // bit below it and so sits at index 1.
            var left = (mask & FrontLeft) != 0 ? Position(mask, FrontLeft) : -1;
            var right = (mask & FrontRight) != 0 ? Position(mask, FrontRight) : -1;
            if (left >= 0 && right >= 0)
            {
                return (left, right);
            }
        }

        // Also reached when the mask lacks either front bit.
        return (0, 1);
    }

    /// <summary>Converts frames.</summary>
    /// <param name="source">The source frames.</param>
    /// <param name="target">Where the converted frames are written; its length must be at least
    /// <paramref name="frames" /> frames of the target channel count.</param>
    /// <param name="frames">The frame count.</param>
    public void Apply(ReadOnlySpan<float> source, Span<float> target, int frames)
    {
        var sourceChannels = _sourceChannels;
        var targetChannels = _targetChannels;
        for (var frame = 0; frame < frames; frame++)
        {
            // Frames are interleaved, so frame n starts at n times the channel count in each span:
            // with a stereo source and a 6-channel target, frame 3 starts at 6 in source and at 18
            // in target.
            var sourceBase = frame * sourceChannels;
            var targetBase = frame * targetChannels;
            for (var channel = 0; channel < targetChannels; channel++)
            {
                var value = 0f;
                // A second source is consulted only when a first one exists, which matches how the
                // constructor fills the table.
                if (_firstSource[channel] >= 0)
                {
                    value = source[sourceBase + _firstSource[channel]] * _firstWeight[channel];
                    if (_secondSource[channel] >= 0)
                    {
                        value += source[sourceBase + _secondSource[channel]] * _secondWeight[channel];
                    }
                }

                // Every target sample is written, silent ones included, so no stale data survives
                // in target; source must hold frames times the source channel count samples.
                target[targetBase + channel] = value;
            }
        }
    }

    /// <summary>The position, counting from 0, of the given positional bit among a mask's bits.
    /// </summary>
    /// <param name="mask">The mask.</param>
    /// <param name="bit">A single-bit value the mask holds.</param>
    private static int Position(int mask, int bit) => BitOperations.PopCount((uint)(mask & (bit - 1)));
}
