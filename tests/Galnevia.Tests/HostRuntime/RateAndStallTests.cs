using Galnevia.Host.Core;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Frames;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.HostRuntime;

/// <summary>The stream controller's rate steps on a made-up link, the watch of still streams, and a source switch cut short.</summary>
public class RateAndStallTests
{
    // Shares and times short enough to walk the ladder in a few one-second periods.
    static readonly LoadLadderOptions Quick = new()
    {
        StartGraceSeconds = 0, SettleSeconds = 0, BusyPeriods = 1, CleanSeconds = 2, CalmRise = TimeSpan.Zero,
        FailSeconds = 5, BarrierSeconds = 20, LongestBarrierSeconds = 20,
    };

    // 30 of 60 pictures with the stream at work 90 % of the time, and a quiet period.
    static readonly LoadPeriod Strained = new(1, FramesDue: 60, FramesSent: 30, BusySeconds: 0.9, DecoderBehind: 0);
    static readonly LoadPeriod Quiet = new(1, FramesDue: 60, FramesSent: 60, BusySeconds: 0.1, DecoderBehind: 0);

    [Fact]
    public void StrainGivesUpSpeedFirst_AndARiseThatFailsIsBarredUntilItsTimeIsOut()
    {
        var ladder = new LoadLadder(2, [1.0], Quick, [60, 30]);

        var verdict = ladder.Next(Strained);
        Assert.Equal(new LoadStep(1, 0, 0), verdict.Step);
        Assert.True(verdict.HostBusy);
        // Quiet work gives the speed back once it has been clean long enough.
        ladder.Next(Quiet);
        Assert.Equal(new LoadStep(0, 0, 0), ladder.Next(Quiet).Step);

        // Strain right after the rise makes it a failure: the setting left is barred.
        Assert.Equal(new LoadStep(1, 0, 0), ladder.Next(Strained).Step);
        Assert.Contains("barred for 20 s", ladder.LastReason);
        for (var second = 0; second < 18; second++)
            Assert.Null(ladder.Next(Quiet).Step);
        Assert.Equal(new LoadStep(1, 0, 0), ladder.Current);

        // Once the barrier is over, the same quiet work rises again.
        LoadStep? risen = null;
        for (var second = 0; second < 5 && risen is null; second++)
            risen = ladder.Next(Quiet).Step;
        Assert.Equal(new LoadStep(0, 0, 0), risen);
    }

    [Fact]
    public void ADecoderBehindSlowsTheRateTwoStepsAndNotTheSpeed()
    {
        var ladder = new LoadLadder(3, [1.0, 0.25], Quick with { BehindReports = 2 }, [120, 90, 60, 30]);

        var verdict = ladder.Next(Quiet with { DecoderBehind = 2 });

        Assert.True(verdict.ForDecoder);
        Assert.Equal(new LoadStep(0, 0, 2), verdict.Step);
        Assert.False(verdict.HostBusy);
    }

    [Fact]
    public void CongestionCutsTheSoftwareBitrate_AndAProbeThatFailsFallsBackAndWaits()
    {
        var control = new SoftwareBitrateControl(4000, 500, maximumKbps: 4000);
        var congested = new StreamPeriod(1, 60, 60, 0, Kbps: 3000, QueueMs: 80, LinkReported: true);
        var clean = new StreamPeriod(1, 60, 60, 0, Kbps: 2500, LinkReported: true);

        // Two seconds of congestion, and four since the last change: 4000 sending 3000 gives 2600.
        var cut = Enumerable.Range(0, 4).Select(_ => control.Next(congested)).ToArray();
        Assert.Equal([null, null, null, 2600], cut);
        // A period the receiver did not report on authorises nothing.
        Assert.Null(control.Next(congested with { LinkReported = false }));

        // Six clean seconds probe up to the ceiling.
        var probe = Enumerable.Range(0, 6).Select(_ => control.Next(clean)).Last(target => target is not null);
        Assert.Equal(4000, probe);

        // Congestion soon after the probe takes the target back to where it was...
        int? fallen = null;
        for (var second = 0; second < 6 && fallen is null; second++)
            fallen = control.Next(congested);
        Assert.Equal(2600, fallen);
        // ...and the next probe waits out the barrier, longer than the six clean seconds before.
        Assert.All(Enumerable.Range(0, 8).Select(_ => control.Next(clean)), Assert.Null);
        Assert.Equal(2600, control.CurrentKbps);
    }

    [Fact]
    public void AStillScreenWithUnansweredPointingStalls_UntilANewPictureComes()
    {
        var watch = new StallWatch();
        StallSample Sample(long seen) => new(1, Running: true, Seen: seen, Rebuilds: 0, Losses: 0, Sent: 10);

        Assert.Empty(watch.Tick(0, [Sample(1)], guardFailing: false));
        // Three moves of the pointer on the stream, and the screen shows nothing new.
        foreach (var at in new long[] { 500, 600, 700 })
            watch.NoteInput(at, new PointerAbsMessage(1, 10, 10));
        Assert.Empty(watch.Tick(2000, [Sample(1)], guardFailing: false));

        var began = Assert.Single(watch.Tick(4000, [Sample(1)], guardFailing: false));
        Assert.Equal((StallStep.Began, StreamStallCause.NoAnswer, 3), (began.Step, began.Cause, began.Inputs));
        // A standing stall is told again only after RepeatMs.
        Assert.Empty(watch.Tick(5000, [Sample(1)], guardFailing: false));
        Assert.Equal(StallStep.GoesOn, Assert.Single(watch.Tick(4000 + StallWatch.RepeatMs, [Sample(1)], false)).Step);

        var ended = Assert.Single(watch.Tick(15000, [Sample(2)], guardFailing: false));
        Assert.Equal(StallStep.Ended, ended.Step);
    }

