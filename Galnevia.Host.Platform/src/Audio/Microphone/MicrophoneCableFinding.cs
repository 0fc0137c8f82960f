using Galnevia.Host.Platform.Audio;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The outcome of locating the Galnevia driver's microphone cable,
/// or of explaining why it is absent.
/// </summary>
/// <param name="Problem">Which check failed; <see cref="MicrophoneDriverProblem.None"/> when found.</param>
/// <param name="Reason">
/// A complete, user-facing sentence or two describing the outcome. Consumers should
/// show this to the user verbatim rather than composing their own report.
/// </param>
/// <param name="Cable">The cable's endpoints. <c>null</c> when <see cref="IsFound"/> is false.</param>
/// <param name="Warnings">
/// Non-fatal observations gathered on the way.
/// </param>
/// <param name="ProblemKind">
/// Which product the missing cable belongs to, when known.
/// </param>
public sealed record MicrophoneCableFinding(
    MicrophoneDriverProblem Problem,
    string Reason,
    MicrophoneCable? Cable,
    IReadOnlyList<string> Warnings,
    MicrophoneCableKind? ProblemKind = null)
{
    /// <summary>True when both endpoints were found.</summary>
    public bool IsFound => Problem == MicrophoneDriverProblem.None;
}
