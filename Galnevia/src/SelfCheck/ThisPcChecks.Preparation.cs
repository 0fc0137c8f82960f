/*
 * These self-checks drive a signed-in client window through preparing its own PC and giving it
 * back up, and they script how the setup answers through the launcher's Play delegate. Each check
 * starts its own Harness and sets what the PC reports and how the setup behaves before SignIn,
 * because sign-in is when the window decides whether to begin a preparation by itself. Progress
 * flows from the setup's observer into the SetupForm steps, and the outcome reaches the
 * ThisPcController, the device list, its strip and the remembered skip flag. Pump.Until and
 * UntilStrip wait for a state and carry a reason for the failure message. Scripted preparations
 * end only after h.Gate is released, which lets the checks inspect the window in the middle of a
 * run.
 */
using Galnevia.Client.Payload;
using Galnevia.Client.Settings;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Client.SelfCheck;

/**
 *  <summary>
 *      What the client does for its own PC: preparing it (the service, the driver, the link to an account) and
 *      taking it back. A stand-in launcher replaces the setup; the same window asks the PC what is in place,
 *      shows the progress, and keeps the list and the strip in step.
 *  </summary>
 */
internal static partial class ThisPcChecks
{
    /**
     *  <summary>
     *      The one state a setup starts from: a PC that runs none of the two, the setup missing.
     *  </summary>
     */
    internal static ThisPcFacts NotPreparedFacts() => WellFacts() with
    {
        Service = new ServiceDetails(ServiceRunState.NotInstalled, ExecutablePath: null, ProcessId: null),
        Summary = null,
        Live = null,
        Display = new DisplayDeviceStatus(DisplayDeviceState.NotInstalled, Instance: null, ProblemCode: 0, Driver: null),
        RunningIsInstalled = false,
        ServiceStartedAt = null
    };

