namespace Galnevia.Client.Devices.Audio;

/// <summary>Whether an audio endpoint is a microphone or a speaker.</summary>
public enum AudioEndpointKind
{
    /// <summary>An input device, such as a microphone.</summary>
    Capture,

    /// <summary>An output device, such as a speaker or headphones.</summary>
    Playback,
}
