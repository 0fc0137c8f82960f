/*
 * Chooses the cable that carries the microphone from one MicrophoneDriverStatus snapshot and, when
 * none qualifies, reports the problem the user can most likely act on. Find dispatches on the
 * preference. Auto goes through FindAny, which takes the own driver when it is found or its
 * devices run, and otherwise tries each kind in MicrophoneCableKinds.Foreign order through
 * FindOther. FindOther keeps the adapters whose hardware id matches and that run. Judge then ties
 * each adapter to its endpoints through InstanceIdOf on their filter paths and picks the feed with
 * ChooseFeed, whose ordered tie-breaks give the same answer on every call. Every method works only
 * on the status passed in, and the class keeps no state.
 */
namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// Decides which cable can carry the microphone on this PC, and which two endpoints of that cable the
/// audio engine talks to.
///
/// Depending on the <see cref="MicrophoneCablePreference"/>, the answer is the Galnevia microphone driver, or
/// VB-Audio Virtual Cable, or Steam Streaming Microphone.
/// </summary>
public static class MicrophoneCableFinder
{
    /// <summary>
    /// The cable the audio engine should use, given what the driver status says is on this PC.
    /// </summary>
    /// <param name="status">The status of this machine's audio system.</param>
    /// <param name="preference">Which cable the user prefers.</param>
    /// <exception cref="ArgumentNullException"><paramref name="status"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="preference"/> is not a known preference.</exception>
    public static MicrophoneCableFinding Find(MicrophoneDriverStatus status, MicrophoneCablePreference preference)
    {
        // A null status throws before the preference is looked at, so an unknown preference
        // together with a null status reports the null.
        ArgumentNullException.ThrowIfNull(status);

        // An explicit preference never falls back. GalneviaDriver is reported exactly as
        // status.Find() left it, even when a foreign cable would work, and the two foreign
        // preferences never look at the own driver.
        return preference switch
        {
            MicrophoneCablePreference.Auto => FindAny(status),
            MicrophoneCablePreference.GalneviaDriver => OfGalnevia(status.Find()),
            MicrophoneCablePreference.VbCable => FindOther(status, MicrophoneCableKind.VbCable),
            MicrophoneCablePreference.SteamStreamingMicrophone => FindOther(status, MicrophoneCableKind.SteamStreamingMicrophone),
            _ => throw new ArgumentOutOfRangeException(nameof(preference), preference, "No such preference."),
        };
    }

