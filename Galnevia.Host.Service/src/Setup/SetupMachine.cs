/*
 * Gathers every dependency a setup run needs as init-only properties: the platform and machine
 * seams, service registration and stopping, display probing and driver, payloads, the summary
 * store, and optional camera, sign-in, keyboard and microphone pieces. Members marked required
 * must be set in the object initializer, or the construction does not compile, while the rest may
 * be left at their defaults. The class holds no logic of its own and only carries these
 * references.
 */
using Galnevia.Host.Service.Keyboard;
using Galnevia.Host.Service.Supervision;
using Galnevia.Host.Service.Windows;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// Setup drives an injected <see cref="Supervision.IMachineSetup"/>, which
/// keeps the orchestration unit-testable on Linux CI; the SCM-backed implementation is the Windows build.
/// </summary>
public sealed class SetupMachine
{
    /// <summary>
    /// Like Machine, this is required, so no SetupMachine can be built without naming its platform.
    /// </summary>
    public required ISetupPlatform Platform { get; init; }

    /// <summary>The machine seam. Not defaulted: every caller must name the platform it runs on.</summary>
    public required Supervision.IMachineSetup Machine { get; init; }

    /// <summary>The camera-component seam.</summary>
    public CameraComponentSetup CameraComponent { get; init; }

    /// <summary>The sign-in component seam.</summary>
    public SignInComponentSetup SignInComponent { get; init; }

    /// <summary>
    /// Seam for the per-user keyboard layout provision, which must run as the release user (HKCU) rather than here as
    /// LocalSystem. Null on a machine with no release user.
    /// </summary>
    public KeyboardSlots? KeyboardLayouts { get; init; }

    /// <summary>The virtual-microphone cable installer.</summary>
    public IMicrophoneCableInstaller? MicrophoneCable { get; init; }

    /// <summary>
    /// Registrar and Stopper are both required, so every caller supplies service registration and
    /// stopping together.
    /// </summary>
    public required IServiceRegistrar Registrar { get; init; }

    public required IServiceStopper Stopper { get; init; }

    /// <summary>
    /// Confirms a physical display exists before desired state is persisted.
    /// </summary>
    public required IDisplayDeviceProbe DisplayProbe { get; init; }

    public required IDisplayDriverInstaller DisplayDriver { get; init; }

    /// <summary>
    /// Seam for the two non-display payloads (cursor correction, privacy). Unlike <see cref="DisplayDriver"/> these are
    /// mandatory: the main service parks until all three report installed, so a host that never installed them would
    /// idle with no remote actuation at all.
    /// </summary>
    public required IPayloadInstaller Payloads { get; init; }

    /// <summary>Wiped on every install. The summary is keys only; its values are ciphertext the new identity cannot read.</summary>
    public required HostSummaryStore Summary { get; init; }

    /// <summary>
    /// Optional HTTP handler, overridable in tests so nothing touches the network.
    /// </summary>
    public HttpMessageHandler? HttpHandler { get; init; }

    /// <summary>
    /// Environment lookup, overridable so feed resolution is unit-testable without setting the test process's own
    /// environment.
    /// </summary>
    public Func<string, string?> GetEnvironmentVariable { get; init; } = Environment.GetEnvironmentVariable;
}
