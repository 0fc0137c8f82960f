/*
 * Keeps short histories of frame arrivals and decoder timing for one stream, and turns them into a
 * cause and a one-line reading when the stream falls behind. Arrived fills a 64-slot ring.
 * Decoding/Decoded and Handing/Handed bracket each decode call and each hand-off: they store the
 * start tick while the step runs and 0 when it ends. Decoded adds call times into one-second
 * buckets that Roll rotates under _gate. Judge reads all of this at a given Stopwatch tick and
 * takes the first cause whose test holds.
 */
using System.Diagnostics;
using System.Globalization;

namespace Galnevia.Client.Core;

internal sealed class DecodeLag
{
    /// <summary>
    /// How many arrivals are kept to see the spacing between pictures.
    /// </summary>
    internal const int Kept = 64;

    private readonly long[] _arrivals = new long[Kept];
    private readonly int[] _bytes = new int[Kept];
    private readonly bool[] _keyframes = new bool[Kept];
    private readonly object _gate = new();

    private long _count;
    private long _decodingSince;
    private long _handingSince;
    private long _bucketStart;
    private long _slowest;
    private long _slowestBefore;
    private long _ticks;
    private long _calls;
    private long _ticksBefore;
    private long _callsBefore;

    public void Arrived(long now, int bytes, bool keyframe)
    {
        // _count only grows, so the slot wraps and overwrites the oldest arrival: arrival number
        // 70 (zero-based) lands in slot 6.
        var slot = (int)(_count % Kept);
        _arrivals[slot] = now;
        _bytes[slot] = bytes;
        _keyframes[slot] = keyframe;
        _count++;
    }

    public void Decoding(long now)
    {
        // A nonzero value means a call is running; Judge reads it without the lock.
        Volatile.Write(ref _decodingSince, now);
    }

    public long Decoded(long started, long now)
    {
        Volatile.Write(ref _decodingSince, 0);
        // Clamped so that a now earlier than started adds 0 rather than a negative time.
        var ticks = Math.Max(0, now - started);

        lock (_gate)
        {
            Roll(now);
            _slowest = Math.Max(_slowest, ticks);
            _ticks += ticks;
            _calls++;
        }

        return ticks;
    }

    public void Handing(long now)
    {
        Volatile.Write(ref _handingSince, now);
    }

    public void Handed()
    {
        Volatile.Write(ref _handingSince, 0);
    }

    /// <summary>
    /// Describes in one line why the stream fell behind.
    /// </summary>
    public string Describe(byte streamId, long now, int queued, TimeSpan due)
    {
        Judge(streamId, now, queued, due, out var line);
        return line;
    }

