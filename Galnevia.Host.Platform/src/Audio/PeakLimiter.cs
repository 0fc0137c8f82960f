/*
 * Applies one gain to each left/right pair of interleaved samples. It tracks the reduction as a
 * deficit (1 − gain) that jumps up at once when the larger magnitude of a pair exceeds 1.0, and
 * otherwise shrinks exponentially each frame. The deficit is stored in _deficit between Process
 * calls, so each buffer continues the release where the previous one stopped, until Reset returns
 * it to zero.
 */
namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// An instantaneous-attack peak limiter for stereo float audio, released over
/// <see cref="ReleaseSeconds"/> and never below <see cref="MinimumGain"/>.
/// </summary>
/// <remarks>
/// <para>
/// Below the ceiling it is an exact identity while at unity; at or above it the gain is
/// whatever brings the sample to the ceiling, and the gain recovers gradually afterwards
/// instead of snapping back.
/// </para>
/// <para>
/// Stereo-linked by design: one gain for both channels, keyed on whichever is closer to
/// the ceiling, so panning never moves the image.
/// </para>
/// </remarks>
internal sealed class PeakLimiter
{
    /// <summary>
    /// The time constant of the release: the gain deficit decays by the factor
    /// exp(-1/(ReleaseSeconds * sampleRate)) per sample.
    /// </summary>
    internal const float ReleaseSeconds = 0.2f;

    /// <summary>
    /// The lowest gain the limiter applies, however far a sample exceeds the ceiling.
    /// </summary>
    internal const float MinimumGain = 0.0625f;

    /// <summary>
    /// The deficit below which the limiter is taken to be at unity. Exact zero is
    /// unreachable - a deficit decayed in float arithmetic converges, it does not arrive.
    /// </summary>
    private const float ReleasedDeficit = 1e-5f;

    /// <summary>
    /// Per-frame multiplier for the deficit. Example: at 48000 Hz, 0.2 × 48000 = 9600, so the decay
    /// is exp(-1/9600) ≈ 0.999896, and a deficit falls to about 37% after 9600 frames.
    /// </summary>
    private readonly float _decay;

    /// <summary>
    /// Reduction below unity, kept between 0 and 1 − MinimumGain = 0.9375, so Gain stays between
    /// 0.0625 and 1.
    /// </summary>
    private float _deficit;

    /// <summary>
    /// Comes up at unity for a <paramref name="sampleRate"/>, which must be positive.
    /// </summary>
    public PeakLimiter(int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1);
        _decay = MathF.Exp(-1f / (ReleaseSeconds * sampleRate));
    }

    /// <summary>
    /// The current gain: 1.0 at unity, and never below <see cref="MinimumGain"/>.
    /// </summary>
    public float Gain => 1f - _deficit;

    /// <summary>
    /// Back to unity, so a reduced gain cannot reach another stream's first samples.
    /// </summary>
    public void Reset() => _deficit = 0f;

    /// <summary>
    /// Limits interleaved stereo samples in place: below the ceiling at unity the values are
    /// exactly unchanged; at or above it a single gain (released over <see cref="ReleaseSeconds"/>,
    /// floored at <see cref="MinimumGain"/>) brings them to the ceiling.
    /// </summary>
    public void Process(Span<float> stereo)
    {
        float deficit = _deficit;
        // Steps one frame at a time; an odd final element has no partner and is left untouched.
        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            float left = stereo[i];
            float right = stereo[i + 1];

            float peak = MathF.Abs(left);
            float rightPeak = MathF.Abs(right);
            // MathF.Abs keeps NaN as NaN, and every comparison with NaN is false. If both channels
            // are NaN, the peak stays NaN, the "peak > 1f" test fails, and no new reduction is
            // triggered.
            if (rightPeak > peak || float.IsNaN(peak)) // A NaN left peak defers to the right one.
            {
                peak = rightPeak;
            }

            // The release step runs before the new peak is considered, so a frame that raises the
            // deficit is not also decayed.
            if (deficit > 0f)
            {
                deficit *= _decay;
                if (deficit < ReleasedDeficit)
                {
                    deficit = 0f; // Back at unity exactly.
                }
            }

            if (peak > 1f)
            {
                // Example: a peak of 2.0 gives 1/2 = 0.5, so wanted is 0.5 and the output peak is
                // exactly 1.0. A peak of 40 gives 0.025, which is floored to 0.0625, so wanted is
                // 0.9375 and the output peak is 2.5.
                float wanted = 1f - MathF.Max(1f / peak, MinimumGain);
                // The deficit is only ever raised here. A smaller wanted value leaves a larger,
                // still-releasing deficit in place.
                if (wanted > deficit)
                {
                    deficit = wanted; // Enough reduction to bring this peak to the ceiling.
                }
            }

            // At unity the samples are not rewritten at all, which is what keeps them
            // bit-identical below the ceiling.
            if (deficit > 0f)
            {
                float gain = 1f - deficit;
                stereo[i] = left * gain;
                stereo[i + 1] = right * gain;
            }
        }

        _deficit = deficit;
    }
}