    /**
     *  <summary>
     *      The first story of the whole machinery: the setup is missing, the window prepares the PC by itself
     *      after the sign-in, the service joins the account, and the list says this PC is online.
     *  </summary>
     */
    public static void PreparationByItself()
    {
        using Harness h = Harness.Start(directory: null, clientOnly: false,
            withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
            withSwitch: false, startInTray: false,
            before: null, connectOnStart: null, vault: null, pairing: null);

        // The scripted preparation reports its steps and links the PC, and it finishes only after
        // h.Gate is released further down; until then the window is held mid-run.
        h.Launcher.Play = h.Preparation(waitAtEnrollment: true, replacedDevice: null);
        // The first listings show this PC offline. The later check for at least four listings
        // means the window had to keep refreshing past these three before it saw the PC online.
        h.ListingsBeforeOnline = 3;
        // Another device on the account, so the list holds a row that is not this PC and the
        // this-PC marking has to pick the right one.
        h.Server.Add("office-id", "Office PC", online: true);
        // Everything the automatic start reads (launcher, server, listings) has to be set before
        // this call, because signing in is what triggers it.
        h.SignIn();

        // Exactly one request is expected; a second would mean the automatic start fired twice.
        Pump.Until(() => h.Launcher.Requests.Count is 1,
            because: "the preparation to start by itself after signing in");
        SetupLaunchRequest request = h.Launcher.Requests[0];
        Expect.Equal(expected: "http://galnevia.test:47100", request.ServerUrl,
            because: "the setup is told the server the window is signed in to");
        Expect.Equal(expected: "TEST-PC", request.DeviceName, because: "and the name this PC gets");
        Expect.True(request.Remove is false, because: "it prepares and does not remove");

        // A null SetupWindow becomes a failed check with a reason here, rather than a
        // NullReferenceException at a later assertion.
        SetupForm form = h.Shell.SetupWindow ??
            throw new SelfCheckException("the window that shows the preparation is open");
        // Once the link step runs, every earlier step has reported and the run waits on the gate,
        // so the assertions below see a window that is not changing.
        Pump.Until(() => form.ShownStep(SetupStep.Enroll) is StepShown.Running,
            because: "the progress to arrive in the window");
        Expect.Contains(form.LeadText, "TEST-PC", because: "the window names this PC");

        // The wording about the microphone cable depends on whether the payload carries that
        // driver, so the check accepts either set of sentences.
        string[] cableSentences = PayloadStore.CarriesCable
            ? [ "the camera and the microphone", "VB-CABLE of VB-Audio", "www.vb-cable.com" ]
            : [ "the camera of the PC you connect from", "carries no cable for a microphone" ];
        List<string> changes = [ "Program Files", "virtual display driver", "certificate", "service that starts with Windows" ];
        changes.AddRange(cableSentences);
        changes.Add("linked to your account");
        // Each sentence is checked on its own, so a failure names the exact text that is missing.
        foreach (string change in changes.ToArray())
        {
            Expect.Contains(form.ChangesText, change, because: $"the window says what changes on the PC: {change}");
        }
        Expect.Equal(expected: StepShown.Done, form.ShownStep(SetupStep.Preflight), because: "the checks are done");
        Expect.Equal(expected: StepShown.Done, form.ShownStep(SetupStep.Folder),
            because: "the copy of Galnevia is done");
        Expect.Equal(expected: StepShown.Done, form.ShownStep(SetupStep.ServiceData),
            because: "the data folder is done");
        Expect.Equal(expected: StepShown.Done, form.ShownStep(SetupStep.Display), because: "the driver is done");
        Expect.Contains(form.StepDetailText(SetupStep.Display), "SudoVDA",
            because: "what the setup said about a step is shown with it");
        // The scripted setup reports the cable driver as already in place; the window must show
        // Skipped for it rather than Done.
        Expect.Equal(expected: StepShown.Skipped, form.ShownStep(SetupStep.DesktopSession),
            because: "a step that was in place already is skipped");
        Expect.Equal(expected: StepShown.Waiting, form.ShownStep(SetupStep.Service),
            because: "the service is still to come");
        Expect.Equal(expected: StepShown.Waiting, form.ShownStep(SetupStep.Online),
            because: "and so is the wait for the PC to be online");
        // Once the setup is committed, the button is disabled, so the person can no longer stop it
        // with not now.
        Expect.True(form.IsCommitted && !form.ButtonEnabled,
            because: "the setup is changing the PC: not now is no longer offered");

        DeviceListForm? list = h.Shell.DeviceList ??
            throw new SelfCheckException("the device list is the window");
        ThisPcController? controller = h.Shell.PcController;
        // While a preparation runs, the controller, the strip, sign-out and the refresh timer must
        // all agree on it.
        Expect.True(controller is not null && controller.IsPreparing, because: "the window knows a preparation runs");
        Expect.Contains(list.Strip.ShownText, "preparing", because: "the strip says so");
        Expect.True(list.SignOutEnabled is false, because: "nobody can sign out meanwhile");
        Expect.True(list.AutoRefreshing is false, because: "and the list is not refreshed on a timer");

        // Sign-out is called directly on the shell mid-run. The same list instance and a
        // controller that is still present show that the call was ignored rather than tearing the
        // window down.
        h.Shell.SignOut();
        Expect.True(ReferenceEquals(h.Shell.DeviceList, list) && h.Shell.PcController is not null,
            because: "signing out does nothing meanwhile");

        // Releasing the gate lets the scripted setup finish the link and return Completed.
        h.Gate.SetResult();
        // The longer timeout covers the listings the window needs before the PC shows online.
        Pump.Until(() => h.Shell.SetupRun.IsCompleted, because: "the preparation to end", 15000);
        Expect.Equal(expected: SetupExit.Completed, actual: h.Launcher.Results.Single().Exit,
            because: "the result is Completed");
        // The code the server issued reached the setup. The single code request, together with
        // BearerWasWrong being false, shows the window asked with its own sign-in and passed on
        // only the code.
        Expect.Equal(expected: "ABCDE-FGHJK", actual: h.CodeGivenToSetup,
            because: "the setup was given the code the server issued");
        Expect.Equal(expected: 1, actual: h.Server.CodeRequests, because: "the window asked the server for one code");
        Expect.True(h.Server.BearerWasWrong is false, because: "with its own sign-in, which never went to the setup");
        Expect.True(h.Server.Listings >= 4, because: "the window refreshed the list until the PC was online");
        // This id marks the row that must carry both the this-PC flag and the online state once
        // the listings turn online.
        Expect.True(list.Devices.Any(d => d.ThisPc && d.Online && d.Id == "00112233445566778899aabbccddeeff"),
            because: "this PC is in the list, marked, and online");
        Expect.True(list.ShownNames.Contains("TEST-PC (this PC)"),
            because: "and the list says so after its name");
        Expect.Equal(expected: ThisPcKind.Good, actual: list.Strip.ShownKind,
            because: "the strip is good");
        Expect.Contains(list.Strip.ShownText, "ready for remote access", because: "and says the PC is ready");
        Expect.Equal(expected: "Remove", actual: list.Strip.ButtonText,
            because: "and offers to remove Galnevia");
        // Exactly one shortcut is created, and it targets the installed copy rather than the
        // downloaded executable the window was started from.
        Expect.Same(expected: [Harness.InstalledPath], h.StartMenu.Created,
            because: "the window made the shortcut, to the installed copy");
        Expect.True(h.Shell.SetupWindow is null, because: "the window that showed the preparation closed itself");
        Expect.True(h.Shell.AutomaticPreparationSkipped is false,
            because: "nothing is held against a preparation that worked");
        Expect.True(list.SignOutEnabled && list.AutoRefreshing, because: "signing out and the refresh are back");
        // The window may ask many times, so Distinct reduces the calls to names; the result must
        // be exactly one service name.
        Expect.Same(expected: ["GalneviaHost"], actual: h.Pc.ServiceNamesAsked.Distinct(),
            because: "the window asked about the Galnevia service and no other");
    }

