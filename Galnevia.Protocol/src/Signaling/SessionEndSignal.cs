using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Guest explicitly tears down a session (served-pair model).
/// The host uses this to mark the guest's pooled sidecar as
/// reclaimable immediately, rather than waiting for a heartbeat
/// timeout.
/// </summary>
public sealed record SessionEndSignal(
    [property: JsonPropertyName("sid")] SessionId SessionId,
    [property: JsonPropertyName("rs")] string? Reason = null)
    : SignalingMessage("session.end");
