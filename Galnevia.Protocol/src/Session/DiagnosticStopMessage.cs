namespace Galnevia.Protocol.Session;

/// <summary>
/// Ends a recording and names why.
/// </summary>
public sealed record DiagnosticStopMessage(Guid PairId, DiagnosticStopReason Reason) : SessionMessage(SessionMessageType.DiagnosticStop)
{
    public override DiagnosticStopMessage Copy() => this with { };
}
