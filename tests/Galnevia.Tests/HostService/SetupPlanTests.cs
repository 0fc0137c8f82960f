/*
 * Runs the setup workflow, SetupRun, as a worker against recording implementations of the
 * platform, machine, registrar, display driver, payloads and the outside party. The outside party
 * receives progress, answers the start question and takes the result. RunAsync builds one
 * SetupCommand that differs only in Remove, so each test first sets properties on the recorders
 * and then reads back the progress steps, the ordered call lists and the result. Steps turns the
 * progress reports into "Step State" strings so the whole checklist order can be compared at once.
 * A temporary root holds the install and data directories and is deleted on Dispose. The last test
 * checks PipeOutside apart from SetupRun, over a real named pipe.
 */
using System.IO.Pipes;

using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Tests.HostService;

/// <summary>
/// The setup plan over the setup's seams: the steps of a setup and of a removal, in their order and
/// with what each changed, and the runs that stop early.
/// </summary>
public sealed class SetupPlanTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance its own folder, so runs never share install
    /// or data paths.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("galnevia-setup-").FullName;
    private readonly FakePlatform _platform;
    private readonly FakeOutside _outside = new();
    private readonly FakeRegistrar _registrar = new();
    private readonly FakeMachine _machine = new();
    private readonly FakeDriver _driver = new();
    private readonly FakePayloads _payloads = new("vdisplay", "signin");

    public SetupPlanTests() => _platform = new FakePlatform(_root);

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so a file still held open does not fail a
        // test whose asserts already passed.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private Task<SetupResult> RunAsync(bool remove) => new SetupRun(
        new SetupCommand(Worker: true, Remove: remove, Server: null, DeviceName: null, CodeSource: SetupCodeSource.None,
            Code: null, EnrollAgain: false, DataDirectory: Path.Combine(_root, "data"), Json: true, PipeName: null, Relaunched: false),
        new SetupMachine
        {
            Platform = _platform,
            Machine = _machine,
            Registrar = _registrar,
            Stopper = new FakeStopper(),
            DisplayProbe = new FakeProbe(),
            DisplayDriver = _driver,
            Payloads = _payloads,
            Summary = new HostSummaryStore(),
        },
        _outside,
        CancellationToken.None).RunAsync();

    /// <summary>
    /// Each report becomes, for example, "Display Failed".
    /// </summary>
    private string[] Steps => [.. _outside.Steps.Select(step => $"{step.Step} {step.State}")];

    [Fact]
    public async Task SetupWorksDownTheChecklistAndWaitsForACodeToLinkThePc()
    {
        var result = await RunAsync(remove: false);

        // Without a code the run does not fail; it ends as EnrollmentPending, and Online is
        // skipped along with Enroll.
        Assert.Equal(SetupExit.EnrollmentPending, result.Exit);
        Assert.Equal(
        [
            "Preflight Running", "Preflight Done", "Folder Running", "Folder Done", "ServiceData Running", "ServiceData Done",
            "Display Running", "Display Done", "DesktopSession Running", "DesktopSession Done", "Enroll Running", "Enroll Skipped",
            "Service Running", "Service Done", "Online Running", "Online Skipped",
        ], Steps);
        // Assert.Same shows the outside party receives the very result object the run returns.
        Assert.Same(result, _outside.Result);
        // Unpacked holds target directories; their file names show vdisplay is unpacked before
        // signin.
        Assert.Equal(["vdisplay", "signin"], _payloads.Unpacked.Select(Path.GetFileName));
        // The driver installs from the vdisplay folder under the install directory.
        Assert.Equal(Path.Combine(_root, "install", "vdisplay"), Assert.Single(_driver.Installs));
        var service = Assert.Single(_registrar.Installed);
        // The service runs the copy under root/install, not the executable under root/downloads
        // that the platform reports.
        Assert.Equal(Path.Combine(_root, "install", "Galnevia.exe"), service.ExecutablePath);
        Assert.Equal(["run", "--data", Path.Combine(_root, "data")], service.Arguments);
        Assert.Equal(["install", "start"], _registrar.Calls);
        // This order differs from the service's install command: watchdog comes right after
        // secure, and choices before nvidia.
        Assert.Equal(["secure", "watchdog 6", "sas", "event source", "dumps", "choices", "nvidia"], _machine.Calls);
    }

    [Fact]
    public async Task RemovalWorksUpTheChecklistAndTakesAwayTheServiceTheDataAndTheCopy()
    {
        _registrar.State = ServiceRunState.Running;
        var result = await RunAsync(remove: true);

        Assert.Equal(SetupExit.Completed, result.Exit);
        // Removal checks Preflight first and then walks the same steps in reverse; Enroll is
        // skipped here too.
        Assert.Equal(
        [
            "Preflight Running", "Preflight Done", "Online Running", "Online Done", "Service Running", "Service Done",
            "Enroll Running", "Enroll Skipped", "DesktopSession Running", "DesktopSession Done", "Display Running", "Display Done",
            "ServiceData Running", "ServiceData Done", "Folder Running", "Folder Done",
        ], Steps);
        Assert.Equal(["uninstall"], _registrar.Calls);
        // No step undoes secure, and here the watchdog is removed last.
        Assert.Equal(["nvidia gone", "choices gone", "dumps gone", "event source gone", "sas back", "watchdog gone"], _machine.Calls);
        // The data directory is deleted before the install directory, matching ServiceData before
        // Folder.
        Assert.Equal([Path.Combine(_root, "data"), Path.Combine(_root, "install")], _platform.Deleted);
        Assert.Empty(_driver.Installs);
    }

    [Fact]
    public async Task ANoToTheQuestionChangesNothing()
    {
        // The start question is answered no.
        _outside.Confirm = false;
        var result = await RunAsync(remove: false);

        Assert.Equal(SetupExit.Cancelled, result.Exit);
        // A no is reported as Preflight Skipped, and the run stops there.
        Assert.Equal(["Preflight Running", "Preflight Skipped"], Steps);
        Assert.Empty(_registrar.Calls);
        Assert.Empty(_machine.Calls);
        Assert.Empty(_payloads.Unpacked);
    }

    [Fact]
    public async Task WithoutTheRightsOfAnAdministratorTheChecksFail()
    {
        _platform.Elevated = false;
        var result = await RunAsync(remove: false);

        // Missing rights end as Declined, while a build that is not one file ends as Unsupported
        // with a Detail; both stop at Preflight Failed.
        Assert.Equal(SetupExit.Declined, result.Exit);
        Assert.Equal(["Preflight Running", "Preflight Failed"], Steps);
    }

    [Fact]
    public async Task ABuildThatIsNotOneFileIsRefusedBeforeAnythingIsCopied()
    {
        _platform.ExecutableIsSingleFile = false;
        var result = await RunAsync(remove: false);

        Assert.Equal(SetupExit.Unsupported, result.Exit);
        Assert.Contains("not one file", result.Detail);
        Assert.Equal(["Preflight Running", "Preflight Failed"], Steps);
    }

    [Fact]
    public async Task AStepThatFailsEndsTheRunThereAndNoServiceIsAdded()
    {
        // The driver throws from Install, and the exception's message becomes the result's Detail
        // word for word.
        _driver.Fails = new InvalidOperationException("The virtual display driver was not installed: could not bind it.");
        var result = await RunAsync(remove: false);

        Assert.Equal((SetupExit.Failed, "The virtual display driver was not installed: could not bind it."), (result.Exit, result.Detail));
        // Display is the last step reported, so the steps after it, Service included, never start.
        Assert.Equal("Display Failed", Steps[^1]);
        Assert.Empty(_registrar.Calls);
    }

    [Fact]
    public async Task AWorkerWhoseWindowLeftStillLetsGoOfThePipe()
    {
        // A fresh GUID in the name keeps this pipe from meeting any other run's.
        var name = "galnevia-setup-" + Guid.NewGuid().ToString("N");
        var window = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The wait starts before Connect, so the worker's connection finds a listener.
        var connected = window.WaitForConnectionAsync();
        var outside = PipeOutside.Connect(name);
        await connected;

        // The server end is disposed first, so the window is gone when the worker sends its
        // result.
        window.Dispose();
        // There are no asserts: the test passes only if Result and Dispose return without throwing
        // on a pipe nobody reads.
        outside.Result(new SetupResult(SetupExit.Completed));

        outside.Dispose();
    }

    /// <summary>
    /// Elevated and one-file by default; every path sits under the temporary root, and HashFile and
    /// InstallExecutable both answer "hash".
    /// </summary>
    private sealed class FakePlatform(string root) : ISetupPlatform
    {
        public bool Elevated { get; set; } = true;
        public List<string> Deleted { get; } = [];
        public bool IsElevated => Elevated;
        public string UnsupportedReason => null!;
        public string ExecutablePath => Path.Combine(root, "downloads", "Galnevia.exe");
        public bool ExecutableIsSingleFile { get; set; } = true;
        public string ProductVersion => "1.2.3";
        public string MachineName => "BENCH";
        public string InstallDirectory => Path.Combine(root, "install");
        public DateTimeOffset BootTime => DateTimeOffset.UnixEpoch;
        public string HashFile(string path) => "hash";
        public void PrepareInstallDirectory() => Directory.CreateDirectory(InstallDirectory);
        public string InstallExecutable(string sourceExecutable) => "hash";
        /// <summary>
        /// A MemoryStream serves as the disposable lock.
        /// </summary>
        public IDisposable TryLock() => new MemoryStream();
        public string PrepareDataDirectory(string dataDirectory) => Directory.CreateDirectory(dataDirectory).FullName;
        public int EndProcessesOf(string executablePath) => 0;
        public int CountOtherProcessesOf(string executablePath) => 0;
        /// <summary>
        /// No stored watchdog value, and no other processes of the executable, are ever reported.
        /// </summary>
        public int? ReadStoredDisplayWatchdog() => null;
        public void RemoveEmptyDisplayDriverSettings() { }
        /// <summary>
        /// ReadStatus always returns null.
        /// </summary>
        public StatusDocument ReadStatus(string dataDirectory) => null!;
        public void WriteUninstallEntry(string version, string executablePath) { }
        public void RemoveUninstallEntry() { }
        /// <summary>
        /// DeleteDirectory records the path and reports success without deleting anything.
        /// </summary>
        public bool DeleteDirectory(string path) { Deleted.Add(path); return true; }
        /// <summary>
        /// DelayAsync completes at once, so any wait in the run takes no time.
        /// </summary>
        public Task DelayAsync(TimeSpan time, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class FakeOutside : ISetupOutside
    {
        /// <summary>
        /// Confirm defaults to yes, and RequestCodeAsync always returns null, so no code is ever
        /// entered.
        /// </summary>
        public bool Confirm { get; set; } = true;
        public List<SetupProgress> Steps { get; } = [];
        public SetupResult? Result { get; private set; }
        public void Progress(SetupProgress progress) => Steps.Add(progress);
        public void Log(string text) { }
        public Task<bool> ConfirmStartAsync(CancellationToken cancellationToken) => Task.FromResult(Confirm);
        public Task<string?> RequestCodeAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);
        /// <summary>
        /// Result is implemented explicitly so that it can share its name with the public Result
        /// property that stores it.
        /// </summary>
        void ISetupOutside.Result(SetupResult result) => Result = result;
    }

    /// <summary>
    /// Has answers from the names given to the constructor, and Unpack records only the target
    /// directory.
    /// </summary>
    private sealed class FakePayloads(params string[] carried) : IPayloadInstaller
    {
        public List<string> Unpacked { get; } = [];
        public bool Has(string name) => carried.Contains(name);
        public void Unpack(string name, string targetDirectory) => Unpacked.Add(targetDirectory);
    }

    private sealed class FakeDriver : IDisplayDriverInstaller
    {
        public Exception? Fails { get; set; }
        public List<string> Installs { get; } = [];

        public DisplayDriverInstallResult Install(string packageDirectory, Action<DisplayDriverRecord> record, CancellationToken cancellationToken)
        {
            // The exception is thrown before the record is added, so a failed install leaves
            // Installs empty.
            if (Fails is { } failure)
                throw failure;
            Installs.Add(packageDirectory);
            return new DisplayDriverInstallResult(new DisplayDriverRecord(), RestartRequired: false);
        }

        /// <summary>
        /// Remove always reports false.
        /// </summary>
        public bool Remove(DisplayDriverRecord record) => false;
    }

    private sealed class FakeProbe : IDisplayDeviceProbe
    {
        /// <summary>
        /// The probe always reports a working device.
        /// </summary>
        public DisplayDeviceStatus Query() => new(DisplayDeviceState.Working, @"ROOT\DISPLAY\0000");
    }

    private sealed class FakeStopper : IServiceStopper
    {
        /// <summary>
        /// Stop always reports success.
        /// </summary>
        public bool Stop(string name, TimeSpan timeout) => true;
    }
}
