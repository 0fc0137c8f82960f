/*
 * Assembles the DeviceBackends the host uses. Each backend is built separately through Guarded, so
 * a failure is logged and leaves that slot null while the others still come up. Start removes
 * leftovers and then creates with one DeviceBackendsEnvironment, so its cached microphone and
 * speaker are shared by both passes. Start(loggers) passes no data directory, so there only the
 * camera is tried.
 */
using Galnevia.Host.Core;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

public static class DeviceBackendsFactory
{
    public static Galnevia.Host.Runtime.Devices.DeviceBackends Start(ILoggerFactory loggers) =>
        Start(loggers, new DeviceBackendsEnvironment());

    /// <summary>
    /// Starts the backends with the given data directory and device policy.
    /// </summary>
    public static Galnevia.Host.Runtime.Devices.DeviceBackends Start(
        ILoggerFactory loggers,
        string dataDirectory,
        Galnevia.Host.Runtime.HostDeviceOptions? policy = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        // A missing policy becomes the default HostDeviceOptions.
        return Start(loggers, new DeviceBackendsEnvironment { DataDirectory = dataDirectory, Policy = policy ?? new() });
    }

    /// <summary>
    /// Removes leftovers before the current process creates its backends.
    /// </summary>
    internal static Galnevia.Host.Runtime.Devices.DeviceBackends Start(
        ILoggerFactory loggers,
        DeviceBackendsEnvironment environment)
    {
        // Removal runs first so an earlier streamer's devices are gone before this process creates
        // its own.
        RemoveLeftovers(loggers, environment);
        return Create(loggers, environment);
    }

    public static Galnevia.Host.Runtime.Devices.DeviceBackends Create(ILoggerFactory loggers) =>
        Create(loggers, new());

    internal static Galnevia.Host.Runtime.Devices.DeviceBackends Create(
        ILoggerFactory loggers,
        DeviceBackendsEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);
        var log = loggers.CreateLogger("Devices");
        // Built first on its own because its occupants are the last argument. A backend that is
        // not a MicrophoneBackendAdapter, or no backend at all, gives null occupants.
        var microphone = Guarded(log, "microphone", () =>
        {
            var backend = environment.MicrophoneOfThisPc();
            return backend == null
                ? null
                : MicrophoneBackendFactory.CreateForOffers(loggers, backend);
        });

        return new(microphone,
            Guarded(log, "speaker", () => environment.Speaker(loggers, log)?.Backend),
            Guarded(log, "camera", () => CameraBackendFactory.Create(loggers, environment.Camera)),
            Guarded(log, "printers", () => Printers(loggers, log, environment)),
            (microphone as MicrophoneBackendAdapter)?.Occupants);
    }

    /// <summary>
    /// Removes what an earlier streamer left of the camera, microphone, speaker and printers. A step that
    /// throws is logged and does not stop the ones after it.
    /// </summary>
    public static void RemoveLeftovers(ILoggerFactory loggers) => RemoveLeftovers(loggers, new());

    internal static void RemoveLeftovers(ILoggerFactory loggers, DeviceBackendsEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);
        var log = loggers.CreateLogger("Devices");
        // Camera cleanup is always attempted, the microphone cleanup only when the environment
        // yields one, and printer cleanup only with a data directory.
        Attempt(log, "camera", () => CameraBackendFactory.RemoveLeftovers(loggers,
            environment.Camera));
        var microphone = environment.MicrophoneOfThisPc();
        if (microphone != null)
        {
            Attempt(log, "microphone", () => MicrophoneBackendFactory.RemoveLeftovers(
                loggers, microphone));
        }

        // The speaker is built and cached here, so Create later gets the same instance. A null
        // speaker skips the call.
        Attempt(log, "speaker", () => environment.Speaker(loggers, log)?.RemoveLeftovers());
        if (environment.DataDirectory is string data)
        {
            Attempt(log, "printers", () => PrinterBackendFactory.RemoveLeftovers(
                loggers, data, environment.Printers));
        }
    }

    private static Galnevia.Host.Runtime.Devices.IPrinterBackend? Printers(
        ILoggerFactory loggers,
        ILogger log,
        DeviceBackendsEnvironment environment)
    {
        var data = environment.DataDirectory;
        if (data == null)
        {
            log.LogDebug("Redirection of printers is not made: there is no data directory");
            return null;
        }

        // If Create throws, Guarded catches it and the information line below is not logged.
        var backend = PrinterBackendFactory.Create(loggers, data, environment.Printers);
        log.LogInformation("Redirection of printers is available");
        return backend;
    }

    /// <summary>
    /// Returns null both when make yields null and when it throws, but only the throw is logged, at
    /// error level.
    /// </summary>
    private static T? Guarded<T>(ILogger log, string kind, Func<T?> make) where T : class
    {
        try
        {
            return make();
        }
        catch (Exception failure)
        {
            log.LogError(failure, "Redirection of the {Kind} is not available: {Error}", kind, failure.Message);
            return null;
        }
    }

    /// <summary>
    /// The guard for cleanup steps: the error is logged and control returns, so the next step still
    /// runs.
    /// </summary>
    private static void Attempt(ILogger log, string kind, Action action)
    {
        try
        {
            action();
        }
        catch (Exception failure)
        {
            log.LogError(failure, "Removing what an earlier streamer left of the {Kind} failed: {Error}",
                kind, failure.Message);
        }
    }
}
