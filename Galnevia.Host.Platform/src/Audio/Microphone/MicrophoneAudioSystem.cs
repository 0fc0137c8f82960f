/*
 * The boundary between the microphone code and the sound engine of Windows: the endpoints with the
 * clues they are recognised by, their states, the default devices of each role, the sessions on
 * an endpoint, the endpoint formats and the feed stream. WasapiMicrophoneSystem is the Windows
 * side; the finder, the switch and the occupancy rules only read what this hands them.
 */
using System.Threading;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>Which way sound goes through an endpoint.</summary>
public enum EndpointFlow
{
    /// <summary>A playback endpoint: sound is played into it.</summary>
    Render,

    /// <summary>A recording endpoint: sound is recorded from it.</summary>
    Capture,
}

/// <summary>The state Windows reports for an endpoint (DEVICE_STATE_*).</summary>
public enum AudioEndpointState
{
    Active,
    Disabled,
    NotPresent,
    Unplugged,
}

/// <summary>The roles Windows keeps a default device for (ERole), in their native order.</summary>
public enum AudioRole
{
    Console,
    Multimedia,
    Communications,
}

/// <summary>The state of an audio session on an endpoint (AudioSessionState).</summary>
public enum EndpointSessionState
{
    Inactive,
    Active,
    Expired,
}

/// <summary>
/// One audio endpoint as the sound engine describes it, with the clues
/// <see cref="GalneviaEndpointRecognizer"/> recognises the driver's endpoints by.
/// </summary>
/// <param name="Id">The endpoint id.</param>
/// <param name="Name">The name Windows shows for it.</param>
/// <param name="Flow">Playback or recording.</param>
/// <param name="State">Its state when it was read.</param>
/// <param name="KindProperty">The driver's own property on the endpoint; null when it has none.</param>
/// <param name="FilterPath">The device interface path of the KS filter the endpoint is connected to.</param>
/// <param name="AdapterName">The name of the adapter the endpoint belongs to.</param>
/// <param name="FormFactor">The endpoint's form factor (PKEY_AudioEndpoint_FormFactor).</param>
/// <param name="TopologyPin">The pin of the topology filter the endpoint is connected to.</param>
public sealed record AudioEndpointInfo(
    string Id,
    string Name,
    EndpointFlow Flow,
    AudioEndpointState State,
    string? KindProperty = null,
    string? FilterPath = null,
    string? AdapterName = null,
    uint? FormFactor = null,
    uint? TopologyPin = null);

/// <summary>The format the audio engine runs an endpoint in.</summary>
public sealed record AudioEndpointFormat(int SampleRate, int Channels, int BitsPerSample, bool IsFloat = false)
{
    public override string ToString() =>
        $"{SampleRate} Hz, {Channels} ch, {BitsPerSample} bit{(IsFloat ? " float" : string.Empty)}";
}

/// <summary>Fills one lent piece of the endpoint buffer with 16-bit mono samples.</summary>
public delegate void FeedFill(Span<short> samples);

/// <summary>
/// A stream onto a playback endpoint in shared, event-driven mode, 48 kHz 16-bit mono.
/// </summary>
public interface IFeedClient : IDisposable
{
    /// <summary>The endpoint buffer's size, in frames.</summary>
    int BufferFrames { get; }

    /// <summary>How many frames the endpoint asks to be refilled with at a time.</summary>
    int PeriodFrames { get; }

    /// <summary>Signalled when more of the buffer can be given.</summary>
    WaitHandle BufferReady { get; }

    /// <summary>Frames still queued in the endpoint buffer.</summary>
    int GetPaddingFrames();

    /// <summary>Lends <paramref name="frames"/> frames of the buffer to <paramref name="fill"/>.</summary>
    void Render(int frames, FeedFill fill);

    void Start();

    void Stop();

    void Reset();
}

/// <summary>
/// The sound engine of this PC, as the microphone sees it.
/// </summary>
public interface IMicrophoneAudioSystem : IDisposable
{
    /// <summary>Raised when an endpoint is added, removed, changes state or becomes a default.</summary>
    event Action? Changed;

    /// <summary>Every endpoint of either flow, in every state.</summary>
    IReadOnlyList<AudioEndpointInfo> GetEndpoints();

    /// <summary>The state of one endpoint; null when Windows does not know the id.</summary>
    AudioEndpointState? GetState(string endpointId);

    /// <summary>The id of the default recording device of a role; null when there is none.</summary>
    string? GetDefaultRecordingDevice(AudioRole role);

    /// <summary>The id of the default playback device of a role; null when there is none.</summary>
    string? GetDefaultPlaybackDevice(AudioRole role);

    /// <summary>The audio sessions open on an endpoint.</summary>
    IReadOnlyList<EndpointSession> GetSessions(string endpointId);

    /// <summary>Switches an endpoint on or off, as the sound settings of Windows do.</summary>
    void SetEnabled(string endpointId, bool enabled);

    void SetDefaultRecordingDevice(string endpointId, AudioRole role);

    void SetDefaultPlaybackDevice(string endpointId, AudioRole role);

    /// <summary>The format the engine runs the endpoint in; null when Windows keeps none.</summary>
    AudioEndpointFormat? GetFormat(string endpointId);

    /// <summary>Gives one endpoint the format of another.</summary>
    void CopyFormat(string fromEndpointId, string toEndpointId);

    /// <summary>Opens the stream the microphone's sound is played into.</summary>
    IFeedClient OpenFeed(string endpointId, FeedClientOptions options);
}

/// <summary>
/// The configuration manager's view of the driver's devices and of the adapters behind endpoints.
/// </summary>
public interface IDriverDeviceReader
{
    /// <summary>The driver's devices present on this PC.</summary>
    IReadOnlyList<DriverDeviceInfo> FindDevices();

    /// <summary>The device with the instance id, or null when it is not there.</summary>
    AdapterDeviceInfo? ReadAdapter(string instanceId);
}
