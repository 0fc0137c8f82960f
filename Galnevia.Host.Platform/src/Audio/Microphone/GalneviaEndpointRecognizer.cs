/*
 * Asks three independent clues about one audio endpoint and turns their answers into a verdict: a
 * property the driver sets, the reference string and device of the endpoint's KS filter, and the
 * adapter name with its form factor. Each clue gives an opinion that either says ours with a kind,
 * denies, or stays silent. Recognize accepts the endpoint only when at least two clues name the
 * same kind, none denies, and that kind's flow matches the endpoint's. Every outcome keeps all
 * three opinions and a sentence that explains it.
 */
namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// What one of the ways to recognize an endpoint of the audio driver by has to say.
/// </summary>
public readonly record struct WayOpinion(RecognitionWay Way, WayAnswer Answer, GalneviaEndpointKind? Kind, string Detail);

/// <summary>
/// A recognition of an endpoint, whatever the verdict is.
/// </summary>
public sealed record EndpointRecognition(
    RecognitionVerdict Verdict,
    GalneviaEndpointKind? Kind,
    IReadOnlyList<WayOpinion> Opinions,
    string Detail)
{
    /// <summary>
    /// True only for the Ours verdict, so Doubtful and NotOurs both count as not ours.
    /// </summary>
    public bool IsOurs => Verdict == RecognitionVerdict.Ours;
}

/// <summary>
/// Recognizes an endpoint of the audio driver, each way of recognizing it independent of the others.
/// </summary>
/// <remarks>
/// An endpoint is only called an endpoint of the driver when several independent ways agree,
/// and never when one of them denies it.
/// </remarks>
public static class GalneviaEndpointRecognizer
{
    // The reference strings under which the adapter publishes each of its filters.
    private static readonly (string Reference, GalneviaEndpointKind Kind)[] References =
    [
        ("WaveGalneviaSpeakers", GalneviaEndpointKind.Speakers),
        ("TopologyGalneviaSpeakers", GalneviaEndpointKind.Speakers),
        ("WaveGalneviaFeed", GalneviaEndpointKind.Feed),
        ("TopologyGalneviaFeed", GalneviaEndpointKind.Feed),
        ("WaveGalneviaMic", GalneviaEndpointKind.Microphone),
        ("TopologyGalneviaMic", GalneviaEndpointKind.Microphone),
    ];

