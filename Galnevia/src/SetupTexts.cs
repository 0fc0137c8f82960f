/*
 * Turns the assessed state of the local PC, the outcome of a preparation run and enrollment
 * failures into the sentences the client shows, and gathers the fixed labels, questions and
 * headings for the strip above the device list, the preparation window and the device list.
 * StripText drives the strip: it switches on the assessment state and passes the states that need
 * detail to private helpers. Those helpers read the snapshot's facts, such as the version summary,
 * the interrupted step, the streamer's last exit, the display status and the offline reason.
 * Failure and CodeFailureText together build the preparation window's heading, and the enrollment
 * failure is inserted only in the unlinked case. The class keeps no state, so every member builds
 * its text again on each read, and the device-list texts are forwarded from ListTexts so both
 * places share one wording.
 */
using System.Globalization;
using Galnevia.Client.Localization;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Updates;

namespace Galnevia.Client;

internal static class SetupTexts
{
    /// <summary>
    /// Unlike the other texts, which are built through Tr on every read, this is a literal
    /// constant, so the dialog title is the same in every case.
    /// </summary>
    public const string DialogTitle = "Galnevia";

    /// <summary>The problem code a driver reports while it waits for a restart.</summary>
    private const int ProblemNeedsRestart = 14;

    // =====================================================================
    // The strip above the device list
    // =====================================================================

    public static string StripText(ThisPcSnapshot snapshot)
    {
        // Throws before any field is read, so a missing snapshot fails here with the parameter
        // name rather than somewhere inside the switch.
        ArgumentNullException.ThrowIfNull(snapshot);
        // Summary, Live and NewerBuild are reached below with ?. or a pattern, so when one of them
        // is absent only the choice of sentence changes, for example dropping the version number.
        var facts = snapshot.Facts;

        // None maps to an empty string, so the strip shows nothing. A value outside the listed
        // states throws, so a new ThisPcState member without a text fails on its first render
        // instead of leaving the strip blank. For ExecutableDowngradePending with action Update and a summary
        // version that parses, the strip names that version's short form; an unparsable version
        // drops the number. Any other action uses OlderRunningText, which reads the same summary
        // version. Ready names the newer build only when the action is Update and NewerBuild is
        // set.
        return snapshot.Assessment.State switch
        {
            ThisPcState.None => string.Empty,
            ThisPcState.Unsupported => Tr.T("This PC cannot be prepared for remote access: it needs 64-bit Windows 10, version 2004 or later"),
            ThisPcState.Preparing => Tr.T("Galnevia is preparing this PC for remote access..."),
            ThisPcState.Unpreparing => Tr.T("Galnevia is being removed from this PC..."),
            ThisPcState.UpdatePending => Tr.T("Galnevia on this PC is being updated"),
            ThisPcState.NotPrepared => Tr.T("This PC is not prepared for remote access"),
            ThisPcState.ServerTooOld => Tr.T("This server is too old to prepare PCs. Ask whoever runs it to update the server."),
            ThisPcState.ExecutableDowngradePending => snapshot.Assessment.Action is ThisPcAction.Update
                ? (BuildVersion.TryParse(facts.Summary?.Version, out var ready)
                    ? Tr.F("A new version of Galnevia is ready: {0}", ready.Short)
                    : Tr.T("A new version of Galnevia is ready"))
                : OlderRunningText(facts),
            ThisPcState.Interrupted => InterruptedText(facts.Summary?.InterruptedStep),
            ThisPcState.RestartRequired => Tr.T("Restart this PC to finish the preparation"),
            ThisPcState.RemovalRestartRequired => Tr.T("Galnevia was removed from this PC. Restart it before you prepare it again"),
            ThisPcState.WrongServer => Tr.F("This PC is linked to another server ({0}), not to the one you are signed in to", facts.Summary?.ServerUrl),
            ThisPcState.NotRegistered => Tr.T("This PC is installed, but not linked to an account yet"),
            ThisPcState.ServiceNotInstalled => Tr.T("The Galnevia service is not installed"),
            ThisPcState.WrongService => Tr.T("The Galnevia service runs another copy of Galnevia than the installed one"),
            ThisPcState.ServiceStopped => Tr.T("The Galnevia service is stopped"),
            ThisPcState.StreamerUnhealthy => StreamerFailingText(facts.Live?.LastExit),
            ThisPcState.DisplayDriverMissing => Tr.T("The virtual display driver is not installed"),
            ThisPcState.DisplayDriverBroken => DisplayProblemText(facts.Display),
            ThisPcState.ExecutableUpdatePending => Tr.T("Galnevia on this PC is being updated to the newest version"),
            ThisPcState.ReadingList => Tr.T("Checking this PC..."),
            ThisPcState.Starting => Tr.T("Remote access is starting on this PC..."),
            ThisPcState.Ready => snapshot.Assessment.Action is ThisPcAction.Update && facts.NewerBuild is { } newer
                ? Tr.F("This PC is ready for remote access. Galnevia {0} is out", newer)
                : Tr.T("This PC is ready for remote access"),
            ThisPcState.Offline => Tr.F("This PC is prepared, but it is offline: {0}", OfflineReasonText(snapshot.Assessment.OfflineReason)),
            _ => throw new ArgumentOutOfRangeException(nameof(snapshot), snapshot.Assessment.State, "No text for this state.")
        };
    }

