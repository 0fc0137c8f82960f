// ThisPcChecks.cs
//
// Checks on the client's "This PC" strip: that it shows the state the assessment gives for the facts,
// that every state has a sentence of its own and every kind a colour of its own, that a button asks for
// exactly the action its state names, and that no button on the device list window runs off its edge.

using System.Drawing;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

internal static partial class ThisPcChecks
{
    internal const string PairSid = "S-1-5-21-3141592653-5897932384-6264338327-1979";
    internal const string PairWindowsName = "Qwindowsuser7";

    /// Every button stays inside the window with the strip in each of its states: with an empty list,
    /// with a long line below the list, and with a device whose name is very long.
    public static void EveryButtonStaysInsideTheWindow()
    {
        // The sentence is repeated six times to make one status line several hundred characters
        // long. Only its length matters: the line must wrap or be cut to stay inside the window.
        var longLine = string.Concat(Enumerable.Repeat("Could not refresh the list: the server did not answer in time. ", 6));
        // Each scenario gets a window built from its own facts. The state, kind, button and words
        // it expects are checked separately in StripForEveryState.
        var scenarios = StripScenarios().ToArray();
        foreach (var (label, facts, state, kind, _, _) in scenarios)
        {
            // The window is new for each scenario and is disposed at the end of the iteration, so
            // no layout from an earlier state carries over. The long user name crowds the top of
            // the window as well.
            using var window = new DeviceListForm("a-rather-long-user-name@galnevia.example", null, null);
            // The strip gets this scenario's snapshot before the other checks run. Its height in
            // this state is therefore part of the space the list and buttons have to share.
            window.Strip.Apply(new(facts, ThisPcStates.Assess(facts)));
            Realize(window);

            // The three checks run in turn on the same window, each adding to what the one before
            // left: an empty list, then the long status line under it, then two rows.
            // FirstControlOutside must give null in every case, and any other value fails the
            // check.
            window.SetDevices([]);
            Expect.Equal<string?>(null, window.FirstControlOutside(), label + ", an empty list: outside the window");

            window.SetStatus(longLine);
            Expect.Equal<string?>(null, window.FirstControlOutside(), label + ", a long line below the list: outside the window");

            // The first row's 100-character name is the width test. The second row differs in its
            // flags and carries a time, so the list holds two different rows at once.
            window.SetDevices([
                new DeviceRow("a", new string('W', 100), true, null, true, null, null, false, null, null, "windows-x64"),
                new DeviceRow("b", "lab-vm", false, DateTimeOffset.UtcNow, false, null, null, false, null, null, "windows-x64"),
            ]);
            Expect.Equal<string?>(null, window.FirstControlOutside(), label + ", a device with a very long name: outside the window");
        }
    }

