/*
 * The start of the supervisor's commands (enroll, install, uninstall, run, status, trust, pairs):
 * the AppEnvironment of this process over the console, the service control manager and this
 * machine, with the supervisor run by ServiceRunner, handed with the command line to ServiceApp.
 */
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Hosting;
using Galnevia.Host.Service.Keyboard;
using Galnevia.Host.Service.Windows;

namespace Galnevia.Host.Service;

/// <summary>Runs one of the supervisor's commands in this process.</summary>
public static class ServiceEntry
{
    /// <summary>Runs the command of the line and returns the process's exit code.</summary>
    public static Task<int> RunAsync(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return ServiceApp.RunAsync(args, ForThisProcess());
    }

    /// <summary>The environment of this process: the console, the service control manager and this machine.</summary>
    internal static AppEnvironment ForThisProcess() => new()
    {
        Out = Console.Out,
        Error = Console.Error,
        Registrar = new ScmServiceRegistrar(),
        Setup = new MachineSetup(),
        CameraComponent = CameraComponentSetup.ForThisMachine(),
        SignInComponent = SignInComponentSetup.ForThisMachine(),
        // Only 'uninstall' uses it, and only to clean up: no worker is ever started on it.
        KeyboardLayouts = WindowsKeyboardLayoutStore.IsX64
            ? KeyboardSlots.ForUninstall(warning => Console.Error.WriteLine("Warning: " + warning))
            : null!,
        RunSupervisor = ServiceRunner.Run,
    };
}
