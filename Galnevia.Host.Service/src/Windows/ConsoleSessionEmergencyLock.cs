/*
 * Locks a session by running the streamer in its lock mode through
 * ConsoleSessionLauncher.RunAsSystem, which waits up to the timeout and kills the run when the
 * timeout is exceeded. Task.Run moves the blocking launch onto the thread pool. The result is true
 * only for a run that ended in time with exit code zero in the session that was asked for.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Runs the streamer's own command-line locking mode with LocalSystem rights inside the console
///   session.
/// </summary>
/// <remarks>
///   The streamer's lock mode does the locking, so the host service needs no locking code of its
///   own for that session; this class only starts the mode there and waits for its result.
/// </remarks>
internal sealed class ConsoleSessionEmergencyLock : IEmergencyLock
{
    /// <summary>
    ///   Path of the streamer executable.
    /// </summary>
    private string _streamerPath;

    /// <summary>
    ///   Initializes a new instance of the <see cref="ConsoleSessionEmergencyLock"/> class.
    /// </summary>
    /// <param name="streamerPath">Path of the streamer executable.</param>
    public ConsoleSessionEmergencyLock(string streamerPath)
    {
        _streamerPath = streamerPath;
    }

    /// <inheritdoc />
    public Task<bool> LockAsync(int sessionId, TimeSpan timeout)
    {
        // An exception thrown inside the delegate, including the session mismatch below, faults
        // the returned task instead of escaping LockAsync at the call.
        return Task.Run(
            () =>
            {
                // No redirection: the lock mode locks and exits, and a waited-for child with open
                // pipes would be one more thing to outlive a timed-out lock.
                LaunchResult result = ConsoleSessionLauncher.RunAsSystem(
                    new LaunchRequest
                    {
                        ExecutablePath = _streamerPath,
                        Arguments = StreamerCommandWords.ForLock(),
                        WorkingDirectory = Path.GetDirectoryName(_streamerPath)!,
                        WaitTimeout = timeout,
                        KillOnTimeout = true
                    });

                // A lock that landed in some other session would have locked a session the
                // workstation was no longer using.
                if ((int)result.SessionId != sessionId)
                {
                    // The exception is thrown after the run has already finished, so it reports
                    // where the lock ran rather than preventing it.
                    throw new InvalidOperationException($"The lock ran in session {result.SessionId} instead of session {sessionId}: the console moved.");
                }

                // A run that timed out gives false even if its exit code reads 0, and one that
                // ended in time with exit code 1 also gives false.
                return !result.TimedOut && result.ExitCode == 0u;
            });
    }
}
