/*
 * Refusal reply to a token refresh, with a required Reason under JSON key "rs".
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

public sealed record TokenRejectedSignal(
    [property: JsonPropertyName("rs")] string Reason)
    : SignalingMessage("token.rejected");
