/*
 * Keeps a pulse for the watcher process. Start creates the pulse memory for this process id,
 * writes a first beat, and launches this same executable with WatchMode's arguments. Only after
 * that does it start a one-second timer. Each beat records the session state, the age of the last
 * shown frame and the age of the last change in received frames, under a rising number. SayLeaving
 * and Dispose write a Gone pulse, so a deliberate exit is told apart from a hang.
 */
using System.Diagnostics;
using Galnevia.Client.Rendering;
using Galnevia.Client.Sessions;
using Galnevia.Diagnostics;

namespace Galnevia.Client.Diagnostics;

/// <summary>
/// The window says to its watcher that it is still there, and what it has seen, once a second.
/// The watcher lives in the other process, so it still answers when this one does not.
/// </summary>
internal sealed class WindowPulseWriter : IDisposable
{
    /// <summary>
    /// This is set only once the watcher has started and cleared in Dispose, so SayLeaving does
    /// nothing before that or after it.
    /// </summary>
    private static WindowPulseWriter? _running;

    private readonly WindowPulseMemory _memory;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so beats stop whenever that thread hangs, and
    /// that is what the watcher notices.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Func<SessionController?> _session;
    private SessionController? _seen;
    private long _number;
    private long _freshAt;
    private long _received;
    /// <summary>
    /// This is the timestamp when the received-frame total last changed; 0 means no change has been
    /// seen since the last reset.
    /// </summary>
    private long _receivedAt;

    private WindowPulseWriter(Func<SessionController?> session, WindowPulseMemory memory)
    {
        _session = session;
        _memory = memory;
        _timer.Tick += (_, _) => Beat();
    }

    /// <summary>The writer, or null when the pulse or the watcher cannot be started. The window
    /// works without one, only without the watchdog.</summary>
    public static WindowPulseWriter? Start(Func<SessionController?> session, string stateDirectory, string install)
    {
        var executable = Environment.ProcessPath;
        if (executable is null)
        {
            return null;
        }
        WindowPulseWriter writer;
        try
        {
            writer = new WindowPulseWriter(session, WindowPulseMemory.Create(Environment.ProcessId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // The first beat is written before the watcher launches, so the watcher's first read finds
        // a pulse.
        writer.Beat();
        try
        {
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty
            };
            foreach (var argument in WatchMode.Arguments(Environment.ProcessId, stateDirectory, install))
            {
                start.ArgumentList.Add(argument);
            }
            // Disposing releases only this process's handle; the watcher keeps running on its own.
            using var watcher = Process.Start(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            writer.Dispose();
            return null;
        }
        _running = writer;
        writer._timer.Start();
        return writer;
    }

    /// <summary>
    /// A last word from a window that is ending of its own will, so the watcher does not
    /// mistake a clean exit for a crash and send a report about a crash that did not happen.
    /// </summary>
    public static void SayLeaving() => _running?.Leaving();

    public void Dispose()
    {
        Leaving();
        _running = null;
        _timer.Dispose();
        _memory.Dispose();
    }

    private void Leaving() => _memory.Write(new WindowPulse(++_number, WindowSessionState.Leaving, -1, -1));

    private void Beat()
    {
        var when = Stopwatch.GetTimestamp();
        var session = _session();
        var state = StateOf(session);
        // A session the pulse has not seen before starts its own clock.
        if (state != WindowSessionState.Active || !ReferenceEquals(session, _seen))
        {
            _seen = session;
            _freshAt = when;
            _received = 0;
            _receivedAt = 0;
        }
        // The frames received over every stream, so the watcher can tell a window that gets
        // pictures and shows none.
        var statistics = session?.LastStatistics;
        var received = statistics?.Streams.Sum(stream => stream.FramesReceived) ?? 0;
        // Ages count from the last change, so a steady total makes the received age grow. After a
        // reset, the first nonzero total starts the age again.
        if (received != _received)
        {
            _received = received;
            _receivedAt = when;
        }
        // The frame that was last on screen is the clock, or - for a session with no image yet -
        // this session's own clock.
        var shown = Math.Max(RenderTimes.LastDrawnAt, _freshAt);
        _memory.Write(new WindowPulse(
            ++_number,
            state,
            state == WindowSessionState.Active ? Stopwatch.GetElapsedTime(shown, when).TotalSeconds : -1,
            _receivedAt == 0 ? -1 : Stopwatch.GetElapsedTime(_receivedAt, when).TotalSeconds,
            state == WindowSessionState.Active ? session!.SessionId : null));
    }

    private static WindowSessionState StateOf(SessionController? session)
    {
        if (session is null || session.IsFinished || session.Windows.Count == 0)
        {
            return WindowSessionState.None;
        }
        // A minimised window draws nothing, so there is nothing to judge.
        return session.Windows.Any(w => w.WindowState != System.Windows.Forms.FormWindowState.Minimized)
            ? WindowSessionState.Active
            : WindowSessionState.Hidden;
    }
}