    /**
     *  <summary>
     *      Not now: the preparation does not start, the strip keeps its button, and the answer is remembered in
     *      the settings of this PC — the next sign-in leaves the PC as it is and meets the question again only
     *      at the button of the strip.
     *  </summary>
     */
    public static void NotNowIsRemembered()
    {
        // A fresh folder for each run keeps client.json from any other run out of the check, and
        // the finally block removes it.
        string dataDirectory = Path.Combine(Path.GetTempPath(), $"galnevia-selfcheck-{Guid.NewGuid():N}");
        try
        {
            using (Harness first = Harness.Start(dataDirectory, clientOnly: false,
                withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
                withSwitch: false, startInTray: false,
                before: null, connectOnStart: null, vault: null, pairing: null))
            {
                // As the wait for SawCancellation shows, this run ends only when the window
                // cancels it, so not now has a running setup to stop.
                first.Launcher.Play = WaitsUntilCancelled;
                first.SignIn();
                Pump.Until(() => first.Launcher.Requests.Count is 1 && first.Shell.SetupWindow is not null,
                    because: "the preparation to start by itself");
                // Before the setup commits, the form's button is not now; pressing it must cancel
                // the run and record the choice.
                first.Shell.SetupWindow!.PressButton();
                Pump.Until(() => first.Shell.SetupRun.IsCompleted && first.Launcher.SawCancellation,
                    because: "the setup to be told to stop");
                Expect.True(first.Shell.AutomaticPreparationSkipped, because: "not now is remembered");
                Expect.True(first.Shell.SetupWindow is null, because: "and the window is gone");
                Expect.Equal(expected: "Prepare this PC", actual: ShownButton(first),
                    because: "the strip keeps its button");
            }

            // The first harness has been disposed by this point, so the file is read as it was
            // left on disk.
            string settingsFile = File.ReadAllText(Path.Combine(dataDirectory, "client.json"));
            Expect.Contains(settingsFile, "\"skipAutomaticPreparation\": true", because: "client.json says so");
            // The lowercase fragment, compared case-insensitively, catches any capitalisation of
            // password.
            Expect.True(settingsFile.Contains("token", StringComparison.OrdinalIgnoreCase) is false &&
                        settingsFile.Contains("assword", StringComparison.OrdinalIgnoreCase) is false,
                because: "and holds no token and no password");

            // A separate store saves settings that were loaded before the skip choice existed, as
            // a window opened earlier would hold them.
            ClientSettingsStore store = new ClientSettingsStore(dataDirectory);
            ClientSettings stale = new() { ServerUrl = "http://other.test:47100", UserName = "bob" };
            Expect.True(store.TrySave(stale), because: "the older copy is saved");
            // Saving merges the flag that is already on disk into the saved object and into the
            // file, so an older window cannot erase the choice.
            Expect.True(stale.SkipAutomaticPreparation && store.Load().SkipAutomaticPreparation,
                because: "and the choice another window made is kept");
            // The older window's own fields still win, so the merge only keeps the skip flag and
            // does not discard the rest of the save.
            Expect.Equal(expected: "bob", actual: store.Load().UserName, because: "with what the older window had to save");

            // The second harness reuses the same folder, so it starts from the client.json the
            // first one and the store left behind.
            using (Harness second = Harness.Start(dataDirectory, clientOnly: false,
                withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
                withSwitch: false, startInTray: false,
                before: null, connectOnStart: null, vault: null, pairing: null))
            {
                second.Launcher.Play = WaitsUntilCancelled;
                second.SignIn();
                UntilStrip(second.Shell.DeviceList!.Strip,
                    strip => strip.ButtonShown && strip.ButtonText == "Prepare this PC",
                    because: "the strip to offer the preparation");
                // This gives the window a short span in which an automatic start would have shown
                // up; zero requests afterwards is the evidence that none happened.
                Pump.For(150);
                Expect.Equal(expected: 0, actual: second.Launcher.Requests.Count,
                    because: "a new window does not start the preparation by itself: the question of Windows stays away");
                Expect.True(second.Shell.SetupWindow is null, because: "and shows no progress window");

                // The remembered choice only blocks the automatic start. The strip button still
                // launches a preparation.
                second.Shell.DeviceList!.Strip.PressButton();
                Pump.Until(() => second.Launcher.Requests.Count is 1 && second.Shell.SetupWindow is not null,
                    because: "the button to start it");
            }
        }
        finally
        {
            // Runs even when a check throws, so a failed run leaves no folder behind.
            TryDelete(dataDirectory);
        }
    }

