/*
 * Tests how endpoints are recognized as the own driver's, and how the cable finder picks a feed
 * (render) and microphone (capture) pair from a MicrophoneDriverStatus. Ours builds endpoints with
 * filter paths under DriverInstance and the own adapter name; Foreign builds them under VbInstance
 * with the VB-Audio name. Status classifies every endpoint with the recognizer before the status
 * exists, so FindCable and Find only see classified endpoints. The tests then check which cable
 * kind is found, which feed is chosen and why, which problem is reported otherwise, and how
 * occupancy of a found cable is judged.
 */
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Tests.HostPlatform;

/// <summary>
/// The endpoint recognizer and the cable finder, over endpoint descriptions as the sound engine
/// would hand them.
/// </summary>
public class MicrophoneCableTests
{
    private const string DriverInstance = @"ROOT\MEDIA\0000";
    private const string VbInstance = @"ROOT\VBAudioVACWDM\0001";
    private const string KsGuid = "{6994ad04-93ef-11d0-a3cc-00a0c9223196}";

    /// <summary>
    /// Builds a device interface path: the instance id with each backslash turned into '#', then
    /// KsGuid and the reference string; for DriverInstance and "WaveX" this gives
    /// \\?\ROOT#MEDIA#0000#{...}\WaveX, the form InstanceIdOf reads back.
    /// </summary>
    private static string Filter(string instance, string reference) =>
        $@"\\?\{instance.Replace('\\', '#')}#{KsGuid}\{reference}";

    /// <summary>
    /// Endpoint that every recognition source marks as the own driver's unless an argument
    /// overrides it; the id also serves as its name.
    /// </summary>
    private static AudioEndpointInfo Ours(string id, EndpointFlow flow, string? kind, string reference, uint? form,
        AudioEndpointState state = AudioEndpointState.Active, string adapter = "Galnevia Audio") =>
        new(id, id, flow, state, kind, Filter(DriverInstance, reference), adapter, form);

    [Theory]
    // All three ways agree on the feed.
    [InlineData("feed", "WaveGalneviaFeed", 10u, "Galnevia Audio", EndpointFlow.Render, RecognitionVerdict.Ours)]
    // Two ways agree and the third is silent: still ours.
    [InlineData(null, "WaveGalneviaFeed", 10u, "Galnevia Audio", EndpointFlow.Render, RecognitionVerdict.Ours)]
    // The property and the filter disagree about the kind.
    [InlineData("feed", "WaveGalneviaSpeakers", null, "Galnevia Audio", EndpointFlow.Render, RecognitionVerdict.Doubtful)]
    // One way alone is never enough.
    [InlineData(null, "WaveGalneviaFeed", null, null, EndpointFlow.Render, RecognitionVerdict.Doubtful)]
    // Another adapter's name denies what the other two say.
    [InlineData("feed", "WaveGalneviaFeed", 10u, "Realtek Audio", EndpointFlow.Render, RecognitionVerdict.Doubtful)]
    // The microphone named on a render endpoint is taken for nothing.
    [InlineData("mic", "WaveGalneviaMic", null, null, EndpointFlow.Render, RecognitionVerdict.Doubtful)]
    // Nothing says ours.
    [InlineData(null, "Speakers", 1u, "Realtek Audio", EndpointFlow.Render, RecognitionVerdict.NotOurs)]
    public void RecognizerNeedsTwoAgreeingWaysAndNoDenial(string? kind, string reference, uint? form, string? adapter,
        EndpointFlow flow, RecognitionVerdict expected)
    {
        // Kind, filter reference, form factor and adapter name are the separate sources the
        // recognizer weighs; each row supplies, omits or contradicts some of them.
        var endpoint = new AudioEndpointInfo("e", "E", flow, AudioEndpointState.Active, kind, Filter(DriverInstance, reference), adapter, form);

        var recognition = GalneviaEndpointRecognizer.Recognize(endpoint);

        Assert.Equal(expected, recognition.Verdict);
        // Only an Ours verdict carries a kind, and every Ours row here describes the feed.
        Assert.Equal(expected == RecognitionVerdict.Ours ? GalneviaEndpointKind.Feed : null, recognition.Kind);
    }

    [Fact]
    public void RecognizerDeniesAFilterOnAnotherDevice()
    {
        var endpoint = Ours("e", EndpointFlow.Render, "feed", "WaveGalneviaFeed", 10u);

        // When a list of present instance ids is given, the filter's instance must equal one of
        // them; a device id that is only a prefix leaves the endpoint Doubtful.
        Assert.True(GalneviaEndpointRecognizer.Recognize(endpoint, [DriverInstance]).IsOurs);
        // A device whose id only starts like the driver's does not vouch for the filter.
        Assert.Equal(RecognitionVerdict.Doubtful, GalneviaEndpointRecognizer.Recognize(endpoint, [@"ROOT\MEDIA\000"]).Verdict);
    }

