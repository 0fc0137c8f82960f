/*
 * Measures a captured stretch in one pass. It picks or averages a channel, removes the mean,
 * applies a Hann window and runs a zero-padded radix-2 FFT. It then searches the allowed band for
 * the strongest bin, refines that by a parabola over log magnitudes, and projects the windowed
 * samples onto the frequency found to read the tone amplitude. All buffers and twiddle tables are
 * sized once in the constructor and hold per-call state, so calls on one instance must not
 * overlap.
 */
namespace Galnevia.Audio.Testing;

/// <summary>
/// A frequency and a level, read at the same time off the same windowed transform.
/// </summary>
public readonly record struct FrequencyReading(double FrequencyHz, double ToneLevelDbfs, double RmsDbfs, double ToneFraction)
{
    /// <summary>Reported when the stretch holds no signal; also the floor of every level.</summary>
    public const double SilenceDbfs = -120.0;

    /// <summary>True when there is nothing there to estimate from.</summary>
    public bool IsSilent => RmsDbfs <= SilenceDbfs + 20.0;
}

/// <summary>
/// Finds the dominant frequency and its level off one Hann-windowed transform, with parabolic
/// interpolation over the log magnitude, and reads the tone level by a synchronous projection
/// at the frequency found. One instance per maximum length, reused.
/// </summary>
public sealed class FrequencyMeter
{
    /// <summary>Fewest frames it measures over.</summary>
    public const int MinSamples = 256;

    private readonly int _sampleRate;
    private readonly int _maxSamples;
    private readonly int _maxFft;
    private readonly double _minHz;
    private readonly double _maxHz;
    /// <summary>
    /// Twiddle tables for the largest transform, holding angle 2πi/_maxFft for i below half of it;
    /// smaller transforms read them at a stride.
    /// </summary>
    private readonly double[] _cos;
    private readonly double[] _sin;
    private readonly double[] _re;
    private readonly double[] _im;
    /// <summary>
    /// Holds the mean-removed and then windowed samples; the tone projection reads them after the
    /// transform has run.
    /// </summary>
    private readonly double[] _signal;
    private readonly double[] _window;
    private int _windowLength;

