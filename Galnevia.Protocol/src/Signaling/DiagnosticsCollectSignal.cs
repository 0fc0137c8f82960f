using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Admin requests a host diagnostics bundle; the directory forwards this
/// command to the registered host connection for the selected host.
/// </summary>
public sealed record DiagnosticsCollectSignal(
    [property: JsonPropertyName("r")] string RequestId)
    : SignalingMessage("diagnostics.collect");
