using System.Text.Json.Serialization;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The host's defaults for sharing input and output devices into client sessions.
/// </summary>
/// <remarks>
/// Unspecified fields take their defaults rather than failing: an empty <c>hostDevices</c> object
/// enables every device.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostDeviceOptions
{
    /// <summary>
    /// The lower bound of the printed-data throughput cap, in KiBps.
    /// </summary>
    public const int MinPrintRateKiBps = 16;

    /// <summary>
    /// The upper bound of the printed-data throughput cap, in KiBps.
    /// </summary>
    public const int MaxPrintRateKiBps = 65_536;

    /// <summary>
    /// Whether a host microphone may be shared with client sessions.
    /// </summary>
    public bool Microphone { get; init; } = true;

    /// <summary>Whether a host camera may be shared with client sessions.</summary>
    public bool Camera { get; init; } = true;

    /// <summary>
    /// Whether client audio may play on the host's speakers.
    /// </summary>
    public bool Speaker { get; init; } = true;

    /// <summary>
    /// Whether a host printer may be connected to client sessions. This shares HOST printers, unlike
    /// the client's <c>localDevices.printer</c>, which shares a printer attached to the client.
    /// </summary>
    public bool Printers { get; init; } = true;

    /// <summary>
    /// Whether a shared speaker's audio plays ONLY through Galnevia: the host mutes its own output
    /// while the device is exposed. When false, client audio mixes with the host's own sounds.
    /// </summary>
    public bool SpeakerMutesThisPc { get; init; } = true;

    /// <summary>
    /// Whether a shared MICROPHONE becomes the host's default recording device while it is shared,
    /// since most applications record from "the" default microphone.
    /// </summary>
    public bool MicrophoneBecomesDefault { get; init; } = true;

    /// <summary>
    /// Which virtual cable shared device audio travels through: "auto" (the first installed supported
    /// cable, Galnevia's own first), "galnevia", "vb-cable", or "steam".
    /// </summary>
    [JsonConverter(typeof(MicrophoneCableChoiceConverter))]
    public MicrophoneCableChoice MicrophoneCable { get; init; } =
        MicrophoneCableChoice.Auto;

    /// <summary>
    /// Whether an authenticated client may close audio cable applications on the host.
    /// </summary>
    public bool ClientMayCloseCablePrograms { get; init; } = true;

    /// <summary>
    /// The host's default printed-data throughput cap for a client's printers, in KiBps.
    /// Null (the default) removes the cap entirely.
    /// </summary>
    public int? PrintRateKiBps { get; init; }

    /// <summary>
    /// The most printers one session may add. Null (the default) means unlimited.
    /// </summary>
    public int? MaxPrinters { get; init; }
}

/// <summary>
/// The host's settings for tunnels. Tunnelling is enabled by default.
/// </summary>
public sealed record HostTunnelOptions
{
    /// <summary>Whether the host offers tunnels at all; off removes the capability.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Whether an authenticated client may request tunnels to ARBITRARY addresses rather than only
    /// the address it is configured for. Off by default.
    /// </summary>
    public bool AllowAddresses { get; init; } = false;

    /// <summary>
    /// The most tunnels one session may hold open at once. Null (the default) sets no host limit.
    /// </summary>
    public int? MaxTunnels { get; init; }
}
