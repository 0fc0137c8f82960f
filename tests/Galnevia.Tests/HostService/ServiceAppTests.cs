/*
 * Drives the host service's command line end to end. Each test builds a command line, runs it
 * through the bench's RunAsync with an environment whose HTTP server, clock, process check or run
 * handler can be swapped, and then checks three things: the exit code, the text on the bench's
 * output and error writers, and the ordered call lists that the bench's machine and registrar
 * record. One bench per test instance holds the data directory and those recorders, and Dispose
 * releases it. Because xUnit builds a new instance for each test, runs in different tests stay
 * apart. Some tests run several commands on one bench, so their output and error text are read
 * together.
 */
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Tests.HostService;

/// <summary>Each of the supervisor's commands, run through ServiceApp.RunAsync over a test environment.</summary>
public sealed class ServiceAppTests : IDisposable
{
    /// <summary>
    /// Output and error are checked with Contains after later runs in the same test, so text from
    /// earlier commands stays visible to those checks.
    /// </summary>
    private readonly CommandBench _bench = new();

    public void Dispose() => _bench.Dispose();

    [Fact]
    public async Task EnrollWithACodeWritesTheConfigurationTheServerAnswered()
    {
        // The server answers an enrollment with EnrollServer.DeviceId and keeps each request's
        // path and body for the asserts below.
        var server = new EnrollServer();
        // Running unelevated is what makes the secure step absent and the warning appear, both
        // checked at the end.
        _bench.Machine.IsElevated = false;
        var exit = await _bench.RunAsync("enroll --server https://galnevia.test --code ABC-123 --name Office", _bench.Environment(http: server));

        Assert.Equal(ServiceApp.ExitOk, exit);
        // Assert.Single both proves that exactly one request went out and hands back its path and
        // body.
        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/api/v1/devices/enroll-with-code", path);
        // The code appears in quotes in the body, so it is sent as a JSON string.
        Assert.Contains("\"ABC-123\"", body);
        // Reading the configuration back from the data directory shows the enrollment was stored,
        // not only printed.
        var config = HostConfig.Load(_bench.Data);
        Assert.Equal((EnrollServer.DeviceId, "Office"), (config.DeviceId, config.DeviceName));
        Assert.Contains($"Enrolled 'Office' as device {EnrollServer.DeviceId}", _bench.Out.ToString());
        // Not elevated: the directory is not secured, and that is said.
        Assert.DoesNotContain("secure", _bench.Machine.Calls);
        Assert.Contains("not running elevated", _bench.Error.ToString());
    }

    [Fact]
    public async Task InstallSecuresThenRegistersTheServiceWithItsDataDirectory()
    {
        var exit = await _bench.RunAsync("install --start", _bench.Environment());

        Assert.Equal(ServiceApp.ExitOk, exit);
        // The service is registered to run with the bench's data directory, so it starts on the
        // data the install prepared.
        var registration = Assert.Single(_bench.Registrar.Installed);
        Assert.Equal(["run", "--data", _bench.Data], registration.Arguments);
        // The start call comes after install because of --start.
        Assert.Equal(["install", "start"], _bench.Registrar.Calls);
        // Secure comes first; this order is compared with the failing install below.
        Assert.Equal(["secure", "sas", "event source", "dumps", "watchdog 6", "nvidia", "choices"], _bench.Machine.Calls);
        Assert.Contains("Service GalneviaHost: created", _bench.Out.ToString());
    }

    [Fact]
    public async Task AnInstallThatFailsPutsBackThePolicyItChanged()
    {
        // The registrar throws this exception when install is called, and its message is what the
        // error writer must show.
        _bench.Registrar.InstallFails = new InvalidOperationException("no access to the service control manager");
        var exit = await _bench.RunAsync("install", _bench.Environment());

        Assert.Equal(ServiceApp.ExitFailed, exit);
        // The failure lands after dumps and before watchdog, so the registration happens between
        // those steps; only the sas change is put back, while secure, event source and dumps stay
        // as they were.
        Assert.Equal(["secure", "sas", "event source", "dumps", "sas back"], _bench.Machine.Calls);
        Assert.Contains("Failed: no access to the service control manager", _bench.Error.ToString());
    }

    [Fact]
    public async Task InstallAndUninstallNeedElevation()
    {
        _bench.Machine.IsElevated = false;
        // Both commands fail before touching the registrar or the machine, as the two empty call
        // lists show.
        Assert.Equal(ServiceApp.ExitFailed, await _bench.RunAsync("install", _bench.Environment()));
        Assert.Equal(ServiceApp.ExitFailed, await _bench.RunAsync("uninstall", _bench.Environment()));
        Assert.Empty(_bench.Registrar.Calls);
        Assert.Empty(_bench.Machine.Calls);
    }

    [Fact]
    public async Task UninstallRemovesTheServiceFirstAndPutsTheMachineBack()
    {
        // Even with the service marked running, the registrar records a single uninstall call.
        _bench.Registrar.State = ServiceRunState.Running;
        var exit = await _bench.RunAsync("uninstall", _bench.Environment());

        Assert.Equal(ServiceApp.ExitOk, exit);
        Assert.Equal(["uninstall"], _bench.Registrar.Calls);
        // The machine is put back after the service is removed, close to the reverse of the
        // install order but with nvidia before choices; no step undoes secure.
        Assert.Equal(["nvidia gone", "choices gone", "watchdog gone", "dumps gone", "event source gone", "sas back"], _bench.Machine.Calls);
        Assert.Contains("Service GalneviaHost: removed", _bench.Out.ToString());
    }

