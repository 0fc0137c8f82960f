/*
 * The checks of this PC the runner names beside the stories of the other files: the request for a
 * code of the setup, a server that cannot issue one, the fix Galnevia makes by itself with a device
 * the setup replaced and a restart, an update by the service, turning remote access off, a window
 * that is a client only, this PC's own row, and the journal. Each starts its own harness.
 */
using System.Net;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

internal static partial class ThisPcChecks
{
    /// <summary>
    /// The code of the setup is asked of the server on the account's own bearer, and each way the
    /// server can say no is told apart; the answer never names the code in its text.
    /// </summary>
    public static void EnrollmentCodeRequest()
    {
        StandInServer server = new();
        EnrollmentCodes codes = new(server);
        Uri address = new(Harness.ServerAddress);

        EnrollmentCodeAnswer answer = Await(codes.RequestAsync(address, "token-of-the-account", CancellationToken.None));
        Expect.True(answer.Issued && answer.Code == StandInServer.EnrollmentCode && answer.Failure == EnrollmentCodeFailure.None,
            "the server issues a code");
        Expect.True(!answer.ToString().Contains(StandInServer.EnrollmentCode, StringComparison.Ordinal), "and its text does not name it");
        Expect.Same(new[] { "POST " + RestRoutes.EnrollmentCodes }, server.Requests, "one request, on the route of the codes");

        foreach ((HttpStatusCode status, EnrollmentCodeFailure failure) in new[]
                 {
                     (HttpStatusCode.NotFound, EnrollmentCodeFailure.ServerTooOld),
                     (HttpStatusCode.MethodNotAllowed, EnrollmentCodeFailure.ServerTooOld),
                     (HttpStatusCode.Unauthorized, EnrollmentCodeFailure.SignedOut),
                     (HttpStatusCode.TooManyRequests, EnrollmentCodeFailure.TooManyRequests),
                     (HttpStatusCode.ServiceUnavailable, EnrollmentCodeFailure.Unreachable),
                     (HttpStatusCode.InternalServerError, EnrollmentCodeFailure.Refused),
                 })
        {
            server.CodeStatus = status;
            answer = Await(codes.RequestAsync(address, "token-of-the-account", CancellationToken.None));
            Expect.True(!answer.Issued && answer.Failure == failure, $"{(int)status} is told as {failure} (got {answer.Failure})");
        }

        // A bearer the server does not take is a sign-in that ended.
        server.CodeStatus = HttpStatusCode.OK;
        server.Accepts = _ => false;
        answer = Await(codes.RequestAsync(address, "token-of-the-account", CancellationToken.None));
        Expect.Equal(EnrollmentCodeFailure.SignedOut, answer.Failure, "a refused bearer is a sign-out");
    }

    /// <summary>
    /// A server too old to issue codes: the setup gets none, the window says why the PC is not
    /// linked, and the strip says the server is too old instead of offering the preparation again.
    /// </summary>
    public static void ServerThatCannotIssueCodes()
    {
        using Harness h = Harness.Start();
        h.Server.CodeStatus = HttpStatusCode.NotFound;
        string? given = "none asked";
        h.Launcher.Play = async (_, observer, cancellationToken) =>
        {
            if (!await observer.ConfirmStartAsync(cancellationToken).ConfigureAwait(true))
            {
                return new SetupResult(SetupExit.Cancelled);
            }

            given = await observer.IssueEnrollmentCodeAsync(cancellationToken).ConfigureAwait(true);
            return new SetupResult(given is null ? SetupExit.EnrollmentPending : SetupExit.Completed);
        };

        h.SignIn();
        Pump.Until(() => h.Launcher.Requests.Count == 1 && h.Shell.SetupRun.IsCompleted, "the preparation to ask for a code", 15000);
        Expect.Equal(1, h.Server.CodeRequests, "the server was asked once");
        Expect.True(given is null, "and the setup got no code");

        SetupForm form = h.Shell.SetupWindow ?? throw new SelfCheckException("the window stays and says why the PC is not linked");
        Expect.Contains(form.OutcomeText, "too old to link PCs", "the window says the server is too old");
        UntilStrip(h.Shell.DeviceList!.Strip, strip => strip.ShownText.Contains("too old to prepare PCs", StringComparison.Ordinal),
            "the strip to say the server is too old");
        Expect.True(!h.Shell.DeviceList!.Strip.ButtonShown, "and to offer nothing it cannot do");
    }

