/*
 * The seam the program rules, the program tree, the catalog and the closer read the machine
 * through, the facts it hands them, and the outcomes of asking and ending. WindowsProcessSystem is
 * the Windows side; every decision is taken on what this returns.
 */
namespace Galnevia.Host.Platform.Processes;

/// <summary>One process of a Toolhelp snapshot: its id and its parent's.</summary>
public readonly record struct ProcessEntry(uint ProcessId, uint ParentProcessId);

/// <summary>
/// What was read about one running process.
/// </summary>
/// <param name="Identity">Its id and creation time.</param>
/// <param name="ExecutablePath">The full path of the file it runs.</param>
/// <param name="SessionId">The session it runs in.</param>
/// <param name="AccountSid">The SID of the account it runs as; empty when it could not be read.</param>
/// <param name="Account">The account's name, or its SID when it has no name.</param>
/// <param name="IsCritical">Whether Windows stops when it ends; true when that could not be read.</param>
public sealed record ProcessFacts(
    ProgramIdentity Identity,
    string ExecutablePath,
    uint SessionId,
    string AccountSid,
    string Account,
    bool IsCritical);

/// <summary>
/// What the rules judge every program against, read once per call.
/// </summary>
/// <param name="ConsoleSessionId">The session at the console.</param>
/// <param name="ConsoleAccountSid">The SID of the user signed in at the console; null when not known.</param>
/// <param name="OwnProcessId">This process.</param>
/// <param name="OwnFolder">The folder this program runs from.</param>
public sealed record ProgramContext(uint ConsoleSessionId, string? ConsoleAccountSid, uint OwnProcessId, string OwnFolder);

/// <summary>Why a program may not be asked to close or ended; <see cref="None"/> when it may.</summary>
public enum ProgramRefusal
{
    None,
    SystemProcess,
    OtherSession,
    SystemAccount,
    OtherAccount,
    Critical,
    Galnevia,
    ProtectedName,
    CannotBeOpened,
}

/// <summary>What asking a program to close did.</summary>
public enum ProgramAsk
{
    /// <summary>At least one of its windows was asked.</summary>
    Asked,

    /// <summary>It is gone, or its id belongs to another process now.</summary>
    AlreadyGone,

    /// <summary>It may not be asked, or it has no window that could be.</summary>
    NotAllowed,
}

/// <summary>What ending one process did.</summary>
public enum ProgramEnd
{
    Ended,
    AlreadyGone,
    AccessDenied,
    NotAllowed,

    /// <summary>Ending it failed and it still runs.</summary>
    StillRunning,
}

/// <summary>What asking a program to close did, and how many windows were asked.</summary>
public readonly record struct ProgramAskResult(ProgramAsk Outcome, int Windows = 0, ProgramRefusal Refusal = ProgramRefusal.None);

/// <summary>The machine's processes, read and acted on by identity.</summary>
internal interface IProcessSystem
{
    /// <summary>The console session, its user and this program.</summary>
    ProgramContext GetContext();

    /// <summary>Every process with its parent.</summary>
    IReadOnlyList<ProcessEntry> List();

    /// <summary>One running process; null when it cannot be opened or has stopped.</summary>
    ProcessFacts? Read(uint processId);

    /// <summary>The description in the file's version resource; null when there is none.</summary>
    string? ReadFileDescription(string executablePath);

    /// <summary>Whether Windows lets the process be opened to end it.</summary>
    bool CanBeOpenedToEnd(ProgramIdentity process);

    bool IsRunning(ProgramIdentity process);

    /// <summary>Asks the visible windows of the processes to close; the number of windows asked.</summary>
    int PostClose(IReadOnlyList<ProgramIdentity> processes);

    ProgramEnd End(ProgramIdentity process);
}

/// <summary>The programs a viewer may see, named as it names them.</summary>
public interface IProgramCatalog
{
    /// <summary>The program a process belongs to.</summary>
    ProgramInfo? Resolve(uint processId);

    /// <summary>The programs the processes belong to, each once.</summary>
    IReadOnlyList<ProgramInfo> Resolve(IEnumerable<uint> processIds);

    /// <summary>The program with exactly this identity, while it runs.</summary>
    ProgramInfo? Find(ProgramIdentity identity);
}

/// <summary>Closes programs, asking first.</summary>
public interface IProgramCloser
{
    ProgramAskResult AskToClose(ProgramIdentity program);

    /// <summary>True once the program has exited; false when the time ran out first.</summary>
    Task<bool> WaitForExitAsync(ProgramIdentity program, TimeSpan timeout, CancellationToken cancellationToken = default);

    ProgramEndResult End(ProgramIdentity program);
}
