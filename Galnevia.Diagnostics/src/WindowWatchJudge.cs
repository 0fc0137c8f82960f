/*
 * Turns each pulse read from a window into a verdict, keeping state across calls, so it is meant
 * to be called over and over for one window. A changed, nonzero pulse number counts as a beat and
 * is timed on this object's clock through _silence, whose IsSilent answer decides Hung. Otherwise
 * the figures of the last pulse that moved decide Blind. Each verdict is given once, and given
 * again only after the condition has cleared.
 */
namespace Galnevia.Diagnostics;

/// Judges the window pulse of one window at a time - by its own clock, never the window's. An unclear reading is never a verdict, and at most one verdict of each kind comes out: a window that stays hung does not report a hung window over and over.
public sealed class WindowWatchJudge
{
    /// How long the pulse may stand still before the window counts as hung.
    public static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(5);

    /// How long no picture may have been shown, while pictures keep arriving, before the window counts as blind.
    public static readonly TimeSpan BlindAfter = TimeSpan.FromSeconds(15);

    /// The last arrived picture counts as fresh only if it is younger than this.
    public static readonly TimeSpan ReceivedWithin = TimeSpan.FromSeconds(3);

    // A check runs within a second - but a gap larger than any check gap must be read as this machine's silence, not the window's.
    private static readonly TimeSpan LongestCheckGap = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _clock;
    private readonly PulseSilence _silence;
    private bool _hungTold;
    private bool _blindTold;
    /// <summary>
    /// Starts at -1 so the first nonzero number counts as a change. A number of zero is never taken
    /// as a beat.
    /// </summary>
    private long _number = -1;

    public WindowWatchJudge(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _silence = new(SilenceLimit, LongestCheckGap, _clock);
    }

    public WindowPulse? Last { get; private set; }

    public WindowVerdict Check(WindowPulse pulse)
    {
        // The pulse is judged by how long its value goes unchanged here - the window's clock is never compared with this one.
        if (pulse.Number != 0 && pulse.Number != _number)
        {
            _number = pulse.Number;
            Last = pulse;
            _silence.Beat(_clock.GetTimestamp());
            // Only a new beat clears _hungTold, so a hung window gets another Hung verdict only
            // after its pulse has moved and stopped again.
            _hungTold = false;
        }
        // A closed window's pulse may stand there a while still - it is the window's own word: it closes, it is not hung.
        if (Last is { State: WindowSessionState.Leaving })
            return WindowVerdict.Fine;
        if (_silence.IsSilent())
        {
            if (_hungTold)
                return WindowVerdict.Fine;
            _hungTold = true;
            return WindowVerdict.Hung;
        }
        // Pictures keep arriving, but none has been shown for a good while.
        bool blind = Last is { State: WindowSessionState.Active, ShownSeconds: >= 15, ReceivedSeconds: >= 0 and <= 3 };
        // Blind is judged on Last, the last pulse whose number moved, not on the pulse just passed
        // in. Shown 20 s ago and received 1 s ago gives Blind. Received 5 s ago does not, since
        // pictures are no longer arriving.
        if (!blind)
        {
            // Any reading that is not blind clears _blindTold, so a window that recovers and goes
            // blind again is reported again.
            _blindTold = false;
            return WindowVerdict.Fine;
        }
        if (_blindTold)
            return WindowVerdict.Fine;
        _blindTold = true;
        return WindowVerdict.Blind;
    }
}
