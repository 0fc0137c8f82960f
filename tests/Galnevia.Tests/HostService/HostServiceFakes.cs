using System.Net;
using System.Text;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Service.Cli;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Tests.HostService;

/// <summary>The service control manager, remembering what it was asked.</summary>
sealed class FakeRegistrar : IServiceRegistrar
{
    /// <summary>
    /// Starts as not installed; Query returns it whatever name is asked.
    /// </summary>
    public ServiceRunState State { get; set; } = ServiceRunState.NotInstalled;
    public List<ServiceRegistration> Installed { get; } = [];
    public List<string> Calls { get; } = [];
    /// <summary>
    /// When set, Install records its call and then throws this, without recording the registration
    /// or changing State.
    /// </summary>
    public Exception? InstallFails { get; set; }

    public ServiceRunState Query(string name) => State;

    public bool Install(ServiceRegistration registration)
    {
        Calls.Add("install");
        if (InstallFails is { } failure)
            throw failure;
        Installed.Add(registration);
        // Returns true only if no service existed before. Either way State becomes Stopped, even
        // from Running.
        var created = State == ServiceRunState.NotInstalled;
        State = ServiceRunState.Stopped;
        return created;
    }

    public bool Uninstall(string name, TimeSpan stopTimeout)
    {
        Calls.Add("uninstall");
        // Returns whether there was a service to remove.
        var was = State != ServiceRunState.NotInstalled;
        State = ServiceRunState.NotInstalled;
        return was;
    }

    public void Start(string name)
    {
        Calls.Add("start");
        // Marks the service running without checking that it is installed.
        State = ServiceRunState.Running;
    }
}

/// <summary>The machine's settings, each change written down in order.</summary>
sealed class FakeMachine : IMachineSetup
{
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Starts true; a test sets it to false to act as an unelevated process.
    /// </summary>
    public bool IsElevated { get; set; } = true;
    public void SecureDataDirectory(string dataDirectory) => Calls.Add("secure");
    public bool EnableSoftwareSas() { Calls.Add("sas"); return true; }
    public bool RestoreSoftwareSas() { Calls.Add("sas back"); return true; }
    public void RegisterEventSource() => Calls.Add("event source");
    public void RemoveEventSource() => Calls.Add("event source gone");
    public bool EnableCrashDumps(string dataDirectory) { Calls.Add("dumps"); return true; }
    public bool DisableCrashDumps() { Calls.Add("dumps gone"); return true; }
    /// <summary>
    /// The seconds go into the log, so a test can check the value asked for.
    /// </summary>
    public bool SetDisplayWatchdog(int seconds) { Calls.Add("watchdog " + seconds); return true; }
    /// <summary>
    /// Reports that no watchdog is set, and is not logged.
    /// </summary>
    public int? QueryDisplayWatchdog() => null;
    public bool RemoveDisplayWatchdog() { Calls.Add("watchdog gone"); return true; }
    /// <summary>
    /// Always reports the display device as not installed, and is not logged.
    /// </summary>
    public DisplayDeviceRestart RestartDisplayDevice() => DisplayDeviceRestart.NotInstalled;
    /// <summary>
    /// Reports that there is no driver, with empty text; the removal below reports Absent.
    /// </summary>
    public NvidiaProfileResult PreferGraphicsPerformance(string streamerFileName) { Calls.Add("nvidia"); return new(NvidiaProfileOutcome.NoDriver, string.Empty); }
    public NvidiaProfileResult RemoveGraphicsPerformance() { Calls.Add("nvidia gone"); return new(NvidiaProfileOutcome.Absent, string.Empty); }
    public void PrepareChoices() => Calls.Add("choices");
    public bool RemoveChoices() { Calls.Add("choices gone"); return true; }
}

/// <summary>A clock that stands still.</summary>
sealed class StillClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Always returns the instant given at construction, and local time is UTC, so local and UTC
    /// times agree.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => now;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

/// <summary>The server's enrolment by code, answered in this process.</summary>
sealed class EnrollServer : HttpMessageHandler
{
    /// <summary>
    /// CommandBench.Enroll saves this same id, so an enrolled bench and an enrolment by code share
    /// it.
    /// </summary>
    public const string DeviceId = "0123456789abcdef0123456789abcdef";
    public List<(string Path, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Path and body are recorded before answering; the body is empty when the request has no
        // content.
        Requests.Add((request.RequestUri!.AbsolutePath, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
        // Only the enroll-with-code path gets a 200 with JSON; every other path gets 404.
        return request.RequestUri.AbsolutePath == "/api/v1/devices/enroll-with-code"
            ? new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($$"""{"deviceId":"{{DeviceId}}","deviceSecret":"s3cret-s3cret-s3cret"}""", Encoding.UTF8, "application/json"),
            }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

/// <summary>A data directory of its own, and the environment of one command over it.</summary>
sealed class CommandBench : IDisposable
{
    /// <summary>
    /// Each bench has its own temporary directory, deleted in Dispose.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory("galnevia-service-").FullName;
    public StringWriter Out { get; } = new();
    public StringWriter Error { get; } = new();
    public FakeRegistrar Registrar { get; } = new();
    public FakeMachine Machine { get; } = new();

    /// <summary>
    /// Defaults: the supervisor run returns 0, the clock is the system clock, the service process
    /// counts as running and every environment variable is null. In and HttpHandler stay null
    /// unless given.
    /// </summary>
    public AppEnvironment Environment(Func<RunCommand, int>? run = null, TextReader? input = null,
        HttpMessageHandler? http = null, TimeProvider? clock = null, Func<int, bool>? running = null) => new()
    {
        Out = Out,
        Error = Error,
        In = input!,
        Registrar = Registrar,
        Setup = Machine,
        RunSupervisor = run ?? (_ => 0),
        HttpHandler = http!,
        ExecutablePath = "/opt/galnevia/Galnevia.exe",
        MachineName = "BENCH",
        GetEnvironmentVariable = _ => null!,
        Clock = clock ?? TimeProvider.System,
        IsServiceProcessRunning = running ?? (_ => true),
    };

    /// <summary>
    /// --data and the bench directory are added after the line's words, so each command works on
    /// this directory.
    /// </summary>
    public Task<int> RunAsync(string line, AppEnvironment environment) =>
        ServiceApp.RunAsync([.. line.Split(' '), "--data", Data], environment);

    /// <summary>
    /// Writes a config as if the machine were already enrolled, using EnrollServer's device id.
    /// </summary>
    public void Enroll() => new Galnevia.Host.Runtime.HostConfig
    {
        ServerUrl = "https://galnevia.test", DeviceId = EnrollServer.DeviceId, DeviceSecret = "s3cret", DeviceName = "BENCH",
    }.Save(Data);

    public void Dispose()
    {
        // An IOException while deleting is ignored, so a leftover directory does not fail a test.
        try { Directory.Delete(Data, recursive: true); } catch (IOException) { }
    }
}
