/*
 * Resamples interleaved float frames between two integer rates with a polyphase windowed-sinc
 * filter. The constructor reduces the rate ratio to a fraction, derives the cutoff, the filter
 * span and a table of 257 phase rows, and sizes a history buffer, which Reset primes with silence.
 * Each Process call appends its input and emits every output frame whose filter window is fully
 * present, convolving with two neighbouring phase rows and blending them. It then shifts out the
 * frames no later output will read. InputNeeded and the static sizing helpers let callers size
 * their buffers and feed the right amount of input.
 */
namespace Galnevia.Client.Devices.Audio.Conversion;

using System.Runtime.CompilerServices;

/// <summary>Converts interleaved float frames from one sample rate to another using a
/// windowed-sinc, polyphase filter.</summary>
/// <remarks>Sample rate ratios on this path are generally not whole numbers (44.1:48), so the
/// output position moves by an exact rational step. The filter is scaled down so its stop band
/// falls below half the lower of the two rates, which turns it into the anti-aliasing filter a
/// downsample needs while leaving upsampling untouched. The filter table is built once per instance
/// and is immutable afterwards; only the per-call history state is mutable, which keeps the class
/// allocation-free on the conversion path.</remarks>
internal sealed class Resampler
{
    /// <summary>The number of sinc zero crossings covered on each side of the output instant.
    /// </summary>
    private const int ZeroCrossings = 32;

    /// <summary>The number of fractional positions precomputed; output positions are quantised to
    /// multiples of <c>1 / Phases </c> of the input period.
    /// </summary>
    private const int Phases = 256;

    /// <summary>The cutoff, as a fraction of the lower Nyquist frequency, applied when filtering.
    /// </summary>
    private const double CutoffFraction = 0.93;

    /// <summary>The Kaiser window shape.</summary>
    private const double KaiserBeta = 8.0;

    /// <summary>The number of channels flowing through the converter.</summary>
    private readonly int _channels;

    /// <summary>The denominator of the reduced fraction describing the rate ratio.</summary>
    private readonly int _denominator;

    /// <summary>The reduced input step of one output frame, whose integer part is
    /// <see cref="_stepWhole" />.</summary>
    private readonly long _step;

    /// <summary>The integer part of one output frame's input step.</summary>
    private readonly int _stepWhole;

    /// <summary>The numerator of the remainder of one output frame's input step, over
    /// <see cref="_denominator" />.</summary>
    private readonly int _stepPart;

    /// <summary>The filter half-length in input frames on each side of the output instant.
    /// </summary>
    private readonly int _halfSpan;

    /// <summary>The filter length in frames: <c>2 * </c><see cref="_halfSpan" />.</summary>
    private readonly int _taps;

    /// <summary>The most frames a single <see cref="Process" /> call is prepared to accept.
    /// </summary>
    private readonly int _maxInputFrames;

    /// <summary>The polyphase filter table: <c>(Phases + 1) * </c><see cref="_taps" /> floats,
    /// phase-major, where the extra row is what an interpolated evaluation reads.</summary>
    private readonly float[] _table;

    /// <summary>The history buffer: <c>(_taps + </c><see cref="_maxInputFrames" />
    /// <c>) * </c><see cref="_channels" /> floats, holding frame <see cref="_start" /> first.
    /// </summary>
    private readonly float[] _buffer;

    /// <summary>How many frames the buffer holds; the oldest of them has absolute index
    /// <see cref="_start" />.</summary>
    private int _count;

    /// <summary>The absolute index of the oldest frame the buffer holds.</summary>
    private long _start;

    /// <summary>The absolute index of the next output frame.</summary>
    private long _position;

    /// <summary>The numerator of the fraction of an input frame already taken past
    /// <see cref="_position" />, over <see cref="_denominator" />.</summary>
    private int _remainder;