    /**
     *  <summary>
     *      Once the setup began, the request is the setup's to answer — the window cannot take it back, and it
     *      stays until the setup says how it ended.
     *  </summary>
     */
    public static void ASetupThatHasBegunIsNotTakenBack()
    {
        using Harness h = Harness.Start(directory: null, clientOnly: false,
            withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
            withSwitch: false, startInTray: false,
            before: null, connectOnStart: null, vault: null, pairing: null);
        // With asynchronous continuations, SetResult does not run the setup's continuation inline
        // inside the call that releases it.
        TaskCompletionSource asked = new(TaskCreationOptions.RunContinuationsAsynchronously);
        List<bool> answers = new List<bool>();
        // The scripted setup first waits for asked and only then asks for confirmation. Until that
        // point it has not begun, and the window is still uncommitted.
        h.Launcher.Play = async (request, observer, cancellationToken) =>
        {
            await asked.Task.ConfigureAwait(true);
            // The recorded answer shows whether the window let the setup begin; after a yes, the
            // usual scripted preparation runs with the same request.
            answers.Add(await observer.ConfirmStartAsync(cancellationToken).ConfigureAwait(true));
            return await h.Preparation(waitAtEnrollment: true, replacedDevice: null)
                .Invoke(request, observer, cancellationToken).ConfigureAwait(true);
        };

        h.SignIn();
        Pump.Until(() => h.Launcher.Requests.Count is 1 && h.Shell.SetupWindow is not null,
            because: "the preparation to start by itself");
        SetupForm form = h.Shell.SetupWindow!;
        ThisPcController controller = h.Shell.PcController ??
            throw new SelfCheckException("the window looks after this PC");
        Expect.True(form.IsCommitted is false && form.ButtonEnabled, because: "before the setup begins the person can say not now");
        Expect.Equal(expected: "Not now", actual: form.ButtonText, because: "with the button");

        // Releasing asked makes the setup ask for confirmation, and the window's yes commits it.
        asked.SetResult();
        Pump.Until(() => form.ShownStep(SetupStep.Enroll) is StepShown.Running,
            because: "the setup to begin and report its steps");
        Expect.True(answers.Count == 1 && answers[0], because: "the setup was told yes");
        Expect.True(form.IsCommitted && controller.IsCommitted, because: "the window knows that the PC is being changed");
        Expect.True(form.ButtonEnabled is false, because: "the button is off");

        // The button, closing the form and CancelRun are all tried after the commit; none of them
        // may stop the run, and CancelRun reports its refusal by returning false.
        form.PressButton();
        form.Close();
        Expect.True(controller.CancelRun() is false, because: "taking the request back is refused");
        // The pause gives any deferred close or cancellation time to happen before the check that
        // none did.
        Pause(100);
        Expect.True(ReferenceEquals(h.Shell.SetupWindow, form) && form.IsDisposed is false,
            because: "the window stays until the setup says how it ended");
        Expect.True(h.Launcher.SawCancellation is false && controller.IsPreparing,
            because: "and the setup was not told to stop");
        // A refused cancel must not be stored as a not now, otherwise later sign-ins would skip
        // the automatic start.
        Expect.True(h.Shell.AutomaticPreparationSkipped is false, because: "nothing was remembered as a not now");

        h.Gate.SetResult();
        Pump.Until(() => h.Shell.SetupRun.IsCompleted, because: "the preparation to end", 15000);
        Expect.Equal(expected: SetupExit.Completed, actual: h.Launcher.Results.Single().Exit,
            because: "the setup ran to its end");
        Expect.True(h.Shell.SetupWindow is null, because: "and the window closed itself after the good end");
        Expect.Same(expected: [Harness.InstalledPath], h.StartMenu.Created,
            because: "with everything the window does after a setup");
    }

