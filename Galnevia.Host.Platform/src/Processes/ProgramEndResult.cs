namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// What ending a program did.
/// </summary>
/// <remarks>
/// <see cref="Outcome"/> answers only for the program asked about. The counts account for
/// everything else, so an early return does not leave a helper process running unnoticed.
/// </remarks>
public readonly record struct ProgramEndResult(
    ProgramEnd Outcome,
    int Ended,
    int AlreadyGone,
    int AccessDenied,
    int NotAllowed,
    ProgramRefusal Refusal = ProgramRefusal.None)
{
    /// <inheritdoc />
    public override string ToString()
        => $"{Outcome}: {Ended} ended, {AlreadyGone} gone already, {AccessDenied} access denied, {NotAllowed} not allowed"
            + (Refusal == ProgramRefusal.None ? string.Empty : $" ({ProgramVerdict.Describe(Refusal)})");
}
