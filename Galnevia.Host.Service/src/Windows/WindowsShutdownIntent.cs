/*
 * Answers whether the machine was shutting down when a streamer exit was observed, by querying the
 * System event log for either of two shutdown records written inside a window that ends at that
 * instant. The window starts 30 seconds earlier but never before this process started. Every
 * failure to read the log answers false.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Security;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   Reads the operating system's own record of a machine's shutdown from the System event log.
/// </summary>
/// <remarks>
///   A streamer's exit code cannot tell a shutdown from any other end, while these records can:
///   <c>Microsoft-Windows-Kernel-General 13</c> and <c>User32 1074</c> are both written when the
///   machine is shut down or restarted.
/// </remarks>
internal static class WindowsShutdownIntent
{
    /// <summary>
    ///   How far before the observed exit the query starts looking.
    /// </summary>
    /// <remarks>
    ///   Wide enough that a record written shortly before the exit was noticed is inside the
    ///   query's range.
    /// </remarks>
    private static readonly TimeSpan Lookback = TimeSpan.FromSeconds(30.0);

    /// <summary>
    ///   Reports whether a shutdown had been recorded on this machine while the agent had been
    ///   running up to the instant the streamer was observed to exit.
    /// </summary>
    /// <param name="observedExitAt">The instant the streamer process was observed to end.</param>
    /// <returns>
    ///   <see langword="true"/> when a shutdown recorded no earlier than the agent's own start
    ///   lies between that start and <paramref name="observedExitAt"/>; otherwise
    ///   <see langword="false"/>, including when the log cannot be read at all.
    /// </returns>
    public static bool WasInProgressAt(DateTimeOffset observedExitAt)
    {
        try
        {
            using Process current = Process.GetCurrentProcess();

            // A record from before the agent started says nothing about its streamer - and the
            // bound keeps the query from matching every shutdown since the log last wrapped.
            DateTimeOffset start = new(current.StartTime.ToUniversalTime());
            // Worked example: an exit seen at 12:00:30 gives a window from 12:00:00, but if this
            // process started at 12:00:10 the window starts there instead.
            DateTimeOffset from = observedExitAt - Lookback;
            if (from < start)
            {
                from = start;
            }

            // An observed exit earlier than this process's start leaves an empty window, so no
            // query is made.
            if (from > observedExitAt)
            {
                return false;
            }

            // The round-trip format O of a UTC DateTime ends in Z, so both bounds are written as
            // UTC times for the SystemTime comparison.
            string fromText = from.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            string toText = observedExitAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

            // In UTC, because the log's SystemTime is UTC and a local time would depend on the
            // machine's time zone.
            string query =
                "*[System[(" +
                "(Provider[@Name='User32'] and EventID=1074)" +
                " or " +
                "(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13)" +
                $") and TimeCreated[@SystemTime >= '{fromText}' and @SystemTime <= '{toText}']]]";

            using EventLogReader reader = new(new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true });
            using EventRecord? shutdown = reader.ReadEvent(TimeSpan.FromMilliseconds(250.0));
            // ReverseDirection returns the newest match first and one record is enough; no record
            // within the 250 millisecond read counts as no shutdown.
            return shutdown is not null;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or SecurityException
            or System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // No reader and no evidence is "treat as a crash" - the agent's observation itself
            // still says the streamer ended.
            return false;
        }
    }
}