    /**
     *  <summary>
     *      A PC another account already belongs to is linked all the same — the setup is told so, and the window
     *      still shows what a first preparation shows.
     *  </summary>
     */
    public static void APcOfOtherAccountsIsPreparedAsANewOne()
    {
        using Harness h = Harness.Start(directory: null, clientOnly: false,
            withServices: true, Harness.InstalledPath,
            withSwitch: false, startInTray: false,
            before: null, connectOnStart: null, vault: null, pairing: null);

        // The PC reports a running service at the installed path, a ready summary, live status and
        // an installed display driver. The window is also started from the installed path, so the
        // PC looks fully prepared.
        h.Pc.Service = new ServiceDetails(ServiceRunState.Running, Harness.InstalledPath, ProcessId: 4242);
        h.Pc.Summary = Harness.ReadySummary();
        h.Pc.Live = new HostLiveStatus("Running", StreamerProcessId: 5100, ReportedState: "Idle",
            LastHeartbeatUtc: DateTimeOffset.UtcNow, LastExit: null, Restarts: 0, WrittenUtc: DateTimeOffset.UtcNow);
        h.Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.Working, Instance: "ROOT\\DISPLAY\\0000",
            ProblemCode: 0, Driver: null);
        // Sign-in still starts a preparation on this PC; the request is expected to carry
        // EnrollAgain so the setup links it to this account.
        h.Launcher.Play = h.Preparation(waitAtEnrollment: true, replacedDevice: null);

        h.SignIn();
        Pump.Until(() => h.Launcher.Requests.Count is 1 && h.Shell.SetupWindow is not null,
            because: "the preparation to start by itself, as on a PC nothing was done on");
        SetupForm form = h.Shell.SetupWindow!;
        Expect.True(h.Launcher.Requests[0].EnrollAgain, because: "the setup is told to link the PC to this account " +
                    "although it is linked: it joins the device");
        Expect.True(h.Launcher.Requests[0].Remove is false, because: "and it prepares");
        Expect.Equal(expected: SetupTexts.SetupLead("TEST-PC", remove: false), actual: form.LeadText,
            because: "the window says what the first preparation says");

        Pump.Until(() => form.ShownStep(SetupStep.Enroll) is StepShown.Running,
            because: "the setup to reach the link");
        // Steps that were already in place show Done with an empty detail, whereas the first check
        // saw Skipped and the setup's text for a fresh PC.
        Expect.Equal(expected: StepShown.Done, actual: form.ShownStep(SetupStep.DesktopSession),
            because: "what was in place already is shown done, as on a new PC");
        Expect.Equal(expected: string.Empty, actual: form.StepDetailText(SetupStep.DesktopSession),
            because: "without what the setup said of it");
        Expect.Equal(expected: string.Empty, actual: form.StepDetailText(SetupStep.Display),
            because: "nor of any other step");

