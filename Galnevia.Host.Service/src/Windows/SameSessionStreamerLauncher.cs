/*
 * Starts the streamer as a child of this process, with no window and with the streamer's folder as
 * working directory, but only when the requested session is this process's own. The child is
 * wrapped in a WatchedProcess tagged with that session.
 */
using System.Diagnostics;
using System.IO;

using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Starts the streamer in this process's own session.
/// </summary>
/// <remarks>
///   The console-session launcher needs the LocalSystem token, which is available only inside a
///   service running as LocalSystem in Session 0. A supervisor run from a console sits in the
///   user's session already, so the streamer is started here instead, as an ordinary child
///   process.
/// </remarks>
internal sealed class SameSessionStreamerLauncher : IStreamerLauncher
{
    public IStreamerProcess Start(StreamerStartRequest request)
    {
        int sessionId = Process.GetCurrentProcess().SessionId;
        if (request.SessionId != sessionId)
        {
            throw new InvalidOperationException($"Without the LocalSystem token the streamer can only run in this session ({sessionId}), not in the console session {request.SessionId}.");
        }

        // UseShellExecute false starts the executable directly, and CreateNoWindow keeps a console
        // window from opening for it.
        ProcessStartInfo startInfo = new(request.ExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(request.ExecutablePath) ?? string.Empty
        };
        // ArgumentList passes each word as a separate argument, so words containing spaces need no
        // quoting.
        foreach (string argument in StreamerCommandWords.ForStreamer(request.Arguments))
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("The streamer process could not be started.");
        return new WatchedProcess(process, sessionId);
    }
}
