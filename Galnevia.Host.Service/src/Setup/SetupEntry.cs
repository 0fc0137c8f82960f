/*
 * The start of the manual setup and its helpers: 'setup' and 'setup --remove' from a console,
 * 'setup-worker' as the elevated process a window or the updater raised, and 'setup-cable' as the
 * look at the sound settings after the cable was installed. An elevated run works in this process
 * with the real classes of the machine; a run without the rights raises the worker and passes its
 * steps, its question and its code through the console.
 */
using Galnevia.Host.Service.Keyboard;
using Galnevia.Host.Service.Setup.Drivers;
using Galnevia.Host.Service.Windows;

namespace Galnevia.Host.Service.Setup;

/// <summary>Runs the setup mode of the program.</summary>
public static class SetupEntry
{
    /// <summary>Runs the line and returns the process's exit code (a <see cref="SetupExit"/>).</summary>
    /// <param name="args">The whole line, its first word <c>setup</c>, <c>setup-worker</c> or <c>setup-cable</c>.</param>
    /// <param name="parts">Builds the work classes over the machine and the folders the binary carries.</param>
    public static int Run(string[] args, Func<SetupParts> parts)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(parts);
        if (args.Length > 0 && args[0] == CableSettleProcess.Word)
        {
            return OperatingSystem.IsWindows() ? CableSettleProcess.Run(args, Console.Out) : CableSettleProcess.ExitFailed;
        }

        var parsed = SetupArguments.Parse(args);
        if (parsed.Command is not { } command)
        {
            Console.Error.WriteLine(parsed.Error);
            Console.Error.WriteLine();
            Console.Error.WriteLine(SetupArguments.Usage);
            return (int)SetupExit.BadRequest;
        }

        using var cancel = new CancellationTokenSource();
        ConsoleCancelEventHandler stop = (_, e) =>
        {
            // The run ends at its next step, rather than the process in the middle of one.
            e.Cancel = true;
            cancel.Cancel();
        };
        Console.CancelKeyPress += stop;
        try
        {
            var platform = new WindowsSetupPlatform();
            using var console = new ConsoleOutside(Console.Out, Console.In, command, Environment.GetEnvironmentVariable);
            if (!command.Worker && !platform.IsElevated)
            {
                // Without the rights the worker is raised; this console says what it does.
                var raised = new ElevatedSetupLauncher()
                    .RunAsync(command, new ConsoleObserver(console), cancel.Token).GetAwaiter().GetResult()
                    ?? new SetupResult(SetupExit.Failed, "The setup ended without a result.");
                console.Result(raised);
                return (int)raised.Exit;
            }

            using var pipe = command.PipeName is { } name ? PipeOutside.Connect(name) : null;
            ISetupOutside outside = pipe is not null ? pipe : console;
            var result = new SetupRun(command, Compose(platform, parts()), outside, cancel.Token)
                .RunAsync().GetAwaiter().GetResult();
            return (int)result.Exit;
        }
        catch (OperationCanceledException)
        {
            return (int)SetupExit.Cancelled;
        }
        finally
        {
            Console.CancelKeyPress -= stop;
        }
    }

    /// <summary>The setup's seams over this machine, with the parts the program built.</summary>
    internal static SetupMachine Compose(ISetupPlatform platform, SetupParts parts)
    {
        var services = new ScmServiceRegistrar();
        return new SetupMachine
        {
            Platform = platform,
            Machine = new MachineSetup(),
            CameraComponent = CameraComponentSetup.ForThisMachine(),
            SignInComponent = SignInComponentSetup.ForThisMachine(),
            KeyboardLayouts = WindowsKeyboardLayoutStore.IsX64
                ? KeyboardSlots.ForUninstall(warning => Console.Error.WriteLine("Warning: " + warning))
                : null,
            MicrophoneCable = parts.MicrophoneCable,
            Registrar = services,
            Stopper = services,
            DisplayProbe = parts.DisplayProbe,
            DisplayDriver = parts.DisplayDriver,
            Payloads = parts.Payloads,
            Summary = new HostSummaryStore(),
        };
    }

    /// <summary>The raised worker's conversation, held in this console.</summary>
    private sealed class ConsoleObserver(ConsoleOutside console) : ISetupObserver
    {
        public void OnProgress(SetupProgress progress) => console.Progress(progress);

        public Task<bool> ConfirmStartAsync(CancellationToken cancellationToken) => console.ConfirmStartAsync(cancellationToken);

        public Task<string?> IssueEnrollmentCodeAsync(CancellationToken cancellationToken) => console.RequestCodeAsync(cancellationToken);
    }
}
