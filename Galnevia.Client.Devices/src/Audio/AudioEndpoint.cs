/*
 * Describes sound devices as plain records and wraps the engine's three endpoint questions so that
 * none of them throws. Listing falls back to an empty list, and lookups and the default fall back
 * to null, so callers that show devices never see an exception from the sound system.
 */
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Client.Devices.Audio;

/// <summary>
/// One direction of the endpoints: a microphone is <see cref="Capture" />, a sound output <see cref="Playback" />.
/// </summary>
public enum AudioEndpointKind
{
    Capture,
    Playback,
}

/// <summary>
/// One microphone or one sound output as Windows knows it. The id is the string Windows assigns and
/// <see cref="Name" /> is the name the device shows under; two endpoints may share the name.
/// </summary>
public sealed record AudioEndpoint(string Id, string Name, AudioEndpointKind Kind, bool IsDefault);

/// <summary>
/// Reads the devices that the sound of Windows offers, as the editors list them.
/// </summary>
internal static class AudioEndpointReader
{
    /// <summary>
    /// Lists one direction of the endpoints in the order that reads best: the default one first, the rest by their
    /// name. A failure of the Windows side reads as an empty list, never as an exception.
    /// </summary>
    internal static IReadOnlyList<AudioEndpoint> List(IAudioEngine engine, AudioEndpointKind kind)
    {
        try
        {
            // The default comes first because OrderByDescending puts true before false. The name
            // breaks ties without regard to case, and the id breaks ties between equal names so
            // the order stays stable; for example, two outputs both named "Speakers" are sorted by
            // their ids.
            return
            [
                .. engine.GetEndpoints(kind)
                    .OrderByDescending(endpoint => endpoint.IsDefault)
                    .ThenBy(endpoint => endpoint.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(endpoint => endpoint.Id, StringComparer.Ordinal),
            ];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Looks up the endpoint behind a remembered id, if the device of Windows is still present. Null says that
    /// the device is gone or that no id was given.
    /// </summary>
    internal static AudioEndpoint? Find(IAudioEngine engine, string? id)
    {
        try
        {
            // An empty id is treated like null, so a blank stored setting finds nothing without
            // the engine being asked.
            return string.IsNullOrEmpty(id) ? null : engine.FindEndpoint(id);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The endpoint of Windows that is currently the default device of one direction, if Windows has one. A failure
    /// reads as no default device at all.
    /// </summary>
    internal static AudioEndpoint? GetDefault(IAudioEngine engine, AudioEndpointKind kind)
    {
        try
        {
            return engine.GetDefaultEndpoint(kind);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
