using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Long-lived connection outlives the JWT. Refresh on the same socket.
/// </summary>
public sealed record TokenRefreshSignal(
    [property: JsonPropertyName("tk")] string AccessToken)
    : SignalingMessage("token.refresh");