    /// <summary>Creates a converter.</summary>
    /// <param name="inputRate">The rate of the frames given to <see cref="Process" />, in Hz.
    /// </param>
    /// <param name="outputRate">The rate of the frames it produces, in Hz.</param>
    /// <param name="channels">The number of interleaved channels per frame.</param>
    /// <param name="maxInputFrames">The most frames a single <see cref="Process" /> call may be
    /// given; one call plus the frames held over from earlier calls must fit in the history buffer
    /// this sizes, or the call throws.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="inputRate" />,
    /// <paramref name="outputRate" />, <paramref name="channels" /> or
    /// <paramref name="maxInputFrames" /> is below 1.</exception>
    public Resampler(int inputRate, int outputRate, int channels, int maxInputFrames)
    {
        // Rates of at least 1 keep the gcd and the step fraction positive.
        ArgumentOutOfRangeException.ThrowIfLessThan(inputRate, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputRate, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxInputFrames, 1);
        _channels = channels;
        _maxInputFrames = maxInputFrames;
        InputRate = inputRate;
        OutputRate = outputRate;
        // Reducing by the gcd keeps the step exact: 44100 to 48000 has gcd 300, so each output
        // frame advances 147/160 of an input frame, with _stepWhole 0 and _stepPart 147; 48000 to
        // 44100 gives 160/147, with _stepWhole 1 and _stepPart 13.
        var gcd = GreatestCommonDivisor(inputRate, outputRate);
        _step = inputRate / gcd;
        _denominator = outputRate / gcd;
        _stepWhole = (int)(_step / _denominator);
        _stepPart = (int)(_step % _denominator);
        // Upsampling keeps the cutoff at 0.5 * 0.93 = 0.465 of the input rate, while 48000 to
        // 44100 lowers it to 0.5 * 44100 / 48000 * 0.93, about 0.427. The half span covers 32 zero
        // crossings: ceil(32 / 0.93) = 35 for the first and ceil(32 / 0.854) = 38 for the second,
        // so taps are 70 and 76.
        var cutoff = CutoffFor(inputRate, outputRate);
        _halfSpan = HalfSpanFor(cutoff);
        _taps = 2 * _halfSpan;
        _table = BuildTable(cutoff, _halfSpan, _taps);
        // The history holds one full filter window plus the largest allowed input, for every
        // channel.
        _buffer = new float[(_taps + maxInputFrames) * channels];
        // The constructor ends in Reset, so a new instance starts in exactly the state a reset
        // leaves.
        Reset();
    }

    /// <summary>Gets the rate of the frames given to <see cref="Process" />, in Hz.</summary>
    public int InputRate { get; }

    /// <summary>Gets the rate of the frames it produces, in Hz.</summary>
    public int OutputRate { get; }

    /// <summary>Gets the filter length in frames.</summary>
    public int Taps => _taps;

    /// <summary>Discards all history and restarts at the beginning of a stream, as though no frame
    /// had been rendered, without touching the (immutable) filter table.</summary>
    public void Reset()
    {
        // Clearing the whole buffer makes the leading history silent; frames beyond _count are
        // always written by Process before they are read.
        Array.Clear(_buffer);

        // The buffer starts with _halfSpan - 1 silent frames ahead of input frame 0.
        _count = _halfSpan - 1;
        _start = -(_halfSpan - 1);
        // Output frame 0 is centred on input frame 0, and its window spans frames -(_halfSpan - 1)
        // to _halfSpan: with a half span of 35 it reads 34 silent frames and input frames 0 to 35,
        // so the first output appears once input frame 35 has arrived.
        _position = 0;
        _remainder = 0;
    }

    /// <summary>Gets the most interleaved frames <see cref="Process" /> can produce from
    /// <paramref name="inputFrames" /> frames plus everything held over from earlier calls.
    /// </summary>
    /// <param name="inputFrames">The input frame count.</param>
    /// <returns>The most output frames <paramref name="inputFrames" /> frames can yield.</returns>
    public int MaxOutputFrames(int inputFrames) =>
        (int)(((long)inputFrames * _denominator) / _step) + 2;

