/*
 * Tests the window watch parts against a ManualClock, so every time gap is exact. It covers the
 * judge's verdicts over runs of pulses, PulseSilence across a long gap between checks,
 * EvidenceSpacing's limit, and the FatalMarks ledger kept in a directory.
 */
using Galnevia.Diagnostics;

namespace Galnevia.Tests.Diagnostics;

/// <summary>The watch over a window's pulse, the spacing of the evidence it takes, and the ledger of fatal exits.</summary>
public sealed class WindowWatchTests
{
    readonly ManualClock _clock = new();

    /// <summary>
    /// The clock moves before each check, by one second unless told otherwise, so consecutive
    /// pulses are that far apart.
    /// </summary>
    WindowVerdict After(WindowWatchJudge judge, WindowPulse pulse, int seconds = 1)
    {
        _clock.Advance(TimeSpan.FromSeconds(seconds));
        return judge.Check(pulse);
    }

    [Fact]
    public void AStillPulseIsHungOnceUntilItMovesAgain()
    {
        var judge = new WindowWatchJudge(_clock);
        var verdicts = new List<WindowVerdict>();
        var idle = new WindowPulse(1, WindowSessionState.None, -1, -1);

        verdicts.Add(After(judge, idle));
        for (var i = 0; i < 7; i++) verdicts.Add(After(judge, idle));
        verdicts.Add(After(judge, idle with { Number = 2 }));
        for (var i = 0; i < 5; i++) verdicts.Add(After(judge, idle with { Number = 2 }));

        // Trace: the first pulse is checked at 1 s and the sixth identical one at 6 s; five
        // seconds unchanged is Hung, and the two checks after it stay Fine. Number 2 at 9 s
        // restarts the count, and the pulse is Hung again five checks later at 14 s.
        Assert.Equal([0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1], verdicts.Select(v => v == WindowVerdict.Hung ? 1 : 0));
        // Last holds the newest pulse the judge was given.
        Assert.Equal(2, judge.Last!.Value.Number);
    }

    [Fact]
    public void AClosingWindowIsNeverHungAndAWatchThatStoppedIsNotSilence()
    {
        var leaving = new WindowWatchJudge(_clock);
        After(leaving, new WindowPulse(7, WindowSessionState.Leaving, -1, -1));
        // Thirty seconds without a change is still Fine while the state is Leaving.
        Assert.Equal(WindowVerdict.Fine, After(leaving, new WindowPulse(7, WindowSessionState.Leaving, -1, -1), 30));

        // A machine asleep for a minute between two checks: the beat starts afresh from the wake.
        var silence = new PulseSilence(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3), _clock);
        silence.Beat(_clock.GetTimestamp());
        Assert.False(silence.IsSilent());
        _clock.Advance(TimeSpan.FromMinutes(1));
        // Right after the minute, the gap is not silence; counting restarts from this check.
        Assert.False(silence.IsSilent());
        _clock.Advance(TimeSpan.FromSeconds(2));
        Assert.False(silence.IsSilent());
        _clock.Advance(TimeSpan.FromSeconds(3));
        // Five seconds after the wake, matching the first limit given, the pulse is silent.
        Assert.True(silence.IsSilent());
    }

    [Fact]
    public void PicturesArrivingButNotShownAreBlindOncePerSpell()
    {
        var judge = new WindowWatchJudge(_clock);
        var number = 0;
        WindowVerdict Pulse(double shown, double received) =>
            After(judge, new WindowPulse(++number, WindowSessionState.Active, shown, received));

        // Trace of the third and fourth values: 20 against 1 is Blind, and 21 against 1 is the
        // same spell and Fine. 22 against 5 ends the spell, and 23 against 0.5 starts a new one
        // that is Blind again.
        Assert.Equal(
            [WindowVerdict.Fine, WindowVerdict.Blind, WindowVerdict.Fine, WindowVerdict.Fine, WindowVerdict.Blind],
            [Pulse(2, 1), Pulse(20, 1), Pulse(21, 1), Pulse(22, 5), Pulse(23, 0.5)]);
        // Hidden is Fine even with a gap of 40 against 1.
        Assert.Equal(WindowVerdict.Fine, After(judge, new WindowPulse(++number, WindowSessionState.Hidden, 40, 1)));
    }

    [Fact]
    public void EvidenceIsTakenAtMostOncePerSpacing()
    {
        var spacing = new EvidenceSpacing(TimeSpan.FromMinutes(10), _clock);

        Assert.True(spacing.TryTake());
        _clock.Advance(TimeSpan.FromMinutes(9));
        Assert.False(spacing.TryTake());
        _clock.Advance(TimeSpan.FromMinutes(1));
        // Exactly ten minutes after the first take a new take is allowed, so the boundary is
        // inclusive.
        Assert.True(spacing.TryTake());
    }

    [Fact]
    public void TheFatalLedgerKeepsTheNewestMarksAndCoversRecordsJustAfterThem()
    {
        var state = Directory.CreateTempSubdirectory("galnevia-fatal-").FullName;
        try
        {
            var first = _clock.GetUtcNow();
            // Writes Kept plus one marks, one minute apart. The oldest drops out, so the first
            // mark read back is one minute after the start.
            for (var i = 0; i < FatalMarks.Kept + 1; i++) FatalMarks.Note(state, first.AddMinutes(i));

            var marks = FatalMarks.Read(state);
            Assert.Equal(FatalMarks.Kept, marks.Count);
            Assert.Equal(first.AddMinutes(1), marks[0]);

            var mark = marks[^1];
            var tolerance = TimeSpan.FromSeconds(60);
            // A record counts as covered from five seconds before the mark to the 60 s tolerance
            // after it, both ends included; 6 s before or 61 s after is not.
            Assert.Equal(mark, FatalMarks.Covering([mark], mark.AddSeconds(-5), tolerance));
            Assert.Equal(mark, FatalMarks.Covering([mark], mark.AddSeconds(60), tolerance));
            Assert.Null(FatalMarks.Covering([mark], mark.AddSeconds(-6), tolerance));
            Assert.Null(FatalMarks.Covering([mark], mark.AddSeconds(61), tolerance));
            // A directory that does not exist reads as no marks.
            Assert.Empty(FatalMarks.Read(Path.Combine(state, "elsewhere")));
        }
        finally
        {
            Directory.Delete(state, recursive: true);
        }
    }
}
