namespace Galnevia.Client.Devices.Audio.Engine;

using Galnevia.Client.Devices.Audio.Conversion;

/// <summary>Which operating system an <see cref="AudioEngineException" /> came from.</summary>
internal enum AudioFailureSystem
{
    /// <summary>Windows.</summary>
    Windows,

    /// <summary>macOS.</summary>
    Mac,
}

/// <summary>What went wrong with an audio endpoint, independent of the operating system reporting
/// it.</summary>
internal enum AudioFailureKind
{
    /// <summary>Something else, described by the exception's message.</summary>
    Other,

    /// <summary>Access to the device was refused.</summary>
    AccessDenied,

    /// <summary>Another application holds the device in a mode this one needs.</summary>
    InUse,

    /// <summary>The device's connection is gone.</summary>
    Unplugged,

    /// <summary>The device is no longer present under its identifier.</summary>
    NotFound,

    /// <summary>The system has no usable device of the requested kind.</summary>
    NoEndpoint,

    /// <summary>The device offers no format this client can carry.</summary>
    UnsupportedFormat,

    /// <summary>The system's audio service is not running or not responding.</summary>
    ServiceNotRunning,
}

/// <summary>Receives what a capture stream produces.</summary>
internal interface ICaptureReceiver
{
    /// <summary>Reports the format the device will capture in.</summary>
    /// <param name="format">The format.</param>
    void OnOpened(EndpointFormat format);

    /// <summary>Hands over captured frames, in the format given to <see cref="OnOpened" />.
    /// </summary>
    /// <param name="frames">The frames.</param>
    void OnData(ReadOnlySpan<byte> frames);

    /// <summary>Reports that the stream stopped on its own, after <see cref="OnOpened" />.
    /// </summary>
    /// <param name="error">What stopped it.</param>
    void OnStopped(AudioEngineException error);
}

/// <summary>Opens, lists and watches the audio endpoints the system offers, whatever operating
/// system it runs.</summary>
internal interface IAudioEngine
{
    /// <summary>Lists the endpoints of a kind.</summary>
    /// <param name="kind">Which kind.</param>
    /// <returns>The endpoints.</returns>
    IReadOnlyList<AudioEndpoint> GetEndpoints(AudioEndpointKind kind);

    /// <summary>Finds an endpoint by its current identifier.</summary>
    /// <param name="id">The identifier, as <see cref="AudioEndpoint.Id" /> carries it.</param>
    /// <returns>The endpoint the system now reports under that identifier, or null when it does
    /// not or can no longer be resolved.</returns>
    AudioEndpoint? FindEndpoint(string id);

    /// <summary>Gets the current default endpoint of a kind.</summary>
    /// <param name="kind">Which kind.</param>
    /// <returns>The endpoint, or <c>null</c> when the system has none of that kind.</returns>
    AudioEndpoint? GetDefaultEndpoint(AudioEndpointKind kind);

    /// <summary>Gets the engine's microphone block.</summary>
    /// <returns>The block.</returns>
    string GetMicrophoneBlock();

    /// <summary>Opens a capture stream on a microphone.</summary>
    /// <param name="endpointId">The endpoint's identifier, as the system reports it.</param>
    /// <param name="loopback">Whether to capture what the endpoint is playing rather than what
    /// it is recording.</param>
    /// <param name="receiver">Where the frames and the end of the stream go.</param>
    /// <returns>The stream.</returns>
    IAudioStream OpenCapture(string endpointId, bool loopback, ICaptureReceiver receiver);

    /// <summary>Opens a stream that plays audio to a speaker or headphones.</summary>
    /// <param name="endpointId">The endpoint's identifier, as the system reports it.</param>
    /// <param name="source">Where the frames to play are read from.</param>
    /// <returns>The stream.</returns>
    IAudioStream OpenRender(string endpointId, IRenderSource source);

    /// <summary>Watches which endpoint of a kind is the system's default.</summary>
    /// <param name="kind">Which kind.</param>
    /// <param name="changed">Called whenever the default changes.</param>
    /// <returns>Disposing it stops the watching.</returns>
    IDisposable WatchDefault(AudioEndpointKind kind, Action changed);
}