    /// <summary>Gets, for a given rate pair, a number of input frames that lets
    /// <paramref name="outputFrames" /> output frames be produced in one call, given an empty
    /// history.
    /// </summary>
    /// <param name="inputRate">The input rate, in Hz.</param>
    /// <param name="outputRate">The output rate, in Hz.</param>
    /// <param name="outputFrames">The output frame count.</param>
    /// <returns>A frame count to size <see cref="Process" />' input and history for.</returns>
    public static int MaxInputNeeded(int inputRate, int outputRate, int outputFrames) =>
        (int)(((long)outputFrames * inputRate) / outputRate) + (2 * HalfSpanFor(CutoffFor(inputRate, outputRate))) + 8;

    /// <summary>Gets the number of input frames following the frames already held over from
    /// earlier calls that are needed before <paramref name="outputFrames" /> output frames can be
    /// produced.</summary>
    /// <param name="outputFrames">The output frame count.</param>
    /// <returns>The input frame count still needed; 0 when enough input is already held over.
    /// </returns>
    public int InputNeeded(int outputFrames)
    {
        // A request for zero or fewer frames needs no input.
        if (outputFrames <= 0)
        {
            return 0;
        }

        // The last requested output lies (n - 1) steps past the current position, counting the
        // pending remainder: at 44100 to 48000 with _remainder 0 and n = 161, that is 160 * 147 /
        // 160 = 147 frames ahead.
        var last = _position + ((_remainder + ((outputFrames - 1) * _step)) / _denominator);
        var available = _start + _count - 1;
        // That frame's window reaches _halfSpan frames beyond it, and whatever part of the window
        // lies past the last held frame is still needed.
        return (int)Math.Max(0, last + _halfSpan - available);
    }

    /// <summary>Converts input frames to the output rate.</summary>
    /// <param name="input">The input frames; a multiple of the channel count long, at most
    /// <see cref="_maxInputFrames" /> frames.</param>
    /// <param name="output">Where the produced frames are written; it is filled front to back and
    /// one partial output frame is never started.</param>
    /// <returns>How many output frames were written at the start of <paramref name="output" />: 0 or
    /// more, as many as fit and have enough input behind them.</returns>
    /// <exception cref="ArgumentException">A length is not a whole number of frames, or
    /// <paramref name="input" /> holds more than <see cref="_maxInputFrames" /> frames.</exception>
    /// <exception cref="InvalidOperationException">The input and the frames already held do not
    /// fit in the history buffer.</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        var channels = _channels;
        // Both spans must hold whole frames, because the channel stride is applied to each of
        // them.
        if (input.Length % channels != 0 || output.Length % channels != 0)
        {
            throw new ArgumentException("The length must be a multiple of the channel count.");
        }

        var inputFrames = input.Length / channels;
        // The limit is the maxInputFrames given at construction, which also sized the history
        // buffer.
        if (inputFrames > _maxInputFrames)
        {
            throw new ArgumentException($"At most {_maxInputFrames} frames can be given at once.",
                nameof(input));
        }

        // If callers keep passing an output span too small to drain the history, held frames pile
        // up until the next input no longer fits; this throws rather than overrunning the buffer.
        if ((_count + inputFrames) * channels > _buffer.Length)
        {
            throw new InvalidOperationException(
                "The output of earlier calls was not taken: the resampler holds more input than it "
                + "can.");
        }

        // New input is appended after the held frames, so the buffer stays one contiguous run
        // starting at absolute frame _start.
        input.CopyTo(_buffer.AsSpan(_count * channels));
        _count += inputFrames;
        // most is the absolute index of the newest frame held.
        var most = _start + _count - 1;
        var outputFrames = output.Length / channels;
        var written = 0;
        // An output frame is produced only when its whole window, up to _position + _halfSpan, has
        // arrived; otherwise the loop stops and the position carries over to the next call.
        while (written < outputFrames && _position + _halfSpan <= most)
        {
            // The window's first frame, _position - _halfSpan + 1, becomes a buffer index once
            // _start is subtracted.
            var first = (int)(_position - _halfSpan + 1 - _start);
            // The remainder over _denominator is the fractional position: scaling it by Phases
            // picks the table row below it, and the leftover becomes the blend weight. With 44100
            // to 48000 and _remainder 80, 80 * 256 / 160 = 128 exactly, giving row 128 and weight
            // 0. Because _remainder stays below _denominator, row is at most 255 and row + 1 at
            // most 256.
            var sixteenths = (long)_remainder * Phases;
            var row = (int)(sixteenths / _denominator);
            var weight = (float)(sixteenths - ((long)row * _denominator)) / _denominator;
            Convolve(first, row, weight, output.Slice(written * channels, channels));
            ++written;
            // The position advances by the exact rational step, carrying the fraction into the
            // whole part once it reaches the denominator, so no drift builds up: at 147/160 the
            // remainder goes 0, 147, then 294 - 160 = 134 as the position moves on by one.
            _position += _stepWhole;
            _remainder += _stepPart;
            if (_remainder >= _denominator)
            {
                _remainder -= _denominator;
                ++_position;
            }
        }

