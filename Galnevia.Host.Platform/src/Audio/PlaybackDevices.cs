/*
 * The contracts the loopback capture, the tone check and the output mute work through: the render
 * endpoints of the PC, a loopback stream on one of them and the tone check, plus the states,
 * sample kinds and failure kinds they report. WasapiPlaybackDevices is the Windows side.
 */
namespace Galnevia.Host.Platform.Audio;

/// <summary>The state of a render endpoint (DEVICE_STATE_*).</summary>
public enum PlaybackEndpointState
{
    Active,
    Disabled,
    NotPresent,
    Unplugged,
}

/// <summary>How each sample of a channel is stored.</summary>
public enum SoundSampleKind
{
    Pcm16,
    Pcm24,
    Pcm32,
    Float32,
}

/// <summary>Why capturing sound failed, sorted so that a caller can act on it.</summary>
public enum SoundCaptureFailureKind
{
    Unknown,

    /// <summary>The audio service or the server behind the stream is down or disconnected.</summary>
    ServiceUnavailable,

    AccessDenied,

    /// <summary>A native component, class or entry point is not there.</summary>
    ComponentMissing,

    /// <summary>There is no default playback endpoint to capture.</summary>
    NoDefaultDevice,
}

/// <summary>One packet of a loopback: its bytes in the stream's format, and its flags.</summary>
public delegate void LoopbackPacketHandler(ReadOnlySpan<byte> data, bool silent, bool discontinuity);

/// <summary>What a render endpoint plays, captured as it plays.</summary>
public interface ILoopbackStream : IDisposable
{
    /// <summary>The endpoint it captures.</summary>
    string EndpointId { get; }

    /// <summary>The format the packets come in.</summary>
    SoundFormat Format { get; }

    /// <summary>Starts capturing; each packet goes to <paramref name="onPacket"/>, and the end of the
    /// capture, with its reason when it failed, to <paramref name="onStopped"/>.</summary>
    void Start(LoopbackPacketHandler onPacket, Action<Exception?> onStopped);
}

/// <summary>The render endpoints of this PC.</summary>
public interface IPlaybackDevices : IDisposable
{
    /// <summary>Raised when an endpoint is added, removed, changes state or the default changes.</summary>
    event Action? Changed;

    /// <summary>The default render endpoint; null when there is none.</summary>
    PlaybackEndpoint? GetDefault();

    /// <summary>Every render endpoint, in every state.</summary>
    IReadOnlyList<PlaybackEndpoint> GetAll();

    /// <summary>Opens a loopback on the endpoint; the caller owns the stream.</summary>
    ILoopbackStream OpenLoopback(string endpointId);

    /// <summary>Whether the endpoint is muted; null when that cannot be told.</summary>
    bool? GetMute(string endpointId);

    void SetMute(string endpointId, bool muted);

    /// <summary>Plays a quiet tone on the endpoint until it ends or the result is disposed.</summary>
    IDisposable PlayTone(string endpointId, double frequencyHz, double levelDbfs, TimeSpan duration);
}

/// <summary>Plays a tone on an endpoint and listens for it in the endpoint's loopback.</summary>
public interface IToneCheck
{
    ToneCheckResult Listen(string endpointId, CancellationToken cancellationToken);
}
