using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// parent signals child with pair tokens.
/// trust fields let headless sessions skip the user prompt.
/// </summary>
public sealed record SessionReadySignal(
    [property: JsonPropertyName("r")] string RequestId,
    [property: JsonPropertyName("sid")] SessionId SessionId,
    [property: JsonPropertyName("hid")] string HostIdentityKey,
    [property: JsonPropertyName("ck")] string ConnectKey,
    [property: JsonPropertyName("tr")] SessionToken RendezvousToken,
    [property: JsonPropertyName("tl")] SessionToken RelayToken,
    [property: JsonPropertyName("tk")] string? Ticket = null,
    [property: JsonPropertyName("tp")] bool? Trusted = null,
    [property: JsonPropertyName("ts")] string? TrustScope = null)
    : SignalingMessage("session.ready");
