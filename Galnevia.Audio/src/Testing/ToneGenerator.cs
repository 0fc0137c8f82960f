/*
 * Produces a sine at a set frequency and level by stepping a 64-bit phase accumulator once per
 * frame, writing the same sample to every channel.
 */
namespace Galnevia.Audio.Testing;

/// <summary>
/// An endless tone, for driving the codec with a signal whose frequency is known.
///
/// The phase is an integer accumulator rather than degrees added up in a double: degrees mod 360
/// lose precision over a long run, and the lost part is frequency.
/// </summary>
public sealed class ToneGenerator
{
	// The accumulator wraps at 2^64, one whole turn. 2^64, not 2^64 - 1: the latter is not a double.
	const double TwoPow64 = 18446744073709551616d;
	const double TwoPow53 = 9007199254740992d;

	readonly PcmFormat _format;
	ulong _phase;
	ulong _increment;

	double _frequencyHz;
	double _levelDbfs;
	double _amplitude;

	public ToneGenerator(PcmFormat format, double frequencyHz, double levelDbfs = -20)
	{
		format.Validate();
		_format = format;

		FrequencyHz = frequencyHz;
		LevelDbfs = levelDbfs;
	}

	public PcmFormat Format => _format;

	public double FrequencyHz
	{
		get => _frequencyHz;
		set
		{
			if (!(value > 0) || !(value < _format.SampleRate / 2d))
				throw new ArgumentOutOfRangeException(nameof(value), value,
				                                      "The frequency must be above 0 and below half the sample rate.");

			_frequencyHz = value;
			// The step is the fraction of a turn per frame, scaled to 2^64; for example, 1000 Hz
			// at 48000 is 1/48 of a turn. The range check keeps that fraction below one half, so
			// the product fits in an ulong. The phase is not reset, so a change of frequency stays
			// continuous.
			_increment = (ulong) Math.Round(value / _format.SampleRate * TwoPow64);
		}
	}

	public double LevelDbfs
	{
		get => _levelDbfs;
		set
		{
			if (!(value <= 0))
				throw new ArgumentOutOfRangeException(nameof(value), value, "The level must not be above full scale.");

			_levelDbfs = value;
			// Full scale is 32767, and -20 dBFS gives a tenth of that, about 3277.
			_amplitude = 32_767 * Math.Pow(10, value / 20);
		}
	}

	/// <summary>The position in frames.</summary>
	public long Position { get; private set; }

	public void Seek(long position)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(position);

		Position = position;
		// Fill adds the step once per frame starting from zero, so the step times the frame count,
		// wrapped at 2^64, is the phase Fill would reach at the current frequency.
		_phase = unchecked(_increment * (ulong) position);
	}

	public void Fill(Span<short> samples)
	{
		var channels = _format.Channels;
		if (samples.Length % channels != 0)
			throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));

		for (var i = 0; i < samples.Length; i += channels)
		{
			// The top 53 bits fit a double's mantissa exactly and map onto an angle in [0, 2π).
			double angle = (_phase >> 11) * (2 * Math.PI / TwoPow53);
			var sample = (short) Math.Round(_amplitude * Math.Sin(angle));

			for (var c = 0; c < channels; c++)
				samples[i + c] = sample;

			unchecked { _phase += _increment; }
		}

		Position += samples.Length / channels;
	}
}