    [Theory]
    [InlineData(@"\\?\ROOT#MEDIA#0000#{6994ad04-93ef-11d0-a3cc-00a0c9223196}\WaveX", @"ROOT\MEDIA\0000")]
    [InlineData(@"\\.\ROOT#MEDIA#0000#{6994ad04-93ef-11d0-a3cc-00a0c9223196}\WaveX", @"ROOT\MEDIA\0000")]
    [InlineData(@"\\?\ROOT#MEDIA#{6994ad04-93ef-11d0-a3cc-00a0c9223196}\WaveX", null)]
    [InlineData(@"\\?\{6994ad04-93ef-11d0-a3cc-00a0c9223196}", null)]
    [InlineData("", null)]
    public void InstanceIdOfAFilterPath(string path, string? expected)
        => Assert.Equal(expected, MicrophoneCableFinder.InstanceIdOf(path));

    [Fact]
    public void OwnDriverIsTheCableWhenItsEndpointsAreRecognised()
    {
        // One present driver device with one recognized feed and one recognized microphone is
        // enough for Auto to choose the own driver.
        var status = Status(
            devices: [new DriverDeviceInfo(DriverInstance, true, 0)],
            endpoints:
            [
                Ours("feed", EndpointFlow.Render, "feed", "WaveGalneviaFeed", 10u),
                Ours("mic", EndpointFlow.Capture, "mic", "WaveGalneviaMic", 4u),
            ]);

        var found = status.FindCable(MicrophoneCablePreference.Auto);

        Assert.True(found.IsFound);
        Assert.Equal(MicrophoneCableKind.GalneviaDriver, found.Cable!.Kind);
        Assert.Equal(("feed", "mic"), (found.Cable.Feed.Id, found.Cable.Microphone.Id));
    }

    [Fact]
    public void OwnDriverWithTwoFeedsIsAmbiguous()
    {
        var status = Status(
            devices: [new DriverDeviceInfo(DriverInstance, true, 0)],
            endpoints:
            [
                Ours("feed1", EndpointFlow.Render, "feed", "WaveGalneviaFeed", 10u),
                Ours("feed2", EndpointFlow.Render, "feed", "TopologyGalneviaFeed", 10u),
                Ours("mic", EndpointFlow.Capture, "mic", "WaveGalneviaMic", 4u),
            ]);

        // Two recognized feeds on the own driver are reported as ambiguous instead of being chosen
        // between, unlike the foreign cable's playback endpoints, where the lowest id wins.
        Assert.Equal(MicrophoneDriverProblem.EndpointsAmbiguous, status.Find().Problem);
    }

    [Theory]
    // Only one playback endpoint.
    [InlineData(new[] { "a" }, new uint[] { 0 }, new uint[] { 0 }, "a", FeedChoiceRule.OnlyOne)]
    // The one speaker by form factor.
    [InlineData(new[] { "a", "b" }, new uint[] { 3, 1 }, new uint[] { 0, 0 }, "b", FeedChoiceRule.FormFactor)]
    // No speaker: the lowest topology pin.
    [InlineData(new[] { "a", "b", "c" }, new uint[] { 0, 0, 0 }, new uint[] { 3, 1, 2 }, "b", FeedChoiceRule.TopologyPin)]
    // Nothing tells them apart: the lowest id.
    [InlineData(new[] { "b", "a" }, new uint[] { 0, 0 }, new uint[] { 1, 1 }, "a", FeedChoiceRule.EndpointId)]
    public void FeedIsChosenByItsOrderedRules(string[] ids, uint[] forms, uint[] pins, string expected, FeedChoiceRule rule)
    {
        // A zero in forms or pins becomes null, so a rule that needs that value has nothing to
        // compare for that endpoint.
        var feeds = ids.Select((id, i) => new AudioEndpointInfo(id, id, EndpointFlow.Render, AudioEndpointState.Active,
            FormFactor: forms[i] == 0 ? null : forms[i], TopologyPin: pins[i] == 0 ? null : pins[i])).ToArray();

        // The rules run in order: a single endpoint; else the one with form factor 1 (forms 3 and
        // 1 pick b); else the lowest topology pin (pins 3, 1, 2 pick b); else the lowest id ("b",
        // "a" picks "a").
        var (feed, chosenBy) = MicrophoneCableFinder.ChooseFeed(feeds);

        Assert.Equal((expected, rule), (feed.Id, chosenBy));
    }

