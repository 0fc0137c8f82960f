/*
 * Tells whether the virtual display's device is on this PC and how it is: no node of its hardware
 * id, a node that works, or one with a problem code. A failing look is reported as such, with
 * what failed, rather than as a missing device.
 */
namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>The virtual display's device, as the device manager reports it.</summary>
public sealed class DisplayDeviceProbe : IDisplayDeviceProbe
{
    private readonly IDeviceInstallApi? _devices;

    /// <summary>The probe over this machine's device manager.</summary>
    public DisplayDeviceProbe()
        : this(OperatingSystem.IsWindows() ? new WindowsDeviceInstallApi() : null)
    {
    }

    /// <summary>The probe over the given device API; null where there is none.</summary>
    internal DisplayDeviceProbe(IDeviceInstallApi? devices) => _devices = devices;

    /// <inheritdoc />
    public DisplayDeviceStatus Query()
    {
        if (_devices is null)
        {
            return new DisplayDeviceStatus(DisplayDeviceState.QueryFailed, Driver: "this platform has no device manager");
        }

        try
        {
            var instances = _devices.FindDevices(VirtualDisplayPackage.HardwareId);
            if (instances.Count == 0)
            {
                return new DisplayDeviceStatus(DisplayDeviceState.NotInstalled);
            }

            // A working node wins; otherwise the first one says what is wrong.
            var states = instances.Select(instance => (Instance: instance, Status: _devices.GetStatus(instance))).ToList();
            var working = states.FirstOrDefault(state => state.Status is { IsWorking: true });
            var chosen = working.Instance is not null ? working : states[0];
            var driver = _devices.GetPublishedInf(chosen.Instance);
            return chosen.Status switch
            {
                { IsWorking: true } => new DisplayDeviceStatus(DisplayDeviceState.Working, chosen.Instance, 0, driver),
                { } status => new DisplayDeviceStatus(DisplayDeviceState.Problem, chosen.Instance, status.HasProblem ? status.ProblemCode : 0, driver),
                null => new DisplayDeviceStatus(DisplayDeviceState.NotInstalled),
            };
        }
        catch (Exception ex) when (ex is DeviceApiException or DllNotFoundException or EntryPointNotFoundException)
        {
            return new DisplayDeviceStatus(DisplayDeviceState.QueryFailed, Driver: ex.Message);
        }
    }
}
