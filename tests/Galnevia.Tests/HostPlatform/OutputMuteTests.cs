/*
 * Exercises the output mute. While engaged, it mutes the playback device only when a tone check
 * shows the loopback still carries sound, and each mute it keeps is written to a journal in a
 * directory so it can be undone later. Endpoints holds mute states in a dictionary. Check hears
 * the tone unless the endpoint is muted and keepsWhileMuted is false. Each test instance gets its
 * own temporary directory, deleted on Dispose.
 */
using Galnevia.Host.Platform.Audio;

namespace Galnevia.Tests.HostPlatform;

/// <summary>The output mute's passes, over endpoints and a tone check that only remember.</summary>
public sealed class OutputMuteTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("galnevia-mute-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private sealed class Endpoints : IPlaybackDevices
    {
        public Dictionary<string, bool> Muted { get; } = [];

        public event Action? Changed { add { } remove { } }

        public PlaybackEndpoint? GetDefault() => null;

        public IReadOnlyList<PlaybackEndpoint> GetAll() => [];

        public ILoopbackStream OpenLoopback(string endpointId) => throw new NotSupportedException();

        public bool? GetMute(string endpointId) => Muted.TryGetValue(endpointId, out var muted) ? muted : null;

        public void SetMute(string endpointId, bool muted) => Muted[endpointId] = muted;

        public IDisposable PlayTone(string endpointId, double frequencyHz, double levelDbfs, TimeSpan duration) => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }

    /// <summary>Hears the tone in the loopback while muted only when the driver keeps it.</summary>
    private sealed class Check(Endpoints endpoints, bool keepsWhileMuted) : IToneCheck
    {
        public ToneCheckResult Listen(string endpointId, CancellationToken cancellationToken)
        {
            // An unmuted endpoint is always heard; a muted one only when the driver keeps loopback
            // sound while muted.
            var heard = keepsWhileMuted || !endpoints.Muted[endpointId];
            return new ToneCheckResult(heard, 1000, heard ? -70 : -120, heard ? 1 : 0, -70, 4800, "");
        }
    }

    [Theory]
    [InlineData(true, OutputMuteOutcome.Applied, MuteVerdict.LoopbackKept, true)]
    [InlineData(false, OutputMuteOutcome.Untaken, MuteVerdict.LoopbackSilenced, false)]
    public void EngagedOutputIsMutedOnlyWhenTheLoopbackKeepsItsSound(bool keeps, OutputMuteOutcome outcome, MuteVerdict verdict, bool mutedAfter)
    {
        var endpoints = new Endpoints { Muted = { ["speakers"] = false } };
        var journal = OutputMuteJournal.InDirectory(_directory);
        using var mute = new OutputMute(endpoints, journal, new Check(endpoints, keeps), null, new OutputMuteOptions { HoldTail = TimeSpan.Zero });
        mute.SetDevice(new PlaybackEndpoint("speakers", "Speakers"));

        mute.SetEngaged(true);
        // Reconcile applies the engaged state; if muting silences the loopback, the mute is taken
        // back, reported Untaken, and no journal record stays.
        var report = mute.Reconcile();

        Assert.Equal((outcome, verdict), (report.Outcome, report.Verdict));
        Assert.Equal(mutedAfter, endpoints.Muted["speakers"]);
        Assert.Equal(mutedAfter, journal.Read().Count == 1);

        // Disengaging and reconciling again leaves the endpoint unmuted and the journal empty in
        // both rows.
        mute.SetEngaged(false);
        mute.Reconcile();

        Assert.False(endpoints.Muted["speakers"]);
        Assert.Empty(journal.Read());
    }

    [Fact]
    public void LeftoversAreGivenBackButAMuteLiftedMeanwhileIsOnlyForgotten()
    {
        var endpoints = new Endpoints { Muted = { ["a"] = true, ["b"] = false } };
        var journal = OutputMuteJournal.InDirectory(_directory);
        // Two leftover records: "a" is still muted, while "b" was already unmuted.
        journal.TryAdd(new MutedEndpointRecord("a", "A", DateTimeOffset.UtcNow, 1));
        journal.TryAdd(new MutedEndpointRecord("b", "B", DateTimeOffset.UtcNow, 1));
        using var mute = new OutputMute(endpoints, journal, new Check(endpoints, true), null);

        // Both records count as restored and the journal empties, though only "a" had a mute to
        // lift.
        var report = mute.RestoreLeftovers();

        Assert.True(report.IsClean);
        Assert.Equal(["a", "b"], report.Restored.Select(r => r.EndpointId));
        Assert.False(endpoints.Muted["a"]);
        Assert.Empty(journal.Read());
    }
}
