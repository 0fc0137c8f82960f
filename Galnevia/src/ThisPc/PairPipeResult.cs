/*
 * What one exchange on the pipe of pairs came to: how far it got, and, where the service answered,
 * its status and reason in their plain words.
 */
namespace Galnevia.Client.ThisPc;

/// <summary>The outcome of one exchange with the service over the pipe of pairs.</summary>
/// <param name="Step">How far the exchange got; only <see cref="PairPipeStep.Answered"/> carries a status.</param>
/// <param name="Status">The service's status word (recorded, renewed, removed, refused), or null.</param>
/// <param name="Why">The service's reason word, or null.</param>
/// <param name="Detail">What went wrong before an answer, for the log; null when nothing did.</param>
internal sealed record PairPipeResult(PairPipeStep Step, string? Status, string? Why, string? Detail)
{
    /// <summary>Whether the service took a pair: recorded it, or renewed one it had.</summary>
    public bool Paired => Step == PairPipeStep.Answered
        && Status is Galnevia.Protocol.Pairs.PairPipeMessages.Recorded or Galnevia.Protocol.Pairs.PairPipeMessages.Renewed;
}
