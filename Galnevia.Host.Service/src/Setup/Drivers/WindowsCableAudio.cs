/*
 * Settles the cable's audio by running a second copy of the installed executable and turns the
 * result into report lines. Settle encodes the defaults read beforehand and waits. It then starts
 * the helper with CableSettleProcess.Word and that argument. The exit code of each run decides the
 * next step: look again, give up with a single line, or keep the lines the helper wrote. After a
 * success, one more run after a pause merges in any new lines. The cancellation token can end
 * every wait, and each run is cut off after LookLimit.
 */
using System.Diagnostics;
using System.Text;
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// The Windows audio of the cable, reached by running the helper that belongs to the installed
/// Host.
/// </summary>
/// <remarks>
/// The defaults are read in this process. Settling the cable's endpoints after its drivers were
/// installed is done by starting the same executable again with <see cref="CableSettleProcess.Word"/>,
/// which looks at the endpoints in a process of its own and reports what it found as its exit
/// code and the lines it writes.
/// </remarks>
public sealed class WindowsCableAudio : ICableAudio
{
    /// <summary>How long to wait after the installation before the first look.</summary>
    private static readonly TimeSpan FirstLook = TimeSpan.FromSeconds(2.5);

    /// <summary>How long to wait before the second look, which adds endpoints that appeared late.</summary>
    private static readonly TimeSpan SecondLook = TimeSpan.FromSeconds(3);

    /// <summary>The gap before the look that follows one that had not found the endpoints.</summary>
    private static readonly TimeSpan BetweenLooks = TimeSpan.FromSeconds(1);

    /// <summary>The longest the look itself is allowed to run.</summary>
    private static readonly TimeSpan LookLimit = TimeSpan.FromSeconds(30);

    private readonly string _executablePath;

    public WindowsCableAudio(string executablePath)
    {
        // The path is the helper that every look starts, so an empty one is refused here rather
        // than at the first Process.Start.
        ArgumentException.ThrowIfNullOrEmpty(executablePath);

        _executablePath = executablePath;
    }

    /// <inheritdoc />
    public AudioDefaults? ReadDefaults()
    {
        try
        {
            using var audio = new WasapiMicrophoneSystem();

            return MicrophoneCableInstallation.ReadDefaults(audio);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure to reach the audio system yields null, which Encode carries as "-", so
            // the helper then settles with no earlier defaults to keep.
            return null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> Settle(AudioDefaults? before, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            var argument = CableSettleProcess.Encode(before);

            // The endpoints may not exist yet right after the drivers were installed, so the first
            // look waits a moment.
            Wait(FirstLook, cancellationToken);

            // The clock starts only here, so the first pause is not counted. With a 10 s timeout,
            // looks repeat about once a second, plus their own run time, until 10 s have passed
            // since the first look began. A zero timeout allows only the one look.
            var watched = Stopwatch.StartNew();
            var look = Look(argument, cancellationToken);

            // A look that finds nothing is repeated until the timeout, because the endpoints can
            // take a while to appear.
            while (look.Exit == CableSettleProcess.ExitNotThere && watched.Elapsed < timeout)
            {
                Wait(BetweenLooks, cancellationToken);

                look = Look(argument, cancellationToken);
            }

            // Exit codes other than ExitDone and ExitNotThere, including ExitFailed, fall to the
            // general message together with whatever lines the helper wrote.
            if (look.Exit != CableSettleProcess.ExitDone)
            {
                return look.Exit switch
                {
                    CableSettleProcess.ExitNotThere => new[]
                    {
                        $"its sound devices did not appear within {timeout.TotalSeconds:0} s ({string.Join(" ", look.Lines)}): the default devices and the formats of the cable were not looked at",
                    },
                    _ => new[] { "the sound settings could not be looked at after the installation: " + string.Join(" ", look.Lines) },
                };
            }

            var endpoints = look.Lines.ToList();

            // A second look after a pause adds what an endpoint that appeared late has to say.
            Wait(SecondLook, cancellationToken);

            var later = Look(argument, cancellationToken);

            if (later.Exit == CableSettleProcess.ExitDone)
            {
                // Except also drops repeats within the later lines. If the second look does not
                // return ExitDone, the first look's lines are returned unchanged.
                endpoints.AddRange(later.Lines.Except(endpoints));
            }

            return endpoints;
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            // This catches a helper that cannot be started or that ran past LookLimit and reports
            // it as a single line. Cancellation is let through so the installation stops.
            return new[] { "the sound settings could not be looked at after the installation: " + error.Message };
        }
    }

    /// <summary>
    /// Has the executable look once, waiting only for a bounded time so that a stuck process
    /// cannot hold the installation.
    /// </summary>
    private (int Exit, IReadOnlyList<string> Lines) Look(string argument, CancellationToken cancellationToken)
    {
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        var startInfo = new ProcessStartInfo(_executablePath)
        {
            UseShellExecute = false,

            // The lines the executable writes are the answer, so its output is read here.
            CreateNoWindow = true,
            RedirectStandardOutput = true,

            // Decoded as UTF-8 rather than with this process's console code page, so that names
            // with characters above 0x7F come back as they were written.
            StandardOutputEncoding = encoding,
        };

        // The helper runs from the executable's own directory, falling back to the system
        // directory when the path has none.
        startInfo.WorkingDirectory =
            Path.GetDirectoryName(_executablePath) ?? Environment.SystemDirectory;
        startInfo.ArgumentList.Add(CableSettleProcess.Word);
        startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(
            "The process that looks at the sound settings could not be started."
        );

        // Read asynchronously so that the wait below stays bounded even if the pipe is held open
        // after the process has exited.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);

        // A helper that runs past LookLimit is killed and a TimeoutException is raised, which
        // Settle turns into a report line.
        if (!process.WaitForExit(LookLimit))
        {
            // The whole tree, so that nothing the look started is left behind.
            process.Kill(entireProcessTree: true);

            throw new TimeoutException(
                $"The process that looks at the sound settings did not end within {LookLimit.TotalSeconds:0} s."
            );
        }

        // The process has exited, so this only collects the text already read. A read ended by
        // cancellation surfaces here as an exception and leaves Settle uncaught.
        var output = outputTask.GetAwaiter().GetResult();

        // Empty lines, including the one after the trailing newline, are dropped: every line here
        // names something.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return (process.ExitCode, lines);
    }

    /// <summary>
    /// Waits out a duration, releasing the wait the instant the installation is cancelled, so that a
    /// cancellation does not have to wait it out before it is felt.
    /// </summary>
    private static void Wait(TimeSpan time, CancellationToken cancellationToken)
    {
        // WaitOne returns true only when the token's handle is set, that is on cancellation. A
        // wait that runs its full time returns false, and the method simply returns.
        if (cancellationToken.WaitHandle.WaitOne(time))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