    [Fact]
    public void ForeignCableIsFoundWhenTheOwnDriverIsNotInstalled()
    {
        // No own driver device, but an adapter listing VBAudioVACWDM, so the foreign endpoints are
        // taken as a VB cable.
        var status = Status(
            devices: [],
            endpoints:
            [
                Foreign("cable-in-2", EndpointFlow.Render, AudioEndpointState.Active),
                Foreign("cable-in-1", EndpointFlow.Render, AudioEndpointState.Active),
                Foreign("cable-out", EndpointFlow.Capture, AudioEndpointState.Active),
            ],
            adapters: [new AdapterDeviceInfo(VbInstance, ["VBAudioVACWDM"], true, 0)]);

        var found = status.FindCable(MicrophoneCablePreference.Auto);

        Assert.True(found.IsFound);
        Assert.Equal(MicrophoneCableKind.VbCable, found.Cable!.Kind);
        // Nothing tells the two playback endpoints apart, so the lowest id wins and it is said.
        Assert.Equal("cable-in-1", found.Cable.Feed.Id);
        // The playback endpoint not chosen is kept in OtherFeeds.
        Assert.Equal(["cable-in-2"], found.Cable.OtherFeeds!.Select(e => e.Id));
        Assert.Single(found.Warnings);
    }

    [Fact]
    public void SwitchedOffForeignCableIsTheProblemReported()
    {
        var status = Status(
            devices: [],
            endpoints:
            [
                Foreign("cable-in", EndpointFlow.Render, AudioEndpointState.Active),
                Foreign("cable-out", EndpointFlow.Capture, AudioEndpointState.Disabled),
            ],
            adapters: [new AdapterDeviceInfo(VbInstance, ["VBAudioVACWDM"], true, 0)]);

        var found = status.FindCable(MicrophoneCablePreference.Auto);

        // A cable whose capture endpoint is Disabled is not returned, and the problem keeps the
        // cable kind in ProblemKind.
        Assert.Equal(MicrophoneDriverProblem.EndpointsSwitchedOff, found.Problem);
        Assert.Equal(MicrophoneCableKind.VbCable, found.ProblemKind);
        Assert.Null(found.Cable);
    }

    [Fact]
    public void NothingInstalledIsNotInstalled()
    {
        var found = Status(devices: [], endpoints: []).FindCable(MicrophoneCablePreference.Auto);

        Assert.Equal(MicrophoneDriverProblem.NotInstalled, found.Problem);
        // With neither driver devices nor adapters, no cable kind is named with the problem.
        Assert.Null(found.ProblemKind);
    }

    [Theory]
    // Another program plays into the feed.
    [InlineData(5678, true, false, CableOccupancyVerdict.Occupied)]
    // Only this process plays into it.
    [InlineData(42, true, false, CableOccupancyVerdict.Free)]
    // The defaults could not be read: nothing proves it free.
    [InlineData(42, false, false, CableOccupancyVerdict.Unknown)]
    // The feed is the default playback device.
    [InlineData(42, true, true, CableOccupancyVerdict.Occupied)]
    public void OccupancyIsFreeOnlyWhenMeasuredFree(int process, bool defaultsRead, bool feedIsDefault, CableOccupancyVerdict expected)
    {
        var feed = Foreign("in", EndpointFlow.Render, AudioEndpointState.Active);
        var cable = new MicrophoneCable(MicrophoneCableKind.VbCable, feed, Foreign("out", EndpointFlow.Capture, AudioEndpointState.Active));
        // Every role maps to "speakers", except Console, which maps to the feed "in" in the last
        // row.
        var defaults = defaultsRead
            ? Enum.GetValues<AudioRole>().ToDictionary(role => role, role => feedIsDefault && role == AudioRole.Console ? "in" : "speakers")
            : null;

        // Judge receives the cable, the sessions playing into its feed, the default endpoint per
        // role and this process's id, 42. A session from any other id, or the feed being a
        // default, gives Occupied. Unread defaults give Unknown even when only this process plays.
        var occupancy = MicrophoneCableOccupancy.Judge(cable, [new EndpointSession(process, EndpointSessionState.Active)], defaults, 42);

        Assert.Equal(expected, occupancy.Verdict);
    }

    private static AudioEndpointInfo Foreign(string id, EndpointFlow flow, AudioEndpointState state) =>
        new(id, id, flow, state, FilterPath: Filter(VbInstance, flow == EndpointFlow.Render ? "Wave" : "Topo"), AdapterName: "VB-Audio");

    /// <summary>
    /// Builds a status where only the devices, the classified endpoints, a default map with every
    /// role null, and the adapters matter; the other arguments are fixed.
    /// </summary>
    private static MicrophoneDriverStatus Status(
        IReadOnlyList<DriverDeviceInfo> devices,
        IReadOnlyList<AudioEndpointInfo> endpoints,
        IReadOnlyList<AdapterDeviceInfo>? adapters = null)
    {
        // Each endpoint is classified against the instance ids of the driver devices passed in.
        var instances = devices.Select(d => d.InstanceId).ToArray();
        return new MicrophoneDriverStatus(
            26100,
            devices,
            null,
            [.. endpoints.Select(e => new ClassifiedEndpoint(e, GalneviaEndpointRecognizer.Recognize(e, instances)))],
            null,
            Enum.GetValues<AudioRole>().ToDictionary(role => role, _ => (string?)null),
            null,
            Adapters: adapters ?? []);
    }
}
