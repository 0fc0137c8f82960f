/*
 * Names the process exit codes of the Streamer; every case except Stopped is nonzero.
 */
namespace Galnevia.Host.Streamer;

/// <summary>The exit codes of the Streamer; the supervisor decides on a restart from them.</summary>
internal static class StreamerExitCode
{
    public const int Stopped = 0;
    public const int Crashed = 1;
    public const int BadArguments = 2;
    public const int NotEnrolled = 3;
    /// <summary>
    /// Each value is fixed, so the supervisor can tell these cases apart by number alone.
    /// </summary>
    public const int LockFailed = 4;

    /// <summary>
    /// The Streamer lost contact with the Service that supervises it - either it was asked
    /// to go or the line to it broke off.
    /// </summary>
    public const int SupervisorLost = 5;
}