    /// <summary>
    /// <paramref name="minHz"/> keeps DC and the lowest bins out of the peak search;
    /// <paramref name="maxHz"/> defaults to the Nyquist frequency for <paramref name="sampleRate"/>
    /// when left at zero.
    /// </summary>
    public FrequencyMeter(int sampleRate, int maxSamples = 48000, double minHz = 40.0, double maxHz = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1000);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSamples, MinSamples);
        _sampleRate = sampleRate;
        _maxSamples = maxSamples;
        _minHz = minHz;
        // With maxHz left at zero, 48000 Hz gives a 24000 Hz ceiling; the bin search still stops
        // two bins short of Nyquist.
        _maxHz = maxHz <= 0 ? sampleRate / 2.0 : maxHz;

        _maxFft = 1;
        while (_maxFft < maxSamples)
        {
            _maxFft <<= 1;
        }

        _cos = new double[_maxFft / 2];
        _sin = new double[_maxFft / 2];
        for (int i = 0; i < _cos.Length; i++)
        {
            double angle = 2.0 * Math.PI * i / _maxFft;
            _cos[i] = Math.Cos(angle);
            _sin[i] = Math.Sin(angle);
        }

        _re = new double[_maxFft];
        _im = new double[_maxFft];
        _signal = new double[maxSamples];
        _window = new double[maxSamples];
    }

    /// <summary>
    /// Measures one stretch. <paramref name="channel"/> of -1 takes the mean of the interleaved
    /// channels.
    /// </summary>
    public FrequencyReading Measure(ReadOnlySpan<short> samples, int channels = 1, int channel = -1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        // Any negative channel passes this check and is averaged by Pick, not only -1.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, channels);
        if (samples.Length % channels != 0)
        {
            throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));
        }

        int n = samples.Length / channels;
        if (n is < MinSamples || n > _maxSamples)
        {
            throw new ArgumentOutOfRangeException(nameof(samples), n, $"A stretch of {MinSamples} to {_maxSamples} samples per channel can be measured.");
        }

        // The mean is removed first, so a DC offset neither counts in the RMS nor leaks into the
        // low bins.
        double mean = 0;
        for (int i = 0; i < n; i++)
        {
            double x = Pick(samples, i, channels, channel);
            _signal[i] = x;
            mean += x;
        }

        mean /= n;
        double power = 0;
        for (int i = 0; i < n; i++)
        {
            _signal[i] -= mean;
            power += _signal[i] * _signal[i];
        }

        // Root mean square of the mean-removed stretch.
        double rms = Math.Sqrt(power / n);
        // Below half a least-significant bit, about -96.3 dBFS, there is nothing to measure, and
        // the fixed silent reading is returned at once.
        if (rms < 0.5)
        {
            return new FrequencyReading(0.0, FrequencyReading.SilenceDbfs, FrequencyReading.SilenceDbfs, 0);
        }

        // The window depends only on the stretch length, so it is computed once per length.
        if (n != _windowLength)
        {
            for (int i = 0; i < n; i++)
            {
                // A periodic Hann window: zero at i = 0, 1 at i = n/2, and averaging one half over
                // the stretch.
                _window[i] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / n);
            }

            _windowLength = n;
        }

        int nfft = 1;
        while (nfft < n)
        {
            nfft <<= 1;
        }

        // Windowing overwrites _signal in place, and the projection below relies on that.
        for (int i = 0; i < n; i++)
        {
            _signal[i] *= _window[i];
            _re[i] = _signal[i];
            _im[i] = 0;
        }

        // Zero padding past n, needed because the buffers may still hold an earlier call's data
        // there.
        Array.Clear(_re, n, nfft - n);
        Array.Clear(_im, n, nfft - n);
        Transform(nfft);

        int halfPoints = nfft / 2;
        // Bin k sits at k·rate/nfft Hz. At 48 kHz with nfft 1024, a minHz of 40 gives ceil(0.85) =
        // 1, and a maxHz of 24000 gives bin 512, cut to 510.
        int lo = Math.Max(1, (int)Math.Ceiling(_minHz * nfft / _sampleRate));
        int hi = Math.Min(halfPoints - 2, (int)Math.Floor(_maxHz * nfft / _sampleRate));
        if (hi <= lo)
        {
            throw new InvalidOperationException("The frequency range holds no bin.");
        }

        int best = lo;
        double bestPower = -1.0;
        double broad = 0;
        // The broad power sums every bin from 1 up to just below Nyquist, whatever the band, so
        // ToneFraction is measured against the whole spectrum except DC.
        for (int i = 1; i < halfPoints; i++)
        {
            double p = (_re[i] * _re[i]) + (_im[i] * _im[i]);
            broad += p;
            if (i >= lo && i <= hi && p > bestPower)
            {
                bestPower = p;
                best = i;
            }
        }

        // The Hann main lobe spans two bins of the unpadded length either side of the peak;
        // with zero padding that is 2 * nfft / n bins here, plus one for margin.
        int halfWindow = (int)Math.Ceiling(2.0 * nfft / n) + 1;
        // For n = 960 and nfft = 1024 the half width is ceil(2.13) + 1 = 4, so bins best-4 to
        // best+4 are summed.
        int toneLo = Math.Max(1, best - halfWindow);
        int toneHi = Math.Min(halfPoints - 1, best + halfWindow);

        double window = 0;
        for (int i = toneLo; i <= toneHi; i++)
        {
            window += (_re[i] * _re[i]) + (_im[i] * _im[i]);
        }

        double toneFraction = broad > 0 ? window / broad : 0;

        // The frequency is interpolated on the log magnitude of the bins either side of the peak.
        double delta = 0;
        if (best > 1 && best < halfPoints - 1)
        {
            double m0 = Math.Log(Magnitude(best - 1) + 1e-30);
            double m1 = Math.Log(Magnitude(best) + 1e-30);
            double m2 = Math.Log(Magnitude(best + 1) + 1e-30);
            double curvature = m0 - (2.0 * m1) + m2;
            // A flat top has no vertex, so delta stays 0; the clamp keeps the estimate within half
            // a bin of the peak.
            if (Math.Abs(curvature) > 1e-12)
            {
                delta = Math.Clamp(0.5 * (m0 - m2) / curvature, -0.5, 0.5);
            }
        }

        // Example: best 21, delta 0.3, 48 kHz and nfft 1024 give 21.3 × 46.875 ≈ 998.4 Hz.
        double frequency = (best + delta) * _sampleRate / nfft;

        // A synchronous quadrature projection of the windowed stretch at the measured frequency,
        // for the tone level. The phase is advanced by rotation rather than by calls per sample.
        double angle = 2.0 * Math.PI * frequency / _sampleRate;
        double c = Math.Cos(angle);
        double s = Math.Sin(angle);
        double cosPhase = 1.0;
        double sinPhase = 0;
        double cosAcc = 0;
        double sinAcc = 0;
        // sinAcc is subtracted, so the pair forms the sum of x·e^(−iωt), whose magnitude does not
        // depend on the tone's phase.
        for (int i = 0; i < n; i++)
        {
            cosAcc += _signal[i] * cosPhase;
            sinAcc -= _signal[i] * sinPhase;
            double next = (cosPhase * c) - (sinPhase * s);
            sinPhase = (cosPhase * s) + (sinPhase * c);
            cosPhase = next;
        }

        // The Hann window averages one half, so the projection is scaled by 2 / (n / 2).
        double amplitude = 2.0 * Math.Sqrt((cosAcc * cosAcc) + (sinAcc * sinAcc)) / (n / 2.0);
        // A tone of amplitude A projects to about A·n/4, so the scaling gives back A. Against the
        // 32768 full scale, 16384 reads about -6.02 dBFS, and anything below -120 is held at the
        // floor.
        double level = Math.Max(20.0 * Math.Log10(Math.Max(amplitude, 1e-9) / 32768.0), FrequencyReading.SilenceDbfs);
        // A full-scale sine, with an RMS of about 23170, reads about -3 dBFS.
        double rmsDbfs = Math.Max(20.0 * Math.Log10(rms / 32768.0), FrequencyReading.SilenceDbfs);

        return new FrequencyReading(frequency, level, rmsDbfs, toneFraction);
    }

    /// <summary>
    /// Reads sample index of the chosen channel from interleaved data, or the mean of all channels
    /// when channel is negative; a stereo pair of 100 and -100 averages to 0.
    /// </summary>
    private static double Pick(ReadOnlySpan<short> samples, int index, int channels, int channel)
    {
        if (channel >= 0)
        {
            return samples[(index * channels) + channel];
        }

        double sum = 0;
        for (int c = 0; c < channels; c++)
        {
            sum += samples[(index * channels) + c];
        }

        return sum / channels;
    }

    private double Magnitude(int bin) =>
        Math.Sqrt((_re[bin] * _re[bin]) + (_im[bin] * _im[bin]));

    /// <summary>
    /// An in-place iterative radix-2 FFT over the first n entries of _re and _im. n must be a power
    /// of two no larger than _maxFft, so the table stride stays whole.
    /// </summary>
    private void Transform(int n)
    {
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }

            j ^= bit;
            if (i < j)
            {
                (_re[i], _re[j]) = (_re[j], _re[i]);
                (_im[i], _im[j]) = (_im[j], _im[i]);
            }
        }

        for (int length = 2; length <= n; length <<= 1)
        {
            int half = length >> 1;
            // Stride into the shared tables: with _maxFft 65536 and length 8, entries 0, 8192,
            // 16384 and 24576 give angles 0, π/4, π/2 and 3π/4.
            int step = _maxFft / length;
            for (int block = 0; block < n; block += length)
            {
                for (int j = 0; j < half; j++)
                {
                    double c = _cos[j * step];
                    double s = -_sin[j * step];
                    int i = block + j;
                    int p = i + half;
                    double re = (_re[p] * c) - (_im[p] * s);
                    double im = (_re[p] * s) + (_im[p] * c);
                    // The bottom output takes the difference before the top one is overwritten
                    // with the sum.
                    _re[p] = _re[i] - re;
                    _im[p] = _im[i] - im;
                    _re[i] += re;
                    _im[i] += im;
                }
            }
        }
    }
}
