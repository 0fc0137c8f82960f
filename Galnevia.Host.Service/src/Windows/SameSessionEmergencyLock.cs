/*
 * Locks the current session by starting the streamer in lock mode as a child process and waiting
 * for it asynchronously. The wait is limited by a cancellation token that fires after the timeout.
 * An exit code of zero within that limit is success, while reaching the limit kills the process
 * and reports failure. The process and the token source are disposed when the method returns,
 * whichever way it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Runs the streamer's command-line locking mode in this process's own session.
/// </summary>
/// <remarks>
///   The console-session runner needs the LocalSystem token of a service running as LocalSystem in
///   Session 0. A supervisor run from a console sits in the user's session already, so the mode
///   runs here instead, as a child of that console, and is killed when it outlasts the timeout.
/// </remarks>
internal sealed class SameSessionEmergencyLock : IEmergencyLock
{
    /// <summary>
    ///   Path of the streamer executable.
    /// </summary>
    private string _streamerPath;

    /// <summary>
    ///   Initializes a new instance of the <see cref="SameSessionEmergencyLock"/> class.
    /// </summary>
    /// <param name="streamerPath">Path of the streamer executable.</param>
    public SameSessionEmergencyLock(string streamerPath)
    {
        _streamerPath = streamerPath;
    }

    /// <inheritdoc />
    public async Task<bool> LockAsync(int sessionId, TimeSpan timeout)
    {
        // Started directly and without a window, with the streamer's folder as working directory,
        // the same way SameSessionStreamerLauncher starts the streamer itself.
        ProcessStartInfo startInfo = new(_streamerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(_streamerPath) ?? string.Empty
        };
        foreach (string argument in StreamerCommandWords.ForLock())
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("The lock process could not be started.");

        using CancellationTokenSource limit = new(timeout);
        try
        {
            // WaitForExitAsync throws OperationCanceledException when the token fires before the
            // exit, which is how the timeout reaches the catch below.
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            // Only exit code zero counts as locked; any other code gives false without an
            // exception.
            return process.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The kill runs inside the using scope, before the process object is disposed, so
                // it still has a process to act on.
                process.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // It exited on its own between the limit firing and the kill.
            }

            return false;
        }
    }
}
