namespace Galnevia.Protocol.Session;

/// <summary>
/// Tells the peer the state of a diagnostic recording, with the clock origins of both sides.
/// </summary>
public sealed record DiagnosticStateMessage(
	Guid PairId,
	DiagnosticRecordingState State,
	long ClientOriginMicros,
	long HostOriginMicros,
	DiagnosticStopReason Reason) : SessionMessage(SessionMessageType.DiagnosticState)
{
	public override DiagnosticStateMessage Copy() => this with { };
}
