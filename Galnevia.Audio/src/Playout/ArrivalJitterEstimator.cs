/*
 * Keeps a ring of the last 128 transit times for the baseline and a ring of the last 500 bucketed
 * excesses over it. A histogram of counts sits beside the second ring, so a quantile is one pass
 * over 400 buckets. ResetBaseline restarts only the transit reference, while Reset also empties
 * the histogram.
 */
namespace Galnevia.Audio.Playout;

/// <summary>
/// Estimates network jitter from packet arrival times.
///
/// A packet's transit time is its arrival time less where its sequence number puts it in playout
/// time. What the jitter buffer must hold back is how much each packet's transit exceeds the
/// <em>shortest transit seen recently</em> — not the distance from the mean.
///
/// The baseline is the minimum over the recent past rather than all time, so a route change re-bases
/// instead of reading as permanent jitter.
/// </summary>
sealed class ArrivalJitterEstimator
{
	/// <summary>How many recent packets the baseline is the minimum of.</summary>
	public const int BaselinePackets = 128;

	public const int HistoryPackets = 500;

	/// <summary>Fewer packets than this and there is no quantile yet.</summary>
	public const int MinSamples = 25;

	/// <summary>Milliseconds above the baseline.</summary>
	const int Buckets = 400;

	readonly long _frameMicros;
	readonly long[] _transit = new long[BaselinePackets];
	readonly ushort[] _history = new ushort[HistoryPackets];
	readonly int[] _counts = new int[Buckets];

	int _transitCount;
	int _transitNext;

	int _historyCount;
	int _historyNext;

	bool _hasBase;
	uint _baseSequence;
	long _baseArrivalMicros;

	public ArrivalJitterEstimator(long frameMicros) => _frameMicros = frameMicros;

	public int Samples => _historyCount;

	/// <summary>Start learning the network again, as though the stream had just begun.</summary>
	public void ResetBaseline()
	{
		_hasBase = false;
		_transitCount = 0;
		_transitNext = 0;
	}

	/// <summary>
	/// Forget what this link is like, not just when to start counting.
	/// </summary>
	public void Reset()
	{
		ResetBaseline();
		Array.Clear(_counts);
		_historyCount = 0;
		_historyNext = 0;
	}

	public void Add(uint sequence, long arrivalMicros)
	{
		if (!_hasBase)
		{
			_hasBase = true;
			_baseSequence = sequence;
			_baseArrivalMicros = arrivalMicros;
		}

		// The sequence, not the arrival count: loss is not jitter.
		var expectedMicros = _baseArrivalMicros + unchecked((int) (sequence - _baseSequence)) * _frameMicros;
		var transit = arrivalMicros - expectedMicros;

		_transit[_transitNext] = transit;
		_transitNext = (_transitNext + 1) % BaselinePackets;

		if (_transitCount < BaselinePackets)
			_transitCount++;

		var baseline = long.MaxValue;
		// Until the ring is full it has been filled from index 0, so the first _transitCount
		// entries are exactly the valid ones.
		for (var i = 0; i < _transitCount; i++)
			baseline = Math.Min(baseline, _transit[i]);

		// Whole milliseconds above the baseline; the last bucket holds everything beyond it.
		var above = (int) Math.Min((transit - baseline) / 1000, Buckets - 1);

		if (_historyCount == HistoryPackets)
		{
			// Once 500 are held, the oldest bucket's count is removed before its slot is
			// overwritten.
			_counts[_history[_historyNext]]--;
		}
		else
		{
			_historyCount++;
		}

		_history[_historyNext] = (ushort) above;
		_counts[above]++;
		_historyNext = (_historyNext + 1) % HistoryPackets;
	}

	public int QuantileMilliseconds(double fraction)
	{
		if (_historyCount < MinSamples)
			return -1;

		var target = (int) Math.Ceiling(fraction * _historyCount);

		var covered = 0;
		for (var i = 0; i < Buckets; i++)
		{
			covered += _counts[i];
			// Returns the bucket's upper edge in milliseconds; with 500 samples and 0.95 the
			// target is 475.
			if (covered >= target)
				return i + 1;
		}

		return Buckets;
	}
}
