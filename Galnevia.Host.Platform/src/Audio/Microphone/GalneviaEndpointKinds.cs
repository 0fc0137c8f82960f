/*
 * Maps each endpoint kind to the lower-case word that names it and back again, and says which flow
 * each kind has. Any kind other than the speakers or the feed is written as "mic".
 */
namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The names of the driver's endpoints, and their flows.
/// </summary>
public static class GalneviaEndpointKinds
{
    public static string Text(GalneviaEndpointKind kind) => kind switch
    {
        GalneviaEndpointKind.Speakers => "speakers",
        GalneviaEndpointKind.Feed => "feed",
        _ => "mic",
    };

    /// <summary>
    /// Tries every kind's word, ignoring case, so "FEED" gives the feed, while empty or unknown
    /// text gives null.
    /// </summary>
    public static GalneviaEndpointKind? TryParse(string text)
    {
        foreach (GalneviaEndpointKind kind in Enum.GetValues<GalneviaEndpointKind>())
            if (string.Equals(text, Text(kind), StringComparison.OrdinalIgnoreCase))
                return kind;

        return null;
    }

    /// <summary>
    /// The side of the driver an endpoint stands on; the microphone is the capture end, the rest are render ends.
    /// </summary>
    public static EndpointFlow Flow(GalneviaEndpointKind kind) =>
        kind == GalneviaEndpointKind.Microphone ? EndpointFlow.Capture : EndpointFlow.Render;
}
