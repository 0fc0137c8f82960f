/*
 * Holds one ProgramRefusal and derives from it whether a program may be asked to close and whether
 * it may be ended. Both are true only for None. Instances come only from Allowed or Refused, so a
 * refusing verdict always carries a real reason, and Describe turns each reason into the text that
 * is shown.
 */
namespace Galnevia.Host.Platform.Processes;

/// What may be done with a program and why not. Each refusal is named on its own, because the
/// reason is what the member is shown and what a test asserts; a bool would turn "it is
/// protected" into "no".
public sealed record ProgramVerdict
{
    private ProgramVerdict(ProgramRefusal refusal)
    {
        Refusal = refusal;
    }

    /// A verdict that may ask and may end.
    public static ProgramVerdict Allowed { get; } = new(ProgramRefusal.None);

    /// <summary>
    /// None only for Allowed. Being a record, two verdicts with the same reason compare equal.
    /// </summary>
    public ProgramRefusal Refusal { get; }

    /// True when the program may be asked to close.
    public bool MayAskToClose => Refusal == ProgramRefusal.None;

    /// True when the program may be ended by force. True exactly where MayAskToClose is, on
    /// purpose: what may not be asked may not be forced either.
    public bool MayEnd => Refusal == ProgramRefusal.None;

    /// A verdict that refuses for the given reason; None is not a reason.
    public static ProgramVerdict Refused(ProgramRefusal refusal) => refusal == ProgramRefusal.None
        ? throw new ArgumentException("A refusal has a reason.", nameof(refusal))
        : new(refusal);

    /// <summary>
    /// Printing a verdict gives Describe's text. Describe falls back to the enum value's name for
    /// any reason without its own arm.
    /// </summary>
    public override string ToString() => Describe(Refusal);

    /// The member's name for the reason, which is what is written and shown.
    public static string Describe(ProgramRefusal refusal) => refusal switch
    {
        ProgramRefusal.None => "may be asked to close and may be ended",
        ProgramRefusal.SystemProcess => "refused: it is a process of Windows itself (id 0 or 4)",
        ProgramRefusal.OtherSession => "refused: it does not run in the console session",
        ProgramRefusal.SystemAccount => "refused: it runs as LocalSystem, LocalService or NetworkService",
        ProgramRefusal.OtherAccount => "refused: it does not run as the account that is signed in at the console",
        ProgramRefusal.Critical => "refused: Windows stops when it ends",
        ProgramRefusal.Galnevia => "refused: it is Galnevia itself",
        ProgramRefusal.ProtectedName => "refused: it is a program of Windows or of its protection",
        ProgramRefusal.CannotBeOpened => "refused: Windows does not let it be opened for ending it",
        _ => $"refused: {refusal}",
    };
}