    [Fact]
    public void UnansweredTypingStalls_WhileAnotherStreamIsStopped()
    {
        var watch = new StallWatch();
        StallSample[] Samples() => [new(1, Running: true, Seen: 1, Rebuilds: 0, Losses: 0, Sent: 10),
            new(2, Running: false, Seen: 0, Rebuilds: 0, Losses: 0, Sent: 0)];

        watch.Tick(0, Samples(), guardFailing: false);
        // Eight keys typed on the first stream, and its screen shows nothing new.
        for (ushort key = 16; key < 16 + StallWatch.LeastPresses; key++)
            watch.NoteInput(500, new KeyMessage(key, KeyFlags.None));

        var began = Assert.Single(watch.Tick(4000, Samples(), guardFailing: false));
        Assert.Equal((StallStep.Began, StreamStallCause.NoAnswer, StallWatch.LeastPresses), (began.Step, began.Cause, began.Inputs));
    }

    [Theory]
    [InlineData(true, false, true, StreamStallCause.CaptureLost)]  // a rebuilt capture ranks first
    [InlineData(false, true, true, StreamStallCause.InputBlind)]   // then hooks that see nothing
    [InlineData(false, false, true, StreamStallCause.NoAnswer)]
    [InlineData(false, false, false, null)]                        // a still screen alone is no stall
    public void AStallIsExplainedByTheFirstCauseThatHolds(bool rebuilt, bool guardFailing, bool input,
        StreamStallCause? cause)
    {
        var watch = new StallWatch();
        watch.Tick(0, [new StallSample(1, true, 1, 0, 0, 0)], false);
        if (input)
        {
            foreach (var at in new long[] { 10, 20, 30 })
                watch.NoteInput(at, new PointerAbsMessage(1, 1, 1));
        }

        var changes = watch.Tick(StallWatch.AfterMs + 100, [new StallSample(1, true, 1, rebuilt ? 1 : 0, 0, 0)], guardFailing);

        Assert.Equal(cause, changes.Select(change => (StreamStallCause?)change.Cause).SingleOrDefault());
    }

    [Fact]
    public async Task ASwitchCancelledWhileTheNewCaptureOpens_StopsItAndLetsTheMachineSleep()
    {
        var sources = new SecondSourceHeld();
        var awake = new AwakeSeen();
        await using var streams = new StreamController(sources, new ChunksDropped(), new LateBoundSessionEventSink(),
            new() { EncoderFactory = options => new EncoderOfNothing(options) }, awake);
        var request = new StreamStartRequest(default, SessionProfile.Work, 30, 2000,
            new MonitorLayout([new MonitorDescriptor(1, 640, 480, 60, 0, 0, true)]), [new VirtualDisplay(1, 0, 0, "", Physical: true)]);
        Assert.True((await streams.StartAsync(request, default)).Succeeded);
        Assert.True((await streams.PauseAsync(default)).Succeeded);

        using var cancel = new CancellationTokenSource();
        var switching = streams.SwitchSourceAsync(request, cancel.Token).AsTask();
        await sources.Opening.Task;
        cancel.Cancel();
        sources.Open.Set();
        var switched = await switching;

        Assert.Equal(StepStatus.TimedOut, switched.Status);
        Assert.False(streams.IsRunning);
        Assert.False(awake.Required);
    }

    // Synthetic captures, of which the second opens only when the test lets it.
    sealed class SecondSourceHeld : IFrameSourceFactory
    {
        readonly SyntheticFrameSourceFactory _synthetic = new();
        int _made;
        public readonly TaskCompletionSource Opening = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly ManualResetEventSlim Open = new();

        public IFrameSource Create(MonitorDescriptor monitor, VirtualDisplay display)
        {
            if (Interlocked.Increment(ref _made) == 2)
            {
                Opening.SetResult();
                Open.Wait();
            }
            return _synthetic.Create(monitor, display);
        }
    }

    sealed class AwakeSeen : ISystemAwakeRequest
    {
        public volatile bool Required;
        public void SetRequired(bool required) => Required = required;
    }

    sealed class ChunksDropped : IVideoChunkSink
    {
        public bool SendVideoChunk(SessionId sessionId, ReadOnlySpan<byte> chunkMessage) => true;
    }

    sealed class EncoderOfNothing(VideoEncoderOptions options) : IVideoEncoder
    {
        public string EncoderName => "none";
        public int Width => options.Width;
        public int Height => options.Height;
        public int CodedWidth => options.Width;
        public int CodedHeight => options.Height;
        public EncodedAccessUnit? Encode(VideoFrame frame, bool forceKeyframe) => null;
        public void Dispose() { }
    }
}
