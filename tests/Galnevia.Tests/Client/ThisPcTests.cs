/*
 * This PC as the window sees it, without Windows: the assessment of its facts, the words of the
 * strip and of a failed setup, the request for a code of the setup, the pair of the account of
 * Windows over a pipe and a server made here, and the switch that turns the service on.
 */
using System.Net;
using System.Text;
using Galnevia.Client;
using Galnevia.Client.Core;
using Galnevia.Client.SelfCheck;
using Galnevia.Client.ThisPc;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Pairs;
using Galnevia.Protocol.Rest;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Tests.Client;

/// <summary>
/// Facts start from Well, a PC on which everything works, and each named case changes one or two
/// fields so that a single rule decides the assessment.
/// </summary>
public sealed class ThisPcTests
{
    /// <summary>
    /// The same Id appears in the summary and in the device list, which is what ties this PC to the
    /// account's device.
    /// </summary>
    private const string Id = "00112233445566778899aabbccddeeff";
    private const string Server = "http://galnevia.test:47100";
    /// <summary>
    /// A fixed Now keeps every age stable: boot 5 hours before it, service started 3 hours before
    /// it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 5, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A prepared PC that does its job: service, driver, link and the server all well.</summary>
    private static ThisPcFacts Well() => new()
    {
        Service = new(ServiceRunState.Running, SetupLayout.InstalledExecutable, 4242),
        Summary = new HostSummary(HostSetupPhase.Ready, "0.2.0+abc", SetupLayout.InstalledExecutable, "aa11", Id, "TEST-PC", Server),
        Live = new("Running", 5100, "Idle", Now, null, 0, Now),
        Display = new(DisplayDeviceState.Working),
        Devices = [new DeviceInfo(Id, "TEST-PC", true, "key", Now)],
        ServerUrl = Server,
        RunningVersion = "0.2.0+abc",
        RunningSha256 = "aa11",
        RunningIsInstalled = true,
        ServiceStartedAt = Now.AddHours(-3),
        Now = Now,
        BootTime = Now.AddHours(-5),
    };

    /// <summary>
    /// Built on Well, so server, versions and device list stay as they were while service, summary,
    /// live state and display say nothing is installed.
    /// </summary>
    private static ThisPcFacts NotPrepared() => Well() with
    {
        Service = new(ServiceRunState.NotInstalled), Summary = null, Live = null, Display = new(DisplayDeviceState.NotInstalled),
    };

    /// <summary>
    /// Unknown names throw, so a misspelt row fails instead of being assessed as Well. For
    /// "restart", the restart was asked for at boot time Now − 5 h, which is still BootTime, so no
    /// restart has happened; for "restarted since" it was asked for at a boot two days back, so the
    /// PC has restarted and is Ready. "starting" is offline with no last-seen time and a service 15
    /// s old; "offline" was last seen 2 minutes ago.
    /// </summary>
    private static ThisPcFacts Case(string name) => name switch
    {
        "ready" => Well(),
        "newer build" => Well() with { NewerBuild = "0.3.0" },
        "newer build in a session" => Well() with { NewerBuild = "0.3.0", Live = Well().Live! with { ReportedState = "Active" } },
        "not prepared" => NotPrepared(),
        "removal waits" => NotPrepared() with { RemovalPending = true },
        "server too old" => NotPrepared() with { ServerTooOld = true },
        "unsupported" => NotPrepared() with { OsSupported = false },
        "client only" => Well() with { ClientOnly = true },
        "preparing" => Well() with { SetupRunning = true },
        "removing" => Well() with { SetupRunning = true, SetupRemoving = true },
        "updated by the service" => Well() with { SetupElsewhere = true, Service = new(ServiceRunState.Stopped) },
        "restart" => Well() with { Summary = Well().Summary! with { Phase = HostSetupPhase.RestartRequired, BootTimeWhenRebootWasRequested = Now.AddHours(-5) } },
        "restarted since" => Well() with { Summary = Well().Summary! with { Phase = HostSetupPhase.RestartRequired, BootTimeWhenRebootWasRequested = Now.AddDays(-2) } },
        "interrupted" => Well() with { Summary = Well().Summary! with { Phase = HostSetupPhase.InProgress, DeviceId = null } },
        "another server" => Well() with { Summary = Well().Summary! with { ServerUrl = "https://other.example" } },
        "list not read" => Well() with { Devices = null! },
        "another account's device" => Well() with { Devices = [] },
        "not linked" => Well() with { Summary = Well().Summary! with { DeviceId = null } },
        "service stopped" => Well() with { Service = new(ServiceRunState.Stopped, SetupLayout.InstalledExecutable) },
        "service missing" => Well() with { Service = new(ServiceRunState.NotInstalled) },
        "display missing" => Well() with { Display = new(DisplayDeviceState.NotInstalled) },
        "display waits for a restart" => Well() with { Display = new(DisplayDeviceState.Problem, null, 14) },
        "streamer failing" => Well() with { Live = new("BackingOff", null, null, Now, "exit code 3", 8, Now) },
        "newer copy running" => Well() with { RunningIsInstalled = false, RunningVersion = "0.3.0+def" },
        "older copy running" => Well() with { RunningIsInstalled = false, RunningVersion = "0.1.0+old" },
        "offline" => Well() with { Devices = [new DeviceInfo(Id, "TEST-PC", false, "key", Now.AddMinutes(-2))] },
        "starting" => Well() with { Devices = [new DeviceInfo(Id, "TEST-PC", false, "key", null)], ServiceStartedAt = Now.AddSeconds(-15) },
        _ => throw new ArgumentOutOfRangeException(nameof(name)),
    };

