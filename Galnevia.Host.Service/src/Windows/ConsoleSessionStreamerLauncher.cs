/*
 * Starts the streamer through ConsoleSessionLauncher.RunAsSystem with both output streams sent to
 * one log file, then finds the started process by its identifier so it can be watched. The result
 * is a WatchedProcess when the identifier leads to a process with the streamer's name in the
 * requested session. It is a GoneProcess when the identifier leads nowhere or to another program,
 * and an exception when the session differs. PrepareOutputFile runs before each launch and keeps
 * one earlier output file beside the current one.
 */
using System;
using System.Diagnostics;
using System.IO;

using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Starts the streamer with LocalSystem rights inside the console session.
/// </summary>
/// <remarks>
///   Starting a program inside another session needs the LocalSystem token that only a service
///   in Session 0 holds; what carries it across is <see cref="ConsoleSessionLauncher"/>.
///
///   Each start replaces the file that captures its standard output and error streams, so the
///   captured text always describes the most recent one; its previous content is retained beside
///   it for the start before that. The file is why "why did the capture not start?" has an answer
///   when the streamer died before it could write its own log.
/// </remarks>
internal sealed class ConsoleSessionStreamerLauncher : IStreamerLauncher
{
    /// <summary>
    ///   The name given to the file that receives the streamer's output, inside the log directory.
    /// </summary>
    private const string OutputFileName = "streamer-output.log";

    /// <summary>
    ///   The name the previous start's output is moved to when a new start takes the file.
    /// </summary>
    private const string PreviousOutputFileName = "streamer-output.previous.log";

    /// <summary>
    ///   The full path to the directory the log files live in.
    /// </summary>
    private string _logDirectory;

    /// <summary>
    ///   Initializes a new instance of the <see cref="ConsoleSessionStreamerLauncher"/> class.
    /// </summary>
    /// <param name="logDirectory">The full path to the directory the log files live in.</param>
    public ConsoleSessionStreamerLauncher(string logDirectory)
    {
        _logDirectory = logDirectory;
    }

    /// <inheritdoc />
    public IStreamerProcess Start(StreamerStartRequest request)
    {
        // A null path, meaning the file could not be prepared, is passed on unchanged for both
        // streams, so a failure to prepare the file never stops the launch.
        string? outputPath = PrepareOutputFile();
        LaunchResult result = ConsoleSessionLauncher.RunAsSystem(
            new LaunchRequest
            {
                ExecutablePath = request.ExecutablePath,
                Arguments = StreamerCommandWords.ForStreamer(request.Arguments),
                WorkingDirectory = Path.GetDirectoryName(request.ExecutablePath)!,
                StdOutPath = outputPath,
                StdErrPath = outputPath
            });

        // The casts give the int identifiers that Process and the request use.
        int processId = (int)result.ProcessId;
        int sessionId = (int)result.SessionId;

        Process process;
        try
        {
            // GetProcessById throws ArgumentException when no process has that identifier, which
            // here means the streamer has already ended.
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return new GoneProcess(processId, sessionId);
        }

        // A process identifier can be reused, so without this check a streamer that exited at
        // once and an unrelated program taking over the same identifier would look like a
        // streamer that started, and the supervisor would then wait on the wrong process.
        if (!NameMatches(process, request.ExecutablePath))
        {
            // The handle is released here because the GoneProcess returned in its place holds
            // none.
            process.Dispose();
            return new GoneProcess(processId, sessionId);
        }

        // Wrapping comes before the session check so the stop below goes through the same
        // Terminate and Dispose as any other.
        WatchedProcess watched = new(process, sessionId);

        // A process that was not started in the intended session would be given a stop aimed at a
        // session it never belonged to, while the workstation stayed marked as having no capture.
        if (sessionId != request.SessionId)
        {
            watched.Terminate();
            watched.Dispose();
            throw new InvalidOperationException($"The streamer was started in session {sessionId} instead of session {request.SessionId}.");
        }

        return watched;
    }

    /// <summary>
    ///   Decides whether a process found by identifier is the streamer that was started.
    /// </summary>
    /// <param name="process">The process.</param>
    /// <param name="executablePath">The executable that was started.</param>
    /// <returns><see langword="true"/> when the process has that file's name.</returns>
    private static bool NameMatches(Process process, string executablePath)
    {
        try
        {
            // ProcessName carries no extension, so the path's file name is compared without one; a
            // path ending streamer.exe matches a process named Streamer, because case is ignored.
            return string.Equals(process.ProcessName, Path.GetFileNameWithoutExtension(executablePath), StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidOperationException)
        {
            // It exited between the lookup and the name being read, which is the same outcome as
            // never having been found at all.
            return false;
        }
    }

    /// <summary>
    ///   Makes the streamer output file ready for one launch, moving the previous start's output
    ///   aside and reporting the path of the file for this one.
    /// </summary>
    /// <returns>Path of the output file, or <see langword="null"/> when it could not be prepared.</returns>
    private string? PrepareOutputFile()
    {
        string path = Path.Combine(_logDirectory, OutputFileName);
        try
        {
            Directory.CreateDirectory(_logDirectory);
            if (File.Exists(path))
            {
                // Overwriting replaces the older saved file, so at most two outputs exist: this
                // start's and the one before it.
                File.Move(path, Path.Combine(_logDirectory, PreviousOutputFileName), overwrite: true);
            }
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Null means this start runs without a capture file, not that the launch fails.
            return null;
        }
    }
}