    /// <summary>
    /// One strip is taken through every scenario, then through the update, start, self-repair and
    /// client-only cases. After that, SetupTexts is checked directly: a sentence for each state, a
    /// caption for each action that needs a button, and different wording for each offline reason.
    /// </summary>
    public static void StripForEveryState()
    {
        var scenarios = StripScenarios().ToArray();

        // One strip, seen in each state. Every state has a sentence of its own, a strip button that asks
        // for the action of its assessment, and a colour that means the same thing from scenario to scenario.
        var strip = new ThisPcStrip();
        // The ActionRequested handler writes the raised action into requested. It is cleared
        // before every press, so a press that raises nothing leaves null instead of the previous
        // scenario's action.
        ThisPcAction? requested = null;
        strip.ActionRequested += (_, action) => requested = action;

        // The first accent colour seen for a kind is stored, and every later scenario of that kind
        // must match it.
        var accents = new Dictionary<ThisPcKind, Color>();
        foreach (var (label, facts, state, kind, button, words) in scenarios)
        {
            var snapshot = new ThisPcSnapshot(facts, ThisPcStates.Assess(facts));
            Expect.Equal(state, snapshot.State, $"{label}: the state");

            strip.Apply(snapshot);
            Expect.True(strip.IsShown, $"{label}: the strip says something");
            Expect.Equal(kind, strip.ShownKind, $"{label}: how serious it is");
            Expect.Contains(strip.ShownText, words, $"{label}: the sentence");
            // A hidden button is compared as empty text, so a scenario with an empty Button
            // expects no button at all.
            Expect.Equal(button, strip.ButtonShown ? strip.ButtonText : string.Empty, $"{label}: the button");

            if (accents.TryGetValue(kind, out var accent))
            {
                Expect.True(accent == strip.AccentColor, $"{label}: a kind always has the same colour");
            }
            else
            {
                accents[kind] = strip.AccentColor;
            }

            requested = null;
            strip.PressButton();
            // When a button is expected, pressing it must raise exactly the assessment's action.
            // When none is expected, the press must raise nothing. The cast makes both branches
            // ThisPcAction? so they compare against requested.
            Expect.Equal(button.Length > 0 ? snapshot.Assessment.Action : (ThisPcAction?)null, requested,
                $"{label}: the button asks for its action, and a missing one asks for nothing");
        }
        // Exactly four distinct colours means the scenarios cover Neutral, Good, Warning and
        // Problem, and that no two of these kinds share a colour.
        Expect.Equal(4, accents.Values.Distinct().Count(), "neutral, good, warning and problem look different from each other");

        // The service updating the program is nothing to do and nothing wrong, and the strip says the PC
        // is being updated and shows how far along it is: the step the summary names, counted out of
        // eight, and a bar at the middle of that step.
        var updating = WellFacts() with
        {
            SetupElsewhere = true,
            Service = new(ServiceRunState.Stopped, Harness.InstalledPath, null),
            Summary = WellFacts().Summary with { Phase = HostSetupPhase.InProgress, InterruptedStep = "Display" },
        };
        strip.Apply(new(updating, ThisPcStates.Assess(updating)));
        // The same stopped service is a Problem in the "service stopped" scenario. Here, with
        // SetupElsewhere set and the summary in progress, it counts as part of the update, so the
        // strip stays Neutral and shows no button.
        Expect.True(!strip.ButtonShown && strip.ShownKind == ThisPcKind.Neutral, "an update by the service is nothing to do and nothing wrong");
        Expect.Contains(strip.ShownText, "being updated", "the strip says the PC is being updated");
        Expect.Contains(strip.StepText, "Step 4 of 8: Install the virtual display driver", "with the step the summary names");
        // The bar stands at the midpoint of the named step. Step 4 has three whole steps before
        // it, so the value is (3 + 0.5) / 8 = 0.4375. It is compared within 0.001 because it is a
        // double.
        Expect.True(strip.BarShown && Math.Abs(strip.BarValue - (3 + 0.5) / 8) < 0.001, "and a bar in the middle of that step");

        // A service that has just come up is the last step.
        var starting = WellFacts() with
        {
            Devices = [new DeviceInfo("00112233445566778899aabbccddeeff", "TEST-PC", false, "key", Now.AddMinutes(-2), null, null, null, null, "windows-x64", null)],
            ServiceStartedAt = Now.AddSeconds(-15),
        };
        // The device reads as offline, but the service started 15 seconds ago. As in the
        // "starting" scenario, this is the final step, so the step text counts 8 of 8.
        strip.Apply(new(starting, ThisPcStates.Assess(starting)));
        Expect.Contains(strip.StepText, "Step 8 of 8", "a service coming up is the last step");

        // A stopped service is mended without a button: a note while it is mended, and another when that failed.
        var stopped = WellFacts() with { Service = new(ServiceRunState.Stopped, Harness.InstalledPath, null) };
        strip.Apply(new(stopped, ThisPcStates.Assess(stopped)));
        // On its own, the stopped service is a Problem. ShowFix(Soon) lays a note over it that
        // makes it Neutral and hides the button.
        strip.ShowFix(StripFix.Soon, null);
        Expect.True(!strip.ButtonShown && strip.ShownKind == ThisPcKind.Neutral, "something broken that is mended by itself has no button and is not red");
        Expect.Contains(strip.StepText, "fixes this by itself", "the strip says Galnevia mends it");

        // FixFailedNote carries the failure's message into the note. Once the fix has failed, the
        // kind goes back to Problem and the text says it will be tried again.
        strip.ShowFix(StripFix.Failed, SetupTexts.FixFailedNote("The driver could not be installed."));
        Expect.Equal(ThisPcKind.Problem, strip.ShownKind, "a mending that failed is a problem");
        Expect.Contains(strip.StepText, "tries again in a few minutes", "and says it is tried again");
        // The fix note is reset before the next Apply, so the client-only check does not also
        // carry the failed-fix note.
        strip.ShowFix(StripFix.None, null);

        // A PC marked client-only has no strip at all.
        var clientOnly = WellFacts() with { ClientOnly = true };
        strip.Apply(new(clientOnly, ThisPcStates.Assess(clientOnly)));
        // Earlier states in this method left a button showing, and client-only facts must still
        // hide both the strip and the button.
        Expect.True(!strip.IsShown && !strip.ButtonShown, "a PC marked client-only gets no strip at all");

        // Every state has a sentence, except the one in which the strip says nothing.
        foreach (var state in Enum.GetValues<ThisPcState>())
        {
            // The assessment is built by hand for each state instead of from facts, so every enum
            // value is checked even when no facts lead to it. Offline needs a reason, so it gets
            // NotRegistered; every other state passes null.
            var probe = new ThisPcAssessment(state, ThisPcAction.None, ThisPcKind.Neutral,
                state == ThisPcState.Offline ? ThisPcOfflineReason.NotRegistered : null);
            var text = SetupTexts.StripText(new(WellFacts(), probe));
            // None is the only state whose sentence must be empty. Every other state must produce
            // some text.
            Expect.True(state == ThisPcState.None ? text.Length == 0 : text.Length > 0, $"{state} has a sentence");
        }

        // Every action has a caption, unless it needs no button.
        foreach (var action in Enum.GetValues<ThisPcAction>())
        {
            // None, and every action for which FixesItself is true, must have an empty caption
            // because no button is shown for them. Every other action needs a caption.
            Expect.True(action == ThisPcAction.None || ThisPcStrip.FixesItself(action) ? SetupTexts.ActionText(action).Length == 0 : SetupTexts.ActionText(action).Length > 0,
                $"{action} has a caption, unless it is done without a button");
        }

        // Every reason for being offline is told in its own words.
        var reasons = Enum.GetValues<ThisPcOfflineReason>()
            .Select(reason => SetupTexts.StripText(new(WellFacts(), new(ThisPcState.Offline, ThisPcAction.Remove, ThisPcKind.Warning, reason))))
            .ToArray();
        // Every reason gets the same facts and the same Offline, Remove, Warning assessment, so
        // only the reason changes. If Distinct leaves the count unchanged, no two reasons produce
        // the same sentence.
        Expect.Equal(reasons.Length, reasons.Distinct().Count(), "each reason for being offline is told in its own words");
    }

