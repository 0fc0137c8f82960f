/*
 * Pairs an outcome with its report lines. RestartRequired is false unless the caller passes true.
 */
namespace Galnevia.Host.Service.Setup;

public sealed record MicrophoneCableResult(MicrophoneCableOutcome Outcome, IReadOnlyList<string> Lines, bool RestartRequired = false)
{
    public MicrophoneCableOutcome Outcome { get; init; } = Outcome;

    public IReadOnlyList<string> Lines { get; init; } = Lines;

    public bool RestartRequired { get; init; } = RestartRequired;
}