    /// <summary>
    /// The instance id of the device a device-interface path belongs to, or <see langword="null"/> when
    /// <paramref name="filterPath"/> is not one — so the endpoint behind such a path can be matched to the
    /// adapter behind the hardware id. Case is kept exactly.
    ///
    /// The device part of the path is everything up to the interface class guid, with every <c>#</c> turned
    /// back into a <c>\</c>.
    /// </summary>
    internal static string? InstanceIdOf(string? filterPath)
    {
        // Null and empty paths give null, the same as a path that has no interface class part.
        if (string.IsNullOrEmpty(filterPath))
        {
            return null;
        }

        // Both spellings of the device namespace prefix are skipped.
        var marker = filterPath.IndexOf(@"\\?\", StringComparison.Ordinal);

        // The question-mark prefix is searched first, and the dot prefix is tried only when it is
        // absent.
        if (marker < 0)
        {
            marker = filterPath.IndexOf(@"\\.\", StringComparison.Ordinal);
        }

        // Both prefixes are four characters long, so the text starts right after them. For example
        // \\?\ROOT#MEDIA#0000#{guid}\x leaves ROOT#MEDIA#0000#{guid}\x, and a path with no prefix
        // is used whole.
        var rest = marker < 0 ? filterPath : filterPath[(marker + 4)..];

        // The interface class guid follows the device part, separated from it by the last "#{".
        var reference = rest.LastIndexOf("#{", StringComparison.Ordinal);

        // Searching for the last "#{" means an earlier brace in the device part cannot cut it
        // short. A position of zero means nothing comes before the guid, so it is refused along
        // with a missing "#{".
        if (reference <= 0)
        {
            return null;
        }

        // ROOT#MEDIA#0000 becomes ROOT\MEDIA\0000, which has two backslashes and is returned. A
        // device part with only one "#" gives one backslash and null.
        var instanceId = rest[..reference].Replace('#', '\\');

        // An instance id has at least three components.
        return instanceId.Count(character => character == '\\') >= 2 ? instanceId : null;
    }

    private static MicrophoneCableFinding FindAny(MicrophoneDriverStatus status)
    {
        // The own driver's finding is computed once and reused both for the early return and as
        // the first judged finding.
        var galnevia = status.Find();

        // The Galnevia driver is found, or its devices run: it is the one, and no other cable is looked at.
        if (galnevia.IsFound || GalneviaRuns(status))
        {
            // When a device runs but Find did not find the driver, its problem, reason and
            // warnings are still returned as they are, with no cable and without trying any
            // foreign cable.
            return OfGalnevia(galnevia);
        }

        // The own driver comes first in this list, so its reason leads the joined reason and it
        // wins ties in the searches below.
        var judged = new List<MicrophoneCableFinding> { OfGalnevia(galnevia) };

        // The first foreign kind that is found is returned at once. Later kinds are not examined,
        // and the warnings of earlier refusals do not reach that finding.
        foreach (var kind in MicrophoneCableKinds.Foreign)
        {
            var finding = FindOther(status, kind);

            if (finding.IsFound)
            {
                return finding;
            }

            judged.Add(finding);
        }

        // Nothing can carry the microphone, so the way to talk to it is onto the one product that is still
        // in reach: an endpoint that is off is a checkbox the user flips themselves. What is not there at
        // all cannot be made to work from here.
        var switchedOff = judged.FirstOrDefault(finding => finding.Problem == MicrophoneDriverProblem.EndpointsSwitchedOff);
        // A switched-off endpoint is preferred over any other reachable problem. Otherwise the
        // first finding, in judged order, whose problem is neither NotFound nor NotInstalled is
        // taken. For example, own driver NotInstalled, first foreign NotStarted and second foreign
        // EndpointsSwitchedOff gives EndpointsSwitchedOff with the second kind.
        var reachable = switchedOff ?? judged.FirstOrDefault(finding => finding.Problem is
            not (MicrophoneDriverProblem.NotFound or MicrophoneDriverProblem.NotInstalled));

        // When every finding is NotFound or NotInstalled, nothing is reachable, so the problem
        // becomes NotInstalled and no ProblemKind is passed on.
        var problem = reachable?.Problem ?? MicrophoneDriverProblem.NotInstalled;
        // Every judged reason is joined in order, so the report shows why each cable failed, not
        // only the chosen one.
        var reason = "no cable can carry the microphone: " + string.Join("; ", judged.Select(finding => finding.Reason));
        var warnings = new List<string>();

        // Warnings from all findings are merged with duplicates dropped, in the order they were
        // first seen.
        warnings.AddRange(judged.SelectMany(finding => finding.Warnings).Distinct());

        return new MicrophoneCableFinding(problem, reason, Cable: null, warnings.AsReadOnly(), reachable?.ProblemKind);
    }

    /// <summary>
    /// Whether a device of the Galnevia driver runs, on a Windows build from 22000 on, with its devices
    /// readable.
    /// </summary>
    private static bool GalneviaRuns(MicrophoneDriverStatus status)
    {
        // All three conditions must hold, so a failed device read counts as not running instead of
        // throwing.
        return status.DevicesError == null
            && status.WindowsBuild >= 22000
            && status.Devices.Any(device => device.IsRunning);
    }

    private static MicrophoneCableFinding OfGalnevia(MicrophoneFinding finding)
    {
        // A finding that is found puts its Feed and Microphone into the cable. A finding that is
        // not found yields no cable but keeps its problem, reason and warnings.
        var cable = finding.IsFound
            ? new MicrophoneCable(MicrophoneCableKind.GalneviaDriver, finding.Feed!, finding.Microphone!)
            : null;

        return new MicrophoneCableFinding(finding.Problem, finding.Reason, cable, finding.Warnings);
    }

    /// <summary>
    /// A cable that was not installed by Galnevia. It is told apart from the driver of Galnevia by its
    /// hardware id, and its endpoints are matched to the device behind it by the filter path. Which endpoint
    /// feeds it is decided by <see cref="ChooseFeed"/>.
    /// </summary>
    private static MicrophoneCableFinding FindOther(MicrophoneDriverStatus status, MicrophoneCableKind kind)
    {
        var productName = MicrophoneCableKinds.ProductName(kind);
        var hardwareIds = MicrophoneCableKinds.HardwareIds(kind);

        // An unreadable endpoint list refuses before any adapter is looked at, because no adapter
        // could be matched to endpoints. This refusal names no kind.
        if (status.EndpointsError != null)
        {
            return Refused(
                MicrophoneDriverProblem.AudioSystemUnreadable,
                "the audio endpoints of this PC cannot be read: " + status.EndpointsError);
        }

        // A null adapter list counts as empty. An adapter matches when any of its hardware ids
        // equals any id of the kind, ignoring case.
        var adapters = (status.Adapters ?? Array.Empty<AdapterDeviceInfo>())
            .Where(adapter => adapter.HardwareIds.Any(id => hardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase)))
            .ToArray();

        if (adapters.Length == 0)
        {
            // An adapter read error is added to the reason but does not change the problem, which
            // stays NotInstalled.
            var reason = $"{productName} is not installed (no device behind an endpoint with the hardware id {string.Join(" or ", hardwareIds)})"
                + (status.AdaptersError == null ? string.Empty : "; the devices behind the endpoints could not all be read (" + status.AdaptersError + ")");

            return Refused(MicrophoneDriverProblem.NotInstalled, reason);
        }

        var running = adapters.Where(adapter => adapter.IsRunning).ToArray();

        if (running.Length == 0)
        {
            // Only the first matching adapter is named. A ProblemCode of 0 is worded as not
            // started instead of being shown as a code.
            var adapter = adapters[0];

            return Refused(
                MicrophoneDriverProblem.NotStarted,
                $"{productName} is installed, but Windows has not started its device {adapter.InstanceId} "
                + $"({(adapter.ProblemCode == 0 ? "it is not started" : "problem code " + adapter.ProblemCode)})");
        }

        // Every running adapter is judged against the full endpoint list, and only the judgements
        // that produced a cable count as candidates.
        var endpoints = status.Endpoints.Select(classified => classified.Endpoint).ToArray();
        var judged = running.Select(adapter => Judge(kind, adapter, endpoints)).ToArray();
        var cabled = judged.Where(judgement => judgement.Cable != null).ToArray();

        // Exactly one adapter with a cable wins and carries that adapter's warnings, such as the
        // warning about an id-based feed choice.
        if (cabled.Length == 1)
        {
            var cable = cabled[0];

            return new MicrophoneCableFinding(MicrophoneDriverProblem.None, string.Empty, cable.Cable, cable.Warnings);
        }

        if (cabled.Length > 1)
        {
            // Two devices of the same cable, each with a playback endpoint and a recording endpoint that
            // are on, are two cables and nothing picks between them.
            return Refused(
                MicrophoneDriverProblem.EndpointsAmbiguous,
                $"{cabled.Length} devices of {productName} each have a playback and a recording endpoint that are on, and nothing is guessed",
                kind);
        }

        // With no cable, the most telling judgement is reported: ambiguous recording endpoints
        // first, then switched-off endpoints, then missing ones. OrderBy is stable, so among equal
        // problems the first running adapter's judgement is used. The kind is attached so FindAny
        // can pass it on.
        var blocking = judged
            .OrderBy(judgement => judgement.Problem == MicrophoneDriverProblem.EndpointsAmbiguous ? 0
                : judgement.Problem == MicrophoneDriverProblem.EndpointsSwitchedOff ? 1 : 2)
            .First();

        return Refused(blocking.Problem, blocking.Reason, kind);
    }

    /// <summary>
    /// The playback endpoint that feeds the cable: the only one, else the only speaker by form factor, else
    /// the only one on the lowest topology pin, else the one with the lowest endpoint id.
    /// </summary>
    internal static (AudioEndpointInfo Feed, FeedChoiceRule Rule) ChooseFeed(IReadOnlyList<AudioEndpointInfo> feeds)
    {
        ArgumentNullException.ThrowIfNull(feeds);
        // An empty list throws. Judge only calls this when at least one active playback endpoint
        // exists.
        ArgumentOutOfRangeException.ThrowIfZero(feeds.Count);

        if (feeds.Count == 1)
        {
            return (feeds[0], FeedChoiceRule.OnlyOne);
        }

        // The candidates narrow step by step, and each rule looks only at what the one before it
        // left.
        IReadOnlyList<AudioEndpointInfo> candidates = feeds;

        // Form factor 1 is a speaker.
        var speakers = candidates.Where(endpoint => endpoint.FormFactor == 1u).ToArray();

        if (speakers.Length == 1)
        {
            return (speakers[0], FeedChoiceRule.FormFactor);
        }

        // With no speakers, all feeds go on unchanged. Several speakers narrow the set to just
        // them.
        if (speakers.Length > 1)
        {
            candidates = speakers;
        }

        // A miniport without the form factor is told apart by the pin of its topology it plays into.
        if (candidates.All(endpoint => endpoint.TopologyPin != null))
        {
            // This line is reached only when every candidate reports a pin, so the null-forgiving
            // access cannot meet null; a single missing pin skips the rule entirely. For example,
            // pins 3, 1 and 1 leave the two endpoints on pin 1 for the id rule.
            var lowest = candidates.Min(endpoint => endpoint.TopologyPin!.Value);
            var onLowestPin = candidates.Where(endpoint => endpoint.TopologyPin == lowest).ToArray();

            if (onLowestPin.Length == 1)
            {
                return (onLowestPin[0], FeedChoiceRule.TopologyPin);
            }

            candidates = onLowestPin;
        }

        // Two playback endpoints of one device that report the same topology pin too are told apart by
        // nothing at all, and a nondeterministic choice between them would change the way the audio engine
        // looks for the device on every reboot.
        return (candidates.OrderBy(endpoint => endpoint.Id, StringComparer.Ordinal).First(), FeedChoiceRule.EndpointId);
    }

    /// <summary>
    /// A running adapter yields a cable only when at least one active playback endpoint and exactly
    /// one active recording endpoint sit behind it. Otherwise the judgement says why not.
    /// </summary>
    private static Judgement Judge(
        MicrophoneCableKind kind,
        AdapterDeviceInfo adapter,
        IReadOnlyList<AudioEndpointInfo> endpoints)
    {
        var productName = MicrophoneCableKinds.ProductName(kind);

        // The endpoints of this adapter belong to it when its instance id is the device portion of the
        // device interface they are opened with.
        var behind = endpoints.Where(endpoint =>
            InstanceIdOf(endpoint.FilterPath) is { } instanceId
            && string.Equals(instanceId, adapter.InstanceId, StringComparison.OrdinalIgnoreCase)).ToArray();

        // Only Active endpoints can form a cable. Endpoints in other states are looked at further
        // down, and only to explain a refusal.
        var playback = behind.Where(endpoint => endpoint.Flow == EndpointFlow.Render && endpoint.State == AudioEndpointState.Active).ToArray();
        var recording = behind.Where(endpoint => endpoint.Flow == EndpointFlow.Capture && endpoint.State == AudioEndpointState.Active).ToArray();

        // Several active recording endpoints are refused before the playback side is checked, so
        // this reason is given even when playback is missing.
        if (recording.Length > 1)
        {
            return new Judgement(
                MicrophoneDriverProblem.EndpointsAmbiguous,
                $"{playback.Length} playback and {recording.Length} recording endpoint(s) of {productName} are on, and nothing is guessed between the recording endpoints",
                Cable: null,
                Warnings: Array.Empty<string>());
        }

        if (playback.Length > 0 && recording.Length == 1)
        {
            var (feed, rule) = ChooseFeed(playback);
            // The remaining active playback endpoints stay in the cable, ordered by id, so what is
            // played into them can be looked for too.
            var others = playback.Where(endpoint => !ReferenceEquals(endpoint, feed)).OrderBy(endpoint => endpoint.Id, StringComparer.Ordinal).ToArray();

            // Only the device id is a choice: everything else about the endpoint was told by Windows, so
            // another playback endpoint of the same device cannot have been the one the cable plays into.
            IReadOnlyList<string> ruleWarnings = rule == FeedChoiceRule.EndpointId
                ? new[]
                {
                    $"the {playback.Length} playback endpoints of {productName} that are on cannot be told apart by their form factor or their topology pin: "
                    + $"the sound is played into '{feed.Name}', the one with the lowest id, and what plays into the others is looked for all the same",
                }
                : Array.Empty<string>();

            return new Judgement(MicrophoneDriverProblem.None, string.Empty, new MicrophoneCable(kind, feed, recording[0], others), ruleWarnings);
        }

        // An endpoint that was switched off in the sound settings of Windows is a standing order of the
        // user: it is reported, not switched back on.
        var reasons = new List<string>();
        bool switchedOff = false;

        // A flow that has an active endpoint is skipped, so the reasons name only the missing
        // sides. At least one side is missing here, because one recording endpoint with any
        // playback endpoint has already made a cable.
        foreach (var (flow, description) in new[]
                 {
                     (EndpointFlow.Render, "playback"),
                     (EndpointFlow.Capture, "recording"),
                 })
        {
            if (flow == EndpointFlow.Render ? playback.Length > 0 : recording.Length > 0)
            {
                continue;
            }

            // Only Disabled and Unplugged count as switched off. An endpoint in any other state
            // leaves that side reported as having no endpoint.
            var behindEither = behind.FirstOrDefault(endpoint =>
                endpoint.Flow == flow && endpoint.State is AudioEndpointState.Disabled or AudioEndpointState.Unplugged);

            if (behindEither == null)
            {
                reasons.Add($"it has no {description} endpoint among the endpoints of this PC");
            }
            else
            {
                // One switched-off side is enough to report the whole adapter as switched off,
                // even when the other side is simply missing. The reasons still name both sides.
                switchedOff = true;
                reasons.Add($"its {description} endpoint '{behindEither.Name}' is {(behindEither.State == AudioEndpointState.Disabled ? "disabled" : "unplugged")}");
            }
        }

        if (!switchedOff)
        {
            return new Judgement(
                MicrophoneDriverProblem.EndpointsMissing,
                productName + " runs, but " + string.Join(", and ", reasons),
                Cable: null,
                Warnings: Array.Empty<string>());
        }

        return new Judgement(
            MicrophoneDriverProblem.EndpointsSwitchedOff,
            $"the cable {productName} is switched off in the sound settings of Windows ({string.Join(", and ", reasons)}); Galnevia does not switch an endpoint that is not its own",
            Cable: null,
            Warnings: Array.Empty<string>());
    }

    /// <summary>
    /// Refusals carry no cable and no warnings. Callers attach a kind only for endpoint problems,
    /// which FindAny passes on as ProblemKind. Unreadable, NotInstalled and NotStarted refusals
    /// leave it unset.
    /// </summary>
    private static MicrophoneCableFinding Refused(MicrophoneDriverProblem problem, string reason, MicrophoneCableKind? kind = null)
        => new(problem, reason, Cable: null, Warnings: Array.Empty<string>(), ProblemKind: kind);

    /// <summary>
    /// What <see cref="Judge"/> made of one adapter's endpoints.
    /// </summary>
    private sealed record Judgement(
        MicrophoneDriverProblem Problem,
        string Reason,
        MicrophoneCable? Cable,
        IReadOnlyList<string> Warnings);
}
