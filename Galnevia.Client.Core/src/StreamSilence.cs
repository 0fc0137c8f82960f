/*
 * Keeps one stream's account of silence in ticks at the given frequency, turned into picture slots
 * at the stream's rate. Heard counts gaps between arrivals longer than 500 ms as late silence.
 * Shown counts time when a newer change was known but none reached the screen as stalled silence.
 * TakeSilentSlots hands out both totals for a polled span and counts any silence still running up
 * to the span's end. Every count also grows an episode and a prepaid balance, which Settle spends
 * to forgive repeated pictures until the screen catches up or a timeout closes the episode;
 * _countedUntil keeps any span from being counted twice. Suspend and Reset bracket the times when
 * nothing is counted, and every public method holds one lock.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// What one stream heard - the last arrival, the last new picture, each with its change tag - and the silence the
/// counters are told apart with. Silence counted once and counted again would throw the numbers off: a new picture
/// is counted from when the waiting ended, and what was waited again by the render queue only from when a picture
/// was finished with.
/// </summary>
internal sealed class StreamSilence(long frequency)
{
    public static readonly TimeSpan Threshold = TimeSpan.FromMilliseconds(500);

    private readonly System.Threading.Lock _gate = new();
    private readonly long _frequency = frequency;
    /// <summary>
    /// The threshold in ticks; for example, a frequency of 10,000,000 gives 5,000,000 ticks.
    /// </summary>
    private readonly long _threshold = (long)(Threshold.TotalSeconds * frequency);

    private long _heard;
    private ushort _heardChange;
    /// <summary>
    /// The latest timestamp already counted; every new count starts no earlier than this.
    /// </summary>
    private long _countedUntil;
    /// <summary>
    /// Slots counted as silent but not yet handed back by Settle; this drops to zero whenever the
    /// episode closes.
    /// </summary>
    private long _prepaid;
    private long _late;
    private bool _episode;
    private ushort _episodeFrom;
    private long _episodeSlots;
    private long? _episodeEnded;
    private long? _episodeShown;
    private ushort? _episodeLastShown;
    private bool _episodeLastShownKnown;
    private ushort? _lastShown;
    private bool _suspended;

    private bool _hasHeard;
    private long _shownAt;
    private ushort _shownChange;
    private bool _hasShown;
    /// <summary>
    /// The time a change differing from the one on screen first became known; null while the screen
    /// is up to date.
    /// </summary>
    private long? _pendingSince;
    private int _rate;
    private long _lateStalled;

    /// <summary>A picture came. Returns false when it is older than the change already heard.</summary>
    public bool Heard(long timestamp, ushort change, int rate, bool alive)
    {
        using var _ = _gate.EnterScope();
        // The gap is counted from the later of the last arrival and _countedUntil, so time already
        // counted by Shown or TakeSilentSlots is left out. Example: frequency 1000, rate 60,
        // _heard 1000, _countedUntil 1200, timestamp 2000 gives 800*60/1000 = 48 slots.
        if (_hasHeard && !_suspended && timestamp - _heard > _threshold)
        {
            var silent = Slots(timestamp, Math.Max(_heard, _countedUntil), rate);
            _late += silent;
            AddSilentSlots(silent);
            _countedUntil = Math.Max(_countedUntil, timestamp);
            _episodeEnded = timestamp;
            // The episode closes, and prepaid is dropped, when a live stream's arrival carries the
            // same change the episode began at.
            if (alive && change == _episodeFrom) CloseEpisode();
        }
        // _heard moves even for a picture that will be rejected, so a repeated picture still ends
        // the silence.
        _heard = timestamp;
        // A picture counts as a duplicate only on a live stream, and only when it is behind the
        // change already heard; an equal change is accepted and returns true.
        var duplicate = alive && _hasHeard && Newer(_heardChange, change);
        _hasHeard = true;
        if (duplicate) return false;
        _heardChange = change;
        _rate = rate;
        // The ??= keeps the first moment a newer change was waiting, so later arrivals do not
        // shorten the stall.
        if (_hasShown && Newer(change, _shownChange))
        {
            _pendingSince ??= timestamp;
        }
        return true;
    }

    /// <summary>Another change reached the screen - wherever it came from: the decoder's own screen, or the connecting-screen window.</summary>
    public void Shown(long timestamp, ushort change)
    {
        using var _ = _gate.EnterScope();
        // A stall is counted only while a picture is waiting and more than the threshold has
        // passed since the later of the waiting start and the last picture shown.
        if (!_suspended && _pendingSince is { } pending && timestamp - Math.Max(pending, _shownAt) > _threshold)
        {
            var start = Math.Max(Math.Max(pending, _shownAt), _countedUntil);
            var silent = Slots(timestamp, start, _rate);
            _lateStalled += silent;
            AddSilentSlots(silent);
            _countedUntil = Math.Max(_countedUntil, timestamp);
            _episodeEnded = timestamp;
        }
        _shownAt = timestamp;
        _shownChange = change;
        _hasShown = true;
        // The waiting clock restarts now if the heard change differs from the one just shown;
        // otherwise the screen has caught up and the clock is cleared.
        _pendingSince = _heardChange != change ? timestamp : null;
    }

    /// <summary>Hands the silence back once - at most what was prepaid for a repeated picture - and remembers what came to the screen.</summary>
    public long Settle(long gap, ushort? lastShown, long now)
    {
        using var _ = _gate.EnterScope();
        // 15 * _frequency is 15 s in ticks: the episode closes 15 s after its silence ended, or 3 s after
        // the screen moved past that silence.
        if (_episode && _episodeEnded is { } ended && ((now - ended) > 15 * _frequency || (_episodeShown is { } shown && (now - shown) > 3 * _frequency)))
            CloseEpisode();
        // Example: gap 10 with prepaid 4 settles 4, returns 6 and leaves prepaid at 0.
        var settled = Math.Min(gap, _prepaid);
        _prepaid -= settled;
        RememberLastShown(lastShown);
        if (_episode && _episodeEnded is not null)
        {
            // Records the first moment after the silence that the screen shows a change different
            // from the one remembered when the episode began.
            if (_episodeShown is null && lastShown is not null && _episodeLastShown != lastShown) _episodeShown = now;
            // A ring can move and an exchange count without the pictures going faster than they arrived - the pictures
            // change only if fewer than half the ring's sequence numbers were lost in between, so anything closer means
            // the next change is back in the band and counting stops. 32768 bounds the distance: right at half, which a
            // periodic-IDR fill could top by a few, the test would never become true and every later stall would count
            // from the old point.
            if (lastShown is { } shownNow && (ushort)(shownNow - (_episodeFrom + Math.Min(_episodeSlots, short.MaxValue))) < 32768) CloseEpisode();
        }
        return gap - settled;
    }

    /// <summary>The silence since the last arrival and the counted-not-shown slots since the last accounting - the span decides whether
    /// either is stalling, so nothing is split on a wrongful cause just because the overlay polled in between. Counted once each: the
    /// span is not taken again, and anything that arrives later counts its own silence when it is told.</summary>
    public (long Late, long LateStalled) TakeSilentSlots(long from, long to, int rate, ushort? lastShown)
    {
        using var _ = _gate.EnterScope();
        // Returns zeros while suspended or before anything was heard; Suspend has already zeroed
        // the totals.
        if (_suspended || !_hasHeard) return (0, 0);
        // The totals gathered by Heard and Shown are handed out and zeroed together, so each is
        // returned once.
        var late = _late;
        _late = 0;
        var stalled = _lateStalled;
        _lateStalled = 0;
        // Silence in arrivals takes precedence; a stall on a waiting picture is only counted while
        // pictures still arrive.
        if (to - _heard > _threshold)
        {
            // Cut at the time the stream left, not at the start of the span that is counted: a silence that runs through polls
            // with no picture pending stays what it is, shown stalling or connection.
            var start = Math.Max(from, Math.Max(_heard, _countedUntil));
            var silent = Slots(to, start, rate);
            late += silent;
            AddSilentSlots(silent);
            // Moving _countedUntil to the end of the span means the next Heard or Shown counts
            // only what comes after this poll.
            _countedUntil = Math.Max(_countedUntil, to);
        }
        else if (_pendingSince is { } pending && to - Math.Max(pending, _shownAt) > _threshold)
        {
            var start = Math.Max(from, Math.Max(Math.Max(pending, _shownAt), _countedUntil));
            var silent = Slots(to, start, rate);
            stalled += silent;
            AddSilentSlots(silent);
            _countedUntil = Math.Max(_countedUntil, to);
        }
        RememberLastShown(lastShown);
        return (late, stalled);
    }

    /// <summary>The stream left or went away - anything silent after is only counted again when it is heard, never across what was in between.</summary>
    public void Suspend()
    {
        using var _ = _gate.EnterScope();
        // While suspended, Heard, Shown and TakeSilentSlots count nothing, and any waiting picture
        // and open totals are dropped.
        _suspended = true;
        CloseEpisode();
        _late = 0;
        _pendingSince = null;
        _lateStalled = 0;
    }

    /// <summary>The stream came back - silence is counted from here, and forgiveness runs out.</summary>
    public void Reset(long timestamp)
    {
        using var _ = _gate.EnterScope();
        _suspended = false;
        _heard = timestamp;
        _countedUntil = timestamp;
        CloseEpisode();
        _late = 0;
        _pendingSince = null;
        _lateStalled = 0;
        // The shown clock moves too, so time before the comeback cannot count as a stall.
        if (_hasShown) _shownAt = timestamp;
    }

    private void AddSilentSlots(long slots)
    {
        // The first counted silence opens an episode anchored at the last change heard.
        if (!_episode)
        {
            _episode = true;
            _episodeFrom = _heardChange;
            _episodeSlots = 0;
            _episodeLastShownKnown = false;
        }
        // Anything that ends and goes on again is one silence: the point it ended at is forgotten once counting goes on past it.
        _episodeEnded = null;
        _episodeShown = null;
        // Each stall carries exactly the pictures the stream had waited for at the point it stood: whatever arrives for a
        // picture that is on screen already is repetition, and repetition is forgiven silence.
        _prepaid += slots;
        _episodeSlots += slots;
    }

    /// <summary>
    /// Before the first silence what is on screen is still the picture that was there; after it, the 1-second poll
    /// may have missed a change that passed in between - so whatever is on screen once the silence has ended is what
    /// it meant.
    /// </summary>
    private void RememberLastShown(ushort? lastShown)
    {
        if (_episode && !_episodeLastShownKnown)
        {
            _episodeLastShown = _episodeEnded is not null ? _lastShown : lastShown;
            _episodeLastShownKnown = true;
        }
        _lastShown = lastShown;
    }

    private void CloseEpisode()
    {
        _prepaid = 0;
        _episode = false;
    }

    /// <summary>
    /// Ticks times rate divided by frequency, truncated; a negative span gives 0. Example: 0.75 s
    /// at rate 60 gives 45 slots.
    /// </summary>
    private long Slots(long to, long from, int rate) => Math.Max(0, to - from) * rate / _frequency;

    private static bool Newer(ushort change, ushort than)
    {
        // The difference wraps on the 16-bit ring: change 2 against 65534 gives 4, so it is newer.
        // Equal changes, or changes exactly 32768 apart, are not newer.
        var ahead = (ushort)(change - than);
        return ahead is > 0 and < 32768;
    }
}
