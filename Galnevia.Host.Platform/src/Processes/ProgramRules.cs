/*
 * Judges one program against an ordered list of refusals and returns the first that applies, or
 * Allowed. It works from facts already read about the program and from a context read once. The
 * order settles which reason is reported when several hold. The only test that touches the system
 * again, whether a terminate handle can be opened, runs last. IsInside and the two frozen sets
 * serve Judge alone.
 */
using System.Collections.Frozen;
using System.IO;

namespace Galnevia.Host.Platform.Processes;

/// Whether Galnevia may ask a program to close or may end it. These tests see the program from
/// outside on purpose: they never pretend a stopped program still answers, which is why a
/// program that cannot be identified is refused rather than guessed about.
internal static class ProgramRules
{
    /// The idle process.
    private const uint IdleProcessId = 0;

    /// The System process: the kernel's own threads. Ending it ends the kernel.
    private const uint SystemProcessId = 4;

    /// Decides what may be done to a program, taking the system, the console and this program
    /// from one snapshot of the system rather than asking about them one at a time.
    public static ProgramVerdict Judge(IProcessSystem system, ProcessFacts process, ProgramContext context)
    {
        var identity = process.Identity;

        // Ids 0 and 4 are refused by number before any other fact is looked at.
        if (identity.ProcessId is IdleProcessId or SystemProcessId)
        {
            return ProgramVerdict.Refused(ProgramRefusal.SystemProcess);
        }

        // Session 0 is where services run, so it is refused outright, whatever session the console
        // reports.
        if (process.SessionId is 0 ||
            process.SessionId != context.ConsoleSessionId)
        {
            return ProgramVerdict.Refused(ProgramRefusal.OtherSession);
        }

        // Checked before the account match so that a service account is reported as such rather
        // than as merely another account.
        if (SystemAccounts.Contains(process.AccountSid))
        {
            return ProgramVerdict.Refused(ProgramRefusal.SystemAccount);
        }

        // An empty process account, or a console account that is null or empty, refuses. Without
        // both there is nothing to match, so no program counts as the console user's. The
        // comparison ignores case.
        if (process.AccountSid.Length == 0 || context.ConsoleAccountSid is not { Length: > 0 } console ||
            !string.Equals(process.AccountSid, console, StringComparison.OrdinalIgnoreCase))
        {
            return ProgramVerdict.Refused(ProgramRefusal.OtherAccount);
        }

        if (process.IsCritical)
        {
            return ProgramVerdict.Refused(ProgramRefusal.Critical);
        }

        if (identity.ProcessId == context.OwnProcessId || IsInside(process.ExecutablePath, context.OwnFolder))
        {
            return ProgramVerdict.Refused(ProgramRefusal.Galnevia);
        }

        // Only the file name is compared, ignoring case, so a protected name is refused in any
        // folder. An empty path gives an empty name, which is never in the set.
        if (ProtectedNames.Contains(Path.GetFileName(process.ExecutablePath)))
        {
            return ProgramVerdict.Refused(ProgramRefusal.ProtectedName);
        }

        if (!system.CanBeOpenedToEnd(process.Identity))
        {
            return ProgramVerdict.Refused(ProgramRefusal.CannotBeOpened);
        }

        return ProgramVerdict.Allowed;
    }

    /// <summary>
    /// True only when path lies strictly below folder. With folder C:\Galnevia\ trimmed to
    /// C:\Galnevia, C:\Galnevia\host.exe is inside. C:\GalneviaOther\x.exe is not, because its
    /// character at index 10 is O rather than a separator. C:\Galnevia itself is not, because it is
    /// no longer than the root. An empty folder holds nothing.
    /// </summary>
    private static bool IsInside(string path, string folder)
    {
        if (folder.Length == 0)
        {
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(folder);
        return path.Length > root.Length &&
               path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
               (path[root.Length] == '\\' || path[root.Length] == '/');
    }

    /// Programs of Windows or of its protection that must not be ended.
    public static IReadOnlyList<string> ProtectedFileNames { get; } =
    [
        "explorer.exe", "audiodg.exe", "svchost.exe", "csrss.exe", "winlogon.exe", "wininit.exe",
        "services.exe", "lsass.exe", "smss.exe", "dwm.exe", "fontdrvhost.exe", "sihost.exe",
        "ctfmon.exe", "taskhostw.exe", "RuntimeBroker.exe", "ShellExperienceHost.exe",
        "StartMenuExperienceHost.exe", "SearchHost.exe", "SecurityHealthService.exe", "MsMpEng.exe",
    ];

    /// The accounts the system runs itself, never the person at the console.
    public static IReadOnlyList<string> SystemAccountSids { get; } =
        ["S-1-5-18" /* LocalSystem */, "S-1-5-19" /* LocalService */, "S-1-5-20" /* NetworkService */];

    private static readonly FrozenSet<string> ProtectedNames =
        ProtectedFileNames.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    private static readonly FrozenSet<string> SystemAccounts =
        SystemAccountSids.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
}
