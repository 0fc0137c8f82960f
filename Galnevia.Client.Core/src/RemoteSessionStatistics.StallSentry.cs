/*
 * Watches one stream's counters over time and turns them into stall reports that begin, repeat and
 * end. Each Next call adds a timestamped reading to a sliding window, compares the window's oldest
 * reading with the newest, and Judge names the first stage that did not move. The fields
 * _standing, _place, _since and _told carry an open stall from call to call. Reset drops the
 * window and closes any open stall. Timestamps are milliseconds and should not go backwards.
 */
namespace Galnevia.Client.Core;

/// <summary>
/// Tells the user the video has stopped, and where, and that it has started again,
/// and keeps telling them while it is still stopped, but not too often, and
/// never about an ordinary reorder.
/// </summary>
/// <remarks>
/// It judges a window of at least <see cref="AfterMs"/> of counter readings and
/// names the first stage where nothing moved: chunks, whole frames, decoding or
/// presentation. A host that sends only on change may fall silent without a
/// stall; one that always sends may not.
/// </remarks>
internal sealed class StallSentry(bool hostAlwaysSends)
{
    /// <summary>How long it may last before it is said at all. Also the shortest window judged on.</summary>
    public const int AfterMs = 3_000;

    /// <summary>How long it may last before it is repeated.</summary>
    public const int RepeatMs = 10_000;

    readonly Queue<(long Ticks, StreamCounters Counters)> _window = new();

    bool _standing;
    StallPlace _place;
    long _since;
    long _told;

    /// <summary>
    /// The report due now for the counters read at <paramref name="now"/>, if
    /// there is one. A repeat is only ever made on a call, no sooner than
    /// <see cref="RepeatMs"/> after the last report.
    /// </summary>
    /// <remarks>
    /// <paramref name="now"/> moves on only when a reading does: nothing here
    /// needs to know the time while no record has spoken.
    /// </remarks>
    public StallTurn? Next(long now, in StreamCounters counters)
    {
        _window.Enqueue((now, counters));
        // Keeps at least two readings and drops the oldest while the next one is already AfterMs
        // old. For example, with readings at 0, 1000, 2000, 3000 and now 4000, the reading at 0
        // goes, and the window runs from 1000, three seconds.
        while (_window.Count > 2 && now - _window.ElementAt(1).Ticks >= AfterMs)
        {
            _window.Dequeue();
        }

        var (then, before) = _window.Peek();
        var timeSeconds = (now - then) / 1000.0;

        // Too early to have an opinion either way.
        if (now - then < AfterMs)
        {
            // This covers the first readings, including a window of one, where now equals then.
            return null;
        }

        // Every counter here is a difference across the window, except AwaitingKeyframe, which
        // comes from the newest reading.
        var moved = Moved(before, counters);
        var place = Judge(before, moved, counters);

        if (_standing)
        {
            if (place is null)
            {
                _standing = false;
                // The stall's length is measured from _since, so it includes the quiet window that
                // first exposed it.
                return new StallTurn(StallTurnKind.Ended, _place, (now - _since) / 1000.0, moved, timeSeconds);
            }

            // Repeats come no more than once per RepeatMs. Between repeats, _place can lag behind
            // a stall that has moved to another stage.
            if (now - _told >= RepeatMs)
            {
                _told = now;
                _place = place.Value;
                return new StallTurn(StallTurnKind.GoesOn, _place, (now - _since) / 1000.0, moved, timeSeconds);
            }

            return null;
        }

        if (place is { } where)
        {
            _standing = true;
            _place = where;
            // The stall dates from the oldest reading in the window, so a Began report always
            // states at least AfterMs.
            _since = then;
            _told = now;
            return new StallTurn(StallTurnKind.Began, where, timeSeconds, moved, timeSeconds);
        }

        return null;
    }

    /// <summary>
    /// The situation changes outright: forget the window, and end a standing
    /// stall so it is not blamed on what follows.
    /// </summary>
    public StallTurn? Reset(long now)
    {
        // With fewer than two readings there is nothing to compare, so the report carries zero
        // movement and a zero window.
        var moved = _window.Count > 1
            ? Moved(_window.Peek().Item2, _window.Last().Item2)
            : default;
        var timeSeconds = _window.Count > 1
            ? (now - _window.Peek().Item1) / 1000.0
            : 0;
        _window.Clear();

        if (!_standing)
        {
            return null;
        }

        _standing = false;
        return new StallTurn(StallTurnKind.Ended, _place, (now - _since) / 1000.0, moved, timeSeconds);
    }

    /// <summary>Where the last standstill stands, for a report that nothing has spoken since it began.</summary>
    public (StallPlace Place, double Seconds)? Current(long now) =>
        _standing ? (_place, (now - _since) / 1000.0) : null;

    /// <summary>
    /// Stages are checked in pipeline order, and the first one that did not move is the place
    /// named. A null result means video flowed, or a host that sends only on change was quiet, and
    /// either one ends an open stall.
    /// </summary>
    StallPlace? Judge(in StreamCounters oldest, in StreamCounters moved, in StreamCounters now)
    {
        // The receiver itself is waiting for a keyframe, and nothing has been
        // decoded since.
        if (now.AwaitingKeyframe && moved.Decoded == 0)
        {
            return StallPlace.NoKeyframe;
        }

        if (moved.Chunks == 0)
        {
            // A host that sends only on change may simply have nothing to send.
            // One that always sends, or one that has never produced a frame,
            // has stopped.
            return hostAlwaysSends || now.Frames == 0 ? StallPlace.NoFrames : null;
        }

        if (moved.Frames == 0)
        {
            return StallPlace.NotWhole;
        }

        if (moved.Decoded == 0)
        {
            return StallPlace.NotDecoded;
        }

        // Only a receiver that reports presentation at all can say it stopped there.
        return oldest.Shown >= 0 && now.Shown >= 0 && moved.Shown == 0
            ? StallPlace.NotShown
            : null;
    }

    /// <summary>
    /// A negative Shown means presentation is not reported. The difference is then -1, so Judge
    /// never names NotShown for it.
    /// </summary>
    static StreamCounters Moved(in StreamCounters from, in StreamCounters to) => new(
        to.Chunks - from.Chunks,
        to.Frames - from.Frames,
        to.Decoded - from.Decoded,
        to.Shown >= 0 && from.Shown >= 0 ? to.Shown - from.Shown : -1,
        to.Dropped - from.Dropped,
        to.Damaged - from.Damaged,
        to.Repaired - from.Repaired,
        to.AwaitingKeyframe);
}

/// <summary>What the sentry has to say for itself on a given record, if anything.</summary>
internal readonly record struct StallTurn(
    StallTurnKind Kind,
    StallPlace Place,
    double Seconds,
    StreamCounters Last,
    double WindowSeconds);
