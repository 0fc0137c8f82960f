/*
 * Runs every check in a fixed list, or only those a name filter selects, on the calling thread,
 * and returns an exit code: 0 when all passed and 1 when any failed, while the watchdog ends the
 * process with 3 when one check runs past sixty seconds. Run first points GALNEVIA_APP_DIR at a new
 * folder under the temp path, then puts the earlier value back and deletes that folder. RunChecks
 * gives each check a new Windows Forms synchronization context, its own watchdog and stopwatch,
 * and writes one ok or FAILED line followed by its notes. After the last check it writes snapshots
 * if asked, then the summary line.
 */
using System.Diagnostics;
using Galnevia.Client.Native;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Runs the checks of this build on this PC, without the network and with no window on the screen.
/// </summary>
internal static class SelfCheckRunner
{
    /// <summary>
    /// output receives the report lines and error the full exceptions with their stacks; only is a
    /// '|'-separated list of name fragments, and snapshotDirectory turns the screenshots on. The
    /// variable is restored in finally, so it holds its old value again even when RunChecks throws.
    /// </summary>
    public static int Run(TextWriter output, TextWriter error, string? only = null, string? snapshotDirectory = null)
    {
        // A GUID in "N" format (32 hex digits, no hyphens) makes the folder name unique to this
        // run, so two runs at the same time neither share nor delete each other's folder.
        var root = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-app-" + Guid.NewGuid().ToString("N"));
        // Kept so the finally block can restore it; it is null when the variable was unset, and
        // setting null again removes the variable.
        var previous = Environment.GetEnvironmentVariable("GALNEVIA_APP_DIR");
        Environment.SetEnvironmentVariable("GALNEVIA_APP_DIR", root);
        try
        {
            return RunChecks(output, error, only, snapshotDirectory);
        }
        finally
        {
            // The variable is restored before the folder goes; Exists covers a folder that was
            // never made, and an IOException from the delete is swallowed so it cannot replace the
            // returned code.
            Environment.SetEnvironmentVariable("GALNEVIA_APP_DIR", previous);
            try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// No check has a reason to take more than this long. A run that never gets an answer must
    /// still say so, because there is no log on a computer nobody can reach.
    /// </summary>
    private static readonly TimeSpan PerCheckLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Returns only 0 or 1; a check that times out never comes back here, because the watchdog ends
    /// the process first.
    /// </summary>
    private static int RunChecks(TextWriter output, TextWriter error, string? only, string? snapshotDirectory)
    {
        // A test that ends without taking away every timer it started waits until one of them runs,
        // and reports broken after sixty seconds.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
        // Each entry pairs the name that is printed and matched by the filter with the method to
        // run; this order is the order of the run, and the checks of DeviceChecks.All come after
        // the last entry. The (Action) cast on the first entry fixes the element type, so the
        // later method groups convert to Action.
        var checks = new[]
        {
            ("layout parsing", (Action)LogicChecks.LayoutParsing),
            ("layout planning", LogicChecks.LayoutPlanning),
            ("picture fitting and pointer mapping", LogicChecks.FitAndPointer),
            ("aspect ratio while resizing", LogicChecks.AspectResizing),
            ("key messages to scan codes", LogicChecks.KeyMessages),
            ("input tracking and the disconnect hotkey", LogicChecks.InputTracking),
            ("positions of the pointer keep a cadence, and a button sends the latest first", LogicChecks.PointerCadence),
            ("a captured mouse: movement instead of positions, and its hotkey", LogicChecks.CapturedMouse),
            ("the movement of the mouse as Windows hands it over", LogicChecks.RawMouseMovement),
            ("keyboard hook policy", LogicChecks.KeyboardHookPolicyCases),
            ("keyboard hook glue", LogicChecks.KeyboardHookGlue),
            ("keyboard hook installation", LogicChecks.KeyboardHookInstallation),
            ("monitors of this PC", LogicChecks.MonitorsOfThisPc),
            ("painted text is sized for the DPI of its window", LogicChecks.PaintedText),
            ("local pointer over the picture", LogicChecks.LocalPointer),
            ("client.json", LogicChecks.SettingsFile),
            ("update at start-up: which Galnevia runs", UpdateChecks.BootstrapDecisions),
            ("update at start-up: file names, texts and the switch", UpdateChecks.FileNamesAndTexts),
            ("update at start-up: the window of a download", UpdateChecks.UpdateWindow),
            ("update at start-up: the copy a window runs from is never replaced", UpdateChecks.TheRunningCopyIsNeverReplaced),
            ("start: one Galnevia per person, and the hand-over between its processes", UpdateChecks.OneGalneviaPerPerson),
            ("update of this PC: by its service, without a question of Windows", ThisPcChecks.ThePcIsUpdatedByItsServiceWithoutAQuestionOfWindows),
            ("update of a remote PC: whether to ask, and how it goes", UpdateChecks.RemoteUpdateDecisionsAndWatch),
            ("update of a remote PC: the connecting window", UpdateChecks.ConnectingWindowDuringAnUpdate),
            ("update of a remote PC before connecting, through the window and the server", ThisPcChecks.RemoteUpdateBeforeConnecting),
            ("diagnostics: the report of a session, the outbox and the window", LogicChecks.Diagnostics),
            ("sign-in validation", LogicChecks.SignInValidationCases),
            ("banner and statistics texts", LogicChecks.Texts),
            ("picture hand-over between threads", RenderChecks.Mailbox),
            ("Direct2D drawing off screen", RenderChecks.OffscreenDrawing),
            ("Direct2D drawing into a window that is not shown", RenderChecks.WindowDrawing),
            ("Direct2D drawing into a window that is not shown, at once and with the refresh in turn", RenderChecks.WindowShowingAtOnce),
            ("Direct2D drawing into a window that is not shown, without the shared device", RenderChecks.WindowDrawingTheOldWay),
            ("sign-in form", FormChecks.SignInFormBehaviour),
            ("sign-in form of a program with a server of its own", FormChecks.SignInFormWithAServerOfItsOwn),
            ("sign-in form: the way the server signs people in", IdentityChecks.SignInFormMethods),
            ("sign-in: a server with passwords of its own is refused", IdentityChecks.APasswordServerIsRefused),
            ("sign-in: a server of another identity service is refused", IdentityChecks.AServerOfAnotherIdentityServiceIsRefused),
            ("sign-in at an identity service: the browser, then the kept sign-in", IdentityChecks.SignInInTheBrowserAndAgainWithoutIt),
            ("sign-in at an identity service: signing out forgets it", IdentityChecks.SigningOutForgetsTheSignIn),
            ("sign-in at an identity service: the wait for the browser can be stopped", IdentityChecks.TheWaitForTheBrowserCanBeStopped),
            ("sign-in at an identity service: a sign-in the server does not take", IdentityChecks.ASignInTheServerDoesNotTake),
            ("device list", FormChecks.DeviceListBehaviour),
            ("device list: showing the screen of the PC", FormChecks.OpenModeChoices),
            ("Mac device cards and available actions", FormChecks.MacDeviceCards),
            ("the journal of the sessions", FormChecks.JournalBehaviour),
            ("every window is in the colours of the program", FormChecks.EveryWindowIsDark),
            ("every window speaks Russian", FormChecks.EveryWindowSpeaksRussian),
            ("settings: what is changed is kept", FormChecks.SettingsAreKept),
            ("settings: the monitors", FormChecks.SettingsMonitors),
            ("connection choices and settings: no profile choice", FormChecks.NoProfileChoice),
            ("settings: the choices of each PC are kept", FormChecks.PcChoicesAreKept),
            ("graphics card: the page of the settings", GraphicsCardChecks.ThePageOfTheGraphicsCard),
            ("graphics card: the page where there is nothing to choose between", GraphicsCardChecks.ThePageWithoutCardsToChoose),
            ("graphics card: the device is made on the card that was chosen", GraphicsCardChecks.TheDeviceIsMadeOnTheCardThatWasChosen),
            ("graphics card: the shell tells the device the card of the settings", GraphicsCardChecks.TheShellTellsTheDeviceTheCardOfTheSettings),
            ("Windows logins: the credential store of Windows keeps them", LoginChecks.TheStoreOfWindowsKeepsThem),
            ("Windows logins: the login of each PC in client.json", LoginChecks.TheLoginOfEachPc),
            ("Windows logins: the card, the list, the window and the page", LoginChecks.TheCardTheListTheWindowAndThePage),
            ("Windows logins, through the shell", ThisPcChecks.WindowsLoginsThroughTheShell),
            ("Windows logins: a password Windows did not take", LoginChecks.TheRefusalOfALogin),
            ("Windows logins: a password Windows did not take, through the shell", ThisPcChecks.ARefusedLoginThroughTheShell),
            ("Windows logins: the sign-in to Windows on the way into a session", ThisPcChecks.ASignInToWindowsOnTheWayIn),
            ("SSH keys: the window that names a key", SshKeyChecks.TheWindowThatNamesAKey),
            ("SSH keys: the page of the keys", SshKeyChecks.ThePageOfTheKeys),
            ("SSH keys: the card under the card of a PC", SshKeyChecks.TheCardUnderTheCardOfAPc),
            ("SSH keys, through the shell", ThisPcChecks.SshKeysThroughTheShell),
            ("vault of the account, through the shell", ThisPcChecks.VaultThroughTheShell),
            ("pairs of the account of Windows: a sign-in pairs, the first pair is told once, a sign-out unpairs", ThisPcChecks.PairsThroughTheShell),
            ("pairs of the account of Windows: a sign-in that expired unpairs", ThisPcChecks.AnExpiredSignInUnpairsThroughTheShell),
            ("pairs of the account of Windows: a PC not of the account is not paired", ThisPcChecks.APcNotOfTheAccountIsNotPairedThroughTheShell),
            ("SSH window", FormChecks.SshWindowBehaviour),
            ("SSH by number: the Russian countdown in the SSH window", SshByNumberChecks.TunnelWaitInRussian),
            ("SSH by number: the Russian keys of other accounts window", SshByNumberChecks.ForeignKeysInRussian),
            ("Trust: the Russian PC card buttons and access line", TrustChecks.CardsInRussian),
            ("Trust: the Russian request countdown and outcomes", TrustChecks.RequestInRussian),
            ("Trust: the Russian trusted accounts window", TrustChecks.AccountsInRussian),
            ("the question about a connection from another account", FormChecks.ConnectRequestBehaviour),
            ("the question about a desktop says that the screen is shown and used by both", FormChecks.DesktopQuestionWords),
            ("the question whether to give the PC up", FormChecks.YieldBehaviour),
            ("another owner wants the PC of the session", SessionChecks.AnotherOwnerWantsThePc),
            ("the window that adds a PC by its number", FormChecks.AddByNumberBehaviour),
            ("PCs added by their numbers, through the shell", ThisPcChecks.PcsAddedByNumber),
            ("PC names: the window that asks for a name", PcNameChecks.TheWindowThatNamesAPc),
            ("PC names: F2, the menu of a row, the button and the card", PcNameChecks.TheListOffersTheRenamingOfAPc),
            ("PC names: the buttons of the card stay inside it", PcNameChecks.TheButtonsOfTheCardStayInsideIt),
            ("PC names, through the shell", ThisPcChecks.PcsAreNamedThroughTheShell),
            ("application start-up", FormChecks.ShellStartup),
            ("a change of the keyboard layout", FormChecks.KeyboardLayoutChange),
            ("codec round trip", CodecChecks.CodecRoundTrip),
            ("hardware decoding: device, decoder and colours", HardwareDecodingChecks.DeviceDecoderAndColours),
            ("hardware decoding: a device that is replaced", HardwareDecodingChecks.AReplacedDeviceIsFollowedByTheDecoderAndTheWindow),
            ("hardware decoding: a window that cannot show the pictures of the card", HardwareDecodingChecks.AWindowThatCannotShowThePicturesOfTheCardEndsTheDecoding),
            ("session windows and pictures", SessionChecks.WindowsAndPictures),
            ("a picture the host scaled down shows the whole monitor", SessionChecks.APictureTheHostScaledDownShowsTheWholeMonitor),
            ("full screen on the matching monitors", SessionChecks.FullScreenOnTheMatchingMonitors),
            ("input reaches the host", SessionChecks.InputReachesTheHost),
            ("a drag from one window into the next", SessionChecks.ADragGoesOnInTheNextWindow),
            ("a pointer the remote PC hides captures the mouse", SessionChecks.AHiddenPointerCapturesTheMouse),
            ("the hotkey and the bar capture the mouse", SessionChecks.TheHotkeyAndTheBarCaptureTheMouse),
            ("the captured mouse follows the focus", SessionChecks.TheCapturedMouseFollowsTheFocus),
            ("a pause and the end give the mouse back", SessionChecks.ThePauseAndTheEndGiveTheMouseBack),
            ("a capture Windows refuses, and a word that came early", SessionChecks.ACaptureThatWindowsRefusesAndAWordThatCameEarly),
            ("the captured mouse in time", SessionChecks.TheCapturedMouseInTime),
            ("paused and ended banners", SessionChecks.BannersAndEnd),
            ("bar, statistics, full screen, disconnect", SessionChecks.BarAndWindowButtons),
            ("a renderer that gives up is reported", SessionChecks.ARendererThatGivesUpIsReported),
            ("closing a window disconnects", SessionChecks.ClosingAWindowDisconnects),
            ("the end of the application ends the session", SessionChecks.ShutdownEndsTheSession),
            ("losing the focus releases the keys", SessionChecks.FocusLossReleasesKeys),
            ("keyboard indicators follow focus and lock key releases", SessionChecks.KeyboardIndicatorsFollowFocusAndLockKeyReleases),
            ("Win+Space changes the layout of this PC", SessionChecks.TheWindowSwitchesTheLayoutOfThisPc),
            ("a session that ended before it began", SessionChecks.EndedBeforeTheWindowsAppear),
            ("a host that goes on in another session of Windows is followed", SessionChecks.AMovedSessionIsMadeAgainInItsWindows),
            ("a Windows handoff during the initial sign-in is followed when the windows start", SessionChecks.ASessionMovedDuringInitialSignInIsMadeAgainWhenItsWindowsStart),
            ("the window says when the remote PC gives no pictures", SessionChecks.TheWindowSaysWhenThePcGivesNoPictures),
            ("a host that is not there again ends the session", SessionChecks.AMovedSessionThatIsNotMadeAgainEnds),
            ("closing a window while the session is made again", SessionChecks.ClosingAWindowWhileTheSessionIsMadeAgain),
            ("this PC: the strip for every state", ThisPcChecks.StripForEveryState),
            ("this PC: the request for an enrollment code", ThisPcChecks.EnrollmentCodeRequest),
            ("this PC: preparing by itself after signing in", ThisPcChecks.PreparationByItself),
            ("this PC: not now is remembered", ThisPcChecks.NotNowIsRemembered),
            ("this PC: a not now of another window counts", ThisPcChecks.ANotNowOfAnotherWindowCounts),
            ("this PC: a setup that has begun is not taken back", ThisPcChecks.ASetupThatHasBegunIsNotTakenBack),
            ("this PC: a declined question of Windows", ThisPcChecks.DeclinedQuestionOfWindows),
            ("this PC: a failed step shows its text", ThisPcChecks.FailedStepShowsItsText),
            ("this PC: a server that cannot issue codes", ThisPcChecks.ServerThatCannotIssueCodes),
            ("this PC: fixing, a replaced device, a restart", ThisPcChecks.FixingAReplacedDeviceAndRestarting),
            ("this PC: an update by the service is no problem", ThisPcChecks.AnUpdateByTheServiceIsNoProblem),
            ("this PC: a PC of other accounts is prepared as a new one, and joins their device", ThisPcChecks.APcOfOtherAccountsIsPreparedAsANewOne),
            ("this PC: turning remote access off", ThisPcChecks.TurningRemoteAccessOff),
            ("this PC: turning off a PC other accounts own too only leaves it", ThisPcChecks.TurningOffAPcOtherAccountsOwnToo),
            ("this PC: the program stays in the tray, and Exit there turns remote access off", ThisPcChecks.TheProgramStaysInTheTray),
            ("this PC: starting the program turns remote access on", ThisPcChecks.RemoteAccessFollowsTheProgram),
            ("this PC: a newer build is offered on the strip, and a start connects to the device it was given", ThisPcChecks.ANewerBuildIsOfferedOnTheStrip),
            ("this PC: a build the server turns down goes for the new one", ThisPcChecks.ABuildTheServerTurnsDownGoesForTheNewOne),
            ("this PC: client-only shows no strip", ThisPcChecks.ClientOnlyShowsNoStrip),
            ("this PC: its own row cannot be connected", ThisPcChecks.OwnRowCannotBeConnected),
            ("the journal of the sessions through the shell", ThisPcChecks.JournalThroughTheShell),
            ("this PC: every button stays inside the window", ThisPcChecks.EveryButtonStaysInsideTheWindow),
            ("device list: offline devices can be removed", ThisPcChecks.OfflineDevicesCanBeRemoved),
            ("device list: each device keeps the choices it is connected with", ThisPcChecks.EachDeviceKeepsItsChoices),
        }.Concat(DeviceChecks.All).ToArray();
        // Counts the checks that threw; its comparison with zero at the end chooses the exit code.
        var failures = 0;

        // Without a filter, every check in the list runs.
        if (only is not null)
        {
            // Empty pieces are dropped, so "sign-in|ssh" keeps every check whose name contains
            // either fragment, in any case; a filter made only of bars leaves no fragments,
            // matches nothing, and the run then reports ok with no check run.
            var wanted = only.Split('|', StringSplitOptions.RemoveEmptyEntries);
            checks = checks.Where(check => wanted.Any(text => check.Item1.Contains(text, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        foreach (var (name, check) in checks)
        {
            // A check that ends early can leave the loop's synchronization context installed,
            // so the next check posts its timers to a loop that never sees a WM_TIMER.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            // Each check gets a new watchdog. The using declaration disposes it at the end of each
            // turn of the loop, which stops its timer, so the sixty seconds start again for every
            // check and never add up.
            using var watchdog = new Watchdog(name, PerCheckLimit, output);
            // The time covers the check and the visibility test after it, and is printed on the ok
            // line only.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Any exception, not only SelfCheckException, fails this check, and the loop goes
                // on with the next one.
                check();
                // A check that passed but left one of the program's windows visible fails here,
                // and the message names those windows.
                Pump.NothingIsShown();
                output.WriteLine($"ok      {name} ({stopwatch.ElapsedMilliseconds} ms)");
                // Take empties the notes, so notes this check added never appear under the next
                // check; the failure path drains them the same way.
                foreach (var note in Notes.Take())
                    output.WriteLine("        note: " + note);
            }
            catch (Exception exception)
            {
                failures++;
                // A SelfCheckException message is already a readable sentence; any other exception
                // gets its type name in front, as in "InvalidOperationException: " followed by its
                // message.
                var message = exception is SelfCheckException ? exception.Message : $"{exception.GetType().Name}: {exception.Message}";
                output.WriteLine($"FAILED  {name}: {message}");
                foreach (var note in Notes.Take())
                    output.WriteLine("        note: " + note);
                // The error stream carries the stack.
                error.WriteLine($"self-check: {name}: {exception}");
            }
            // Flushed after every check, so each result line is out as soon as its check ends,
            // even if a later check hangs.
            output.Flush();
        }

        // Snapshots are written once, after all checks, and only when a directory was given.
        if (snapshotDirectory is not null)
        {
            // A failure here stays out of the checks, whatever it is.
            try { Snapshots.Write(snapshotDirectory, output); }
            catch (Exception exception)
            {
                // Reported on both streams but not counted in failures, so the exit code depends
                // on the checks alone.
                output.WriteLine($"snapshots failed: {exception.Message}");
                error.WriteLine(exception);
            }
        }

        if (failures == 0)
        {
            output.WriteLine("self-check ok");
            output.Flush();
            return 0;
        }

        // checks.Length counts the checks left after filtering: two failures among 40 selected
        // print "self-check FAILED (2 of 40 checks)".
        output.WriteLine($"self-check FAILED ({failures} of {checks.Length} checks)");
        output.Flush();
        return 1;
    }

    /// <summary>
    /// Stops a check that does not answer: a drag that never reaches its window, a requested draw
    /// that never arrives. When the limit passes, the run reports the check and ends.
    /// </summary>
    private sealed class Watchdog : IDisposable
    {
        /// <summary>
        /// A one-shot timer: it is due once after the limit and has an infinite period, so it never
        /// repeats.
        /// </summary>
        private readonly System.Threading.Timer _timer;

        /// <summary>
        /// The timer starts counting as soon as it is constructed, which is why the loop makes the
        /// watchdog just before the stopwatch and the check.
        /// </summary>
        public Watchdog(string name, TimeSpan limit, TextWriter output)
        {
            // The callback runs on a thread-pool thread while the check's own thread may be stuck,
            // so it writes the timeout report itself and then ends the whole process.
            _timer = new System.Threading.Timer(_ =>
            {
                try
                {
                    output.WriteLine($"FAILED  {name}: no answer within {limit.TotalSeconds:0} seconds");
                    output.WriteLine("self-check FAILED (timeout)");
                    output.Flush();
                }
                finally
                {
                    // Placed in finally so the process still ends if writing to the output throws;
                    // code 3 tells a timeout apart from the 1 of failed checks.
                    Environment.Exit(3);
                }
            }, null, limit, System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Disposing before the limit cancels the pending callback, so a check that finishes in
        /// time does not trigger the exit.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }
}