    /// <summary>
    /// A PC whose driver went is mended by itself, without a button; a device the setup replaced
    /// leaves the account while this PC's stays; a setup that needs a restart is offered one.
    /// </summary>
    public static void FixingAReplacedDeviceAndRestarting()
    {
        using Harness h = Harness.Start(runningPath: Harness.InstalledPath);
        h.MakePrepared();
        h.Server.Add("old-id", "TEST-PC (before)", online: false);
        h.Launcher.Play = h.Preparation(replacedDevice: "old-id");
        h.SignIn();
        ThisPcStrip strip = h.Shell.DeviceList!.Strip;
        UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Good, "the strip to say the PC is ready");

        // The driver goes: nothing to press, Galnevia mends it by itself.
        h.Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.NotInstalled, null, 0, null);
        Await(h.Shell.PcController!.RefreshAsync());
        UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Problem || shown.StepText.Contains("fixes this by itself", StringComparison.Ordinal),
            "the strip to see the driver gone");
        Expect.True(!strip.ButtonShown, "a PC Galnevia mends by itself has no button");
        Pump.Until(() => h.Launcher.Requests.Count == 1, "the setup to mend the PC by itself");
        Expect.True(!h.Launcher.Requests[0].Remove, "it prepares again");
        Pump.Until(() => h.Shell.SetupRun.IsCompleted && h.Server.Removed.Contains("old-id"),
            "the device the setup replaced to leave the account", 15000);
        Expect.True(!h.Server.Removed.Contains(Harness.ThisDevice), "and the device of this PC stays");
        UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Good, "the strip to say the PC is ready again");

        // A setup that needs Windows to restart: the strip offers it, and the button restarts.
        h.Pc.Summary = Harness.ReadySummary() with { Phase = HostSetupPhase.RestartRequired };
        Await(h.Shell.PcController!.RefreshAsync());
        UntilStrip(strip, shown => shown.ButtonShown && shown.ButtonText == "Restart now", "the strip to offer the restart");
        Expect.Equal(ThisPcKind.Warning, strip.ShownKind, "something to do, not something broken");
        strip.PressButton();
        Pump.Until(() => h.Restart.Restarts == 1, "the button to restart the PC");
    }

    /// <summary>
    /// The service putting a newer build in place stops itself for a moment: the strip says the PC
    /// is being updated, offers nothing and mends nothing, and is ready again once it is done.
    /// </summary>
    public static void AnUpdateByTheServiceIsNoProblem()
    {
        using Harness h = Harness.Start(runningPath: Harness.InstalledPath);
        h.MakePrepared();
        h.SignIn();
        ThisPcStrip strip = h.Shell.DeviceList!.Strip;
        UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Good, "the strip to say the PC is ready");

        h.Pc.SetupLocked = true;
        h.Pc.Service = new ServiceDetails(ServiceRunState.Stopped, Harness.InstalledPath, null);
        h.Pc.Summary = Harness.ReadySummary() with { Phase = HostSetupPhase.InProgress, InterruptedStep = nameof(SetupStep.Display) };
        Await(h.Shell.PcController!.RefreshAsync());
        UntilStrip(strip, shown => shown.ShownText.Contains("being updated", StringComparison.Ordinal), "the strip to say the PC is being updated");
        Expect.True(!strip.ButtonShown && strip.ShownKind == ThisPcKind.Neutral, "nothing to do and nothing wrong");
        Expect.Contains(strip.StepText, "Install the virtual display driver", "with the step the service is at");
        Pause(600);
        Expect.Equal(0, h.Launcher.Requests.Count, "no setup is started against the service's own");
        Expect.Equal(0, h.Pc.Starts, "and the service is not started under it");

        h.Pc.SetupLocked = false;
        h.MakePrepared();
        Await(h.Shell.PcController!.RefreshAsync());
        UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Good, "the strip to say the PC is ready once the update is done");
    }

    /// <summary>
    /// Remove on the strip: the account leaves the device, the setup takes Galnevia away, the
    /// device leaves the account, the shortcut goes, and the PC is not prepared again by itself.
    /// </summary>
    public static void TurningRemoteAccessOff()
    {
        using Harness h = Harness.Start(runningPath: Harness.InstalledPath);
        h.MakePrepared();
        h.Launcher.Play = (request, _, _) =>
        {
            h.Pc.Service = new ServiceDetails(ServiceRunState.NotInstalled);
            h.Pc.Summary = null!;
            h.Pc.Live = null!;
            h.Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.NotInstalled);
            return Task.FromResult<SetupResult?>(new SetupResult(SetupExit.Completed));
        };
        h.SignIn();
        ThisPcStrip strip = h.Shell.DeviceList!.Strip;
        UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Good && shown.ButtonText == "Remove", "the strip to offer the removal");

        strip.PressButton();
        Pump.Until(() => h.Launcher.Requests.Count == 1 && h.Shell.SetupRun.IsCompleted, "the removal to end", 15000);
        Expect.True(h.Launcher.Requests[0].Remove, "the setup is told to remove");
        Expect.True(h.Server.Requests.Contains("POST " + RestRoutes.LeaveDevice(Harness.ThisDevice)), "the account left the device first");
        Expect.True(h.Server.Removed.Contains(Harness.ThisDevice), "and the device left the account");
        Expect.Equal(1, h.StartMenu.Removed, "the shortcut goes");
        Expect.True(h.Shell.AutomaticPreparationSkipped, "the PC is not prepared again by itself");
        UntilStrip(strip, shown => shown.ShownText.Contains("not prepared", StringComparison.Ordinal) && shown.ButtonText == "Prepare this PC",
            "the strip to offer the preparation again");
    }

    /// <summary>A window that is a client only shows no strip, asks nothing of the PC and prepares nothing.</summary>
    public static void ClientOnlyShowsNoStrip()
    {
        using Harness h = Harness.Start(clientOnly: true);
        h.SignIn();
        Pause(300);
        Expect.True(!h.Shell.DeviceList!.Strip.IsShown, "there is no strip about this PC");
        Expect.True(h.Shell.PcController is null, "nothing looks after this PC");
        Expect.Equal(0, h.Pc.Reads, "the service is not asked about");
        Expect.Equal(0, h.Launcher.Requests.Count, "and no preparation starts");
    }

    /// <summary>This PC's own row says so after its name and is not connected to, whichever way it is asked.</summary>
    public static void OwnRowCannotBeConnected()
    {
        using Harness h = Harness.Start(runningPath: Harness.InstalledPath);
        h.MakePrepared();
        h.Server.Add("office-id", "Office PC", online: true);
        h.SignIn();
        DeviceListForm list = h.Shell.DeviceList!;
        Pump.Until(() => list.Devices.Any(row => row.ThisPc && row.Id == Harness.ThisDevice), "this PC's row to be marked");
        Expect.True(list.ShownNames.Contains("TEST-PC" + SetupTexts.ThisPcSuffix), "the list says it is this PC");

        list.Choose(Harness.ThisDevice);
        Expect.True(!list.ConnectEnabled, "its row offers no connection");
        Await(h.Shell.ConnectAsync(RowWithId(list, Harness.ThisDevice)!));
        Expect.Equal(SetupTexts.ThisPcCannotBeConnected, list.MessageText, "and a connection asked for all the same is refused, with why");
        list.Choose("office-id");
        Expect.True(list.ConnectEnabled, "another PC of the account can be connected to");
    }

    /// <summary>
    /// The journal of the account through the shell: the sessions as the server keeps them, the one
    /// into this PC told as coming in, and a server that cannot give it said above the journal.
    /// </summary>
    public static void JournalThroughTheShell()
    {
        using Harness h = Harness.Start(runningPath: Harness.InstalledPath);
        h.MakePrepared();
        h.Server.Add("office-id", "Office PC", online: true);
        DateTimeOffset started = DateTimeOffset.UtcNow.AddHours(-1);
        h.Server.Journal.Add(Session("into-this-pc", Harness.ThisDevice, Harness.DeviceName, started));
        h.Server.Journal.Add(Session("into-the-office", "office-id", "Office PC", started.AddMinutes(-30)));
        h.SignIn();
        Pump.Until(() => h.Shell.PcController?.ThisPcDeviceId == Harness.ThisDevice, "this PC to know its device");

        Await(h.Shell.RefreshJournalAsync());
        JournalView journal = h.Shell.DeviceList!.Journal;
        Expect.Same(new[] { "into-this-pc", "into-the-office" }, journal.Items.Select(item => item.Id), "the journal shows the sessions of the account");
        Expect.Equal(JournalDirection.Incoming, journal.Items.Single(item => item.Id == "into-this-pc").Direction,
            "the session into this PC comes in");
        Expect.Equal(JournalDirection.Unknown, journal.Items.Single(item => item.Id == "into-the-office").Direction,
            "one between other computers is neither");

        h.Server.Accepts = _ => false;
        Await(h.Shell.RefreshJournalAsync());
        Expect.True(journal.StatusText.Length > 0 || h.Shell.DeviceList is null, "a journal the server does not give is said");
    }

    /// <summary>A session of the journal, ended after ten minutes.</summary>
    private static SessionJournalEntry Session(string id, string deviceId, string deviceName, DateTimeOffset started) => new(
        id, "ended", started, started.AddMinutes(10), 600, "LAPTOP", "install-of-another-pc", "alice", deviceId, deviceName,
        "482913657", "client", "ClientRequested", null,
        new JournalParameters("Low", string.Empty, 60, "direct", [], "software", "software", 12, 0, 8000, [], null, null, 0));
}
