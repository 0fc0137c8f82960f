/*
 * Decides at startup whether the camera can be redirected and builds the backend that fits. The
 * status is read once through a CameraBackendEnvironment and judged by CameraAvailability. That
 * judgement then picks the DirectShow backend, the default backend or none. Every outside call
 * sits in the environment as a replaceable delegate, so Create and RemoveLeftovers reach the
 * system only through it. Decisions go to the "Devices" log, while the backends and the leftover
 * removal get a "Camera" logger.
 */
using Galnevia.Host.Platform.Camera;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// How the camera status is read, how the camera backends are made, and how leftovers are removed.
/// </summary>
internal sealed class CameraBackendEnvironment
{
    /// <summary>
    /// Each delegate defaults to the real call and can be swapped at construction through init.
    /// RemoveLeftovers returns how many devices were removed.
    /// </summary>
    public Func<VirtualCameraStatus> ReadStatus { get; init; } = VirtualCameraStatus.Collect;

    public Func<ILogger, Galnevia.Host.Runtime.Devices.ICameraBackend> MakeBackend { get; init; } =
        static logger => new CameraBackendAdapter(logger);

    public Func<ILogger, Galnevia.Host.Runtime.Devices.ICameraBackend> MakeDirectShowBackend { get; init; } =
        static logger => new CameraBackendAdapter(logger, VirtualCameraKind.DirectShow);

    public Func<ILogger, int> RemoveLeftovers { get; init; } =
        static logger => CameraLeftovers.Remove(logger);
}

/// <summary>
/// Reads the camera status and constructs the matching camera backend, or none when the camera cannot be
/// redirected on this PC.
/// </summary>
internal static class CameraBackendFactory
{
    public static Galnevia.Host.Runtime.Devices.ICameraBackend? Create(ILoggerFactory loggers, CameraBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);
        var log = loggers.CreateLogger("Devices");
        // Read once, so the snapshot that is judged is the same one quoted in the availability
        // logs below.
        var status = environment.ReadStatus();
        var availability = CameraAvailability.Judge(status);
        if (!availability.IsAvailable)
        {
            log.LogWarning("Redirection of the camera is not available on this PC: {Reason}", availability.Reason);
            return null;
        }
        // Warnings are logged only for an available camera. An unavailable one has already
        // returned above with just its reason.
        foreach (var warning in availability.Warnings)
        {
            log.LogWarning("Redirection of the camera: {Warning}", warning);
        }

        // Kind alone chooses the backend, and any other available kind falls through to
        // MakeBackend.
        if (availability.Kind == VirtualCameraKind.DirectShow)
        {
            log.LogInformation(
                "Redirection of the camera is available: Windows build {Build} has no virtual cameras, the DirectShow camera is used ({Filter})",
                status.WindowsBuild,
                status.DirectShow?.Detail);
            return environment.MakeDirectShowBackend(loggers.CreateLogger("Camera"));
        }

        log.LogInformation(
            "Redirection of the camera is available: Windows build {Build}, media source {Source}, Smart App Control {SmartAppControl}",
            status.WindowsBuild,
            status.Registration.DllPath,
            status.SmartAppControl);
        return environment.MakeBackend(loggers.CreateLogger("Camera"));
    }

    public static void RemoveLeftovers(ILoggerFactory loggers, CameraBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);
        environment.RemoveLeftovers(loggers.CreateLogger("Camera"));
    }
}
