/*
 * Wraps a started streamer Process so the supervisor sees an identifier, a session, a task that
 * completes with the exit code, and the exit time. The constructor attaches the Exited handler and
 * then checks HasExited itself; both routes call Complete, which reads the exit code and time and
 * records each only once. Callers can therefore await Exited or read ExitedAt from any thread
 * without seeing a second or partial result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Presents a <see cref="Process"/> through the reduced surface the supervisor needs, so the
///   supervisor does not depend on it.
/// </summary>
internal sealed class WatchedProcess : IStreamerProcess
{
    /// <summary>
    ///   The underlying process.
    /// </summary>
    private readonly Process _process;

    /// <summary>
    ///   The instant the process ended, as UTC ticks, once it has ended; 0 while it has not.
    /// </summary>
    /// <remarks>
    ///   Written inside the exit handler and read by whichever code asks - an interlocked long so
    ///   the write is never observed half done and the nullable property below is safe to read from
    ///   any thread.
    /// </remarks>
    private long _exitUtcTicks;

    /// <summary>
    ///   Completes when the process exits, with its exit code or -1 when the code cannot be read.
    /// </summary>
    private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    ///   Initializes a new instance of the <see cref="WatchedProcess"/> class.
    /// </summary>
    /// <param name="process">The process, which this class takes over.</param>
    /// <param name="sessionId">The session it confirmed itself to be running in.</param>
    public WatchedProcess(Process process, int sessionId)
    {
        _process = process;
        ProcessId = process.Id;
        SessionId = sessionId;

        // The handler is attached before EnableRaisingEvents so that an exit raised as soon as
        // events are enabled still reaches it.
        process.Exited += (_, _) => Complete();
        process.EnableRaisingEvents = true;

        // The process could have ended between reading its session and enabling the event, in
        // which case the event alone would never fire for it.
        if (process.HasExited)
        {
            Complete();
        }
    }

    /// <inheritdoc />
    public int ProcessId
    {
        get;
    }

    /// <inheritdoc />
    public int SessionId
    {
        get;
    }

    /// <inheritdoc />
    public Task<int> Exited => _exited.Task;

    /// <inheritdoc />
    public DateTimeOffset? ExitedAt
    {
        get
        {
            long ticks = Interlocked.Read(ref _exitUtcTicks);
            // Zero means not yet recorded; any real exit time has positive ticks, so the test is
            // for greater than zero.
            return ticks > 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    ///   Errors are swallowed because the process may have exited on its own between the decision
    ///   and the call.
    /// </remarks>
    public void Terminate()
    {
        try
        {
            // Kill without arguments ends only the streamer process, not processes it started.
            _process.Kill();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Nothing left to stop; the exit notification will still arrive.
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing releases the handle that Complete reads the exit code and time from.
        _process.Dispose();
    }

    /// <summary>
    ///   Records the outcome, once.
    /// </summary>
    /// <remarks>
    ///   Reached from both the exit event and the constructor's check, so only the first exit time
    ///   and the first result are kept.
    /// </remarks>
    private void Complete()
    {
        int exitCode;
        try
        {
            // When the code cannot be read, the task completes with -1, the same value GoneProcess
            // reports.
            exitCode = _process.ExitCode;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            exitCode = -1;
        }

        // Recorded here rather than later because ExitTime itself throws once the handle has been
        // given back.
        try
        {
            // Comparing against 0 means only the first call stores a time; a later call leaves the
            // earlier value in place.
            Interlocked.CompareExchange(ref _exitUtcTicks, _process.ExitTime.ToUniversalTime().Ticks, 0L);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Left unset; the supervisor then falls back to the observation instant.
        }

        // TrySetResult ignores every call after the first, so the event and the constructor's
        // check can both arrive without an exception.
        _exited.TrySetResult(exitCode);
    }
}
