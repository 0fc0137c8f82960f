/*
 * Defines immutable records that carry presentation counters, session transitions, final results
 * and join settings between the client runtime and a host. A server redirect travels as a
 * SessionMove holding a token and a wait delay. It is attached through an init-only Move property
 * to both a state change and a final end, so one type serves both reporting paths.
 * RemoteSessionEnd computes Error on each read from Reason: only EndReason.TrustRemoved maps to a
 * RemoteSessionError, and every other reason yields null. SessionParameters needs only a monitor
 * layout; the other constructor values default to the Wan profile, 60 fps, 8000 kbps and scaled
 * pictures on. Optional extras such as mode, scales, keyboard source and the keyboard-state
 * callback are init-only properties.
 */
using Galnevia.Client.Core.Devices;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>Frame-presentation counters reported by the client presentation coordinator.</summary>
/// <param name="FramesPresented">Frames presented since the presentation coordinator started.</param>
/// <param name="AverageMilliseconds">Average queued-frame wait before presentation.</param>
/// <param name="PeakMilliseconds">Worst queued-frame wait before presentation.</param>
public readonly record struct FramePresentationStatistics(long FramesPresented, double AverageMilliseconds,
    double PeakMilliseconds)
{
    /// <summary>Latency from frame publication to presentation, when measured.</summary>
    public LatencySummary? PublishToPresent { get; init; }
}

/// <summary>A server-supplied authority to join a named session on a server.</summary>
/// <param name="Token">The joining authority supplied by the server.</param>
/// <param name="Wait">Delay before joining the session.</param>
public sealed record SessionMove(ReadOnlyMemory<byte> Token, TimeSpan Wait);

/// <summary>The session lifecycle transition expected by a graphical host.</summary>
/// <param name="State">The state entered by the session.</param>
/// <param name="Reason">The protocol reason supplied when the session ended.</param>
/// <param name="Text">Human-readable status text supplied by the server or client.</param>
public sealed record RemoteSessionStateChange(RemoteSessionState State, EndReason Reason, string? Text)
{
    /// <summary>Authority needed to join another server after a redirected authority state.</summary>
    public SessionMove? Move { get; init; }
}

/// <summary>The terminal result reported to a callback-oriented host.</summary>
/// <param name="Reason">The protocol reason supplied by the authority or client runtime.</param>
/// <param name="Text">Human-readable status text supplied with the result.</param>
public sealed record RemoteSessionEnd(EndReason Reason, string? Text)
{
    /// <summary>Local client-side projection of well-known remote session endings.</summary>
    public RemoteSessionError? Error => Reason switch
    {
        EndReason.TrustRemoved => RemoteSessionError.TrustRemoved,
        _ => null
    };

    /// <summary>Authority needed to join another server, when the session was redirected.</summary>
    public SessionMove? Move { get; init; }
}

/// <summary>Immutable parameters for a C# or UniFFI remote-session host.</summary>
/// <param name="Layout">Monitor layout to submit during authority negotiation.</param>
/// <param name="Profile">Requested network and latency profile.</param>
/// <param name="Fps">Requested frame rate.</param>
/// <param name="BitrateKbps">Requested nominal upstream bitrate.</param>
/// <param name="Devices">Devices the host will service as local redirections.</param>
/// <param name="Quality">Optional explicit quality strategy; null uses the endpoint default.</param>
/// <param name="ScaledPictures">Whether a non-native display should request scaled pictures.</param>
public sealed record SessionParameters(
    MonitorLayout Layout,
    SessionProfile Profile = SessionProfile.Work,
    byte Fps = 60,
    uint BitrateKbps = 8000,
    DeviceRedirectionOptions? Devices = null,
    QualityStrategy? Quality = null,
    bool ScaledPictures = true)
{
    /// <summary>Mode requested from the session authority.</summary>
    public SessionMode Mode { get; init; }

    /// <summary>Whether this client participates only in the HMAC-authenticated tunnel link.</summary>
    public bool LinkOnly { get; init; }

    /// <summary>Whether this client participates in the existing authenticated clipboard bundle.</summary>
    public bool Clipboard { get; init; }

    /// <summary>Per-output resolution requests for OSes that support render-at-native-resolution scaling.</summary>
    public IReadOnlyList<MonitorScale>? Scales { get; init; }

    /// <summary>Host-configured source for physical keyboard-layout transitions.</summary>
    public IKeyboardLayoutSource? Keyboard { get; init; }

    /// <summary>
    /// Accepts the opaque keyboard-layout state returned for the current reconnect.
    /// Callers persist the serialized value only when their host supplies that service.
    /// </summary>
    public Action<KeyboardLayoutStateMessage>? KeyboardStates { get; init; }

    /// <summary>Creates parameters for a non-sharing link participant.</summary>
    public static SessionParameters ForLink() =>
        new(new MonitorLayout([new MonitorDescriptor(0, 640, 480, 60, 0, 0, true)]))
        {
            // The layout holds a single fixed descriptor so that the required Layout argument is
            // satisfied. The initializer runs after the constructor, so the result keeps every
            // constructor default: the Work profile, 60 fps, 8000 kbps, no devices, no quality
            // strategy and scaled pictures on. Only LinkOnly becomes true, while Clipboard stays
            // false, Mode keeps its default value, and Scales, Keyboard and KeyboardStates stay
            // null.
            LinkOnly = true
        };
}
