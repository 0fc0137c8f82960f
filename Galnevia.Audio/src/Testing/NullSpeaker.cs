/*
 * Takes interleaved PCM through Write and follows it frame by frame with two separate pieces of
 * state. Each frame is copied into a window buffer. When that buffer fills, Analyse hands it to
 * the FrequencyMeter and records a SpeakerWindow. Each frame is also classed as silent or not, and
 * the first sound after a silent run calls EndSilence, which records the run as a gap only if
 * sound came before it. All positions and counts are in frames per channel.
 */
namespace Galnevia.Audio.Testing;

/// <summary>
/// A sink with no device at the end of it, which measures what would have been played: the level
/// and tone of each window, and the gaps of silence between sound.
/// </summary>
public sealed class NullSpeaker : IPcmSink
{
	readonly int _windowSamples;
	readonly int _minGapSamples;
	readonly int _silenceThreshold;
	readonly int _maxRecords;
	readonly int _analyseEvery;

	readonly short[] _window;
	readonly FrequencyMeter _meter;

	readonly List<SpeakerWindow> _windows = new();
	readonly List<SpeakerGap> _gaps = new();
	/// <summary>
	/// _filled counts frames in the current window. _windowStart is the run position of that
	/// window's first frame. _silentRun is the frames of silence since the last sound.
	/// </summary>
	int _filled;
	int _windowCount;
	long _windowStart;
	long _silentRun;
	bool _soundSeen;

	/// <param name="windowMilliseconds">
	/// The analysis window, and through it the frequency resolution: 100 milliseconds is 10 hertz.
	/// </param>
	/// <param name="minGapMilliseconds">
	/// The shortest silence worth reporting.
	/// </param>
	/// <param name="silenceThreshold">
	/// A sample only counts as silent when every channel is within this of zero.
	/// </param>
	/// <param name="analyseEvery">
	/// To measure only every Nth window. One means every window.
	/// </param>
	/// <param name="maxRecords">
	/// Bounds the lists which hold the results of a run, whose memory otherwise grows without bound.
	/// The newest are kept, and the count is always the whole run.
	/// </param>
	public NullSpeaker(PcmFormat format, int windowMilliseconds = 100,
	                   int minGapMilliseconds = 2, int silenceThreshold = 2,
	                   int maxRecords = 100_000, int analyseEvery = 1)
	{
		format.Validate();
		ArgumentOutOfRangeException.ThrowIfLessThan(windowMilliseconds, 10);
		ArgumentOutOfRangeException.ThrowIfLessThan(minGapMilliseconds, 1);
		ArgumentOutOfRangeException.ThrowIfNegative(silenceThreshold);
		ArgumentOutOfRangeException.ThrowIfLessThan(maxRecords, 1);
		ArgumentOutOfRangeException.ThrowIfLessThan(analyseEvery, 1);

		Format = format;
		_analyseEvery = analyseEvery;
		_windowSamples = format.SamplesPerChannel(windowMilliseconds);
		_minGapSamples = format.SamplesPerChannel(minGapMilliseconds);
		_silenceThreshold = silenceThreshold;
		_maxRecords = maxRecords;
		_window = new short[_windowSamples * format.Channels];
		_meter = new FrequencyMeter(format.SampleRate, _windowSamples);
	}

	public PcmFormat Format { get; }
	/// <summary>
	/// In frames: each Write adds the span length divided by the channel count.
	/// </summary>
	public long SamplesWritten { get; private set; }

	public IReadOnlyList<SpeakerWindow> Windows => _windows;
	public IReadOnlyList<SpeakerGap> Gaps => _gaps;

	/// <summary>The whole run, even once the list no longer holds all of it.</summary>
	public int GapCount { get; private set; }

	public long LongestGapSamples { get; private set; }

	/// <summary>
	/// The trailing silence, so far. A bounded run has to look at this, or a cut at the end counts
	/// no gaps at all, because the gaps are only counted when sound comes back.
	/// </summary>
	public long CurrentSilenceSamples => _silentRun;

	/// <summary>
	/// Whether there is a gap to see at all. A link that was never open is silent from the first
	/// sample, and is not a gap.
	/// </summary>
	public bool HasHeardSound => _soundSeen;

	public void Write(ReadOnlySpan<short> samples)
	{
		var channels = Format.Channels;
		if (samples.Length % channels != 0)
			throw new ArgumentException("The length must be a multiple of the channel count.", nameof(samples));

		var frames = samples.Length / channels;
		for (var f = 0; f < frames; f++)
		{
			// Silence means every channel.
			var silent = true;
			for (var c = 0; c < channels; c++)
			{
				var sample = samples[f * channels + c];
				_window[_filled * channels + c] = sample;

				// Strictly beyond the threshold, so with the default of 2, a sample from -2 to 2
				// is silent.
				if (sample > _silenceThreshold || sample < -_silenceThreshold)
					silent = false;
			}

			if (silent)
			{
				_silentRun++;
			}
			else
			{
				// The position is this frame's index in the whole run, because SamplesWritten is
				// only advanced after the loop. _soundSeen is set after the call, so silence
				// before the first sound is never reported.
				EndSilence(SamplesWritten + f);
				_soundSeen = true;
			}

			// A part-filled window at the end of a call carries over into the next Write.
			if (++_filled == _windowSamples)
				Analyse();
		}

		SamplesWritten += frames;
	}

	/// <summary>
	/// The silence has ended, with sound on both sides. Leading and trailing silence does not count:
	/// there is no sound before it, or none after.
	/// </summary>
	void EndSilence(long position)
	{
		if (_soundSeen && _silentRun >= _minGapSamples)
		{
			GapCount++;
			LongestGapSamples = Math.Max(LongestGapSamples, _silentRun);

			// When the list is full the oldest gap is dropped, but GapCount and LongestGapSamples
			// still include it.
			if (_gaps.Count == _maxRecords) _gaps.RemoveAt(0);
			// Sound at frames 0 to 9, silence over 10 to 109 and sound again at 110 gives a run of
			// 100 ending at position 110, so the gap is (10, 100).
			_gaps.Add(new(position - _silentRun, _silentRun));
		}

		_silentRun = 0;
	}

	void Analyse()
	{
		var index = _windowCount++;
		// Skipped windows still take an index and advance _windowStart, so the windows that are
		// recorded keep their place in the run.
		if (index % _analyseEvery == 0)
		{
			var measured = _meter.Measure(_window, Format.Channels);

			if (_windows.Count == _maxRecords) _windows.RemoveAt(0);
			_windows.Add(new(index, _windowStart, measured.RmsDbfs, measured.FrequencyHz,
			                 measured.ToneLevelDbfs, measured.ToneFraction));
		}

		_windowStart += _windowSamples;
		_filled = 0;	// Every sample is overwritten as it arrives, so there is nothing to clear.
	}
}
