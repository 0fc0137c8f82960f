namespace Galnevia.Protocol.Rest;

/// Persisted as <c>parameters</c> on every <c>Screen.session_started</c> / <c>Viewer.session_started</c>
/// row. Captures the stream configuration, the monitor geometry at session start, and the session outcome. <see cref="Path"/>
/// keeps the journal's <c>direct</c>/<c>relayed</c> wording; on the public wire it is read side-blind (<c>stun</c>/<c>turn</c> =
/// reflexive/relayed). RTT/loss/bitrate/FPS are filled when the session ends — presence means a session that really connected.
public sealed record JournalParameters(string Quality, string Profile, int? TargetFps, string Path, IReadOnlyList<JournalMonitor> Monitors, string Encoder, string Decoder,
                                       double? RoundTripMs, double? LossPercent, double? BitrateKbps, IReadOnlyList<string> Shared, int? DevicesOpened, int? DevicesOffered, int Tunnels);

/// One captured monitor: the captured (downscaled) and native pixel size, the rate the captured frames were delivered at, and — only while
/// DXGI duplication was producing no frame for a while — the lowest rate that sagged to (omitted when the capture delivered from the start).
public sealed record JournalMonitor(int Width, int Height, int PictureWidth, int PictureHeight, double Fps, int? Rate = null, double? Lowest = null);
