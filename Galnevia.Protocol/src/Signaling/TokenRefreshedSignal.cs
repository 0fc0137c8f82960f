/*
 * Success reply to a token refresh; ExpiresAt stays null unless the sender supplies it.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

public sealed record TokenRefreshedSignal(
    [property: JsonPropertyName("ex")] DateTimeOffset? ExpiresAt = null)
    : SignalingMessage("token.refreshed");
