/*
 * Runs a stale-camera cleanup, by default VirtualCameraCleanup.RemoveStale, and turns its report
 * into log lines. These are a summary, one warning per device that stayed, and one warning per
 * problem met while looking. The cleanup's own lines are passed through at debug level, and the
 * optional delegate lets another cleanup run in its place.
 */
using System.Linq;
using Galnevia.Host.Platform.Camera;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Removes what an earlier streamer left of the camera. A failure is logged and never takes the streamer down.
/// </summary>
internal static class CameraLeftovers
{
    /// <summary>
    /// Returns how many were removed.
    /// </summary>
    public static int Remove(ILogger logger, Func<Action<string>?, CameraCleanupReport>? cleanup = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        cleanup ??= static log => VirtualCameraCleanup.RemoveStale(log);

        try
        {
            var report = cleanup(line => logger.LogDebug("{Line}", line));
            // Counts only removals whose node has Present equal to false, the devices Windows
            // merely remembers.
            var forgotten = report.Removals.Count(removal => removal.Node.Present == false);
            if (report.Found > 0)
            {
                // Warning when at least one found device was present, information when all were
                // only remembered. For example, Found 3 with 1 forgotten logs a warning. Nothing
                // is logged when Found is 0.
                logger.Log(
                    forgotten < report.Found ? LogLevel.Warning : LogLevel.Information,
                    "{Found} camera device(s) of Galnevia are left from an earlier streamer ({Remembered} of them only remembered by Windows): {Removed} removed",
                    report.Found,
                    forgotten,
                    report.Removed);
            }

            foreach (var removal in report.Removals.Where(removal => !removal.Removed))
            {
                logger.LogWarning(
                    "The camera device {Device} was not removed: {Detail}",
                    removal.Node.InstanceId ?? removal.Node.InterfacePath,
                    removal.Detail);
            }

            foreach (var problem in report.Problems)
            {
                logger.LogWarning("Looking for leftover camera devices: {Problem}", problem);
            }

            return report.Removed;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Leftover camera devices could not be looked for: {Error}", exception.Message);
            // Zero because no report arrived, so nothing can be counted as removed.
            return 0;
        }
    }
}
