/*
 * Decides, on each call to Tick, whether to raise the panel's window again while the Winlogon
 * desktop is shown. It uses the covered, raise and seen callbacks the owner supplies, and a
 * TimeProvider for spacing. State is kept per lock: each time seen turns true after being false,
 * the counters reset. Raises are spaced by Every and capped at MaxTries in a row while covered and
 * at MostRaises per lock. Every outcome goes out through the notice callback, with raises past
 * MostLines folded into periodic count lines.
 */
using Windows.Win32.UI.WindowsAndMessaging;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Puts the panel's one window back on top while the Winlogon desktop
/// is shown and something else covers it.
///
/// The looking is bounded by time: no more than one look per
/// <see cref="Every"/>, a few tries at a time, a limited number of
/// raises per lock, and a report when it has to stop.
/// </summary>
internal sealed class SessionPanelTopKeeper
{
    /// <summary>The least time between two looks, whatever caused them.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How many times, one after another, it puts the panel's own
    /// window back on top where something else keeps covering it,
    /// before it says so and stops until nothing covers it.
    /// </summary>
    public const int MaxTries = 10;

    /// <summary>
    /// How many raises in one lock are said one line each; the rest
    /// are counted and said together.
    /// </summary>
    public const int MostLines = 10;

    /// <summary>
    /// The least time between two count lines for the raises past
    /// <see cref="MostLines"/>, unless a new lock or the last raise
    /// says the count at once.
    /// </summary>
    public static readonly TimeSpan CountEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How many times, counting the first one, it puts the panel's
    /// own window back on top in one lock. Past this it says so once
    /// and stops until the next lock, so a window that keeps taking
    /// the top back is not fought for as long as the session runs.
    /// </summary>
    public const int MostRaises = 300;

    private readonly Func<bool> _covered;
    private readonly Func<SET_WINDOW_POS_FLAGS, bool> _raise;
    private readonly Action<SessionPanelNotice> _notice;
    private readonly TimeProvider _time;
    private readonly Func<bool> _seen;

    /// <summary>
    /// Time of the last raise, not of the last look, and null until the first raise. Looks that
    /// find nothing covering do not set it, so only looks after a raise are spaced by Every.
    /// </summary>
    private long? _triedAt;
    /// <summary>
    /// _tries counts raises since the cover was last found gone; _raises counts all raises in the
    /// current lock.
    /// </summary>
    private int _tries;
    private bool _givenUp;
    private bool _wasSeen;
    private int _raises;
    /// <summary>
    /// _unsaid counts raises past MostLines that have not yet been reported; _unsaidSince is the
    /// time of the first of them, or of the last count line.
    /// </summary>
    private int _unsaid;
    private long? _unsaidSince;

    /// <param name="covered">Is something else covering the panel's
    /// one window right now.</param>
    /// <param name="raise">Put it on top now, with these flags
    /// (<see cref="SessionPanelStyle.RaiseFlags"/> with its place
    /// held); says whether Windows let it.</param>
    /// <param name="notice">What happened, for the caller's log.</param>
    public SessionPanelTopKeeper(
        Func<bool> covered,
        Func<SET_WINDOW_POS_FLAGS, bool> raise,
        Action<SessionPanelNotice> notice,
        TimeProvider time,
        Func<bool>? seen = null)
    {
        _covered = covered ?? throw new ArgumentNullException(nameof(covered));
        _raise = raise ?? throw new ArgumentNullException(nameof(raise));
        _notice = notice ?? throw new ArgumentNullException(nameof(notice));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // With no seen callback, every tick counts as seen, so the keeper's whole life is one
        // lock.
        _seen = seen ?? (static () => true);
    }

    /// <summary>
    /// Look once, and put the panel on top again if something else is
    /// covering it right then and the raising has not already been
    /// given up on. At most one look per <see cref="Every"/>; a look
    /// that finds the cover gone starts again from no tries, so a
    /// window that comes and goes does not keep the old count.
    /// </summary>
    public void Tick()
    {
        // While the Winlogon desktop is not shown, nothing is checked; clearing _wasSeen makes the
        // next shown tick start a new lock.
        if (!_seen())
        {
            _wasSeen = false;
            return;
        }
        long now = _time.GetTimestamp();
        bool newly = !_wasSeen;
        if (newly)
        {
            // Runs before the reset, so raises still counted from the previous lock are reported
            // rather than dropped.
            SayCount(now, force: true);
            _wasSeen = true;
            _raises = 0;
            _unsaid = 0;
            _unsaidSince = null;
            _tries = 0;
            _givenUp = false;
        }
        // Within a lock, this reports the counted raises once CountEvery has passed since the
        // first unreported one.
        SayCount(now, force: false);
        // Example: after a raise at t = 0, ticks at 0.4 s and 0.9 s return here, and the tick at
        // 1.0 s looks again.
        if (_triedAt is long at && _time.GetElapsedTime(at, now) < Every)
        {
            return;
        }
        if (!_covered())
        {
            // The recovery is reported only after a give-up, so each covered stretch ends with one
            // line at most.
            if (_givenUp)
            {
                _notice(new SessionPanelNotice(
                    Warning: false,
                    "The panel on the Winlogon desktop is on top again: nothing covers it"));
            }
            _tries = 0;
            _givenUp = false;
            return;
        }
        // Past MostRaises nothing more is tried until seen goes false and then true again.
        if (_givenUp || _raises >= MostRaises)
        {
            return;
        }
        // The eleventh covered look in a row, after MaxTries raises, is the one that gives up;
        // _triedAt is not moved, so the next look is not delayed.
        if (_tries >= MaxTries)
        {
            _givenUp = true;
            _notice(new SessionPanelNotice(
                Warning: true,
                $"The panel on the Winlogon desktop stays covered after {MaxTries} tries to put it on top: it is left under until nothing covers it"));
            return;
        }
        _tries++;
        _raises++;
        _triedAt = now;
        // Both counters move before the raise, so a raise Windows refuses still counts as a try
        // and towards MostRaises.
        bool raised = _raise(SessionPanelStyle.RaiseFlags(secure: true));
        if (_raises <= MostLines)
        {
            _notice(new SessionPanelNotice(
                Warning: false,
                $"The panel on the Winlogon desktop was covered and is put on top again (try {_tries} of {MaxTries}{(raised ? string.Empty : ", refused")})"));
        }
        else
        {
            // Counted instead of said: the rest of this lock is one
            // count line each CountEvery, not one line per raise.
            _unsaid++;
            _unsaidSince ??= now;
        }
        // Compared with equality, so this runs only on the raise that reaches the cap; later ticks
        // stop at the check above.
        if (_raises == MostRaises)
        {
            SayCount(now, force: true);
            _notice(new SessionPanelNotice(
                Warning: true,
                $"The panel on the Winlogon desktop was put on top {MostRaises} times in this lock: it is left where it is until the next lock"));
        }
    }

    /// <summary>
    /// Reports _unsaid when any are pending: at once when forced, otherwise only after CountEvery
    /// since _unsaidSince. After a report, the next interval is measured from now.
    /// </summary>
    private void SayCount(long now, bool force)
    {
        if (_unsaid == 0 || _unsaidSince is not long first)
        {
            return;
        }
        if (!force)
        {
            if (_time.GetElapsedTime(first, now) < CountEvery)
            {
                return;
            }
        }
        _notice(new SessionPanelNotice(
            Warning: false,
            $"The panel on the Winlogon desktop was covered and put on top again {_unsaid} more times ({_raises} in this lock)"));
        _unsaid = 0;
        _unsaidSince = now;
    }
}
