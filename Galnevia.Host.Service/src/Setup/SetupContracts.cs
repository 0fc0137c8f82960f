/*
 * The words and seams of the manual setup: the steps of its checklist and their states, how a run
 * ends, where the code of the link comes from, the phase the summary keeps, and the interfaces the
 * setup, the window and the composition root work through (the display device, its driver, the
 * packed folders, the cable, the service control, the elevated launch). The Windows classes are
 * created by SetupComposition; tests and the window's self-check give their own.
 */
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Setup;

/// <summary>The rows of the setup's checklist, in the order the setup works through them.</summary>
public enum SetupStep
{
    /// <summary>Whether this PC can be prepared at all, and the rights to do it.</summary>
    Preflight,

    /// <summary>The copy of Galnevia in its protected folder, with the folders it carries.</summary>
    Folder,

    /// <summary>The data folder of the service.</summary>
    ServiceData,

    /// <summary>The virtual display driver (and the cable of the microphone).</summary>
    Display,

    /// <summary>The permission of the service to raise the sign-in screen, and the components it shows.</summary>
    DesktopSession,

    /// <summary>The link of this PC to an account of the server.</summary>
    Enroll,

    /// <summary>The Windows service.</summary>
    Service,

    /// <summary>The service reporting that it runs.</summary>
    Online,
}

/// <summary>Where one step of the checklist stands.</summary>
public enum SetupStepState
{
    /// <summary>The step is being worked on.</summary>
    Running,

    /// <summary>The step did what it was for.</summary>
    Done,

    /// <summary>The step had nothing to do.</summary>
    Skipped,

    /// <summary>The step did its work, with something a person should know.</summary>
    Warning,

    /// <summary>The step could not do its work.</summary>
    Failed,
}

/// <summary>How a setup run ended; also the exit code of the setup process.</summary>
public enum SetupExit
{
    /// <summary>Everything was done.</summary>
    Completed = 0,

    /// <summary>A step failed; the detail says which and why.</summary>
    Failed = 1,

    /// <summary>The arguments could not be read.</summary>
    BadRequest = 2,

    /// <summary>Done, but Windows must restart before the PC is ready.</summary>
    RebootRequired = 3,

    /// <summary>Prepared, but no code came for the link to an account.</summary>
    EnrollmentPending = 4,

    /// <summary>The run was stopped before it changed anything, or while it waited.</summary>
    Cancelled = 5,

    /// <summary>Another setup runs on this PC.</summary>
    AnotherSession = 6,

    /// <summary>Administrator rights were not given.</summary>
    Declined = 7,

    /// <summary>This PC cannot run the host at all.</summary>
    Unsupported = 8,
}

/// <summary>Where the code of the link comes from.</summary>
public enum SetupCodeSource
{
    /// <summary>No code is at hand: everything else is prepared and the link waits.</summary>
    None,

    /// <summary>The argument of <c>--code</c>.</summary>
    Argument,

    /// <summary>The first line of the standard input (<c>--code -</c>).</summary>
    StandardInput,

    /// <summary>The environment variable GALNEVIA_ENROLL_CODE.</summary>
    Environment,

    /// <summary>The window that started the setup, asked over its pipe.</summary>
    Window,
}

/// <summary>Where the setup stands, as the summary keeps it across restarts.</summary>
public enum HostSetupPhase
{
    /// <summary>A setup is at work, or was interrupted at <see cref="HostSummary.InterruptedStep"/>.</summary>
    InProgress,

    /// <summary>The setup finished.</summary>
    Ready,

    /// <summary>The setup finished and Windows must restart before the PC is ready.</summary>
    RestartRequired,

    /// <summary>A removal is at work, or was interrupted.</summary>
    Removing,
}

/// <summary>Whether and how the virtual display's device is on this PC.</summary>
public enum DisplayDeviceState
{
    /// <summary>Not known, or not looked at yet.</summary>
    Unknown,

    /// <summary>No device of the driver.</summary>
    NotInstalled,

    /// <summary>The device runs.</summary>
    Working,

    /// <summary>The device is there but reports a problem.</summary>
    Problem,

    /// <summary>Windows could not be asked.</summary>
    QueryFailed,
}

/// <summary>The virtual display's device as Windows reports it.</summary>
/// <param name="State">Whether and how the device is there.</param>
/// <param name="Instance">The device's instance id, when there is one.</param>
/// <param name="ProblemCode">The CM_PROB_* code of a device with a problem; zero otherwise.</param>
/// <param name="Driver">The driver package bound to it (oemNN.inf), or a reason when it could not be read.</param>
public sealed record DisplayDeviceStatus(DisplayDeviceState State, string? Instance = null, int ProblemCode = 0, string? Driver = null);

/// <summary>Whether an operating system device of the virtual display driver is present.</summary>
public interface IDisplayDeviceProbe
{
    /// <summary>The device as it is now.</summary>
    DisplayDeviceStatus Query();
}

/// <summary>What an install of the display driver added, each part as soon as it was added.</summary>
public sealed record DisplayDriverRecord
{
    /// <summary>The setup created the device node.</summary>
    public bool DeviceCreated { get; init; }

    /// <summary>The node's instance id.</summary>
    public string? InstanceId { get; init; }

    /// <summary>The node's mark, which tells it from a later node at the same instance.</summary>
    public string? DeviceMark { get; init; }

