/*
 * Keeps the status file current for as long as the service runs. It writes once at start, then on
 * each tick of a PeriodicTimer, and once more after cancellation ends the loop. Each write takes a
 * fresh status from the supervisor, the active console session id and the time from the same
 * injected clock that drives the ticks. A flag shared by every write keeps a lasting failure to a
 * single warning.
 */
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The periodic writer of <see cref="StatusFile"/> in a service process.
///
/// It writes the supervisor's state, as reported by <see cref="StreamerSupervisor.GetStatus"/>, from its own task, so
/// the state is available on disk independently of any connected client.
/// </summary>
public static class StatusFileWriter
{
    /// <summary>Writes once immediately, then every <see cref="StatusFile.WriteInterval"/>, and once more as it
    /// stops.</summary>
    public static async Task RunAsync(StreamerSupervisor supervisor, ISessionSource sessions, string dataDirectory,
        TimeProvider clock, ILogger logger, CancellationToken cancellationToken)
    {
        // Captured by WriteNow and reset on every success, so a later, separate breakage logs a
        // warning again.
        var failed = false;
        void WriteNow()
        {
            try
            {
                StatusFile.Write(dataDirectory, StatusFile.Describe(supervisor.GetStatus(), sessions.ActiveConsoleSessionId, clock.GetUtcNow()));
                failed = false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Logged once while it stays broken rather than on every attempt, which would flood the log for as
                // long as the problem lasts.
                if (!failed) logger.LogWarning("The status file could not be written: {Error}", exception.Message);
                failed = true;
            }
        }

        // The injected TimeProvider drives the ticks as well as the timestamps, so both follow the
        // same clock.
        using var timer = new PeriodicTimer(StatusFile.WriteInterval, clock);
        // Written before the first wait, so the file appears at startup instead of one interval
        // later.
        WriteNow();
        try
        {
            // Cancellation makes WaitForNextTickAsync throw OperationCanceledException rather than
            // return false. The empty catch swallows it, so the final write below still runs.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                WriteNow();
        }
        catch (OperationCanceledException)
        {
        }

        // One final write, so the file holds the state at the moment the writer stopped.
        WriteNow();
    }
}
