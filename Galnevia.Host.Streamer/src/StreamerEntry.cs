/*
 * The start of the streamer process: the words after "streamer" on the command line. "lock" locks
 * the workstation and ends (the service's emergency lock). Otherwise the supervisor's words are
 * read, "--pipe NAME --data DIR", each once; a command line that is anything else ends with
 * BadArguments, and a data directory without an enrollment ends with NotEnrolled, both before
 * anything of Windows is touched. A good command line serves the session until the supervisor
 * asks it to stop (Stopped) or its pipe breaks (SupervisorLost); anything thrown is Crashed.
 */
using Galnevia.Diagnostics;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Streamer.Logging;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer;

/// <summary>What the supervisor's command line asks of a streamer.</summary>
/// <param name="PipeName">The supervisor's control pipe.</param>
/// <param name="DataDirectory">The host's data directory: its enrollment, logs and journals.</param>
internal sealed record StreamerArguments(string PipeName, string DataDirectory);

/// <summary>The streamer mode of the program: <c>Galnevia streamer ...</c>, started by the service only.</summary>
public static class StreamerEntry
{
    /// <summary>How long the lock mode waits for the workstation to show locked.</summary>
    internal static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);

    /// <summary>Runs the streamer with the words after <c>streamer</c>; returns a <see cref="StreamerExitCode"/>.</summary>
    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args is [StreamerCommandWords.Lock])
        {
            return Lock();
        }

        if (Parse(args) is not { } arguments)
        {
            Console.Error.WriteLine("usage: Galnevia streamer --pipe NAME --data DIRECTORY | Galnevia streamer lock (started by the service only)");
            return StreamerExitCode.BadArguments;
        }

        // The enrollment is looked for before anything else, so an unenrolled host ends at once
        // and the supervisor can tell that case from a crash.
        HostConfig? config;
        try
        {
            config = HostEnrollment.FindEnrolled(arguments.DataDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"The data directory '{arguments.DataDirectory}' cannot be read: {error.Message}");
            return StreamerExitCode.NotEnrolled;
        }

        if (config is null)
        {
            Console.Error.WriteLine($"This host is not enrolled: '{arguments.DataDirectory}' holds no enrollment. Run 'Galnevia enroll' first.");
            return StreamerExitCode.NotEnrolled;
        }

        var printed = new StandardErrorLoggerProvider();
        var recent = new RecentLogBuffer();
        using var loggers = new ProviderLoggerFactory(LogLevel.Information, printed, recent);
        try
        {
            // The session is served by StreamerHost until the supervisor's stop, whose reason
            // becomes the exit code.
            return ExitOf(StreamerHost.ServeAsync(arguments.PipeName, arguments.DataDirectory, config, loggers, recent, printed)
                .GetAwaiter().GetResult());
        }
        catch (Exception error)
        {
            loggers.CreateLogger("Streamer").LogCritical(error, "The streamer failed: {Error}", error.Message);
            return StreamerExitCode.Crashed;
        }
    }

    /// <summary>
    /// Reads the supervisor's words: <c>--pipe NAME</c> and <c>--data DIR</c>, each exactly once,
    /// in either order; null for anything else.
    /// </summary>
    internal static StreamerArguments? Parse(IReadOnlyList<string> args)
    {
        string? pipe = null;
        string? data = null;
        for (var index = 0; index < args.Count; index += 2)
        {
            if (index + 1 >= args.Count || string.IsNullOrWhiteSpace(args[index + 1]))
            {
                return null;
            }

            var value = args[index + 1];
            switch (args[index])
            {
                case "--pipe" when pipe is null:
                    pipe = value;
                    break;
                case "--data" when data is null:
                    data = value;
                    break;
                default:
                    return null;
            }
        }

        return pipe is null || data is null ? null : new StreamerArguments(pipe, data);
    }

    /// <summary>Which exit the supervisor's stop stands for: asked to go is Stopped, a broken line is SupervisorLost.</summary>
    internal static int ExitOf(SupervisorStopReason reason) =>
        reason == SupervisorStopReason.Requested ? StreamerExitCode.Stopped : StreamerExitCode.SupervisorLost;

    /// <summary>The lock mode: locks this session's workstation and says whether it shows locked.</summary>
    private static int Lock()
    {
        try
        {
            return WorkstationLock.EnsureLocked(LockWait).Locked ? StreamerExitCode.Stopped : StreamerExitCode.LockFailed;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"The workstation could not be locked: {error.Message}");
            return StreamerExitCode.LockFailed;
        }
    }
}
