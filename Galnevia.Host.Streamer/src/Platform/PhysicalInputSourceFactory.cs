using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Builds the physical device input source for the streamer service.
/// </summary>
internal static class PhysicalInputSourceFactory
{
    /// <summary>
    /// Creates the physical device input source, guarded by the input guard, which logs under
    /// "InputGuard".
    /// </summary>
    public static IPhysicalInputSource Create(ILoggerFactory loggers, GuardSelfCheck? selfCheck = null) =>
        new GuardPhysicalInputSource(loggers.CreateLogger("InputGuard"), selfCheck);
}
