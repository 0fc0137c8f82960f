/*
 * Builds one line, split by semicolons, that describes the PC at the moment a failure is recorded:
 * the input desktop, the window in front and its process, how long ago the last input came, the
 * session state, and which watched processes run. Describe builds the whole line inside the
 * input-desktop callback. If that fails, it builds the line with an unknown desktop and the error
 * code instead. Every other part goes through Quietly, so a part that throws becomes its own "not
 * readable" text and the rest of the line is still written.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Platform.Sessions;

namespace Galnevia.Host.Platform.Input;

/// <summary>
///     What the PC is showing, recorded when a failure says so: which window is in
///     front, what its process is, which desktop input should be going to, when
///     Windows last heard any input, and which processes say someone is at the
///     screen. It reads and never changes anything.
///     </summary>
public static class PcScene
{
    /// <summary>
    ///     What to look for among the processes that win or lose the screen.
    ///     <c>consent.exe</c> is the dialog asking about elevation and the secure
    ///     desktop, <c>LogonUI.exe</c> logging on, <c>dwm.exe</c> composing; presence is
    ///     enough, and that is all that is reported.
    ///     </summary>
    private static readonly string[] WatchedProcesses = ["consent.exe", "LogonUI.exe", "dwm.exe"];

    private const int LongestTitle = 80;

    /// <summary>What the PC looked like just now, in one line to file under the failure.</summary>
    public static string Describe()
    {
        try
        {
            // The whole line is built inside the callback, so every part is read there, once the
            // input desktop's name is known.
            return InputDesktop.RunAttached(static name => Line($"input desktop {name}"));
        }
        catch (Win32Exception problem)
        {
            // The line is still built when attaching fails, with the native error code where the
            // desktop name would be; the invariant culture keeps the number free of locale
            // separators.
            return Line(string.Create(CultureInfo.InvariantCulture,
                $"input desktop unknown (error {problem.NativeErrorCode})"));
        }
    }

    private static string Line(string desktop) =>
        string.Join("; ",
            desktop,
            Foreground(),
            LastInput(),
            Session(),
            Processes());

    /// <summary>
    ///     The window a click reaches, its title and class, and the program behind
    ///     it.
    ///     </summary>
    public static unsafe string Foreground() =>
        Quietly(static () =>
        {
            var window = PInvoke.GetForegroundWindow();
            if (window.IsNull)
                return "no window in front";
            // GetWindowThreadProcessId returns a thread id and writes the process id separately; a
            // 0 return counts as failure and forces the process id to 0, so the line then shows
            // "(0)".
            var process = 0u;
            if (PInvoke.GetWindowThreadProcessId(window, &process) == 0)
                process = 0;
            var facts = new WindowsProcessSystem().Read(process);
            // Only the executable's file name is kept, for example "explorer.exe" and not its full
            // path; a process whose facts come back null shows as "not readable".
            var who = facts is null ? "not readable" : Path.GetFileName(facts.ExecutablePath);
            return $"in front \"{TitleOf(window)}\" ({ClassOf(window)}), process {who} ({process})";
        });

    /// <summary>
    ///     When Windows last heard a key or the mouse, whoever it went to.
    ///     </summary>
    public static unsafe string LastInput() =>
        Quietly(static () =>
        {
            var info = new LASTINPUTINFO { cbSize = (uint)sizeof(LASTINPUTINFO) };
            if (!PInvoke.GetLastInputInfo(&info))
                return "last input not known";
            // Both values are 32-bit millisecond ticks, and the unchecked unsigned subtraction
            // stays correct across the counter's wrap: now 5 and last input 4294967290 give 11 ms.
            // The result is printed with one decimal, so 1500 ms reads "1.5 s".
            var ticks = unchecked((uint)Environment.TickCount) - info.dwTime;
            return FormattableString.Invariant($"last input of Windows {ticks / 1000.0:F1} s ago");
        });

    private static string Session() =>
        Quietly(static () =>
        {
            var ours = ConsoleSession.CurrentProcessSessionId;
            var info = ConsoleSession.Query(ours);
            return FormattableString.Invariant(
                $"session {ours} {info.ConnectState}, {info.LockState}, on the console: session {ConsoleSession.ActiveSessionId}");
        });

    private static string Processes() =>
        Quietly(static () =>
        {
            var ours = ConsoleSession.CurrentProcessSessionId;
            var system = new WindowsProcessSystem();
            // The set ignores case, so an executable named "logonui.exe" still counts as
            // "LogonUI.exe".
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in system.List())
            {
                // Processes whose facts cannot be read, and processes of other sessions, are
                // skipped; a watched process that runs only in another session therefore reads
                // "no".
                var facts = system.Read(entry.ProcessId);
                if (facts is not null && facts.SessionId == ours)
                    running.Add(Path.GetFileName(facts.ExecutablePath));
            }
            // Always follows the order of WatchedProcesses, for example "consent.exe: no,
            // LogonUI.exe: runs, dwm.exe: runs".
            return string.Join(", ", WatchedProcesses.Select(name =>
                name + (running.Contains(name) ? ": runs" : ": no")));
        });

    private static unsafe string TitleOf(HWND window)
    {
        var buffer = stackalloc char[256];
        // At most 256 characters including the terminator are read; a zero or negative count gives
        // an empty title, and a longer title is cut to LongestTitle, so a 120-character title
        // keeps its first 80.
        var written = PInvoke.InternalGetWindowText(window, buffer, 256);
        var title = written <= 0 ? string.Empty : new string(buffer, 0, written);
        return title.Length <= LongestTitle ? title : title[..LongestTitle];
    }

    private static unsafe string ClassOf(HWND window)
    {
        var buffer = stackalloc char[128];
        // The class name is limited to the 128-character buffer, and a failed read gives an empty
        // class.
        var written = PInvoke.GetClassName(window, buffer, 128);
        return written <= 0 ? string.Empty : new string(buffer, 0, written);
    }

    /// <summary>
    ///     A part that cannot be read says so in its place instead of ending the
    ///     whole line.
    ///     </summary>
    private static string Quietly(Func<string> read)
    {
        try
        {
            // An OutOfMemoryException still propagates; any other exception's message becomes this
            // part's text in the line.
            return read();
        }
        catch (Exception problem) when (problem is not OutOfMemoryException)
        {
            return "not readable: " + problem.Message;
        }
    }
}
