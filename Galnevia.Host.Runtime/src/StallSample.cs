namespace Galnevia.Host.Runtime;

/// <summary>
///   One stream's answer to the heartbeat's pointer query, denormalised to the primitives
///   the judgement is made from - the stall is a host policy over wire data, not a wire
///   type.
/// </summary>
/// <param name="StreamId">The stream asked about.</param>
/// <param name="Running">Whether its source answers at all.</param>
/// <param name="Seen">When the source last answered.</param>
/// <param name="Rebuilds">The source's cumulative self-healing count.</param>
/// <param name="Losses">Frames the pacer abandoned unsent.</param>
/// <param name="Sent">How many encoded frames have left for the receiver.</param>
/// <param name="AnswersPointer">
///   Whether the source answers this <i>specific</i> question, the pointer's presence
///   among them.
/// </param>
internal readonly record struct StallSample(
    byte StreamId, bool Running, long Seen, int Rebuilds, int Losses, long Sent,
    bool AnswersPointer = true);
