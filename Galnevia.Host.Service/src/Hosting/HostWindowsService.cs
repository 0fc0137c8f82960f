/*
 * Connects the service control manager's callbacks to one SupervisorHost. OnStart builds and
 * starts it, stop and shutdown tear it down, power events become suspend and resume calls, and
 * session changes go to the shared session source. StopHost swaps the host field to null, so only
 * the first of a stop and a shutdown tears it down.
 */
using Galnevia.Host.Service.Windows;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Galnevia.Host.Service.Hosting;

/// <summary>
/// The service half of the host: starts the supervisor when the service starts and stops
/// it when the service is told to stop.
///
/// The work itself (SupervisorHost) logs to its own file because a service has no console.
/// </summary>
internal sealed class HostWindowsService : ServiceBase
{
    private readonly string _dataDirectory;
    private SupervisorHost? _host;
    /// <summary>
    /// Receives every power event and decides which of them count as a resume.
    /// </summary>
    private readonly PowerResumeFilter _powerResume = new();
    /// <summary>
    /// Created with the service, so session changes that arrive before OnStart still reach the
    /// source.
    /// </summary>
    private readonly ServiceSessionSource _sessions = new();

    public HostWindowsService(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        ServiceName = "GalneviaHost";
        CanStop = true;
        CanShutdown = true;
        CanHandlePowerEvent = true;
        CanHandleSessionChangeEvent = true;
        // ServiceBase writes none of its own start and stop entries; only the failure entry below
        // is written.
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        SupervisorHost host;
        // Only IO, access and invalid-operation failures get an event-log entry, and they are
        // rethrown so the start fails. Other exceptions propagate without an entry.
        try
        {
            host = new SupervisorHost(_dataDirectory, _sessions, console: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            try
            {
                EventLog.WriteEntry("GalneviaHost", "The service does not start: " + error.Message, EventLogEntryType.Error);
            }
            catch (Exception logError) when (logError is InvalidOperationException or Win32Exception or SecurityException or ArgumentException)
            {
                // The event log may not take it; the failure is still rethrown below.
            }
            throw;
        }

        _host = host;
        host.Start();
        // When the loop faults, the service does not wait for a stop: it logs, disposes the host
        // and exits with code 1.
        host.Supervising.ContinueWith(_ =>
        {
            host.LogCritical(_.Exception!.GetBaseException(), "The supervisor loop failed; the service process exits");
            host.Dispose();
            Environment.Exit(1);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    protected override void OnStop()
    {
        // Asks for 20 seconds more before the stop begins.
        RequestAdditionalTime(StopBudget);
        StopHost();
    }

    protected override void OnShutdown()
    {
        // The machine is telling us about its own shutdown, not its user; announced at
        // once because the budget after this is the machine's and may be nothing.
        _host?.Shutdown();
        StopHost();
    }

    /// <summary>Sleep and resume: the two notifications acted on; every power event is answered with true.</summary>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        // Every event goes through the filter, Suspend included, so it sees the whole sequence.
        var resumed = _powerResume.Observe(powerStatus);
        if (powerStatus == PowerBroadcastStatus.Suspend)
        {
            _host?.Suspend();
        }
        else if (resumed)
        {
            _host?.Resume();
        }

        return true;
    }

    /// <summary>Session changes the machine reports, handed to the session source the supervisor follows.</summary>
    protected override void OnSessionChange(SessionChangeDescription changeDescription) =>
        _sessions.Publish(changeDescription.Reason, changeDescription.SessionId);

    private void StopHost()
    {
        // The exchange ensures that a concurrent stop and shutdown tear the host down only once.
        var host = Interlocked.Exchange(ref _host, null);
        if (host is null)
        {
            // A stop racing the start, or a second one from a race with the machine's own
            // shutdown; there is nothing to wait for.
            return;
        }

        host.Stop();
        host.Dispose();
    }

    /// <summary>
    /// The extra time asked from the service control manager for a stop.
    /// </summary>
    private static readonly TimeSpan StopBudget = TimeSpan.FromSeconds(20);
}
