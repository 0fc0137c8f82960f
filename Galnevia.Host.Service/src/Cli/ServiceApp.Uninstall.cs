/*
 * 'uninstall' takes away what 'install' put on the machine, in the reverse order: the service
 * first (stopped within ServiceStopTimeout), then the optional components and the keyboard copies
 * it served, the graphics profile and the card-choice key, the display watchdog, crash dumps, the
 * event source and, last, the SAS policy. Each later step reports its own failure and the rest go
 * on; the data directory and its enrolment are kept.
 */
using System.ComponentModel;
using System.Security;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Cli;

public static partial class ServiceApp
{
    private static int Uninstall(AppEnvironment environment)
    {
        if (!RequireElevation(environment, "uninstall"))
        {
            return ExitFailed;
        }

        // A failure to remove the service ends the command: the rest serves the service and must
        // stay while it does.
        environment.Out.WriteLine(environment.Registrar.Uninstall(ServiceName, ServiceStopTimeout)
            ? "Service GalneviaHost: removed"
            : "Service GalneviaHost: not installed");

        environment.CameraComponent?.Uninstall(environment.Out, environment.Error);
        environment.SignInComponent?.Uninstall(environment.Out, environment.Error);
        if (environment.KeyboardLayouts is { } keyboards)
        {
            var cleanup = keyboards.CleanupNow();
            environment.Out.WriteLine(
                $"Keyboard layouts: {cleanup.KeysRemoved} removed, {cleanup.FilesDeleted} files deleted" +
                (cleanup.FilesAtRestart > 0 ? $", {cleanup.FilesAtRestart} at the next restart" : string.Empty));
            if (cleanup.Failures > 0)
            {
                environment.Error.WriteLine($"Keyboard layouts: {cleanup.Failures} could not be removed");
            }
        }

        Step(environment, "Graphics driver", () =>
        {
            var result = environment.Setup.RemoveGraphicsPerformance();
            return result.Outcome switch
            {
                Platform.Graphics.NvidiaProfileOutcome.Removed => "Graphics driver: NVIDIA profile 'Galnevia' removed",
                Platform.Graphics.NvidiaProfileOutcome.Failed => "Graphics driver: the NVIDIA profile could not be removed (" + result.Detail + ")",
                _ => null,
            };
        });
        RemoveChoices(environment);
        Step(environment, "Display driver watchdog", () => environment.Setup.RemoveDisplayWatchdog()
            ? "Display driver watchdog: put back to the default of Windows"
            : null);
        Step(environment, "Crash dumps", () => environment.Setup.DisableCrashDumps()
            ? "Crash dumps: no longer written into the data directory"
            : null);
        Step(environment, "Event source", () =>
        {
            environment.Setup.RemoveEventSource();
            return "Event source GalneviaHost: removed";
        });
        Step(environment, "Policy", () => environment.Setup.RestoreSoftwareSas()
            ? "Policy: SoftwareSASGeneration put back"
            : null);

        environment.Out.WriteLine("The data directory is kept; the enrolment in it is used again by the next 'install'.");
        return ExitOk;
    }

    /// <summary>One step of the removal: its line, if it says one, or its failure; the removal goes on either way.</summary>
    private static void Step(AppEnvironment environment, string what, Func<string?> step)
    {
        try
        {
            if (step() is { } line)
            {
                environment.Out.WriteLine(line);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SecurityException or InvalidOperationException
                or Win32Exception)
        {
            environment.Error.WriteLine(what + ": could not be put back (" + exception.Message + ")");
        }
    }
}
