namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// A program on this machine, as far as a viewer is allowed to see it.
/// </summary>
/// <param name="Identity">What names this one program, and only it while it is running.</param>
/// <param name="FileName">The name of the file the program was started from.</param>
/// <param name="DisplayName">
/// The name the program shows itself as, or its file name when it shows none.
/// </param>
/// <param name="SessionId">The console session this program is in: 0 is the system's own desktop.</param>
/// <param name="Account">The account the program runs as, as the operating system writes it.</param>
/// <param name="Verdict">What the closer makes of asking or ending it.</param>
public sealed record ProgramInfo(
    ProgramIdentity Identity,
    string FileName,
    string DisplayName,
    uint SessionId,
    string Account,
    ProgramVerdict Verdict)
{
    /// <inheritdoc />
    public override string ToString()
        => $"{DisplayName} ({FileName}, {Identity}, session {SessionId}, {Account}): {Verdict}";
}