    /// <summary>The strip text while Galnevia is fixing this PC from its own window.</summary>
    public static string Fixing => Tr.T("Galnevia is fixing this PC...");

    /// <summary>The hint under the device list for states Galnevia fixes by itself.</summary>
    public static string FixesItself => Tr.T("Galnevia fixes this by itself in a moment");

    /// <summary>A progress line while Galnevia fixes this PC from its own window.</summary>
    public static string StepLine(int number, int count, string label)
        => Tr.F("Step {0} of {1}: {2}", number, count, label);

    /// <summary>Appended to a state text when a fix could not be done.</summary>
    public static string FixFailedNote(string reason)
        => Tr.F("{0} Galnevia tries again in a few minutes.", reason.Trim());

    /// <summary>Said when Windows refuses to let Galnevia fix this PC on its own.</summary>
    public static string FixDeclinedNote => Tr.T("Windows did not let Galnevia fix it. Galnevia tries again the next time it starts.");
    /// <summary>
    /// Any action without a button label, including values not listed, gives an empty string
    /// instead of throwing, unlike StripText.
    /// </summary>
    public static string ActionText(ThisPcAction action) => action switch
    {
        ThisPcAction.Setup => Tr.T("Prepare this PC"),
        ThisPcAction.Update => Tr.T("Update"),
        ThisPcAction.Restart => Tr.T("Restart now"),
        ThisPcAction.Remove => Tr.T("Remove"),
        _ => string.Empty
    };

    /// <summary>What the "Remove" question says, asked before anything is changed.</summary>
    public static string TurnOffQuestion => Tr.T("Remove Galnevia from this PC?\n\nGalnevia takes away what it put on this PC: its copy in Program Files, the virtual display driver, the devices for a camera and a microphone, the service and the link to your account. Your other PCs are not touched.");

    /// <summary>What the "Restart now" question says.</summary>
    public static string RestartQuestion => Tr.T("Restart this PC in 30 seconds to finish the preparation?\n\nSave your work in other programs first.");

    /// <summary>Said when Windows refuses the restart.</summary>
    public static string RestartFailed(string reason) => Tr.F("Windows could not be asked to restart: {0}", reason);

    /// <summary>The reason written in the Windows restart notice.</summary>
    public static string RestartReason => Tr.T("Galnevia restarts this PC to finish its preparation.");

    // =====================================================================
    // Devices
    // =====================================================================

    /// <summary>Added after the name of this PC in the devices list.</summary>
    public static string ThisPcSuffix => ListTexts.ThisPcSuffix;

    /// <summary>What the "remove" menu item of a stale device says.</summary>
    public static string RemoveFromList => ListTexts.RemoveFromList;

    /// <summary>What the devices list says when there is no device to show.</summary>
    public static string EmptyDeviceList => ListTexts.EmptyDeviceList;

    /// <summary>Said, instead of a plain refusal, while this device is the computer the app runs on.</summary>
    public static string ThisPcCannotBeConnected => ListTexts.ThisPcCannotBeConnected;

    /// <summary>The question asked before a device is deleted from the account.</summary>
    public static string RemoveQuestion(string deviceName)
        => Tr.F("Remove {0} from your account?\n\nIt disappears from this list. If that PC is switched on and prepared, it has to be prepared again to come back.", deviceName);