    /// <summary>Recognizes an endpoint by every way that it can be recognized.</summary>
    /// <param name="endpoint">The endpoint.</param>
    /// <param name="driverInstanceIds">
    /// The instances of the adapter themselves; when known, a filter only stands for an endpoint of the driver
    /// should it belong to one of its devices, and not merely answer to its name.
    /// </param>
    public static EndpointRecognition Recognize(AudioEndpointInfo endpoint, IReadOnlyCollection<string>? driverInstanceIds = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        // The order here is the order in which the ways are named in every detail sentence.
        WayOpinion[] opinions =
        [
            ByProperty(endpoint),
            ByFilter(endpoint, driverInstanceIds),
            ByForm(endpoint),
        ];

        // Silent opinions fall into neither group, so they neither help nor hurt the verdict.
        WayOpinion[] says = [.. opinions.Where(o => o.Answer == WayAnswer.Ours)];
        WayOpinion[] denies = [.. opinions.Where(o => o.Answer == WayAnswer.NotOurs)];

        // With nothing saying ours, the verdict is NotOurs whether the other ways denied or were
        // all silent. A denial only makes the verdict Doubtful when some way says ours.
        if (says.Length == 0)
            return new EndpointRecognition(RecognitionVerdict.NotOurs, null, opinions,
                "no way says that it is an endpoint of the audio driver");

        // Kind is never null here, because only Says builds an Ours opinion. For example, if the
        // property says feed and the filter says speakers, there are two kinds and the verdict is
        // Doubtful, and this is checked before any denial.
        GalneviaEndpointKind[] kinds = [.. says.Select(o => o.Kind!.Value).Distinct()];
        if (kinds.Length > 1)
            return Doubtful(opinions, "the ways disagree about which endpoint of the audio driver it is (" +
                                      Describe(says) + ")");

        GalneviaEndpointKind kind = kinds[0];

        // A single denial outweighs any number of agreeing ways. The message adds the "s" when
        // exactly one way speaks, as in "the KS filter says".
        if (denies.Length > 0)
            return Doubtful(opinions, $"{Names(says)} say{(says.Length == 1 ? "s" : string.Empty)} it is the " +
                                      $"{GalneviaEndpointKinds.Text(kind)} of the audio driver, but {Names(denies)} " +
                                      $"say{(denies.Length == 1 ? "s" : string.Empty)} it is not");

        // One way alone is never enough, so a missing property or an unreadable filter leaves at
        // most two ways that can still agree.
        if (says.Length == 1)
            return Doubtful(opinions, $"only {Names(says)} says it is the {GalneviaEndpointKinds.Text(kind)} of the " +
                                      "audio driver, and a second way has to agree");

        // The property and filter ways never look at flow, so a render endpoint that both call the
        // mic ends up here as Doubtful rather than Ours.
        if (GalneviaEndpointKinds.Flow(kind) != endpoint.Flow)
            return Doubtful(opinions, $"it is taken for the {GalneviaEndpointKinds.Text(kind)} of the audio driver, " +
                                      $"but it is a {endpoint.Flow.ToString().ToLowerInvariant()} endpoint");

        return new EndpointRecognition(RecognitionVerdict.Ours, kind, opinions,
            $"the {GalneviaEndpointKinds.Text(kind)} of the audio driver, by {Names(says)}");
    }

    /// <summary>
    /// A Doubtful verdict carries no kind, even when the ways agreed on one.
    /// </summary>
    private static EndpointRecognition Doubtful(WayOpinion[] opinions, string detail) =>
        new(RecognitionVerdict.Doubtful, null, opinions, detail);

    private static string Names(IEnumerable<WayOpinion> opinions) =>
        string.Join(" and ", opinions.Select(o => Name(o.Way)));

    private static string Describe(IEnumerable<WayOpinion> opinions) =>
        string.Join(", ", opinions.Select(o => Name(o.Way) + ": " + GalneviaEndpointKinds.Text(o.Kind!.Value)));

    private static string Name(RecognitionWay way) => way switch
    {
        RecognitionWay.KindProperty => "the property of the driver's own",
        RecognitionWay.KsFilter => "the KS filter",
        _ => "the adapter and form factor",
    };

    /// <summary>
    /// The property of the driver's own on the endpoint.
    /// </summary>
    private static WayOpinion ByProperty(AudioEndpointInfo endpoint)
    {
        // An empty or missing property counts as silence, but any value outside the known words is
        // a denial.
        if (string.IsNullOrEmpty(endpoint.KindProperty))
            return Silent(RecognitionWay.KindProperty, "the endpoint has no property of the driver's own");

        GalneviaEndpointKind? kind = GalneviaEndpointKinds.TryParse(endpoint.KindProperty);
        return kind is null
            ? Denies(RecognitionWay.KindProperty, $"the property of the driver's own is '{endpoint.KindProperty}', " +
                                                  "which is none of the kinds of the driver")
            : Says(RecognitionWay.KindProperty, kind.Value, $"the property of the driver's own is " +
                                                            $"'{endpoint.KindProperty}'");
    }

