/*
 * Gathers into one object everything the This PC page reaches outside itself for, so the view and
 * the model take a single argument. ForThisMachine takes the five parts a caller must supply,
 * rejects a null one before building anything, and fills most of the rest with this machine's own
 * implementations. Properties it leaves alone keep their initializers: the machine name, the
 * system clock and a default ThisPcTiming. Every property is init-only, so a different part, such
 * as a fake clock, can only be given while the object is being built.
 */
using Galnevia.Host.Service.Setup;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// What the view and the model are given: the one place that names the machine's clock, the
/// service, the setup launcher and the pairing parts.
/// </summary>
internal sealed class ThisPcServices
{
    public IServiceInspector Service { get; init; }

    public IHostSummaryReader Summary { get; init; }

    public IDisplayDeviceProbe Display { get; init; }

    public ISetupLauncher Launcher { get; init; }

    public IServiceSwitch Switch { get; init; }

    public Func<RunningExecutable> Executable { get; init; }

    /// <summary>Whether the folder's setup is mid-change.</summary>
    public Func<string, bool> SetupLockHeld { get; init; }

    public bool ClientOnly { get; init; }

    public IStartMenuShortcut StartMenu { get; init; }

    public IPcRestart Restart { get; init; }

    /// <summary>
    /// Read once, when the object is built, so a rename while the page is open is not picked up.
    /// </summary>
    public string DeviceName { get; init; } = Environment.MachineName;

    public System.TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>What this PC takes pairs with.</summary>
    public WindowsPairingParts Pairing { get; init; }

    /// <summary>When a process started, for the pid line: <c>null</c> once gone or unreadable.</summary>
    public Func<int, DateTimeOffset?> ProcessStartTime { get; init; }

    /// <summary>When this boot began: the other half of what a pid line promises.</summary>
    public Func<DateTimeOffset> BootTime { get; init; }

    public bool? OsSupported { get; init; }

    public ThisPcTiming Timing { get; init; } = new();

    public static ThisPcServices ForThisMachine(
        IServiceInspector service,
        IHostSummaryReader summary,
        IDisplayDeviceProbe display,
        ISetupLauncher launcher,
        IServiceSwitch power)
    {
        // Each check names its parameter in the ArgumentNullException, so a missing part is
        // reported here rather than on first use.
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(display);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(power);

        return new()
        {
            Service = service,
            Summary = summary,
            Display = display,
            Launcher = launcher,
            Switch = power,
            Executable = RunningExecutable.OfThisProcess,
            StartMenu = new StartMenuShortcut(null),
            Restart = new PcRestart(),
            ProcessStartTime = MachineTimes.StartOfProcess,
            SetupLockHeld = directory => File.Exists(Path.Combine(directory, "setup.lock")),
            Pairing = WindowsPairingParts.ForThisUser(),
        };
    }
}