    /// <summary>Said when the server does not accept the deletion.</summary>
    public static string RemoveFailed(string reason)
        => Tr.F("Could not remove the device: {0}", reason);

    public static string SignInExpired => Tr.T("Your sign-in has expired. Please sign in again.");

    // =====================================================================
    // The preparation window
    // =====================================================================

    public static string SetupTitle(bool remove) => remove ? Tr.T("Removing Galnevia") : Tr.T("Preparing this PC");

    /// <summary>The sentence above the list of what changes on the PC.</summary>
    public static string SetupLead(string pcName, bool remove) => remove
        ? Tr.F("Galnevia is taking remote access away from {0}.", pcName)
        : Tr.F("Galnevia is preparing {0} for remote access.", pcName);

    /// <summary>
    /// What the preparation changes, in words a user can follow. No flags, no switches.
    /// </summary>
    public static string SetupChanges(bool remove, bool carriesCable) => remove
        ? Tr.F("What changes on this PC: Galnevia's copy in {0}, the virtual display driver and its certificate, the devices for a camera and a microphone that Galnevia set up, the Galnevia service and the link of this PC to your account are taken away.", SetupLayout.InstallDirectory)
        : (carriesCable
            ? Tr.F("What changes on this PC: a copy of Galnevia is put in {0}, a virtual display driver is installed and its certificate is added among the trusted ones of this PC, a service that starts with Windows is added, the camera and the microphone of the PC you connect from get devices of their own here (for the microphone VB-CABLE of VB-Audio is installed, a donationware: www.vb-cable.com), and this PC is linked to your account.", SetupLayout.InstallDirectory)
            : Tr.F("What changes on this PC: a copy of Galnevia is put in {0}, a virtual display driver is installed and its certificate is added among the trusted ones of this PC, a service that starts with Windows is added, the camera of the PC you connect from gets a device of its own here (this build of Galnevia carries no cable for a microphone), and this PC is linked to your account.", SetupLayout.InstallDirectory));

    /// <summary>The name of a step within the preparation list.</summary>
    public static string StepLabel(SetupStep step, bool remove) => step switch
    {
        SetupStep.Preflight => Tr.T("Check this PC"),
        SetupStep.Folder when !remove => Tr.T("Copy Galnevia to Program Files"),
        SetupStep.Folder => Tr.T("Remove Galnevia from Program Files"),
        SetupStep.ServiceData when !remove => Tr.T("Prepare the folder for the data of the service"),
        SetupStep.ServiceData => Tr.T("Remove the data folder of the service"),
        SetupStep.Display when !remove => Tr.T("Install the virtual display driver"),
        SetupStep.Display => Tr.T("Remove the virtual display driver"),
        SetupStep.DesktopSession when !remove => Tr.T("Allow the service to show the sign-in screen"),
        SetupStep.DesktopSession => Tr.T("Take back the permission for the sign-in screen"),
        SetupStep.Enroll when !remove => Tr.T("Link this PC to your account"),
        SetupStep.Enroll => Tr.T("Unlink this PC from your account"),
        SetupStep.Service when !remove => Tr.T("Start the Galnevia service"),
        SetupStep.Service => Tr.T("Remove the Galnevia service"),
        SetupStep.Online when !remove => Tr.T("Wait until this PC is online"),
        SetupStep.Online => Tr.T("Stop remote access"),
        _ => step.ToString()
    };

    /// <summary>The button that closes the window.</summary>
    public static string NotNow => Tr.T("Not now");

    /// <summary>The button that closes the window once it is done.</summary>
    public static string Close => Tr.T("Close");

    /// <summary>The line under the list while the preparation waits for the server.</summary>
    public static string WaitingForTheServer => Tr.T("Waiting for the server to show this PC online...");

    /// <summary>The heading once the preparation is done and the server answers.</summary>
    public static string PreparedAndReady => Tr.T("This PC is ready for remote access.");

    /// <summary>The heading when the preparation is done but the server does not see the PC yet.</summary>
    public static string PreparedButNotOnline => Tr.T("This PC is prepared, but the server does not show it online yet. This can take a minute. The strip above the device list says when it is ready.");

    /// <summary>The heading when the Galnevia service waits for a restart.</summary>
    public static string RestartToFinish => Tr.T("Restart this PC to finish the preparation.");

    /// <summary>The heading after the removal.</summary>
    public static string TurnedOff => Tr.T("Galnevia is removed from this PC.");

