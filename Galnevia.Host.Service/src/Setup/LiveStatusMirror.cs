/*
 * Mirrors the supervisor's status into the registry through HostSummaryStore.WriteLive: one poll
 * per Interval until the token is cancelled, then one forced write. Describe turns the
 * supervisor's status into a HostLiveStatus stamped with the clock's time. Write skips a report
 * that matches the last written one apart from its times, until Refresh has passed. The last
 * written report and the failure flag are locals of RunAsync passed by ref, so each run keeps its
 * own.
 */
using Galnevia.Host.Service.Supervision;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// Keeps the registry's copy of the service's live status, for the lifetime of the service
/// host.
/// </summary>
public static class LiveStatusMirror
{
    /// <summary>How often the supervisor's status is read.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How often an unchanged report is written again, so that its written time keeps moving.
    /// </summary>
    public static readonly TimeSpan Refresh = TimeSpan.FromSeconds(6);

    /// <summary>One write, where the report changed, the refresh is due, or it is forced.
    /// A registry that cannot be written is logged once, and again only after a write has
    /// succeeded in between.</summary>
    static void Write(bool force, StreamerSupervisor supervisor, TimeProvider clock, ref HostLiveStatus written, HostSummaryStore store, ref bool failed, ILogger logger)
    {
        HostLiveStatus report = Describe(supervisor.GetStatus(), clock.GetUtcNow());

        // Example: an unchanged report written at 0 s is skipped at 2 s and 4 s, then written
        // again at 6 s, since 6 is not under Refresh. Heartbeat and written times are left out of
        // the comparison, so a moving heartbeat alone waits for the refresh.
        if (!force && written is not null && SameApartFromTimes(written, report)
            && report.WrittenUtc - written.WrittenUtc < Refresh)
        {
            return;
        }

        try
        {
            store.WriteLive(report);
            // written and failed change only on success. After a failed write, the next tick
            // compares against the last report that actually reached the registry.
            written = report;
            failed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            if (!failed)
            {
                logger.LogWarning("The status for the windows could not be written to the registry: {Error}", ex.Message);
            }

            failed = true;
        }
    }

    /// <summary>
    /// Writes the report at once and then on each <see cref="Interval"/> for as long as the
    /// service runs, and a final report when it stops.
    /// </summary>
    /// <param name="supervisor">The raw source.</param>
    /// <param name="store">Where the reports go.</param>
    /// <param name="clock">The time source the reports are measured against.</param>
    /// <param name="logger">Where a registry denial is reported.</param>
    /// <param name="cancellationToken">Ends this with the service's own host.</param>
    public static async Task RunAsync(StreamerSupervisor supervisor, HostSummaryStore store, TimeProvider clock,
        ILogger logger, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(supervisor);
        ArgumentNullException.ThrowIfNull(store);

        HostLiveStatus written = null;
        bool failed = false;

        using var timer = new PeriodicTimer(Interval, clock);
        // Cancellation surfaces as OperationCanceledException from WaitForNextTickAsync. It is
        // absorbed so that the forced final write still runs.
        try
        {
            // The do-while writes once before the first tick, so a report appears as soon as the
            // mirror starts.
            do
            {
                Write(force: false, supervisor, clock, ref written, store, ref failed, logger);
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }

        // The final report, which a stopping service would otherwise take with it.
        Write(force: true, supervisor, clock, ref written, store, ref failed, logger);
    }

    /// <summary>
    /// The shape of a service's report, with the heartbeat's age turned into the time it was
    /// seen, measured from <paramref name="now"/>.
    /// </summary>
    public static HostLiveStatus Describe(SupervisorStatus status, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Example: at 12:00:10 with a heartbeat age of 3 seconds, LastHeartbeatUtc is 12:00:07; a
        // null age stays null.
        return new HostLiveStatus(status.Phase.ToString(), status.StreamerProcessId,
            status.ReportedState, status.HeartbeatAge is { } age ? now - age : null,
            status.LastExit, status.Restarts, now);
    }

    /// <summary>Same report ignoring its times.</summary>
    static bool SameApartFromTimes(HostLiveStatus a, HostLiveStatus b)
        => a.Phase == b.Phase
        && a.StreamerProcessId == b.StreamerProcessId
        && a.ReportedState == b.ReportedState
        && a.LastExit == b.LastExit
        && a.Restarts == b.Restarts;
}
