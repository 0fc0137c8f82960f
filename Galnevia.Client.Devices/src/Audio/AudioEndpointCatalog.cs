/*
 * Answers "which microphones and sound outputs does this PC have" for the device pages, from the
 * sound of Windows, the default first and never with an exception.
 */
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Client.Devices.Audio;

/// <summary>The sound devices of this PC.</summary>
public static class AudioEndpointCatalog
{
    /// <summary>The active endpoints of one direction, the default first, the rest by name; empty when Windows cannot say.</summary>
    public static IReadOnlyList<AudioEndpoint> List(AudioEndpointKind kind) =>
        AudioEndpointReader.List(WasapiEngine.Instance, kind);
}
