/*
 * Table-driven tests of the host's pure decision functions: each feeds in plain values and asserts
 * on the returned decision, with no orchestrator involved. Integer columns in the InlineData rows
 * are cast to enums, so each row's meaning rests on the numeric values named in the comments
 * beside them. Only the positioned pointing test uses a fake, a FakeInjector that records the
 * order of injections.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.HostCore;

/// <summary>The pure rules the session rests on: typing, takeover, the visible start, the unlock's
/// author, accounts, layouts, the placard and positioned pointing.</summary>
public class HostRulesTests
{
    const int Ctrl = 4, Alt = 16, Shift = 1; // ClientModifiers bits

    /// <summary>
    /// Columns: scan code, key flags, held modifier bits, the NumLock answer and the effect, where
    /// 0 does nothing, 1 types and 2 erases, as the row comments show.
    /// </summary>
    [Theory]
    [InlineData(0x1E, 0, 0, false, 1)]           // a letter types
    [InlineData(0x1E, 2, 0, false, 0)]           // a release does nothing
    [InlineData(0x2A, 0, 0, false, 0)]           // Shift alone does nothing
    [InlineData(0x0E, 0, Ctrl, false, 2)]        // Ctrl+Backspace still erases
    [InlineData(0x10, 0, Ctrl, false, 2)]        // Ctrl+Q is a shortcut
    [InlineData(0x10, 0, Ctrl | Alt, false, 0)]  // Alt wins over Ctrl
    [InlineData(0x47, 0, 0, true, 1)]            // pad 7 with NumLock on types
    [InlineData(0x47, 0, 0, false, 0)]
    [InlineData(0x47, 0, Shift, true, 0)]
    [InlineData(0x52, 1, Shift, false, 2)]       // Shift+Insert erases
    public void AKeyPressTypesErasesOrDoesNothing(int scanCode, int flags, int held, bool numLock, int effect) =>
        Assert.Equal((TypingEffect)effect,
            RemoteKeys.Of(new KeyMessage((ushort)scanCode, (KeyFlags)flags), (ClientModifiers)held, () => numLock));

    /// <summary>
    /// The same effect numbering, applied to whole strings: a space after a filler still types,
    /// while the empty string does nothing.
    /// </summary>
    [Theory]
    [InlineData("ab", 1)]
    [InlineData("ab\b", 2)]   // the erasing control decides
    [InlineData("\u3164 ", 1)]
    [InlineData("\u3164\u200B", 0)] // a filler and a format mark leave nothing
    [InlineData("", 0)]
    public void TextTypesErasesOrDoesNothing(string text, int effect) =>
        Assert.Equal((TypingEffect)effect, RemoteKeys.Of(text));

    [Fact]
    public void LocalInputTakesThePcBackOnAPressOrOnEnoughTravelInTheWindow()
    {
        var monitor = new PhysicalInputMonitor(new HostSessionOptions());
        static TimeSpan ms(int value) => TimeSpan.FromMilliseconds(value);
        // Trace: a key release does not take the PC back and a press does. A 30,40 move travels
        // 50, which is not above the threshold. By 700 ms that move has left the window, so only 5
        // counts. At 800 ms, 5 plus 50 is 55, which is above it, and the PC is taken back.
        Assert.False(monitor.Observe(PhysicalInputObservation.Key(false, ms(0))));
        Assert.True(monitor.Observe(PhysicalInputObservation.Key(true, ms(0))));
        Assert.False(monitor.Observe(PhysicalInputObservation.Move(30, 40, ms(100)))); // 50: not above
        Assert.False(monitor.Observe(PhysicalInputObservation.Move(3, 4, ms(700))));   // the first move aged out
        Assert.True(monitor.Observe(PhysicalInputObservation.Move(0, 50, ms(800))));
        // Taking the PC back resets the measured travel to zero.
        Assert.Equal(0, monitor.PointerTravel);
    }

    [Fact]
    public void OptionsThatCannotRunAreRefused()
    {
        // The defaults pass. Each changed option below throws ArgumentOutOfRangeException,
        // including a 60 s idle timeout longer than a 30 s maximum.
        new HostSessionOptions().Validate();
        Assert.Throws<ArgumentOutOfRangeException>(() => new HostSessionOptions { LockTimeout = TimeSpan.Zero }.Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new HostSessionOptions { PointerTravelThresholdPixels = -1 }.Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new HostSessionOptions
        { ChallengeIdleTimeout = TimeSpan.FromSeconds(60), ChallengeMaxDuration = TimeSpan.FromSeconds(30) }.Validate());
    }

    // who: Owner 0, Allowed 1, Trusted 2; pc: Locked 0, Unlocked 1, Unknown 2; console: Same 0, Other 1
    [Theory]
    [InlineData(1, 1, true, 0, true, true, false)]   // the always-lock setting wins, console not asked
    [InlineData(0, 0, true, 0, false, false, false)] // already locked: not locked again
    [InlineData(0, 2, true, 0, false, true, false)]  // unreadable: lock
    [InlineData(1, 1, false, 1, false, false, false)] // allowed on an unlocked PC: never locks
    [InlineData(0, 1, true, 0, false, false, true)]  // owner, panel shown, own account: no lock
    [InlineData(2, 1, true, 1, false, true, true)]   // another account at the console: lock
    [InlineData(0, 1, false, 0, false, true, true)]  // no panel: lock
    public void AVisibleStartLocksWhenItMust(int who, int pc, bool panel, int console, bool alwaysLock, bool locks, bool asked)
    {
        // wasAsked shows whether Decide called the account delegate; the rows marked not asked
        // prove it is consulted only in some cases.
        var wasAsked = false;
        var decision = VisibleStart.Decide((VisibleWho)who, (PcLock)pc, panel,
            () => { wasAsked = true; return (WindowsAccountMatch)console; }, alwaysLock);
        Assert.Equal(locks, decision.Lock);
        Assert.Equal(asked, wasAsked);
        // LockAtEnd holds exactly when the start locks or the PC was already locked.
        Assert.Equal(decision.Lock || pc == 0, decision.LockAtEnd);
    }

    // Seconds before the unlock; NaN is unknown. UnlockBy: Client 0, PersonWithEvidence 1, Unclear 2.
    [Theory]
    [InlineData(0.5, 10, false, 0)]
    [InlineData(10, 0.5, false, 1)]
    [InlineData(double.NaN, double.NaN, false, 2)]
    [InlineData(0.5, 0.5, false, 2)]
    [InlineData(0.5, 10, true, 2)]   // a blind guard proves nothing
    [InlineData(-0.5, 10, false, 2)] // typing after the unlock does not count
    public void AnUnlockIsPutDownToWhoeverAloneActedInTheWindow(double typing, double physical, bool blind, int by)
    {
        // Timestamps use the system frequency, and unlockAt sits at 100 seconds' worth of ticks.
        var f = TimeProvider.System.TimestampFrequency;
        long unlockAt = 100 * f;
        // Seconds before the unlock become a timestamp that much earlier, so 0.5 gives unlockAt
        // minus half a second's ticks. NaN becomes -1, and a negative value lands after the
        // unlock.
        long At(double before) => double.IsNaN(before) ? -1 : unlockAt - (long)(before * f);
        // With a 2 s window, typing 0.5 s and physical input 10 s before gives Client, and the
        // reverse gives the person; both at 0.5 s is Unclear.
        Assert.Equal((UnlockBy)by, VisibleStart.WhoUnlocked(unlockAt, At(typing), At(physical), blind,
            TimeSpan.FromSeconds(2), TimeProvider.System));
    }

    [Fact]
    public void AccountsMatchBySidWhenTheRecordHasOneAndExpiredRecordsDoNot()
    {
        var console = new WindowsAccount("Ann", "S-1-5-21-1");
        // With a SID on both sides, the SID decides, ignoring case and the name. Without one in
        // the record, names match ignoring case. A console account without a SID leaves a
        // SID-bearing record Unknown.
        Assert.Equal(WindowsAccountMatch.Same, WindowsAccounts.Match(new("someone", "s-1-5-21-1"), console));
        Assert.Equal(WindowsAccountMatch.Other, WindowsAccounts.Match(new("Ann", "S-1-5-21-2"), console));
        Assert.Equal(WindowsAccountMatch.Same, WindowsAccounts.Match(new("ANN"), console));
        Assert.Equal(WindowsAccountMatch.Unknown, WindowsAccounts.Match(new("Ann", "S-1-5-21-1"), new WindowsAccount("Ann")));
        // A record carrying the Unix epoch, long past, no longer matches, so the result is Other.
        Assert.Equal(WindowsAccountMatch.Other, WindowsAccounts.MatchForOpening(
            [new ClientAccount(new("Ann"), DateTimeOffset.UnixEpoch)], console));
        // With no record whose name or SID can be compared, the result is Unknown.
        Assert.Equal(WindowsAccountMatch.Unknown, WindowsAccounts.MatchForOpening(
            [new ClientAccount(new("Bob")), new ClientAccount(new(" ", "S-1-5-21-1"))], new WindowsAccount("Ann")));
        Assert.True(WindowsAccounts.IsSid("S-1-5-21"));
        // An empty component between dashes fails the SID check.
        Assert.False(WindowsAccounts.IsSid("S-1-5--21"));
    }

    /// <summary>
    /// Host monitors share one adapter value, are all 1080 high at y 0 and unrotated, and take
    /// their device path from the target.
    /// </summary>
    static PhysicalMonitor Pc(uint target, int x, int width, int hz, bool primary = false) =>
        new(7, target, $@"\\.\DISPLAY{target}", x, 0, width, 1080, hz, primary, false);

    [Fact]
    public void TheClientsMonitorsArePairedOneToOneWithTheHostsInTheHostsOrder()
    {
        var client = new MonitorLayout([new MonitorDescriptor(4, 1280, 720, 0, 1280, 0, false),
            new MonitorDescriptor(9, 1280, 720, 60, 0, 0, true), new MonitorDescriptor(5, 1280, 720, 60, 2560, 0, false)]);
        // Trace: the client's primary, id 9, takes the host primary's 1920 width, 48 Hz and
        // origin. Id 4 takes the 2560-wide host monitor at x 1920. Id 5 has no partner and is left
        // out.
        var paired = OpenLayout.Pair(client, [Pc(1, 0, 1920, 48, primary: true), Pc(2, 1920, 2560, 144)]);

        Assert.True(paired.Succeeded);
        var (offered, mapped) = paired.Value;
        Assert.Equal([new MonitorDescriptor(9, 1920, 1080, 48, 0, 0, true), new MonitorDescriptor(4, 2560, 1080, 144, 1920, 0, false)],
            offered.Monitors);
        // Mapped paths follow the host's order, target 1 then target 2.
        Assert.Equal([1u, 2u], mapped.Select(d => d.TargetId));
        // No host monitor, or one with zero width, makes the pairing fail.
        Assert.False(OpenLayout.Pair(client, []).Succeeded);
        Assert.False(OpenLayout.Pair(client, [Pc(1, 0, 0, 60)]).Succeeded);
    }

    [Fact]
    public void RefreshRatesAreCappedOnlyWhenAMonitorIsAboveTheCap()
    {
        var layout = new MonitorLayout([new MonitorDescriptor(1, 1920, 1080, 144, 0, 0, true), new MonitorDescriptor(2, 1920, 1080, 50, 1920, 0, false)]);
        // A cap of 0, or one no lower than every rate, returns the same layout instance.
        Assert.Same(layout, RefreshCap.Cap(layout, 0));
        Assert.Same(layout, RefreshCap.Cap(layout, 144));
        // At a cap of 60, only the 144 Hz monitor is lowered; 50 stays.
        Assert.Equal([60, 50], RefreshCap.Cap(layout, 60).Monitors.Select(m => (int)m.RefreshHz));
        var panel48 = new MonitorLayout([new MonitorDescriptor(1, 1920, 1080, 48, 0, 0, true)]);
        Assert.Equal(48, OpenRate.Of(60, panel48)); // never above the monitor
        // A requested rate of 0 takes the monitor's 48.
        Assert.Equal(48, OpenRate.Of(0, panel48));
        Assert.Equal(30, OpenRate.Of(30, panel48));
    }

    [Fact]
    public void ThePlacardTakesThePrimaryOutputsSizeRightOfEverything()
    {
        var layout = new MonitorLayout([new MonitorDescriptor(1, 1920, 1080, 60, 0, 0, true), new MonitorDescriptor(2, 2560, 1440, 60, 1920, 100, false)]);
        DisplayPath Path(uint target, int width, bool primary, DisplayPathKind kind = DisplayPathKind.Physical) =>
            new(7, target, "d", "f", kind, true, 0, 0, width, 1000, 60, primary);

        // The primary physical path, target 2 at 1600x1000, is chosen and the primary virtual one
        // is passed over. It is placed at x 4480, the right edge of the 2560-wide monitor that
        // starts at 1920, with the y of 100 that this monitor has.
        var placard = PlacardPlan.Choose(layout, [Path(1, 1280, false), Path(2, 1600, true), Path(3, 800, true, DisplayPathKind.Virtual)]);
        Assert.Equal(new MonitorDescriptor(PlacardPlan.MonitorId, 1600, 1000, 60, 4480, 100, false), placard);
        // Once the layout holds the placard, no second one is chosen; with only virtual paths
        // there is none.
        Assert.Null(PlacardPlan.Choose(PlacardPlan.Extend(layout, placard!.Value), [Path(2, 1600, true)]));
        Assert.Null(PlacardPlan.Choose(layout, [Path(3, 800, true, DisplayPathKind.Virtual)]));
    }

    [Fact]
    public void AMoveSentAfterAButtonWaitsUntilThatButtonApplies()
    {
        var input = new PositionedPointerInput();
        var injector = new FakeInjector();
        // The move names button sequence 4, so it is held back and nothing is injected.
        Assert.False(input.Move(new PointerPositionMessage(5, 1, 50, 50, AfterButtonSequence: 4), injector));
        Assert.Empty(injector.Injected);
        Assert.True(input.Button(new ButtonAtMessage(4, 1, 10, 10, PointerButton.Left, true), injector));
        // The button injects its own position, then the button, then the held move.
        Assert.Equal(new object[] { ((ushort)10, (ushort)10), PointerButton.Left, ((ushort)50, (ushort)50) }, injector.Injected);
        // Sequence 3 is older than the applied button, so the move is dropped.
        Assert.False(input.Move(new PointerPositionMessage(3, 1, 0, 0), injector)); // older than the button
    }
}
