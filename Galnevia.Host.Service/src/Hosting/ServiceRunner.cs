/*
 * Chooses how to host the supervisor. Under the service control manager it hands a
 * HostWindowsService to ServiceBase.Run and returns that service's exit code. Otherwise it runs a
 * SupervisorHost in the console until Ctrl+C or the end of the supervisor loop.
 */
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Windows;
using Microsoft.Extensions.Hosting.WindowsServices;
using System;
using System.ServiceProcess;
using System.Threading;

namespace Galnevia.Host.Service.Hosting;

/// <summary>
/// Runs the supervisor, by whichever way the host is hosted.
///
/// Under the service control manager it is run as a service. In a console it is run
/// the same way: `galnevia-host.exe run` is how a session is watched without the service.
/// Either way the supervisor is the same; what differs is who started the process and
/// where its output goes.
/// </summary>
internal static class ServiceRunner
{
    public static int Run(RunCommand command)
    {
        if (WindowsServiceHelpers.IsWindowsService())
        {
            using var host = new HostWindowsService(command.DataDirectory);
            ServiceBase.Run(host);
            // ServiceBase.Run returns only after the service has stopped.
            return host.ExitCode;
        }

        return RunConsoleAsync(command);
    }

    /// <summary>
    /// `run` in a console: the sessions are polled, since a console gets no session-change
    /// notifications from the service control manager.
    /// </summary>
    private static int RunConsoleAsync(RunCommand command)
    {
        // Disposed after the host, in reverse order of the using declarations.
        using var sessions = new PollingSessionSource();
        using var host = new SupervisorHost(command.DataDirectory, sessions, console: true);
        using var stop = new ManualResetEventSlim();
        ConsoleCancelEventHandler control = (_, e) =>
        {
            // Handled rather than left to kill the process: the stop below is what waits
            // for the streamer's session to be closed.
            e.Cancel = true;
            stop.Set();
        };
        Console.CancelKeyPress += control;
        try
        {
            host.Start();
            Console.Error.WriteLine("Supervisor running in the console. Ctrl+C stops it.");

            // Either the operator asks for the stop, or the supervisor ends on its own.
            WaitHandle.WaitAny([stop.WaitHandle, ((IAsyncResult)host.Supervising).AsyncWaitHandle]);
            host.Stop();
            // Exits with 1 when the loop faulted, and 0 when it was stopped or ended normally.
            return host.Supervising.IsFaulted ? 1 : 0;
        }
        finally
        {
            // Removed even when Start throws, so the handler never outlives the host.
            Console.CancelKeyPress -= control;
        }
    }
}
