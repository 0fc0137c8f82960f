/*
 * Reads and acts on live Windows processes through Win32 calls. A Toolhelp snapshot gives ids and
 * parents, and Read opens one process briefly to gather its path, session, account and
 * criticality. Open, CanBeOpenedToEnd, IsRunning, PostClose and End work on a ProgramIdentity of
 * id plus creation time, and Open rejects any process whose creation time differs, so a reused id
 * is never acted on. Every handle is opened and closed within one call. PostClose does its window
 * walk on the shown desktop through EnumerateWindow and WindowAsking.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using Galnevia.Host.Platform.Sessions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Registry;
using Windows.Win32.System.Threading;

using Win32Pipeline = Galnevia.Host.Platform.Native.Win32;

namespace Galnevia.Host.Platform.Processes;

/// The system itself: the snapshot, the handles, the account and the close. Nothing here decides;
/// the caller has to say what the program is first and what may be done to it second.
internal sealed partial class WindowsProcessSystem : IProcessSystem
{
    /// What is needed to ask whose program this is: read its account and how long it has stood.
    private const PROCESS_ACCESS_RIGHTS QueryAndWait =
        PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_ACCESS_RIGHTS.PROCESS_SYNCHRONIZE;

    /// The error Windows gives when there is no process with that id.
    private const uint ErrorInvalidParameter = 87;

    /// The error Windows gives when the path is longer than the room given for it.
    private const uint ErrorInsufficientBuffer = 122;

    /// The longest path Windows may hold, which is what it says it returns.
    private const int ImagePathCapacity = 32 * 1024;

    /// Room for the whole token user record, which the supplied structure also ends with.
    private const int TokenUserCapacity = 512;

    /// The exit code given to a program that is ended.
    private const uint EndedExitCode = unchecked((uint)-2);

    public ProgramContext GetContext()
    {
        var session = ConsoleSession.ActiveSessionId;
        // The host's folder is the one holding its executable, or the app base directory when the
        // process path is unknown. Judge uses it to recognise the host's own files.
        var folder = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        return new ProgramContext(session, ConsoleAccountSid(session), (uint)Environment.ProcessId, folder);
    }

    public unsafe IReadOnlyList<ProcessEntry> List()
    {
        // Both a null handle and -1, the invalid handle value, count as failure. Failure throws
        // rather than returning an empty list that would look like no processes.
        var snapshot = PInvoke.CreateToolhelp32Snapshot(Windows.Win32.System.Diagnostics.ToolHelp.CREATE_TOOLHELP_SNAPSHOT_FLAGS.TH32CS_SNAPPROCESS, 0);
        if (snapshot.IsNull || (nint)snapshot.Value == -1)
        {
            throw Win32Pipeline.LastError("CreateToolhelp32Snapshot");
        }

        try
        {
            var entries = new List<ProcessEntry>();
            // dwSize must hold the structure's size before Process32FirstW or the walk fails. One
            // structure is reused for every entry, and only the two ids are copied out of it.
            var entry = new Windows.Win32.System.Diagnostics.ToolHelp.PROCESSENTRY32W { dwSize = (uint)sizeof(Windows.Win32.System.Diagnostics.ToolHelp.PROCESSENTRY32W) };
            var more = PInvoke.Process32FirstW(snapshot, &entry);
            while (more)
            {
                entries.Add(new ProcessEntry(entry.th32ProcessID, entry.th32ParentProcessID));
                more = PInvoke.Process32NextW(snapshot, &entry);
            }

            return entries;
        }
        finally
        {
            PInvoke.CloseHandle(snapshot);
        }
    }

    public unsafe ProcessFacts? Read(uint processId)
    {
        // Only the rights Read itself needs are asked for. A process that cannot be opened reads
        // as null.
        var process = PInvoke.OpenProcess(QueryAndWait, false, processId);
        if (process.IsNull)
        {
            return null;
        }

        try
        {
            // A program that has already stopped, or whose start time cannot be read, is not read.
            if (PInvoke.WaitForSingleObject(process, 0) != Windows.Win32.Foundation.WAIT_EVENT.WAIT_TIMEOUT ||
                !TryGetCreationTime(process, out var creationTime))
            {
                return null;
            }

            var executablePath = ImagePathOf(process);
            if (executablePath is null)
            {
                return null;
            }

            uint sessionId;
            // When the session id cannot be read, ConsoleSession.NoSession is recorded
            // instead.
            var haveSessionId = PInvoke.ProcessIdToSessionId(processId, out sessionId);

            var (accountSid, accountName) = AccountOf(process);

            // A process whose critical flag cannot be read is recorded as critical, so Judge
            // refuses it.
            var critical = !PInvoke.IsProcessCritical(process, out var isCritical) || isCritical;

            return new ProcessFacts(
                new ProgramIdentity(processId, creationTime),
                executablePath,
                haveSessionId ? sessionId : ConsoleSession.NoSession,
                accountSid,
                accountName,
                critical);
        }
        finally
        {
            PInvoke.CloseHandle(process);
        }
    }

    public string? ReadFileDescription(string executablePath)
    {
        return ReadFileDescription(
            executablePath,
            static path => FileVersionInfo.GetVersionInfo(path).FileDescription,
            DriveTypeOf);
    }

    /// The order here is the protection: a program on a drive that may be removed or shared is
    /// refused before a byte of its file is read, because reading the version resource reads the
    /// file itself. Returns null rather than throwing, so a rule that needs the description can
    /// refuse one that has none without the whole list needing it.
    internal static string? ReadFileDescription(
        string executablePath,
        Func<string, string?> read,
        Func<string, DriveType> driveTypeOf)
    {
        try
        {
            // The drive test comes first so that a file on any other drive is never opened. Only
            // the four listed exception types become null; any other propagates.
            return IsOnFixedDrive(executablePath, driveTypeOf) ? read(executablePath) : null;
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// True when the path is on a drive that is always there: a local disk. A removable one, a
    /// network share and one that cannot be reached at all are not, and the file there will not
    /// be read.
    internal static bool IsOnFixedDrive(string path, Func<string, DriveType> driveTypeOf)
    {
        // Only a drive-letter path such as D:\apps\x.exe or D:/apps/x.exe passes this shape test.
        // A UNC path like \\server\share\x.exe fails at its second character, and so does a
        // relative path, without the drive being asked.
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' ||
            !IsSeparator(path[2]))
        {
            return false;
        }

        // The root is always built with a backslash, so D:/apps/x.exe is asked about as D:\.
        return driveTypeOf(string.Concat(path.AsSpan(0, 2), @"\")) == DriveType.Fixed;
    }

    private static bool IsSeparator(char c) => c is '\\' or '/';

    private static DriveType DriveTypeOf(string root) => new DriveInfo(root).DriveType;

    public bool CanBeOpenedToEnd(ProgramIdentity process)
    {
        // Succeeds only when the terminate right is granted and the identity still matches. The
        // handle is closed at once because only the answer is wanted.
        if (Open(process, PROCESS_ACCESS_RIGHTS.PROCESS_TERMINATE, out var handle) != Opening.Opened)
        {
            return false;
        }

        PInvoke.CloseHandle(handle);
        return true;
    }

    public bool IsRunning(ProgramIdentity process)
    {
        // Gone and Denied both answer false, so a process that declines to be opened counts as not
        // running.
        if (Open(process, QueryAndWait, out var handle) != Opening.Opened)
        {
            return false;
        }

        PInvoke.CloseHandle(handle);
        return true;
    }

    /// Asks each program's visible windows to close. It says nothing about whether the program
    /// obeyed.
    public int PostClose(IReadOnlyList<ProgramIdentity> processes)
    {
        // The handles stay open until the windows have been asked. While a handle is open Windows
        // does not hand the process's id to another process, so the owner ids keep naming these
        // programs during the walk.
        var handles = new List<HANDLE>(processes.Count);
        var owners = new HashSet<uint>();
        try
        {
            foreach (var process in processes)
            {
                if (Open(process, PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_ACCESS_RIGHTS.PROCESS_SYNCHRONIZE,
                         out var handle) == Opening.Opened)
                {
                    handles.Add(handle);
                    owners.Add(process.ProcessId);
                }
            }

            if (owners.Count == 0)
            {
                return 0;
            }

            // Windows is queried and messaged on the same desktop. From the service those
            // desktops are different places, so the window list is asked for from the desktop
            // that is shown: a selection made on it names windows that exist on it.
            return InputDesktop.RunAttached(_ => PostCloseToWindowsOf(owners));
        }
        finally
        {
            foreach (var handle in handles)
            {
                PInvoke.CloseHandle(handle);
            }
        }
    }

    public ProgramEnd End(ProgramIdentity process)
    {
        // Opened falls through the switch to the terminate below. Gone and Denied return with no
        // handle to close.
        switch (Open(process, PROCESS_ACCESS_RIGHTS.PROCESS_TERMINATE, out var handle))
        {
            case Opening.Gone:
                return ProgramEnd.AlreadyGone;
            case Opening.Denied:
                return ProgramEnd.AccessDenied;
        }

        try
        {
            if (PInvoke.TerminateProcess(handle, EndedExitCode))
            {
                return ProgramEnd.Ended;
            }

            // Something may have ended it in the meantime. Asking again settles whether it still
            // runs.
            return PInvoke.WaitForSingleObject(handle, 0) == Windows.Win32.Foundation.WAIT_EVENT.WAIT_TIMEOUT
                ? ProgramEnd.StillRunning
                : ProgramEnd.Ended;
        }
        finally
        {
            PInvoke.CloseHandle(handle);
        }
    }

    private enum Opening
    {
        Opened,
        Gone,
        Denied,
    }

    /// <summary>
    /// QueryAndWait is always added to the requested rights because the creation-time read and the
    /// wait below need them. Example: a program recorded as id 1200 has stopped and 1200 now
    /// belongs to a new process. The open succeeds, but the creation time differs, so the handle is
    /// closed and Gone is returned.
    /// </summary>
    private static Opening Open(ProgramIdentity identity, PROCESS_ACCESS_RIGHTS rights, out HANDLE process)
    {
        process = PInvoke.OpenProcess(rights | QueryAndWait, false, identity.ProcessId);
        if (process.IsNull)
        {
            // Only "no such process" means it is gone: every other refusal Windows gives is said
            // by something still there that declined to be opened.
            return System.Runtime.InteropServices.Marshal.GetLastPInvokeError() == (int)ErrorInvalidParameter
                ? Opening.Gone
                : Opening.Denied;
        }

        if (TryGetCreationTime(process, out var creationTime) && creationTime == identity.CreationTime &&
            // The program may have stopped between the two: an id is handed out again once one is
            // stopped. Ending one that has already stopped is never what was asked for.
            PInvoke.WaitForSingleObject(process, 0) == Windows.Win32.Foundation.WAIT_EVENT.WAIT_TIMEOUT)
        {
            return Opening.Opened;
        }

        PInvoke.CloseHandle(process);
        process = default;
        return Opening.Gone;
    }

    private static unsafe bool TryGetCreationTime(HANDLE process, out long creationTime)
    {
        if (!PInvoke.GetProcessTimes(process,
                out System.Runtime.InteropServices.ComTypes.FILETIME created,
                out _,
                out _,
                out _))
        {
            creationTime = 0;
            return false;
        }

        // The two halves of FILETIME are joined into one 64-bit count. The low half is cast to
        // uint first so that it is not sign-extended. With high 1 and low -1 the result is
        // 0x1FFFFFFFF, whereas a sign-extended -1 would set every bit.
        creationTime = ((long)created.dwHighDateTime << 32) | (uint)created.dwLowDateTime;
        return true;
    }

    /// The account of the user signed in at the console, as a string a program's account is
    /// compared with; null when that is not known, so that every program counts as another
    /// account's.
    internal static string? ConsoleAccountSid(uint session)
    {
        if (session == ConsoleSession.NoSession)
        {
            return null;
        }

        try
        {
            var user = ConsoleSession.Query(session);
            if (!user.HasUser)
            {
                return null;
            }

            // A user without a domain name is looked up by user name alone. Any failure to
            // translate, caught as SystemException, leaves the console account unknown.
            var account = user.DomainName.Length == 0
                ? new NTAccount(user.UserName)
                : new NTAccount(user.DomainName, user.UserName);
            return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (SystemException)
        {
            return null;
        }
    }

    private static string NameOf(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (SystemException)
        {
            // An account that has been deleted has an identifier and no name; the identifier is
            // the name the account still has, and what is recorded against it.
            return sid.Value;
        }
    }

    /// Receives the windows one program's threads own. Lives for exactly one enumeration.
    private sealed class WindowAsking
    {
        /// <summary>
        /// The owner ids are PostClose's own set, shared rather than copied.
        /// </summary>
        private readonly HashSet<uint> owners;

        public WindowAsking(HashSet<uint> owners)
        {
            this.owners = owners;
        }

        /// How many messages were taken by a live window. A program may have several.
        public int Asked { get; private set; }

        public void Consider(HWND window)
        {
            if (!PInvoke.IsWindowVisible(window))
            {
                // Hidden windows are most of what a program owns, message-only ones among them;
                // only the visible ones are asked.
                return;
            }

            // A zero thread id means the owner could not be read. Such windows, and those of
            // processes not in the set, are skipped.
            if (PInvoke.GetWindowThreadProcessId(window, out var owner) == 0 || !owners.Contains(owner))
            {
                return;
            }

            unsafe
            {
                // PostMessage only queues WM_CLOSE and returns, so a program that hangs or asks
                // for confirmation does not hold up the walk. Asked counts queued messages, not
                // closed windows.
                if (PInvoke.PostMessage(window, PInvoke.WM_CLOSE, default, default))
                {
                    Asked++;
                }
            }
        }
    }

    /// <summary>
    /// The native callback for the window walk. Its state carries a GCHandle to a WindowAsking,
    /// which it recovers and hands each window. No exception may reach the native caller, so any
    /// exception is swallowed. It always returns TRUE so that one failing window does not stop the
    /// rest.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
#pragma warning disable CA1416 // Windows only: this only runs on Windows.
    private static BOOL EnumerateWindow(HWND window, LPARAM state)
    {
        try
        {
            ((WindowAsking)GCHandle.FromIntPtr(state.Value).Target!).Consider(window);
        }
        catch (Exception)
        {
            // Returning FALSE from this callback stops the whole enumeration.
        }

        return (BOOL)true;
    }
#pragma warning restore CA1416
}