        // Frames before the next output's window start will never be read again, so they are
        // shifted out.
        var discard = (int)(_position - _halfSpan + 1 - _start);
        if (discard > 0)
        {
            // The count is capped at the frames held, which keeps the copy length from going
            // negative.
            discard = Math.Min(discard, _count);
            // Array.Copy handles this overlapping move to the front of the same array.
            Array.Copy(_buffer, discard * channels, _buffer, 0, (_count - discard) * channels);
            _count -= discard;
            _start += discard;
        }

        return written;
    }

    /// <summary>Convolves the <c>_taps </c>frames starting at a buffer position with the filter
    /// table, interpolates between the two tabulated phase rows around the output position, and
    /// writes the <c>_channels </c>results.</summary>
    /// <param name="first">The buffer position of the first tap.</param>
    /// <param name="row">The output position's row in the (<see cref="Phases" /> + 1)-row
    /// table.</param>
    /// <param name="weight">The fraction of the way from row <paramref name="row" /> to row
    /// <paramref name="row" /> + 1.</param>
    /// <param name="frame">Where the output frame is written.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Convolve(int first, int row, float weight, Span<float> frame)
    {
        var channels = _channels;
        var taps = _taps;
        var low = _table.AsSpan(row * taps, taps);
        var high = _table.AsSpan((row + 1) * taps, taps);
        // The source slice covers exactly _taps frames of all channels from the first tap, so an
        // index past the held frames throws here.
        var source = _buffer.AsSpan(first * channels, ((taps - 1) * channels) + channels);
        for (var channel = 0; channel < channels; ++channel)
        {
            var a = 0f;
            var b = 0f;
            var position = channel;
            for (var tap = 0; tap < low.Length; ++tap)
            {
                var value = source[position];
                a += value * low[tap];
                b += value * high[tap];
                position += channels;
            }

            // Each channel is filtered with both neighbouring phase rows and the two results are
            // blended linearly by weight, which refines the 256-step phase grid: a weight of 0.25
            // gives a + 0.25 * (b - a).
            frame[channel] = a + (weight * (b - a));
        }
    }

    /// <summary>Gets the low-pass cutoff for a rate pair.</summary>
    /// <param name="inputRate">The input rate, in Hz.</param>
    /// <param name="outputRate">The output rate, in Hz.</param>
    /// <returns>The cutoff, as a fraction of the input rate.</returns>
    private static double CutoffFor(int inputRate, int outputRate) =>
        0.5 * Math.Min(1.0, (double)outputRate / inputRate) * CutoffFraction;

    /// <summary>Gets how many input frames cover <see cref="ZeroCrossings" /> sinc zero crossings
    /// on one side of the output instant for a cutoff.</summary>
    /// <param name="cutoff">The low-pass cutoff, as a fraction of the input rate.</param>
    /// <returns>The filter half-length in input frames.</returns>
    private static int HalfSpanFor(double cutoff) => (int)Math.Ceiling(ZeroCrossings / (2.0 * cutoff));

    /// <summary>Builds the polyphase filter table: for each of 0..<see cref="Phases" /> fractional
    /// output positions, a normalised (so the passband gain is 1) windowed-sinc kernel
    /// laid out phase-major.</summary>
    /// <param name="cutoff">The low-pass cutoff, as a fraction of the input rate.</param>
    /// <param name="halfSpan">The filter half-length.</param>
    /// <param name="taps">The filter length: <c>2 * </c><paramref name="halfSpan" />.</param>
    /// <returns>A <c>(</c><see cref="Phases" /> <c>+ 1) * </c><paramref name="taps" /> array, row
    /// <c>i </c>being the kernel for the output position <c>i / </c><see cref="Phases" />,
    /// normalised to sum to 1.</returns>
    private static float[] BuildTable(double cutoff, int halfSpan, int taps)
    {
        // Phases + 1 rows are built so that row 256, the kernel for an offset of a whole frame,
        // exists for the blend when row is 255.
        var table = new float[(Phases + 1) * taps];
        // The Kaiser window is I0(beta * sqrt(1 - u * u)) / I0(beta), which is 1 at the centre and
        // falls to 1 / I0(8) at the edges.
        var windowNorm = BesselI0(KaiserBeta);
        var raw = new double[taps];
        for (var phase = 0; phase <= Phases; ++phase)
        {
            var frac = phase / (double)Phases;
            var gainSum = 0.0;
            for (var tap = 0; tap < taps; ++tap)
            {
                // x is the distance in input frames between the output instant and the tap's
                // frame: at phase 0 with a half span of 35, tap 0 is 34 frames away, and the last
                // tap lies at -35, where the window is 0.
                var x = frac - (tap - (halfSpan - 1));
                var t = 2.0 * cutoff * x;
                // At t = 0 the sinc's limit of 1 is used directly, avoiding 0 / 0.
                var sinc = Math.Abs(t) < 1e-12 ? 1.0 : Math.Sin(Math.PI * t) / (Math.PI * t);
                var u = x / halfSpan;
                var window = Math.Abs(u) >= 1.0 ? 0.0 : BesselI0(KaiserBeta * Math.Sqrt(1.0 - (u * u))) / windowNorm;
                // The sinc is scaled by 2 * cutoff, the gain of an ideal low-pass filter at this
                // cutoff.
                raw[tap] = 2.0 * cutoff * sinc * window;
                gainSum += raw[tap];
            }

            // Each row is divided by its own sum so that every phase passes a constant signal at a
            // gain of exactly 1, rather than a gain that varies slightly with the fractional
            // position.
            for (var tap = 0; tap < taps; ++tap)
            {
                table[phase * taps + tap] = (float)(raw[tap] / gainSum);
            }
        }

        return table;
    }

    /// <summary>Gets the value of the zeroth-order modified Bessel function of the first kind,
    /// which the Kaiser window is written in terms of, in double precision, by summing its power
    /// series.</summary>
    /// <param name="x">The argument.</param>
    /// <returns>The modified Bessel function's value at <paramref name="x" />.</returns>
    private static double BesselI0(double x)
    {
        // Sums the series of ((x / 2)^k / k!)^2, building each term from the previous one by
        // multiplying by (x / 2) / k; for x = 8 the terms rise to a peak near k = 4 and then
        // shrink.
        var sum = 1.0;
        var term = 1.0;
        var half = x / 2.0;
        for (var k = 1; k < 200; ++k)
        {
            term *= half / k;
            var power = term * term;
            sum += power;
            // The loop stops once a term falls below 1e-16 of the sum, where it no longer changes
            // a double, or after 199 terms.
            if (power < sum * 1e-16)
            {
                break;
            }
        }

        return sum;
    }

    /// <summary>Gets the greatest common divisor of two positive integers with Euclid's
    /// algorithm.</summary>
    /// <param name="a">One integer.</param>
    /// <param name="b">The other integer.</param>
    /// <returns>The greatest common divisor of <paramref name="a" /> and
    /// <paramref name="b" />.</returns>
    private static int GreatestCommonDivisor(int a, int b)
    {
        // Euclid's algorithm: for 44100 and 48000 the pairs run (48000, 44100), (44100, 3900),
        // (3900, 1200), (1200, 300) and (300, 0), giving 300.
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return a;
    }
}
