using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Transport.Clipboard;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The OS/platform services the host is built from: the virtual displays, the topology
/// query, the session lock, the injector, the input guard, the event sink, and the
/// further device, tunnel, clipboard, sign-in and monitor services. Every member is
/// nullable; only the first five have no default.
/// </summary>
public sealed record HostPlatformServices(
    IVirtualDisplayController? Displays,
    IDisplayTopology? Topology,
    ISessionLock? Lock,
    IInputInjector? Injector,
    IInputGuard? Guard,
    LateBoundSessionEventSink? EventSink = null,
    ISystemAwakeRequest? Awake = null,
    DeviceBackends? Devices = null,
    IPointerWatch? Pointer = null,
    ISshServer? Ssh = null,
    IPlacard? Placard = null,
    ISystemClipboard? Clipboard = null,
    IConnectAsker? Asker = null,
    IWindowsSignIn? SignIn = null,
    IStallScene? Scene = null,
    IKeyboardLayouts? Keyboard = null,
    Func<WindowsAccount>? ConsoleAccount = null,
    IPhysicalMonitors? Monitors = null,
    ISessionPanel? Panel = null,
    Func<WindowsAccount>? ConsoleSid = null,
    IDiagnosticRecordingIndicator? DiagnosticIndicator = null);
