/*
 * Stands for a streamer that had already exited, or whose identifier led to another program, when
 * the launcher looked it up. Its Exited task is complete from the start with -1, and Terminate and
 * Dispose do nothing because it holds no process handle.
 */
using System.Threading.Tasks;

using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   A streamer process that turned out to be gone the moment it was looked up.
/// </summary>
/// <remarks>
///   Returned rather than thrown because an immediately exiting launch is something the
///   supervisor has to treat as a streamer that ended, not as an error in its own machinery.
/// </remarks>
internal sealed class GoneProcess : IStreamerProcess
{
    public GoneProcess(int processId, int sessionId)
    {
        ProcessId = processId;
        SessionId = sessionId;
        // An already completed task lets the supervisor await the exit exactly as it would for a
        // WatchedProcess.
        Exited = Task.FromResult(-1);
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
    public Task<int> Exited
    {
        get;
    }

    /// <inheritdoc />
    public void Terminate()
    {
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