    [Fact]
    public async Task RunHandsTheCommandToTheSupervisorAndReturnsItsCode()
    {
        RunCommand? ran = null;
        // The handler plays the supervisor; its 3 must come back unchanged as the exit code, so
        // RunAsync passes the supervisor's code through.
        var exit = await _bench.RunAsync("run", _bench.Environment(run: command => { ran = command; return 3; }));

        Assert.Equal(3, exit);
        Assert.Equal(_bench.Data, ran!.DataDirectory);
    }

    [Theory]
    // A fresh file whose process runs: the supervisor runs, with its streamer.
    [InlineData(1, true, ServiceApp.ExitOk, "Supervisor:     Running (process 42, status written 1.0 s ago)")]
    // A fresh file whose process is gone.
    [InlineData(1, false, ServiceApp.ExitFailed, "not running (process 42 is gone, status last written 1.0 s ago, as Running)")]
    // A stale file is not running, whatever its process.
    [InlineData(20, true, ServiceApp.ExitFailed, "not running (status last written 20.0 s ago, as Running)")]
    public async Task StatusCountsTheSupervisorAsRunningOnlyWhileItsFileIsFreshAndItsProcessRuns(
        int age, bool processRuns, int expectedExit, string expectedLine)
    {
        // A fixed now and StillClock make the ages exact: the file was written 1 s or 20 s before
        // now.
        var now = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
        StatusFile.Write(_bench.Data, new StatusDocument
        {
            WrittenUtc = now.AddSeconds(-age), ServiceProcessId = 42, Phase = "Running", ConsoleSessionId = 1,
            StreamerProcessId = 7, StreamerSessionId = 1, PipeConnected = true, ReportedState = "Idle", HeartbeatAgeMs = 1500,
        });

        // Only process 42 counts as alive, and only when processRuns is true.
        var exit = await _bench.RunAsync("status", _bench.Environment(clock: new StillClock(now), running: id => processRuns && id == 42));

        Assert.Equal(expectedExit, exit);
        var output = _bench.Out.ToString();
        Assert.Contains(expectedLine, output);
        // The heartbeat is 1500 ms old when the file is written, and the file is 1 s old, so 1.5 +
        // 1.0 = 2.5 s; the age < 10 test only has to tell the 1 s case from the 20 s one.
        Assert.Contains(processRuns && age < 10 ? "Last heartbeat: 2.5 s ago" : "Streamer:       not running", output);
    }

    [Fact]
    public async Task StatusWithoutAStatusFileSaysSo()
    {
        // With no status file, status fails and reports both the missing status and no enrollment.
        Assert.Equal(ServiceApp.ExitFailed, await _bench.RunAsync("status", _bench.Environment()));
        Assert.Contains("Supervisor:     no status", _bench.Out.ToString());
        Assert.Contains("Enrolled:       no", _bench.Out.ToString());
    }

    [Fact]
    public async Task TrustListsAnEmptyRecordAndRefusesToUseOrChangeOneItCannotProtect()
    {
        _bench.Enroll();
        Assert.Equal(0, await _bench.RunAsync("trust list", _bench.Environment()));
        // Splitting on None. and counting the pieces shows the word appears exactly twice in the
        // listing.
        Assert.Equal(2, _bench.Out.ToString().Split("None.").Length - 1);

        // Off Windows no record of trust is protected: it is neither believed nor written.
        var path = Path.Combine(_bench.Data, TrustFile.Name);
        // Even an empty JSON object as the trust file makes list, add and remove each fail with 1.
        File.WriteAllText(path, "{}");
        Assert.Equal(1, await _bench.RunAsync("trust list", _bench.Environment()));
        Assert.Equal(1, await _bench.RunAsync("trust add 0a1b2c3d --scope account --windows-user ann --yes", _bench.Environment()));
        Assert.Equal(1, await _bench.RunAsync("trust remove 0a1b2c3d --scope account --yes", _bench.Environment()));
        // The file is byte for byte the same, so neither add nor remove wrote to it.
        Assert.Equal("{}", File.ReadAllText(path));
        Assert.Contains("this platform does not protect the record of trust", _bench.Error.ToString());
    }

    [Fact]
    public async Task PairsListAndRemoveWorkFromTheRecordOfTheEnrolledPc()
    {
        // Before enrollment, pairs list still exits 0 and says so.
        Assert.Equal(0, await _bench.RunAsync("pairs list", _bench.Environment()));
        Assert.Contains("This PC is not enrolled.", _bench.Out.ToString());

        _bench.Enroll();
        Assert.Equal(0, await _bench.RunAsync("pairs list", _bench.Environment()));
        Assert.Contains("Pairs of accounts of Windows with accounts of Galnevia\nNone.", _bench.Out.ToString().ReplaceLineEndings("\n"));
        // A selection that is not <key>:<end of SID> is refused before any pair is looked at.
        Assert.Equal(1, await _bench.RunAsync("pairs remove 0a1b-1001 --yes", _bench.Environment()));
        Assert.Contains("Name the pair by the start of its key", _bench.Error.ToString());
        // A well-formed selection that matches no pair still fails with 1.
        Assert.Equal(1, await _bench.RunAsync("pairs remove 0a1b2c3d:1001 --yes", _bench.Environment()));
        Assert.Contains("No pair matches that selection.", _bench.Error.ToString());
    }

    [Fact]
    public async Task ALineThatIsNotUnderstoodPrintsTheReasonAndTheUsage()
    {
        // The arguments are passed already split; trust add with no target ends with the usage
        // exit code.
        var exit = await ServiceApp.RunAsync(["trust", "add"], _bench.Environment());

        Assert.Equal(ServiceApp.ExitUsage, exit);
        // StartsWith checks that the reason comes first, with the usage text after it.
        Assert.StartsWith("trust add needs a row or an account key prefix.", _bench.Error.ToString());
        Assert.Contains("Galnevia.Host.Service <command> [options]", _bench.Error.ToString());
    }
}