    /// <summary>
    /// A newer build offers Update only while Live does not report Active, and offers Remove during
    /// a session. An empty device list is another account's device and asks for Setup, while a null
    /// list is still being read. A display in Problem state with code 14 is broken with no action.
    /// </summary>
    [Theory]
    [InlineData("ready", ThisPcState.Ready, ThisPcKind.Good, ThisPcAction.Remove)]
    [InlineData("newer build", ThisPcState.Ready, ThisPcKind.Good, ThisPcAction.Update)]
    [InlineData("newer build in a session", ThisPcState.Ready, ThisPcKind.Good, ThisPcAction.Remove)]
    [InlineData("not prepared", ThisPcState.NotPrepared, ThisPcKind.Neutral, ThisPcAction.Setup)]
    [InlineData("removal waits", ThisPcState.RemovalRestartRequired, ThisPcKind.Warning, ThisPcAction.Restart)]
    [InlineData("server too old", ThisPcState.ServerTooOld, ThisPcKind.Warning, ThisPcAction.None)]
    [InlineData("unsupported", ThisPcState.Unsupported, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("client only", ThisPcState.None, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("preparing", ThisPcState.Preparing, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("removing", ThisPcState.Unpreparing, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("updated by the service", ThisPcState.UpdatePending, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("restart", ThisPcState.RestartRequired, ThisPcKind.Warning, ThisPcAction.Restart)]
    [InlineData("restarted since", ThisPcState.Ready, ThisPcKind.Good, ThisPcAction.Remove)]
    [InlineData("interrupted", ThisPcState.Interrupted, ThisPcKind.Warning, ThisPcAction.Repair)]
    [InlineData("another server", ThisPcState.WrongServer, ThisPcKind.Warning, ThisPcAction.None)]
    [InlineData("list not read", ThisPcState.ReadingList, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("another account's device", ThisPcState.NotPrepared, ThisPcKind.Neutral, ThisPcAction.Setup)]
    [InlineData("not linked", ThisPcState.NotRegistered, ThisPcKind.Warning, ThisPcAction.Repair)]
    [InlineData("service stopped", ThisPcState.ServiceStopped, ThisPcKind.Problem, ThisPcAction.Enable)]
    [InlineData("service missing", ThisPcState.ServiceNotInstalled, ThisPcKind.Problem, ThisPcAction.Repair)]
    [InlineData("display missing", ThisPcState.DisplayDriverMissing, ThisPcKind.Problem, ThisPcAction.Repair)]
    [InlineData("display waits for a restart", ThisPcState.DisplayDriverBroken, ThisPcKind.Problem, ThisPcAction.None)]
    [InlineData("streamer failing", ThisPcState.StreamerUnhealthy, ThisPcKind.Problem, ThisPcAction.None)]
    [InlineData("newer copy running", ThisPcState.ExecutableUpdatePending, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("older copy running", ThisPcState.ExecutableDowngradePending, ThisPcKind.Neutral, ThisPcAction.None)]
    [InlineData("offline", ThisPcState.Offline, ThisPcKind.Warning, ThisPcAction.Remove)]
    [InlineData("starting", ThisPcState.Starting, ThisPcKind.Neutral, ThisPcAction.None)]
    public void AssessmentOfTheFacts(string name, ThisPcState state, ThisPcKind kind, ThisPcAction action)
    {
        // Assess works from the facts alone, with no Windows calls.
        var assessment = ThisPcStates.Assess(Case(name));

        Assert.Equal((state, kind, action), (assessment.State, assessment.Kind, assessment.Action));
    }

    [Fact]
    public void AnOfflinePcSaysWhy()
    {
        var offline = Case("offline");

        // The plain offline case has Live written at Now and gives NotRegistered; Live written 5
        // minutes before Now gives ServiceSilent, and the WaitingForConsoleSession phase gives
        // NoScreen.
        Assert.Equal(ThisPcOfflineReason.NotRegistered, ThisPcStates.Assess(offline).OfflineReason);
        Assert.Equal(ThisPcOfflineReason.ServiceSilent, ThisPcStates.Assess(offline with { Live = offline.Live! with { WrittenUtc = Now.AddMinutes(-5) } }).OfflineReason);
        Assert.Equal(ThisPcOfflineReason.NoScreen, ThisPcStates.Assess(offline with { Live = offline.Live! with { Phase = "WaitingForConsoleSession" } }).OfflineReason);
        Assert.True(ThisPcStates.IsOtherAccountsDevice(Case("another account's device")));
        // An empty list under a summary for another server URL is not taken as another account's
        // device.
        Assert.False(ThisPcStates.IsOtherAccountsDevice(Case("another server") with { Devices = [] }));
    }

    [Fact]
    public void EveryStateButNoneHasASentenceAndOnlyButtonsHaveCaptions()
    {
        foreach (var state in Enum.GetValues<ThisPcState>())
        {
            // Every state is given the same action None and kind Neutral, so only the state
            // decides the strip's text, and None alone leaves it empty.
            var text = SetupTexts.StripText(new ThisPcSnapshot(Well(), new ThisPcAssessment(state, ThisPcAction.None, ThisPcKind.Neutral)));
            Assert.True(state == ThisPcState.None ? text.Length == 0 : text.Length > 0, state.ToString());
        }

        // Enum.GetValues returns values in numeric order, so the four captioned actions must also
        // come in this order; the actions left out have no caption.
        Assert.Equal(["Setup", "Restart", "Update", "Remove"],
            Enum.GetValues<ThisPcAction>().Where(action => SetupTexts.ActionText(action).Length > 0).Select(action => action.ToString()));
    }

    [Theory]
    [InlineData(SetupExit.Declined, null, "nothing was changed")]
    [InlineData(SetupExit.EnrollmentPending, "ServerTooOld", "too old to link PCs")]
    [InlineData(SetupExit.AnotherSession, null, "Another preparation is running on this PC")]
    [InlineData(SetupExit.Failed, null, "The preparation failed")]
    public void AFailedSetupIsToldByItsExit(SetupExit exit, string? codeFailure, string words)
    {
        // A null string stays a null failure; anything else is parsed by name.
        var failure = codeFailure is null ? (EnrollmentCodeFailure?)null : Enum.Parse<EnrollmentCodeFailure>(codeFailure);

        Assert.Contains(words, SetupTexts.Failure(new SetupResult(exit), failure));
    }

    [Theory]
    [InlineData(200, "None")]
    [InlineData(404, "ServerTooOld")]
    [InlineData(401, "SignedOut")]
    [InlineData(429, "TooManyRequests")]
    [InlineData(503, "Unreachable")]
    [InlineData(500, "Refused")]
    public async Task TheCodeOfTheSetupAndWhyThereIsNone(int status, string failure)
    {
        // 200 answers with a code and its expiry, and every other status answers with an error
        // body.
        using var server = new Answering((HttpStatusCode)status, status == 200
            ? "{\"code\":\"ABCDE-FGHJK\",\"expiresAt\":\"2026-01-05T12:10:00Z\"}"
            : "{\"error\":\"no\"}");

        var answer = await new EnrollmentCodes(server).RequestAsync(new Uri(Server), "token", CancellationToken.None);

        // 404 gives ServerTooOld, 401 SignedOut, 429 TooManyRequests, 503 Unreachable and 500
        // Refused; only 200 carries the code.
        Assert.Equal(Enum.Parse<EnrollmentCodeFailure>(failure), answer.Failure);
        Assert.Equal(status == 200, answer.Code == "ABCDE-FGHJK");
        // The bearer header is sent whatever status comes back.
        Assert.Equal("Bearer token", server.Authorization);
    }

    [Fact]
    public async Task APcOfTheAccountIsPairedOnceToldOnceAndUnpairedAtTheSignOut()
    {
        var pipe = new StandInPairPipe(Id);
        // The proof is 171 zero bytes in Base64, and the pair line expected further on is built
        // from it.
        using var proofs = new Answering(HttpStatusCode.OK, "{\"proof\":\"" + Convert.ToBase64String(new byte[171]) + "\"}");
        var told = new List<string>();
        // A fixed account name and SID, with told pairs kept in memory, so nothing carries over
        // between runs.
        var parts = new WindowsPairingParts { Pipe = pipe, Account = () => new WindowsAccountOfThisProcess("S-1-5-21-1-2-3-1001", "tester"), Told = new MemoryToldPairs() };
        using var pairing = new WindowsPairing(parts, new Uri(Server), new Tokens(), "alice", parts.Told, proofs, NullLogger.Instance, told.Add);
        DeviceInfo[] devices = [new DeviceInfo(Id, "TEST-PC", true, "key", Now)];

        // This id is not this PC's, so nothing is sent down the pipe.
        pairing.Consider("ffeeddccbbaa99887766554433221100", devices);
        // Awaiting Running lets the background pairing finish before the pipe is checked.
        await pairing.Running;
        Assert.Empty(pipe.Lines);

        pairing.Consider(Id, devices);
        await pairing.Running;
        // A second Consider for the same PC sends no second pair line and tells no one again.
        pairing.Consider(Id, devices);
        await pairing.Running;
        Assert.Equal([PairPipeMessages.PairLine(Convert.ToBase64String(new byte[171]))], pipe.Lines.Select(sent => sent.Line));
        Assert.Equal(["tester"], told);
        // The proof is fetched from the device's windows-pairs route, and the request body carries
        // no SID.
        Assert.Contains("/api/v1/devices/" + Id + "/windows-pairs", proofs.Path);
        Assert.DoesNotContain("S-1-5-21", proofs.Body);

        await pairing.SignOutAsync();
        // Signing out ends with an unpair line on the pipe.
        Assert.Equal(PairPipeMessages.UnpairLine, pipe.Lines[^1].Line);
    }

    [Theory]
    [InlineData(ServiceRunState.Stopped, HostSetupPhase.Ready, false, false, true)]
    [InlineData(ServiceRunState.Running, HostSetupPhase.Ready, false, false, false)]
    [InlineData(ServiceRunState.Stopped, HostSetupPhase.RestartRequired, false, false, false)]
    [InlineData(ServiceRunState.Stopped, HostSetupPhase.InProgress, false, false, false)]
    [InlineData(ServiceRunState.Stopped, HostSetupPhase.Ready, true, false, false)]
    [InlineData(ServiceRunState.Stopped, HostSetupPhase.Ready, false, true, false)]
    public void TheSwitchStartsOnlyAStoppedServiceOfAFinishedSetup(ServiceRunState state, HostSetupPhase phase, bool locked, bool refused, bool started)
    {
        // Only a Stopped service with a Ready setup and a free lock is started; RestartRequired,
        // InProgress or a held lock each block it. A refused start still counts as one attempt and
        // reports Failed rather than Done.
        var pc = new StandInPc
        {
            Service = new ServiceDetails(state, SetupLayout.InstalledExecutable),
            Summary = new HostSummary(phase),
            SwitchRefusal = refused ? new InvalidOperationException("Access is denied.") : null,
        };

        var outcome = RemoteAccessSwitch.TurnOn(new ThisPcServices { Service = pc, Summary = pc, Switch = pc, SetupLockHeld = _ => locked });

        Assert.Equal((started, refused), (outcome.Done, outcome.Failed));
        // Starts counts calls that reached the switch, so a refusal also counts as one.
        Assert.Equal(started || refused ? 1 : 0, pc.Starts);
    }

    /// <summary>A server that answers every request the same, and keeps the last one.</summary>
    private sealed class Answering(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? Authorization { get; private set; }
        public string Path { get; private set; } = "";
        public string Body { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Authorization = request.Headers.Authorization?.ToString();
            Path = request.RequestUri!.AbsolutePath;
            // The body becomes an empty string when the request has no content; each call
            // overwrites the header, path and body kept from the one before.
            Body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private sealed class Tokens : IAccessTokenProvider
    {
        /// <summary>
        /// Both methods give back the same token, so a renewal never changes what is sent.
        /// </summary>
        public ValueTask<string> GetAccessTokenAsync(TimeSpan minimumValidity = default, CancellationToken cancellationToken = default) => new("token");
        public ValueTask<string> RenewAccessTokenAsync(string rejectedToken, CancellationToken cancellationToken = default) => new("token");
    }
}
