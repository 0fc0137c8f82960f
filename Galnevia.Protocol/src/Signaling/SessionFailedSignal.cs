/*
 * Failure reply tagged "session.failed", tied to a request by RequestId, with a required Reason.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

public sealed record SessionFailedSignal(
    [property: JsonPropertyName("r")] string RequestId,
    [property: JsonPropertyName("rs")] string Reason)
    : SignalingMessage("session.failed");
