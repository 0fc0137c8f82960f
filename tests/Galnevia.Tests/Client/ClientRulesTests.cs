/*
 * Rules of the client the windows rest on, checked without them: the colours of the session bar,
 * what it blames on this PC's network, how an answer about a program holding a device is spoken,
 * which way a session of the journal went, and client.json, which a file that cannot be read keeps
 * from being written over.
 */
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Redirection;
using Galnevia.Client.SelfCheck;
using Galnevia.Client.Settings;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.Client;

public sealed class ClientRulesTests
{
    /// <summary>
    /// Rows give measured fps, target, asked rate and hold: 58.5 of 60 is Lowered and 29 of 60 is
    /// Bad; a target of 30 below an asked 60 is Limited, and a ClientDecoder hold turns that into
    /// Lowered.
    /// </summary>
    [Theory]
    [InlineData(60.0, 60, 60, RateHold.None, BarState.Good)]
    [InlineData(58.5, 60, 60, RateHold.None, BarState.Lowered)]
    [InlineData(29.0, 60, 60, RateHold.None, BarState.Bad)]
    [InlineData(30.0, 30, 60, RateHold.None, BarState.Limited)]
    [InlineData(30.0, 30, 60, RateHold.ClientDecoder, BarState.Lowered)]
    public void TheFramesOfTheBar(double measured, int target, int asked, RateHold held, BarState state)
    {
        Assert.Equal(state, SessionBarRules.Fps(measured, target, asked, new RateReason(SlowStage.Unknown, held, false)));
    }

    [Fact]
    public void TheBarTakesTheWorstOfItsSignals()
    {
        // With no measured rate, the fps state is Neutral.
        Assert.Equal(BarState.Neutral, SessionBarRules.Fps(null, 60, 60, RateReason.None));
        Assert.Equal((BarState.Good, BarState.Lowered, BarState.Bad),
            (SessionBarRules.Latency(50), SessionBarRules.RoundTrip(80), SessionBarRules.Loss(0.03)));
        // 16 and 17 ms lie on either side of the 16.7 ms a frame lasts at 60 fps.
        Assert.Equal((BarState.Good, BarState.Lowered, BarState.Bad),
            (SessionBarRules.Decode(8, 60), SessionBarRules.Decode(16, 60), SessionBarRules.Decode(17, 60)));
        // Bad wins over both Limited and Good.
        Assert.Equal(BarState.Bad, SessionBarRules.Worst(BarState.Good, BarState.Bad, BarState.Limited));
    }

    [Fact]
    public async Task TheNetworkIsBlamedOnlyWithAReadingAfterTheVideoInstant()
    {
        long now = 10_000_000;
        using var folded = new SemaphoreSlim(0);
        using var next = new SemaphoreSlim(0);
        // Every sample is Disconnected and the clock is in microseconds; the wait delegate
        // releases folded and then blocks on next, so the test moves the clock between readings.
        using var monitor = new LiveNetworkMonitor(() => new LiveNetworkSample(LiveNetworkIssue.Disconnected), () => Volatile.Read(ref now),
            async (_, token) => { folded.Release(); await next.WaitAsync(token); });
        // Three matching readings a second apart, at 10, 11 and 12 s.
        for (var reading = 0; reading < 3; reading++)
        {
            await folded.WaitAsync(TimeSpan.FromSeconds(10));
            // Traced: 10 s becomes 11 s and then 12 s, each with a release; the last step to 12.6
            // s releases nothing, so no fourth reading is taken.
            Volatile.Write(ref now, now + (reading < 2 ? 1_000_000 : 600_000));
            if (reading < 2) next.Release();
        }

        LiveStreamReading Video(long at) => new(0, 1, 1000, StreamCondition.Unavailable) { StartedAtMicros = 9_000_000, SampledAtMicros = at };
        // A video instant of 11.5 s has the 12 s reading after it and blames Disconnected; 12.5 s
        // has no reading after it and gives None.
        Assert.Equal((LiveNetworkIssue.Disconnected, LiveNetworkIssue.None), (monitor.Current(Video(11_500_000)), monitor.Current(Video(12_500_000))));
    }

    [Fact]
    public void AProgramThatCouldNotBeClosedIsSpokenAsAProblem()
    {
        var session = new FakeClientSession();
        session.SetDevices(MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", MadeUpDevices.Recorder));
        // The last argument runs posted work inline, so the notice is raised before the assertion.
        using var board = new DeviceBoard(session, null, run => run());
        var kinds = new List<NoticeKind>();
        board.Noticed += (kind, _) => kinds.Add(kind);

        Assert.True(board.CloseProgram(1, MadeUpDevices.Recorder, force: false));
        // A failed close with AccessDenied must give exactly one notice, of kind Problem.
        session.RaiseOccupantResult(1, DeviceOccupantCloseStatus.Failed, DeviceFailureCode.AccessDenied, "Windows would not let Galnevia close it");

        Assert.Equal([NoticeKind.Problem], kinds);
    }

    [Theory]
    [InlineData("this-install", "other-device", "Outgoing")]
    [InlineData("another-install", "THIS-DEVICE", "Incoming")]
    [InlineData("another-install", "other-device", "Unknown")]
    public void WhichWayASessionOfTheJournalWent(string install, string device, string direction)
    {
        var entry = new SessionJournalEntry("s", "ended", DateTimeOffset.UnixEpoch, null, null, "LAPTOP", install, null, device, "PC",
            "482913657", null, null, null, new JournalParameters("Low", "", null, "direct", [], "", "", null, null, null, [], null, null, 0));

        // A matching install gives Outgoing; "THIS-DEVICE" against "this-device" gives Incoming,
        // so the device match ignores case; neither gives Unknown.
        var item = JournalItem.From(entry, "this-install", "this-device");

        Assert.Equal(direction, item.Direction.ToString());
        Assert.Equal(direction == "Outgoing", item.Passes(JournalFilter.Outgoing));
    }

    [Fact]
    public void SettingsThatCannotBeReadAreNotWrittenOver()
    {
        // A unique temporary directory keeps runs apart, and finally deletes it with everything in
        // it.
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var store = new ClientSettingsStore(directory);
            Assert.True(store.TrySave(new ClientSettings { UserName = "alice", SkipAutomaticPreparation = true }));
            // An ordinary save never takes back a not-now another window kept.
            Assert.True(store.TrySave(new ClientSettings { UserName = "bob" }));
            var kept = store.Load();
            // The second save left SkipAutomaticPreparation out, yet the stored value stays true.
            Assert.Equal(("bob", true, false), (kept.UserName, kept.SkipAutomaticPreparation, kept.LoadFailed));

            File.WriteAllText(Path.Combine(directory, "client.json"), "{ not settings");
            var broken = store.Load();
            Assert.True(broken.LoadFailed);
            // Settings from a failed load are refused, and the unreadable file stays exactly as it
            // was.
            Assert.False(store.TrySave(broken));
            Assert.Equal("{ not settings", File.ReadAllText(Path.Combine(directory, "client.json")));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