        h.Gate.SetResult();
        Pump.Until(() => h.Shell.SetupRun.IsCompleted, because: "the preparation to end", 15000);
        // The code the setup received comes from this account's server, not from the account the
        // PC was already linked to.
        Expect.Equal(expected: "ABCDE-FGHJK", actual: h.CodeGivenToSetup, because: "with a code of this account");
        Expect.True(h.Shell.SetupWindow is null, because: "the window closed itself after the good end");
        UntilStrip(h.Shell.DeviceList!.Strip, shown => shown.ShownKind is ThisPcKind.Good,
            because: "the strip to say the PC is ready");
    }

    /**
     *  <summary>
     *      Turning Galnevia off on a PC another account shares: this account leaves the device, and the PC's own
     *      setup is not taken apart, because the other accounts stand behind it.
     *  </summary>
     */
    public static void TurningOffAPcOtherAccountsOwnToo()
    {
        using Harness h = Harness.Start(directory: null, clientOnly: false,
            withServices: true, Harness.InstalledPath,
            withSwitch: false, startInTray: false,
            before: null, connectOnStart: null, vault: null, pairing: null);
        // MakePrepared gives the PC a finished setup, and adding its id to Shared tells the server
        // that other accounts own the device as well.
        h.MakePrepared();
        h.Server.Shared.Add("00112233445566778899aabbccddeeff");
        // A Play that throws turns any launch into a failure; leaving a shared device must never
        // start the removal setup.
        h.Launcher.Play = (_, _, _) =>
            throw new SelfCheckException("nothing on the PC is to be taken away");
        h.SignIn();
        ThisPcStrip strip = h.Shell.DeviceList!.Strip;
        UntilStrip(strip, shown => shown.ShownKind is ThisPcKind.Good, because: "the strip to say the PC is ready");

        // On a good strip the button offers removal; here pressing it has to lead to leaving the
        // device instead.
        strip.PressButton();
        // Both conditions are needed: the run has ended, and the server received the POST on the
        // leave route for this device.
        Pump.Until(() =>
            h.Shell.SetupRun.IsCompleted && h.Server.Requests.Contains($"POST {Galnevia.Protocol.Rest.RestRoutes.LeaveDevice("00112233445566778899aabbccddeeff")}"),
            because: "the account to leave the device", 15000);

        Expect.Equal(expected: 0, actual: h.Launcher.Requests.Count, because: "the setup is not started: the others keep the PC");
        Expect.True(h.Server.Removed.Contains("00112233445566778899aabbccddeeff") is false, because: "the device is not deleted on the server");
        // Exactly one shortcut removal, the same clean-up the window does after a real removal.
        Expect.Equal(expected: 1, actual: h.StartMenu.Removed, because: "the shortcut goes, as after a removal");
        // Leaving sets the skip flag, so the next sign-in does not re-link the PC by itself.
        Expect.True(h.Shell.AutomaticPreparationSkipped, because: "it is not prepared again by itself");
        Expect.True(h.Shell.SetupWindow is null, because: "the window closed itself");
        Expect.Equal(expected: ServiceRunState.Running, actual: h.Pc.Service.State, because: "the service of the PC runs on");
        // The strip is judged from this account's view: the PC still runs the service, yet it
        // reads not prepared.
        UntilStrip(strip, shown => shown.ShownText.Contains("not prepared", StringComparison.Ordinal),
            because: "to this account the PC is not prepared");
        Expect.Equal(expected: "Prepare this PC", actual: strip.ButtonText, because: "and preparing it is offered");
        Expect.True(h.Shell.DeviceList!.Devices.All(d => d.ThisPc is false), because: "no row is marked as this PC any more");
    }

    /**
     *  <summary>
     *      A not now that another window saved counts: this window reads it at sign-in and starts no preparation
     *      by itself.
     *  </summary>
     */
    public static void ANotNowOfAnotherWindowCounts()
    {
        string dataDirectory = Path.Combine(Path.GetTempPath(), $"galnevia-selfcheck-{Guid.NewGuid():N}");
        try
        {
            using Harness h = Harness.Start(dataDirectory, clientOnly: false,
                withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
                withSwitch: false, startInTray: false,
                before: null, connectOnStart: null, vault: null, pairing: null);
            h.Launcher.Play = WaitsUntilCancelled;
            // A second store on the same folder writes the choice before sign-in, the way another
            // window would.
            ClientSettingsStore otherWindow = new ClientSettingsStore(dataDirectory);
            Expect.True(otherWindow.TrySave(new ClientSettings { SkipAutomaticPreparation = true }),
                because: "the other window wrote its choice");

            h.SignIn();
            UntilStrip(h.Shell.DeviceList!.Strip,
                strip => strip.ButtonShown && strip.ButtonText == "Prepare this PC",
                because: "the strip to offer the preparation");
            Pump.For(150);
            Expect.Equal(expected: 0, actual: h.Launcher.Requests.Count,
                because: "the preparation is not started by itself against a choice made elsewhere");
            // The window picked the flag up from disk at sign-in, so its own state now matches the
            // file.
            Expect.True(h.Shell.AutomaticPreparationSkipped, because: "and this window knows the choice now");
        }
        finally
        {
            TryDelete(dataDirectory);
        }
    }

    /**
     *  <summary>
     *      Windows was asked and said no: the window says nothing was changed, starts no preparation by itself
     *      afterwards, and the question returns only through the button.
     *  </summary>
     */
    public static void DeclinedQuestionOfWindows()
    {
        using Harness h = Harness.Start(directory: null, clientOnly: false,
            withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
            withSwitch: false, startInTray: false,
            before: null, connectOnStart: null, vault: null, pairing: null);
        // The scripted setup reports only that Windows declined, with no message or details.
        h.Launcher.Play = (_, _, _) => Task.FromResult(new SetupResult(SetupExit.Declined, null, null, null));

        h.SignIn();
        Pump.Until(() => h.Launcher.Requests.Count is 1,
            because: "the preparation to start by itself");
        Pump.Until(() => h.Shell.SetupRun.IsCompleted, because: "it to end");

        // After a declined or failed run the window stays open to show the outcome, unlike after a
        // good end.
        SetupForm form = h.Shell.SetupWindow ?? throw new SelfCheckException("the window stays and says what happened");
        Expect.True(form.IsFinished, because: "the window is finished");
        Expect.Equal(expected: ThisPcKind.Problem, actual: form.OutcomeKind.GetValueOrDefault(), because: "and says it as a problem");
        Expect.Contains(form.OutcomeText, "Windows did not give Galnevia the permission", because: "it says Windows was not allowed to be asked");
        Expect.Contains(form.OutcomeText, "nothing was changed", because: "and that nothing was changed");
        Expect.Equal(expected: "Close", actual: form.ButtonText, because: "the person can close it");
        // A declined run is remembered like a not now, so the window never asks Windows again by
        // itself.
        Expect.True(h.Shell.AutomaticPreparationSkipped, because: "the no is remembered");
        Expect.Equal(expected: "Prepare this PC", actual: ShownButton(h), because: "the strip keeps its button");
        Expect.True(h.Shell.DeviceList!.SignOutEnabled, because: "the person can sign out again");
        // A short wait in which an automatic retry would show up; the count stays at one.
        Pump.For(150);
        Expect.Equal(expected: 1, actual: h.Launcher.Requests.Count,
            because: "the window does not try again by itself");

        // Close disposes the window at once, which is why the next line can check it without
        // pumping.
        form.PressButton();
        Expect.True(h.Shell.SetupWindow is null, because: "closing the window closes it");
        // The strip button is the only way to try again; it makes the second request.
        h.Shell.DeviceList!.Strip.PressButton();
        Pump.Until(() => h.Launcher.Requests.Count is 2,
            because: "the button to try again");
    }

    /**
     *  <summary>
     *      A step the setup could not get through: the window keeps what was done, says where it stopped and what
     *      the setup said happened. The strip tells the rest the same way; a preparation that stopped in the
     *      middle is tried again by itself later, not at once.
     *  </summary>
     */
    public static void FailedStepShowsItsText()
    {
        using Harness h = Harness.Start(directory: null, clientOnly: false,
            withServices: true, "C:\\Users\\test\\Downloads\\Galnevia.exe",
            withSwitch: false, startInTray: false,
            before: null, connectOnStart: null, vault: null, pairing: null);
        // This scripted setup reports through the observer synchronously and returns Failed
        // without using the gate.
        h.Launcher.Play = (_, observer, _) =>
        {
            foreach (SetupStep earlier in new[] { SetupStep.Preflight, SetupStep.Folder, SetupStep.ServiceData })
            {
                observer.OnProgress(new SetupProgress(earlier, SetupStepState.Done));
            }
            observer.OnProgress(new SetupProgress(SetupStep.Display, SetupStepState.Running));
            // The failed step carries the setup's own detail, which the window must show next to
            // that step.
            observer.OnProgress(new SetupProgress(SetupStep.Display, SetupStepState.Failed,
                Detail: "Windows refused the driver package (0x800B0109)."));
            // What the installed copy records when it stops in the middle of a step.
            h.Pc.Summary = new HostSummary(Phase: HostSetupPhase.InProgress, Version: null, InstallPath: Harness.InstalledPath,
                ExecutableSha256: null, DeviceId: null,
                DeviceName: null, ServerUrl: null, InterruptedStep: nameof(SetupStep.Display), BootTimeWhenRebootWasRequested: null);
            // The result message names the step and the reason; the window shows it as the
            // outcome.
            return Task.FromResult(new SetupResult(SetupExit.Failed,
                "Installing the virtual display driver failed: Windows refused the driver package (0x800B0109).",
                null, null));
        };

        h.SignIn();
        Pump.Until(() => h.Launcher.Requests.Count is 1,
            because: "the preparation to start by itself");
        // The run has ended, and the Summary set inside Play now records an install that stopped
        // at the display driver.
        Pump.Until(() => h.Shell.SetupRun.IsCompleted, because: "it to end");

        SetupForm form = h.Shell.SetupWindow ?? throw new SelfCheckException("the window stays and says what failed");
        Expect.Equal(expected: StepShown.Failed, actual: form.ShownStep(SetupStep.Display), because: "the step that failed is marked");
        Expect.Contains(form.StepDetailText(SetupStep.Display), "0x800B0109", because: "with what the setup said about it");
        Expect.Equal(expected: StepShown.Done, actual: form.ShownStep(SetupStep.Folder), because: "what was done stays done");
        Expect.Equal(expected: StepShown.Waiting, actual: form.ShownStep(SetupStep.Enroll), because: "what was not reached still waits");
        Expect.Equal(expected: ThisPcKind.Problem, actual: form.OutcomeKind.GetValueOrDefault(), because: "the outcome is a problem");
        Expect.Contains(form.OutcomeText, "Installing the virtual display driver failed", because: "and says the step and the reason");
        Expect.Equal(expected: "Close", actual: form.ButtonText, because: "the person can close the window");
        // A failure also sets the skip flag, so the window does not restart a preparation at once.
        Expect.True(h.Shell.AutomaticPreparationSkipped, because: "a preparation that failed is not started again by itself");

        ThisPcStrip strip = h.Shell.DeviceList!.Strip;
        // The strip reads the recorded Installing phase and in-progress step, says interrupted,
        // and names the step in lowercase.
        UntilStrip(strip, shown => shown.ShownText.Contains("interrupted", StringComparison.Ordinal),
            because: "the strip to say the preparation was interrupted");
        Expect.Contains(strip.ShownText, "installing the virtual display driver", because: "and where");
        // No button is offered, because resuming is left to Galnevia itself.
        Expect.True(strip.ButtonShown is false, because: "there is no button: Galnevia continues by itself");
        UntilStrip(strip, shown => shown.StepText.Contains("tries again in a few minutes", StringComparison.Ordinal),
            because: "the strip to say it is tried again later");
        // 600 ms passes with no new request, consistent with a retry that the strip puts minutes
        // away.
        Pump.For(600);
        Expect.Equal(expected: 1, actual: h.Launcher.Requests.Count,
            because: "not at once after a failure");
    }
}