    public DecodeLagCause Judge(byte streamId, long now, int queued, TimeSpan due, out string line)
    {
        var frequency = (double)Stopwatch.Frequency;
        double Ms(long ticks) => ticks * 1000d / frequency;

        var dueMs = due.TotalMilliseconds;
        // The time budget per queued frame: 4 frames due over 100 ms gives 25 ms each. With
        // nothing queued it is 0, and spacedOut can't hold.
        var each = queued > 0 ? dueMs / queued : 0d;

        var kept = (int)Math.Min(_count, Kept);
        // Caps queued at kept - 1 so the ring still holds the arrival before the oldest counted
        // one. With queued 10, first is the 11th-newest arrival, and the loop covers the 2nd- to
        // 11th-newest for size and keyframes.
        var waited = Math.Min(queued, kept - 1);
        var first = waited > 0 ? _arrivals[(int)((_count - 1 - waited) % Kept)] : now;
        var span = Ms(now - first);
        var bytes = 0;
        var keyframes = 0;
        for (var back = 1; back <= waited; back++)
        {
            var at = (int)((_count - 1 - back) % Kept);
            bytes = Math.Max(bytes, _bytes[at]);
            keyframes += _keyframes[at] ? 1 : 0;
        }

        // The longest spacing among the kept arrivals and how long ago it was.
        var slowest = 0d;
        var ago = 0d;
        // Compares neighbouring arrivals, newest first, so kept arrivals give kept - 1 spacings.
        // With fewer than two arrivals the loop doesn't run and both values stay 0.
        for (var back = 1; back < kept; back++)
        {
            long later = _arrivals[(int)((_count - back) % Kept)];
            long earlier = _arrivals[(int)((_count - back - 1) % Kept)];
            var spacing = Ms(later - earlier);
            if (spacing > slowest)
            {
                slowest = spacing;
                ago = Ms(now - later);
            }
        }

        var decodingSince = Volatile.Read(ref _decodingSince);
        var handingSince = Volatile.Read(ref _handingSince);
        // Time a still-running call has taken so far, or 0 when no call is running.
        var inDecoder = decodingSince == 0 ? 0d : Ms(now - decodingSince);
        var inWindows = handingSince == 0 ? 0d : Ms(now - handingSince);

        double slowestCall, average;
        lock (_gate)
        {
            Roll(now);
            // The previous bucket is counted too, so the reading holds across a roll.
            slowestCall = Ms(Math.Max(_slowest, _slowestBefore));
            var calls = _calls + _callsBefore;
            average = calls > 0 ? Ms(_ticks + _ticksBefore) / calls : 0d;
        }

        var waiting = decodingSince != 0
            ? Format($"in a call for {inDecoder:0.#} ms")
            : handingSince != 0
                ? Format($"handing a picture to the windows for {inWindows:0.#} ms")
                : "between pictures";

        // Causes are tested in a fixed order, mostly against half the due time. With due 100 ms, a
        // call running 50 ms or more gives SlowCall even when the hand-off is slow too.
        var dueOver = inDecoder >= dueMs / 2;
        var hand = inWindows >= dueMs / 2;
        // Average call time reaching 90% of each: with each at 25 ms, an average of 22.5 ms
        // counts.
        var spacedOut = each > 0 && average >= each * 0.9;
        // The queued frames arrived within half the due time, which is read as a network burst.
        var prompt = span <= dueMs / 2;

        var cause = dueOver
            ? DecodeLagCause.SlowCall
            : hand
                ? DecodeLagCause.SlowWindows
                : spacedOut
                    ? DecodeLagCause.SlowerDecoder
                    : prompt
                        ? DecodeLagCause.NetworkBurst
                        : slowestCall >= dueMs / 2
                            ? DecodeLagCause.CatchingUp
                            : DecodeLagCause.NotClear;

        var reading = cause switch
        {
            DecodeLagCause.NetworkBurst => Format($"Stream {streamId}: a burst from the network filled the queue, and it is decoded as it came (the host is not told)"),
            DecodeLagCause.CatchingUp => Format($"Stream {streamId}: a long call of the decoder filled the queue, and the decoder catches up (the host is not told)"),
            DecodeLagCause.SlowCall => Format($"Stream {streamId} fell behind, it looks like a slow call of the decoder"),
            DecodeLagCause.SlowWindows => Format($"Stream {streamId} fell behind, it looks like the windows slow to take a picture"),
            DecodeLagCause.SlowerDecoder => Format($"Stream {streamId} fell behind, it looks like a decoder slower than the stream"),
            _ => Format($"Stream {streamId} fell behind, it looks like nothing clear"),
        };

        line = reading +
            Format($": the {waited} frames queued arrived over {span:0} ms (due over {dueMs:0} ms), ") +
            Format($"the longest wait between frames {slowest:0} ms, {ago:0} ms ago; the largest of them {bytes / 1024.0:0.#} KB, {keyframes} keyframe(s); ") +
            Format($"the decoder {waiting}, its longest call {slowestCall:0.#} ms and {average:0.##} ms on average in the last seconds");
        return cause;
    }

    private void Roll(long now)
    {
        // A zero start means no bucket exists yet, so the first call only opens one.
        if (_bucketStart == 0)
        {
            _bucketStart = now;
            return;
        }

        var age = now - _bucketStart;
        if (age < Stopwatch.Frequency)
        {
            return;
        }

        // A bucket that began two or more seconds ago holds nothing recent, so it is dropped. One
        // begun 1.5 s ago becomes the previous bucket instead.
        var stale = age >= 2L * Stopwatch.Frequency;
        _slowestBefore = stale ? 0 : _slowest;
        _ticksBefore = stale ? 0 : _ticks;
        _callsBefore = stale ? 0 : _calls;
        _slowest = 0;
        _ticks = 0;
        _calls = 0;
        _bucketStart = now;
    }

    private static string Format(FormattableString text)
    {
        // The invariant culture gives the same decimal point and digits on every machine.
        return text.ToString(CultureInfo.InvariantCulture);
    }
}