    /// Each state the strip shows: the facts that lead to it, how serious it is, its button and words
    /// from its sentence.
    private static IEnumerable<(string Name, ThisPcFacts Facts, ThisPcState State, ThisPcKind Kind, string Button, string Text)> StripScenarios()
    {
        var summary = WellFacts().Summary;
        // This device has the same id and name as the one in WellFacts, but its third argument is
        // false and its time is two minutes before Now. The Offline and Starting scenarios, and
        // the start case above, build on it.
        var offline = new[] { new DeviceInfo("00112233445566778899aabbccddeeff", "TEST-PC", false, "key", Now.AddMinutes(-2), null, null, null, null, "windows-x64", null) };

        yield return ("ready", WellFacts(), ThisPcState.Ready, ThisPcKind.Good, "Remove", "ready for remote access");
        // A newer build keeps the state Ready and the kind Good, but the button changes from
        // Remove to Update.
        yield return ("ready with a newer build out", WellFacts() with { NewerBuild = "0.3.0-dev.9" }, ThisPcState.Ready, ThisPcKind.Good, "Update", "Galnevia 0.3.0-dev.9 is out");

        // During a session on this PC the newer build is not offered: the strip keeps its usual sentence
        // and button.
        yield return ("a newer build out during a session on this PC", WellFacts() with { NewerBuild = "0.3.0-dev.9", Live = WellFacts().Live with { ReportedState = "Active" } }, ThisPcState.Ready, ThisPcKind.Good, "Remove", "ready for remote access");

        yield return ("not prepared", NotPreparedFacts(), ThisPcState.NotPrepared, ThisPcKind.Neutral, "Prepare this PC", "not prepared");
        // RemovalPending on top of not-prepared facts turns Neutral into Warning and adds a
        // restart button.
        yield return ("removal waits for a restart", NotPreparedFacts() with { RemovalPending = true }, ThisPcState.RemovalRestartRequired, ThisPcKind.Warning, "Restart now", "Restart it before you prepare it again");
        yield return ("preparing", WellFacts() with { SetupRunning = true }, ThisPcState.Preparing, ThisPcKind.Neutral, string.Empty, "preparing this PC");
        // SetupRemoving together with SetupRunning gives Unpreparing instead of Preparing.
        yield return ("turning off", WellFacts() with { SetupRunning = true, SetupRemoving = true }, ThisPcState.Unpreparing, ThisPcKind.Neutral, string.Empty, "being removed from this PC");
        // The boot time recorded when the restart was requested equals BootTime in WellFacts, five
        // hours before Now, so the PC has not booted since.
        yield return ("restart", WellFacts() with { Summary = summary with { Phase = HostSetupPhase.RestartRequired, BootTimeWhenRebootWasRequested = Now.AddHours(-5) } }, ThisPcState.RestartRequired, ThisPcKind.Warning, "Restart now", "Restart this PC");
        // This summary is the same one used in the half-prepared case further down. There, an
        // account without the device turns the outcome into NotPrepared instead of Interrupted.
        yield return ("interrupted", WellFacts() with { Summary = summary with { Phase = HostSetupPhase.InProgress, InterruptedStep = "Display" } }, ThisPcState.Interrupted, ThisPcKind.Warning, string.Empty, "installing the virtual display driver");
        yield return ("service stopped", WellFacts() with { Service = new(ServiceRunState.Stopped, Harness.InstalledPath, null) }, ThisPcState.ServiceStopped, ThisPcKind.Problem, string.Empty, "service is stopped");
        yield return ("service missing", WellFacts() with { Service = new(ServiceRunState.NotInstalled, null, null) }, ThisPcState.ServiceNotInstalled, ThisPcKind.Problem, string.Empty, "not installed");
        yield return ("streamer failing", WellFacts() with { Live = new("BackingOff", null, null, Now.AddMinutes(-5), "The streamer ended with exit code 3.", 8, Now) }, ThisPcState.StreamerUnhealthy, ThisPcKind.Problem, string.Empty, "The streamer ended with exit code 3");
        yield return ("display problem", WellFacts() with { Display = new(DisplayDeviceState.Problem, null, 22, null) }, ThisPcState.DisplayDriverBroken, ThisPcKind.Problem, string.Empty, "code 22");
        // The two display scenarios differ only in the number passed as the third argument. That
        // number alone changes the expected sentence.
        yield return ("display waits for a restart", WellFacts() with { Display = new(DisplayDeviceState.Problem, null, 14, null) }, ThisPcState.DisplayDriverBroken, ThisPcKind.Problem, string.Empty, "waits for a restart");
        yield return ("display missing", WellFacts() with { Display = new(DisplayDeviceState.NotInstalled, null, 0, null) }, ThisPcState.DisplayDriverMissing, ThisPcKind.Problem, string.Empty, "not installed");
        // The summary names a server different from the facts' ServerUrl, and the strip quotes it.
        yield return ("another server", WellFacts() with { Summary = summary with { ServerUrl = "https://other.example" } }, ThisPcState.WrongServer, ThisPcKind.Warning, string.Empty, "https://other.example");
        yield return ("not linked", WellFacts() with { Summary = summary with { DeviceId = null } }, ThisPcState.NotRegistered, ThisPcKind.Warning, string.Empty, "not linked");

        // A device the account does not have is not prepared, also when setup stopped part way.
        yield return ("a device the account has not got", WellFacts() with { Devices = [] }, ThisPcState.NotPrepared, ThisPcKind.Neutral, "Prepare this PC", "not prepared");
        // Setup stopping part way does not matter when the account lacks the device: the result is
        // still NotPrepared, with its button.
        yield return ("a device the account has not got, half-prepared", WellFacts() with { Devices = [], Summary = summary with { Phase = HostSetupPhase.InProgress, InterruptedStep = "Display" } }, ThisPcState.NotPrepared, ThisPcKind.Neutral, "Prepare this PC", "not prepared");

        // The running program is not the installed one. Its version is above the 0.2.0 in
        // WellFacts here, and below it in the next scenario, which yields update-pending and
        // downgrade-pending respectively.
        yield return ("newer executable", WellFacts() with { RunningIsInstalled = false, RunningVersion = "0.3.0+def5678", RunningSha256 = "bb22" }, ThisPcState.ExecutableUpdatePending, ThisPcKind.Neutral, string.Empty, "being updated to the newest version");
        yield return ("older executable", WellFacts() with { RunningIsInstalled = false, RunningVersion = "0.1.0+0001111", RunningSha256 = "cc33" }, ThisPcState.ExecutableDowngradePending, ThisPcKind.Neutral, string.Empty, "being updated to the version installed");

        // An older executable with the installed build offered shows the offer and its button.
        yield return ("older executable with the installed build offered", WellFacts() with { RunningIsInstalled = false, RunningVersion = "0.1.0+0001111", RunningSha256 = "cc33", NewerBuild = "0.2.0" }, ThisPcState.ExecutableDowngradePending, ThisPcKind.Neutral, "Update", "A new version of Galnevia is ready");

        // The Offline and Starting scenarios differ only in ServiceStartedAt: three hours before
        // Now from WellFacts versus fifteen seconds.
        yield return ("offline", WellFacts() with { Devices = offline }, ThisPcState.Offline, ThisPcKind.Warning, "Remove", "offline");
        yield return ("starting", WellFacts() with { Devices = offline, ServiceStartedAt = Now.AddSeconds(-15) }, ThisPcState.Starting, ThisPcKind.Neutral, string.Empty, "starting");
        // A null device list means the list has not been read, which is ReadingList. An empty list
        // leads to NotPrepared instead.
        yield return ("checking", WellFacts() with { Devices = null }, ThisPcState.ReadingList, ThisPcKind.Neutral, string.Empty, "Checking");
        yield return ("server too old", NotPreparedFacts() with { ServerTooOld = true }, ThisPcState.ServerTooOld, ThisPcKind.Warning, string.Empty, "too old to prepare PCs");
        // An unsupported OS is Neutral with no button, and its sentence names Windows 10.
        yield return ("unsupported", NotPreparedFacts() with { OsSupported = false }, ThisPcState.Unsupported, ThisPcKind.Neutral, string.Empty, "Windows 10");
    }

    /// The facts a PC that is doing its job shows: service running, driver fine, registered, online.
    internal static ThisPcFacts WellFacts() => new()
    {
        Service = new(ServiceRunState.Running, Harness.InstalledPath, 4242),
        Summary = Harness.ReadySummary(),
        Live = new("Running", 5100, "Idle", Now.AddSeconds(-1), null, 0, Now.AddSeconds(-2)),
        Display = new(DisplayDeviceState.Working, @"ROOT\DISPLAY\0000", 0, null),
        Devices = [new DeviceInfo("00112233445566778899aabbccddeeff", "TEST-PC", true, "key", Now, null, null, null, null, "windows-x64", null)],
        ServerUrl = "http://galnevia.test:47100",
        RunningVersion = "0.2.0+abc1234",
        RunningSha256 = "aa11",
        RunningIsInstalled = true,
        ServiceStartedAt = Now.AddHours(-3),
        Now = Now,
        BootTime = Now.AddHours(-5),
    };
}
