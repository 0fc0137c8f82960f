namespace Galnevia.Host.Core;

/// <summary>
/// The composition root's product: the one place every adapter is
/// wired, alive for the whole host lifetime.
///
/// The optional services default to null, so call sites that only
/// touch some services don't have to supply the rest.
/// </summary>
public sealed record HostServices(
    IVirtualDisplayController Displays,
    IDisplayTopology Topology,
    ISessionLock Lock,
    IInputInjector Injector,
    IInputGuard Guard,
    IStreamController Streams,
    IClientNotifier Client,
    IDeviceRedirection? Devices = null,
    IPointerWatch? Pointer = null,
    IPlacard? Placard = null,
    IPhysicalMonitors? Monitors = null,
    ISessionPanel? Panel = null,
    Func<WindowsAccount>? ConsoleAccount = null,
    Func<WindowsAccount>? ConsoleSid = null);