    /// <summary>The published name of the package the setup put into the driver store.</summary>
    public string? DriverStoreInf { get; init; }

    /// <summary>The thumbprint of the driver's certificate.</summary>
    public string? CertificateThumbprint { get; init; }

    /// <summary>The setup added the certificate to the trusted root authorities.</summary>
    public bool AddedToRoot { get; init; }

    /// <summary>The setup added the certificate to the trusted publishers.</summary>
    public bool AddedToTrustedPublisher { get; init; }
}

/// <summary>What an install of the display driver did.</summary>
/// <param name="Record">Everything the install added.</param>
/// <param name="RestartRequired">Windows must restart before the device works.</param>
public sealed record DisplayDriverInstallResult(DisplayDriverRecord Record, bool RestartRequired);

/// <summary>Putting the virtual display driver on the machine, and taking it off again.</summary>
public interface IDisplayDriverInstaller
{
    /// <summary>Installs the driver from the unpacked package; each addition reaches <paramref name="record"/> as it is made.</summary>
    DisplayDriverInstallResult Install(string packageDirectory, Action<DisplayDriverRecord> record, CancellationToken cancellationToken);

    /// <summary>Takes away what the record says was added; true where Windows needs a restart to finish.</summary>
    bool Remove(DisplayDriverRecord record);
}

/// <summary>How an install of the cable of the microphone ended.</summary>
public enum MicrophoneCableOutcome
{
    /// <summary>The setup program installed the cable.</summary>
    Installed,

    /// <summary>A cable was on the PC already.</summary>
    AlreadyThere,

    /// <summary>This build carries no cable.</summary>
    NoSource,

    /// <summary>The cable could not be installed.</summary>
    Failed,
}

/// <summary>Putting the cable that carries a client's microphone on the machine, and taking it off again.</summary>
public interface IMicrophoneCableInstaller
{
    /// <summary>Whether this build carries its own cable.</summary>
    bool CarriesCable { get; }

    /// <summary>Installs the cable; each new state of the record reaches <paramref name="record"/> as it arises.</summary>
    MicrophoneCableResult Install(MicrophoneCableRecord? earlier, Action<MicrophoneCableRecord> record, CancellationToken cancellationToken);

    /// <summary>Takes away what the record says was added.</summary>
    MicrophoneCableRemoval Remove(MicrophoneCableRecord record);
}

/// <summary>The folders the binary carries, unpacked by name.</summary>
public interface IPayloadInstaller
{
    /// <summary>Whether the binary carries the folder.</summary>
    bool Has(string name);

    /// <summary>Unpacks the folder into the directory.</summary>
    void Unpack(string name, string targetDirectory);
}

/// <summary>The state of the service, for the window.</summary>
public interface IServiceInspector
{
    /// <summary>The service's state, its program and its process.</summary>
    ServiceDetails Inspect(string name);
}

/// <summary>Switching the service on and off, for the window.</summary>
public interface IServiceSwitch
{
    /// <summary>Starts the service.</summary>
    void Start(string name);

    /// <summary>Stops the service and waits for it; false where it did not stop in time.</summary>
    bool Stop(string name, TimeSpan timeout);
}

/// <summary>Stopping the service before its program is replaced or removed.</summary>
public interface IServiceStopper
{
    /// <summary>Stops the service and waits for it; false where it did not stop in time.</summary>
    bool Stop(string name, TimeSpan timeout);
}

/// <summary>The window's side of a setup run: what it is told and what it is asked.</summary>
public interface ISetupObserver
{
    /// <summary>A step changed its state.</summary>
    void OnProgress(SetupProgress progress);

    /// <summary>Asks whether to go on now that the run is about to change the machine.</summary>
    Task<bool> ConfirmStartAsync(CancellationToken cancellationToken);

    /// <summary>A one-time code for the link, or null where none can be had.</summary>
    Task<string?> IssueEnrollmentCodeAsync(CancellationToken cancellationToken);
}

/// <summary>Runs the setup from a process without administrator rights.</summary>
public interface ISetupLauncher
{
    /// <summary>Runs the setup elevated and reports to the observer; null where it ended without a result.</summary>
    Task<SetupResult?> RunAsync(SetupLaunchRequest request, ISetupObserver observer, CancellationToken cancellationToken);
}

/// <summary>Where the setup reports and what it asks: a console, or the window over its pipe.</summary>
internal interface ISetupOutside
{
    /// <summary>A step changed its state.</summary>
    void Progress(SetupProgress progress);

    /// <summary>One line of what was done.</summary>
    void Log(string text);

    /// <summary>Whether to go on now that the run is about to change the machine.</summary>
    Task<bool> ConfirmStartAsync(CancellationToken cancellationToken);

    /// <summary>The code of the link, or null.</summary>
    Task<string?> RequestCodeAsync(CancellationToken cancellationToken);

    /// <summary>How the run ended.</summary>
    void Result(SetupResult result);
}

/// <summary>The conversation of the setup with the process that waits for it, over a pair of streams.</summary>
internal interface ISetupConversation
{
    /// <summary>A step changed its state.</summary>
    void Progress(SetupProgress progress);

    /// <summary>One line of what was done.</summary>
    void Log(string text);

    /// <summary>The code of the link, or null.</summary>
    Task<string?> RequestCodeAsync(CancellationToken cancellationToken);

    /// <summary>How the run ended.</summary>
    void Result(SetupResult result);
}
