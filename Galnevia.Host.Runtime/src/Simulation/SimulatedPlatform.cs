/*
 * Bundles fake platform services into one object a test holds. Constructor flags turn the devices,
 * SSH, clipboard and keyboard fakes on or off. The seams that raise session events all share one
 * event sink, and the topology is built over the same display controller the test drives. Services
 * packs everything into the host's services object, passing null for fakes that were left off and
 * for seams with no fake here.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Transport.Clipboard;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// The platform seams wired the way tests usually want them. Hold one of these and ask
/// for <see cref="Services"/> - all of it is fakes, nothing touches the machine.
/// </summary>
public sealed partial class SimulatedPlatform
{
    /// <summary>Initializes a new instance of the <see cref="SimulatedPlatform"/> class.</summary>
    public SimulatedPlatform(bool withDevices = true, bool withSsh = true,
        bool withClipboard = false, bool withKeyboard = false)
    {
        // Devices and SSH are on by default, clipboard and keyboard off; a disabled fake stays
        // null both in its property and in Services.
        Clipboard = withClipboard ? new SimulatedClipboard() : null;
        // The SSH fake always gets the same user name and public key, so every test sees the same
        // server identity.
        Ssh = withSsh ? new SimulatedSshServer("tester", "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIK4Vt3n5Y1xhnXzQj6bq9eQhG0pWcpz5Rxl1VtKQ4J2C", null) : null;
        // Property initializers run before this body, so Displays and EventSink already exist
        // here; the topology wraps that same Displays instance.
        Topology = new SimulatedTopology(Displays);
        // Lock, Guard and Pointer are all given the one EventSink instance, so whatever they raise
        // goes through the same sink the host receives in Services.
        Lock = new SimulatedSessionLock(EventSink);
        Guard = new SimulatedInputGuard(EventSink);
        Pointer = new SimulatedPointerWatch(EventSink);
        // When this is null, Services passes null as the device opener through Devices?.Backends.
        Devices = withDevices ? new SimulatedDevices() : null;
        Keyboard = withKeyboard ? new SimulatedKeyboardLayouts() : null;
    }

    /// <summary>Gets the event sink the seams raise into, before the host is wired.</summary>
    public LateBoundSessionEventSink EventSink { get; } = new();

    /// <summary>Gets the virtual display controller.</summary>
    public SimulatedDisplays Displays { get; } = new();

    /// <summary>Gets the display topology readback.</summary>
    public SimulatedTopology Topology { get; }

    /// <summary>Gets the physical-monitor observer the idle inhibit reads, so a test decides what room gets the rest a monitor does and the seat cables away.</summary>
    public SimulatedPhysicalMonitors Monitors { get; } = new();

    /// <summary>Gets the input injector.</summary>
    public SimulatedInputInjector Injector { get; } = new();

    /// <summary>Gets the session lock, which raises into the shared event sink.</summary>
    public SimulatedSessionLock Lock { get; }

    /// <summary>Gets the input guard.</summary>
    public SimulatedInputGuard Guard { get; }

    /// <summary>Gets the viewer pointer observer.</summary>
    public SimulatedPointerWatch Pointer { get; }

    /// <summary>Gets the user-device open fake, or <c>null</c> if the platform was made without devices.</summary>
    public SimulatedDevices? Devices { get; }

    /// <summary>Gets the SSH server, or <c>null</c> if the platform was made without one.</summary>
    public SimulatedSshServer? Ssh { get; }

    /// <summary>Gets the clipboard, or <c>null</c> if the platform was made without one.</summary>
    public SimulatedClipboard? Clipboard { get; }

    /// <summary>Gets the keyboard layout preparation, cached tables and application, or <c>null</c> if the platform was made without one.</summary>
    public SimulatedKeyboardLayouts? Keyboard { get; }

    /// <summary>Gets the asker a connection waits on, always off a dialog window.</summary>
    public SimulatedConnectAsker Asker { get; } = new();

    /// <summary>Gets the session panel, the one thing on the room's screen off the stream.</summary>
    public SimulatedSessionPanel Panel { get; } = new();

    /// <summary>Gets the seams as the host takes them.</summary>
    public HostPlatformServices Services => new(
        Displays: Displays,
        Topology: Topology,
        Lock: Lock,
        Injector: Injector,
        Guard: Guard,
        EventSink: EventSink,
        Awake: null,
        Devices: Devices?.Backends,
        Pointer: Pointer,
        Ssh: Ssh,
        Placard: null,
        Clipboard: Clipboard,
        Asker: Asker,
        SignIn: null,
        Scene: null,
        Keyboard: Keyboard,
        Monitors: Monitors,
        Panel: Panel);
}