    private static WayOpinion ByFilter(AudioEndpointInfo endpoint, IReadOnlyCollection<string>? driverInstanceIds)
    {
        string? path = endpoint.FilterPath;
        if (string.IsNullOrEmpty(path))
            return Silent(RecognitionWay.KsFilter, "the filter the endpoint is connected to could not be read");

        // Keeps what follows the last backslash or slash; with neither, LastIndexOfAny gives -1
        // and the whole path is kept. For example, "x\y/WaveGalneviaFeed" yields "WaveGalneviaFeed",
        // which maps to the feed.
        string reference = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

        GalneviaEndpointKind? kind = null;
        // The wave and topology names both map to the same kind, and the comparison ignores case.
        foreach ((string name, GalneviaEndpointKind named) in References)
            if (string.Equals(name, reference, StringComparison.OrdinalIgnoreCase))
                kind = named;

        if (kind is null)
            return Denies(RecognitionWay.KsFilter, "the reference string of the filter is '" + reference +
                                                   "', which is none of the driver's");

        // Without instance ids, only the name is checked. An empty collection, though, makes Any
        // false, so every filter is denied.
        if (driverInstanceIds is not null && !driverInstanceIds.Any(id => OnDevice(path, id)))
            return Denies(RecognitionWay.KsFilter, "the filter '" + reference + "' is not on a device of the driver");

        return Says(RecognitionWay.KsFilter, kind.Value, $"the reference string of the filter is '{reference}'");
    }

    private static WayOpinion ByForm(AudioEndpointInfo endpoint)
    {
        if (string.IsNullOrEmpty(endpoint.AdapterName))
            return Silent(RecognitionWay.FormFactor, "the adapter of the endpoint is not known");

        // A different adapter is a denial, while an unknown adapter or form factor is only
        // silence.
        if (!string.Equals(endpoint.AdapterName, "Galnevia Audio",
                           StringComparison.OrdinalIgnoreCase))
            return Denies(RecognitionWay.FormFactor, $"the adapter is '{endpoint.AdapterName}', not " +
                                                     "'Galnevia Audio'");

        uint? form = endpoint.FormFactor;
        if (form is null)
            return Silent(RecognitionWay.FormFactor, "the form factor of the endpoint is not known");

        // The microphone reports form factor 4, the speakers 1 and the feed 10.
        if (endpoint.Flow == EndpointFlow.Capture)
            return form == 4u
                ? Says(RecognitionWay.FormFactor, GalneviaEndpointKind.Microphone,
                       $"a capture endpoint of the adapter with the form factor {form}")
                : Silent(RecognitionWay.FormFactor, $"a capture endpoint of the adapter with the form factor {form}, " +
                                                    "which is not the microphone's");

        // Render endpoints are split between speakers and feed by form factor. Any other value
        // stays silent rather than denying, just like a capture endpoint with a value that is not
        // the microphone's.
        return form switch
        {
            1u => Says(RecognitionWay.FormFactor, GalneviaEndpointKind.Speakers,
                       $"a render endpoint of the adapter with the form factor {form}"),
            10u => Says(RecognitionWay.FormFactor, GalneviaEndpointKind.Feed,
                        $"a render endpoint of the adapter with the form factor {form}"),
            _ => Silent(RecognitionWay.FormFactor, $"a render endpoint of the adapter with the form factor {form}, " +
                                                   "which is neither the speakers' nor the feed's"),
        };
    }

    /// <summary>Whether a KS interface is on the device with the identifier, rather than merely named like one of the driver's.</summary>
    internal static bool OnDevice(string filterPath, string instanceId)
    {
        // An empty identifier matches nothing, so it can never vouch for a filter.
        if (string.IsNullOrEmpty(instanceId))
            return false;

        // Backslashes become # and a trailing # is added, so an id cannot match a longer id that
        // merely starts with it. For example, "A\B\1" becomes "A#B#1#", which is found in a path
        // containing "A#B#1#" but not in one containing only "A#B#12#".
        string target = instanceId.Replace('\\', '#') + "#";
        return filterPath.Contains(target, StringComparison.OrdinalIgnoreCase);
    }

    private static WayOpinion Says(RecognitionWay way, GalneviaEndpointKind kind, string detail) =>
        new(way, WayAnswer.Ours, kind, detail);

    private static WayOpinion Denies(RecognitionWay way, string detail) =>
        new(way, WayAnswer.NotOurs, null, detail);

    private static WayOpinion Silent(RecognitionWay way, string detail) =>
        new(way, WayAnswer.NoAnswer, null, detail);
}
