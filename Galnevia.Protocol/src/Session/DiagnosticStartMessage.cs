namespace Galnevia.Protocol.Session;

// Diagnostics: an active throughput test run between the peers.
/// <summary>Asks the peer to start sending diagnostic bursts.</summary>
/// <param name="DurationSeconds">How long the peer must keep sending.</param>
/// <param name="PairId">Identifies this exchange's pair across bidirectional passes.</param>
/// <param name="Phase">The direction of this pass.</param>
/// <param name="ClientOriginMicros">Time origin, in microseconds, set by the client.</param>
public sealed record DiagnosticStartMessage(System.Guid PairId, DiagnosticStartPhase Phase, byte DurationSeconds, long ClientOriginMicros) : SessionMessage(SessionMessageType.DiagnosticStart)
{
    /// <summary>Largest requestable duration in seconds.</summary>
    public const byte MaximumDurationSeconds = 30;

    public override DiagnosticStartMessage Copy() => this with { };
}
