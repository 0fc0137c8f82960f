namespace Galnevia.Protocol.Rest;

/// <summary>
/// Current host-shutdown marker records retained by the role after live SSE events have timed out.
/// SSE remains the real-time delivery path; this snapshot is the durable fallback view.
/// </summary>
public sealed record HostLifecycleStatus(
    string DeviceId,
    string Name,
    long? Generation,
    long? Sequence,
    string Kind,
    DateTimeOffset? At,
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? RecoveredAt,
    string PresenceId = null,
    string CurrentPresenceId = null);