    /// <summary>Said when a second preparation is asked for while one runs.</summary>
    public static string AnotherRunInThisWindow => Tr.T("Another preparation is already running in this window.");

    /// <summary>Said when this copy of the app cannot start the preparation.</summary>
    public static string NoLauncher => Tr.T("This copy of Galnevia cannot prepare this PC.");

    /// <summary>Said before asking Windows about permissions while no sign-in is left.</summary>
    public static string NotSignedIn => Tr.T("Sign in first: the preparation links this PC to your account.");

    /// <summary>
    /// The reason is inserted exactly as given, without the blank check and trimming that Failure
    /// applies to the helper's detail.
    /// </summary>
    public static string UnexpectedFailure(string reason) => Tr.F("Something went wrong while changing this PC: {0}", reason);

    /// <summary>
    /// What the heading says when the helper reported a failure. Where the exit allows it, it is the
    /// helper's own detail when it has one, and otherwise says what the exit code means without any code or log name.
    /// </summary>
    public static string Failure(SetupResult result, EnrollmentCodeFailure? codeFailure = null)
    {
        // Fails at once with the parameter name instead of inside the switch.
        ArgumentNullException.ThrowIfNull(result);

        // A null, empty or whitespace-only detail counts as no detail, so the fallback phrases
        // below apply. Otherwise the detail is trimmed once here and reused by every arm; for
        // example, a detail of "  Disk full. " with Unsupported becomes "Galnevia cannot change this
        // PC: Disk full."
        var detail = string.IsNullOrWhiteSpace(result.Detail) ? null : result.Detail.Trim();
        // Declined and AnotherSession always give their fixed sentence and ignore the detail.
        // Cancelled, BadRequest and Unsupported place the detail inside a sentence and use a fallback
        // phrase when it is missing. EnrollmentPending ignores the detail and inserts the text for
        // codeFailure. Every other exit shows the bare detail, or a generic failure sentence when
        // there is none.
        return result.Exit switch
        {
            SetupExit.Cancelled => detail is null
                ? Tr.T("The preparation stopped before it was finished. Press the button above the device list to continue.")
                : Tr.F("The preparation stopped before it was finished: {0} Press the button above the device list to continue.", detail),
            SetupExit.Declined => Tr.T("Windows did not give Galnevia the permission it asked for, so nothing was changed. You can prepare this PC later with the button above the device list."),
            SetupExit.BadRequest => Tr.F("Galnevia could not start the preparation: {0}", detail ?? Tr.T("the request was not understood.")),
            SetupExit.Unsupported => Tr.F("Galnevia cannot change this PC: {0}", detail ?? Tr.T("the request was refused.")),
            SetupExit.AnotherSession => Tr.T("Another preparation is running on this PC. Wait until it ends, then try again."),
            SetupExit.EnrollmentPending => Tr.F("Everything is installed, but this PC is not linked to your account yet. {0} Press Fix above the device list to try again.", CodeFailureText(codeFailure)),
            _ => detail ?? Tr.T("The preparation failed.")
        };
    }

    /// <summary>
    /// A null failure, or any value not listed, falls to the last arm, so the EnrollmentPending heading
    /// always has a sentence to insert.
    /// </summary>
    public static string CodeFailureText(EnrollmentCodeFailure? failure) => failure switch
    {
        EnrollmentCodeFailure.ServerTooOld => Tr.T("This server is too old to link PCs: ask whoever runs it to update the server."),
        EnrollmentCodeFailure.SignedOut => Tr.T("Your sign-in is no longer valid: sign out and sign in again."),
        EnrollmentCodeFailure.TooManyRequests => Tr.T("The server refuses more requests for now: try again in a minute."),
        EnrollmentCodeFailure.Unreachable => Tr.T("The server could not be reached."),
        EnrollmentCodeFailure.Refused => Tr.T("The server refused to issue the code."),
        _ => Tr.T("No code for the link was available.")
    };

    // =====================================================================
    // specific strip texts
    // =====================================================================

    private static string OlderRunningText(ThisPcFacts facts)
        => BuildVersion.TryParse(facts.Summary?.Version, out var running)
            ? Tr.F("Galnevia is being updated to the version installed on this PC ({0})", running.Short)
            : Tr.T("Galnevia is being updated to the version installed on this PC");

