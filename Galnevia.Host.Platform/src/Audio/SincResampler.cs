/*
 * Converts interleaved stereo between two integer rates by reducing them to an up/down ratio. One
 * normalized Kaiser-windowed sinc kernel is precomputed per fractional phase. An output position
 * then steps through the input in increments of down/up input frames. Each Process call appends
 * the input frames to per-channel history arrays and emits every output whose whole filter window
 * is already present. It then shifts the history down so only the frames the next window needs
 * remain. _count, _position and _remainder carry across calls; Reset rewinds them and zeroes the
 * history.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// A band-limited, pure-managed sample-rate converter for stereo float audio.
/// </summary>
/// <remarks>
/// <para>
/// The filter is a Kaiser-windowed sinc with a computed phase table. When converting to a
/// lower rate the cutoff moves down with the ratio, so content above the new Nyquist
/// frequency does not fold back into the audible range.
/// </para>
/// <para>
/// Stateful: history carries across calls so no discontinuity appears at buffer
/// boundaries; <see cref="Reset"/> starts a fresh stream.
/// </para>
/// </remarks>
internal sealed class SincResampler
{
    /// <summary>
    /// Zero crossings on each side of the filter at full cutoff; the cost per output
    /// sample is proportional to the count.
    /// </summary>
    private const int ZeroCrossings = 32;

    /// <summary>
    /// Where the passband ends, as a fraction of the lower of the two rates' Nyquist
    /// frequencies.
    /// </summary>
    private const double PassbandShare = 0.96;

    /// <summary>Kaiser window beta.</summary>
    private const double KaiserBeta = 8.0;

    /// <summary>
    /// The most phase-table entries; larger ratios map their fractional positions onto
    /// this many phases.
    /// </summary>
    internal const int MaxPhases = 2048;

    /// <summary>Room the history buffers start with beyond the filter length.</summary>
    private const int InitialCapacity = 4096;

    /// <summary>
    /// Reduced ratio terms. Example: 48000 to 44100 has a divisor of 300, giving _up = 147 and
    /// _down = 160, and then _phases = min(147, 2048) = 147.
    /// </summary>
    private readonly int _up;
    private readonly int _down;
    private readonly int _phases;
    private readonly int _half;
    private readonly int _taps;

    /// <summary>
    /// <c>_phases</c> kernels of <c>_taps</c> taps each, flat.
    /// </summary>
    private readonly float[] _kernel;

    private float[] _left;
    private float[] _right;

    /// <summary>
    /// Frames of input held in the history, including the zero padding at the front.
    /// </summary>
    private int _count;

    /// <summary>
    /// Index, in the history, of the whole input frame the next output is computed around.
    /// </summary>
    private int _position;

    /// <summary>
    /// The fractional part of the next output's position, in units of 1/<c>_up</c> input frames.
    /// </summary>
    private int _remainder;

    /// <summary>
    /// A converter working at <c>outputRate / inputRate</c>.
    /// </summary>
    public SincResampler(int inputRate, int outputRate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(inputRate, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputRate, 1);

        int divisor = Gcd(inputRate, outputRate);
        _up = outputRate / divisor;
        _down = inputRate / divisor;

        _phases = Math.Min(_up, MaxPhases);

        // The cutoff, as a fraction of the input rate: converting to a lower rate moves it
        // down with the ratio, which widens the filter in input frames.
        double cutoff = Math.Min(1d, (double)outputRate / inputRate) * PassbandShare / 2d;

        // Example for 48000 to 44100: cutoff = 0.91875 × 0.96 / 2 = 0.441, and 32 / 0.882 ≈ 36.28
        // rounds up to 37, so _taps = 74. When upsampling, the cutoff is 0.48 and 32 / 0.96 ≈ 33.3
        // gives 34.
        _half = (int)Math.Ceiling(ZeroCrossings / (2d * cutoff));
        _taps = 2 * _half;
        // The unrounded half-width is passed, so the window reaches zero exactly at the 32nd zero
        // crossing of the sinc.
        _kernel = BuildKernel(_phases, _taps, _half, cutoff, ZeroCrossings / (2d * cutoff));

        _left = new float[_taps + InitialCapacity];
        _right = new float[_taps + InitialCapacity];
        // Reset also sets the initial zero padding and position. The arrays were just allocated,
        // so the clearing is redundant here.
        Reset();
    }

    /// <summary>
    /// The filter's length in input frames.
    /// </summary>
    public int Taps => _taps;

    /// <summary>
    /// The exact output/input rate ratio.
    /// </summary>
    public double Ratio => (double)_up / _down;

    /// <summary>
    /// An upper bound on the output frames one input quantum can produce. Lets the
    /// caller supply a correctly sized output buffer.
    /// </summary>
    public int MaxOutputFrames(int inputFrames) => (int)(((long)inputFrames * _up + _down - 1) / _down) + 2;

    /// <summary>
    /// Back to a zero history and the start of a fresh, padded stream.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_left);
        Array.Clear(_right);

        // Pad with zeros ahead of the first real input so the filter has history to read.
        _count = _half - 1;
        // Matches _count, so the first output is centred on the first real input frame: its window
        // starts at _position − (_half − 1) = 0, entirely inside the padding and new input.
        _position = _half - 1;
        _remainder = 0;
    }

    /// <summary>
    /// Converts interleaved stereo frames, writing interleaved stereo frames.
    /// </summary>
    /// <returns>Output frames written.</returns>
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        // A trailing odd float is not counted as a frame and is ignored.
        int inputFrames = input.Length / 2;
        if (output.Length < 2 * MaxOutputFrames(inputFrames))
        {
            throw new ArgumentException("The output cannot hold everything this input can produce.", nameof(output));
        }

        // Grows with an extra InitialCapacity so steady streams do not resize on every call;
        // Array.Resize keeps the existing history.
        if (_count + inputFrames > _left.Length)
        {
            Array.Resize(ref _left, _count + inputFrames + InitialCapacity);
            Array.Resize(ref _right, _left.Length);
        }

        for (int frame = 0; frame < inputFrames; frame++)
        {
            _left[_count + frame] = input[2 * frame];
            _right[_count + frame] = input[(2 * frame) + 1];
        }
        _count += inputFrames;

        int produced = 0;
        // The window spans _position − (_half − 1) through _position + _half, which is 2 × _half =
        // _taps frames, so its last frame must lie below _count.
        while (_position + _half < _count) // The output's own filter is fully inside what exists.
        {
            // The filter sits at a whole input frame (_position) plus a fraction; the
            // fraction selects the kernel. When the table holds fewer phases than _up,
            // the fraction is mapped onto the nearest lower phase.
            int kernel = _phases == _up
                ? _remainder
                : (int)((long)_remainder * _phases / _up);

            // Example: with _up = 147, _phases equals _up and the remainder selects the kernel
            // directly. With a hypothetical _up of 3000, a remainder of 1500 maps to 1500 × 2048 /
            // 3000 = 1024.
            Span<float> coefficients = _kernel.AsSpan(kernel * _taps, _taps);
            int window = _position - (_half - 1);
            output[2 * produced] = Dot(coefficients, _left.AsSpan(window, _taps));
            output[(2 * produced) + 1] = Dot(coefficients, _right.AsSpan(window, _taps));
            produced++;

            // Each output advances by _down/_up input frames. Example for 48000 to 44100: the
            // remainder gains 160, reaches at least 147, so _position advances by 1 and the
            // remainder becomes 13.
            _remainder += _down;
            if (_remainder >= _up)
            {
                _position += _remainder / _up;
                _remainder %= _up;
            }
        }

        // Slide the history back, keeping only what the next output's window still needs.
        int drop = _position - (_half - 1);
        // The drop is never negative, since _position starts at _half − 1 and only grows. After
        // the shift, _position is back at exactly _half − 1.
        if (drop > 0)
        {
            // Array.Copy handles overlapping ranges within one array, so the history can be slid
            // down in place.
            Array.Copy(_left, drop, _left, 0, _count - drop);
            Array.Copy(_right, drop, _right, 0, _count - drop);
            _count -= drop;
            _position -= drop;
        }

        return produced;
    }

    /// <summary>
    /// <c>phases * taps</c> floats: one normalized, Kaiser-windowed sinc per fractional
    /// offset, each centred on tap <c>half - 1</c> plus that offset, which is also why the
    /// caller's window starts at <c>position - (half - 1)</c>.
    /// </summary>
    private static float[] BuildKernel(int phases, int taps, int half, double cutoff, double halfWidth)
    {
        var table = new float[phases * taps];

        const double Pi = Math.PI;
        double i0Beta = BesselI0(KaiserBeta);
        var raw = new double[taps];

        for (int phase = 0; phase < phases; phase++)
        {
            // The phase offset is phase/phases of a frame. Because the mapping in Process rounds
            // down, a remainder between two table phases uses the lower one.
            double fraction = (double)phase / phases;
            double sum = 0d;

            for (int tap = 0; tap < taps; tap++)
            {
                // Distance from the output's own position.
                double x = tap - (half - 1) - fraction;
                // x is zero only for phase 0 at tap half − 1; there the value is the limit of
                // sin(2πcx)/(πx), which is 2c.
                double sinc = x == 0d
                    ? 2d * cutoff
                    : Math.Sin(2d * Pi * cutoff * x) / (Pi * x);

                // Kaiser window on the normalized offset.
                double r = x / halfWidth;
                // Taps with |x| at or beyond halfWidth get zero weight, so the outermost taps of a
                // phase can be zero.
                double window = Math.Abs(r) >= 1d ? 0d : BesselI0(KaiserBeta * Math.Sqrt(1d - (r * r))) / i0Beta;

                raw[tap] = sinc * window;
                sum += raw[tap];
            }

            // Each phase is divided by its own sum, so a constant input produces the same constant
            // output at every fractional position.
            for (int tap = 0; tap < taps; tap++)
            {
                // Normalising each kernel to a sum of exactly 1 keeps the level constant
                // across fractional positions.
                table[phase * taps + tap] = (float)(raw[tap] / sum);
            }
        }

        return table;
    }

    /// <summary>
    /// Modified Bessel function of the first kind, order 0, from its series.
    /// </summary>
    private static double BesselI0(double x)
    {
        double sum = 1d;
        double term = 1d;
        double quarter = x * x / 4d;

        for (int k = 1; k < 60; k++)
        {
            // Each term is the previous one times (x²/4)/k². Example: at x = 8 the ratio is 16/k²,
            // so terms grow until k = 4 and then shrink.
            term *= quarter / ((double)k * k); // (x^2/4)^k / (k!)^2
            sum += term;
            // The loop stops once a term no longer changes the sum in double precision, and in any
            // case after 59 terms.
            if (term < sum * 1e-17) // Past what double precision can represent.
            {
                break;
            }
        }

        return sum;
    }

    /// <summary>
    /// Dot product of a kernel with <c>_taps</c> consecutive samples.
    /// </summary>
    /// <remarks>
    /// Vectorised over whole vectors, with a scalar loop for the remainder.
    /// </remarks>
    private static float Dot(ReadOnlySpan<float> weights, ReadOnlySpan<float> samples)
    {
        // The vector width depends on the hardware. Both spans have the same length from Process,
        // so the two casts yield the same number of whole vectors.
        int width = Vector<float>.Count;
        int whole = weights.Length / width;

        float total = 0f;
        if (whole > 0)
        {
            ReadOnlySpan<Vector<float>> w = MemoryMarshal.Cast<float, Vector<float>>(weights);
            ReadOnlySpan<Vector<float>> s = MemoryMarshal.Cast<float, Vector<float>>(samples);

            var sum = Vector<float>.Zero;
            for (int i = 0; i < whole; i++)
            {
                sum += w[i] * s[i];
            }

            total = Vector.Sum(sum);
        }

        for (int tap = whole * width; tap < weights.Length; tap++)
        {
            total += weights[tap] * samples[tap];
        }

        return total;
    }

    private static int Gcd(int a, int b)
    {
        // This is Euclid's algorithm. Both rates are positive, so the result is positive and
        // divides both exactly.
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return a;
    }
}