    /// <summary>
    /// The step arrives as text from the facts summary, so it may be missing, differently cased or
    /// not a known step at all; each case gets its own sentence.
    /// </summary>
    private static string InterruptedText(string? step)
    {
        // Null, empty or whitespace-only input gives the sentence without a step, rather than an
        // empty pair of quotes.
        if (string.IsNullOrWhiteSpace(step))
        {
            return Tr.T("The preparation of this PC was interrupted");
        }

        // The name is matched ignoring case. Enum.TryParse also accepts numeric strings such as
        // "42" as values outside the enum, and IsDefined rejects those. For example, "display"
        // becomes "interrupted while installing the virtual display driver", while "Foo" or "42"
        // is quoted raw as the step.
        return Enum.TryParse<SetupStep>(step, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? Tr.F("The preparation of this PC was interrupted while {0}", StepWhile(parsed))
            : Tr.F("The preparation of this PC was interrupted at the step \"{0}\"", step);
    }

    /// <summary>The verb-ing form of a step, for the sentence about an interrupted preparation.</summary>
    private static string StepWhile(SetupStep step) => step switch
    {
        SetupStep.Preflight => Tr.T("checking this PC"),
        SetupStep.Folder => Tr.T("copying Galnevia to Program Files"),
        SetupStep.ServiceData => Tr.T("preparing the folder for the data of the service"),
        SetupStep.Display => Tr.T("installing the virtual display driver"),
        SetupStep.DesktopSession => Tr.T("allowing the service to show the sign-in screen"),
        SetupStep.Enroll => Tr.T("linking this PC to your account"),
        SetupStep.Service => Tr.T("starting the Galnevia service"),
        SetupStep.Online => Tr.T("waiting for this PC to come online"),
        _ => step.ToString()
    };

    /// <summary>
    /// Builds the strip sentence for a streamer that keeps failing, from the last exit text the
    /// live facts report.
    /// </summary>
    private static string StreamerFailingText(string? lastExit)
    {
        // Trims surrounding whitespace first and then every trailing period, so the reason can end
        // the sentence without a doubled period; for example, " Exited early.. " becomes "Exited
        // early". A null input stays null, and a reason made only of periods becomes empty.
        var reason = lastExit?.Trim().TrimEnd('.');
        // Both null and empty take the generic sentence about the streamer not starting.
        return string.IsNullOrEmpty(reason)
            ? Tr.T("Remote access keeps failing on this PC: the streamer does not start")
            : Tr.F("Remote access keeps failing on this PC: {0}", reason);
    }

    /// <summary>
    /// Builds the display-driver sentence from the problem code and the detail text that the
    /// display status carries.
    /// </summary>
    private static string DisplayProblemText(DisplayDeviceStatus display)
    {
        // This code is checked first, so it never shows a number or the driver's detail, only the
        // restart sentence.
        if (display.ProblemCode == ProblemNeedsRestart)
        {
            return Tr.T("The virtual display driver waits for a restart of this PC");
        }

        // A zero code leaves the bracketed part out entirely. Any other code is written with
        // invariant digits, so the number does not follow the user's culture, and is wrapped in
        // parentheses with a leading space so it attaches straight to the sentence.
        var code = display.ProblemCode == 0 ? string.Empty : " (" + Tr.F("code {0}", display.ProblemCode.ToString(CultureInfo.InvariantCulture)) + ")";
        // The detail is trimmed and its trailing periods dropped, as with the streamer reason, and
        // then follows the code part after a colon. A blank detail leaves only the sentence plus
        // any code part.
        return string.IsNullOrWhiteSpace(display.Driver)
            ? Tr.T("The virtual display driver reports a problem") + code
            : Tr.T("The virtual display driver reports a problem") + code + ": " + display.Driver.Trim().TrimEnd('.');
    }

    /// <summary>
    /// A null reason, or any value not listed, gives the network and sleep advice. Each text ends
    /// with a period because StripText places it at the end of its own sentence.
    /// </summary>
    private static string OfflineReasonText(ThisPcOfflineReason? reason) => reason switch
    {
        ThisPcOfflineReason.ServiceSilent => Tr.T("the Galnevia service has not reported lately."),
        ThisPcOfflineReason.NoScreen => Tr.T("the service waits for the screen of this PC."),
        _ => Tr.T("the server does not see this PC. Check the network, and that Windows does not put this PC to sleep (power settings).")
    };
}
