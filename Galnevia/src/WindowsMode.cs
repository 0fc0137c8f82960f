/*
 * Parses the command line on its own single-threaded apartment thread and sends the run one of
 * four ways: a connect-request answer, the self-check or pointer lab tool, a quiet exit for a tray
 * start with no remembered connection, or the full client. The full client first takes the
 * per-user single-copy name in TakeTheWindows, which either waits out a hand-over or brings an
 * already running copy forward. RunTheWindows then finishes a pending update, may hand over to a
 * newer copy, and runs the shell's message loop. The forwarded list built while parsing is what
 * any restart or hand-over starts the next copy with.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Galnevia.Client.Core;
using Galnevia.Client.Diagnostics;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;
using Galnevia.Client.SelfCheck;
using Galnevia.Client.Sessions;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Client.Settings;
using Galnevia.Client.Updates;
using Galnevia.Host.Runtime;
using Galnevia.Updates;

namespace Galnevia.Client;

/// <summary>
/// The two ways this client runs on Windows: the windows the user works with, or a tool that checks it.
/// Kept out of <see cref="Program"/> so the launcher stays a router and the splash boundary holds.
/// </summary>
internal static class WindowsMode
{
    /// <summary>How long this copy waits for the copy it hands over to before it lets go of the single-copy name.</summary>
    private static readonly TimeSpan HandoverTake = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Written to standard error right after the argument that could not be read, and the run then
    /// ends with code 2.
    /// </summary>
    public const string Usage = """
        Galnevia [--state-dir <directory>] [--client-only] [--no-update] [--tray] [--self-check [--only <text>] [--snapshots <directory>]]
                [--pointer-check <seconds>]

          --state-dir <directory>  where client.json, the identity key and the pinned host keys live
                                   (default: %APPDATA%\Galnevia)
          --client-only            never offer to prepare this PC for remote access: no strip about this PC, no setup.
                                   The same as setting GALNEVIA_CLIENT_ONLY=1
          --no-update              run this very file: do not put the newest Galnevia of this PC into the application data
                                   and run that, and do not ask the server for a newer build. The same as GALNEVIA_NO_UPDATE=1
          --tray                   start in the tray, with no window on the screen (what Windows runs when somebody signs in
                                   to a prepared PC); a Galnevia that runs already is left as it is
          --connect <device id>    connect to that device of the account as soon as the list is there (what an update that
                                   Connect started gives the new version)
          --self-check             build the windows without showing them, draw a generated picture, print
                                   "self-check ok" and exit with code 0 (1 when a check failed)
          --only <text>            with --self-check: run only the checks whose name contains the text
          --snapshots <directory>  with --self-check: also write PNG pictures of the forms (never shown) to the directory
          --pointer-check <seconds>  for the lab: show a session window with a made-up host for that long and capture the
                                   mouse in it as a session does (in the second quarter of the time the made-up host has
                                   its pointer hidden; Ctrl+Alt+Shift+M works throughout), and print where the pointer
                                   of this PC is and what would have gone to the host. It takes the real pointer: not
                                   for a PC somebody is working at
        """;

    /// <summary>
    /// Who prepares the strip and the host for connections by other PCs. Left unset, no offer to prepare this PC is
    /// made; the application entry point sets it.
    /// </summary>
    internal static Func<ThisPcServices>? CreateThisPcServices { get; set; }

    /// <summary>
    /// Whether this run gets the prepare-this-PC services at all: the option or <c>GALNEVIA_CLIENT_ONLY</c> (through
    /// <see cref="Galnevia.Host.Service.Setup.SetupLayout.IsClientOnly"/>) says no, or nobody wired the factory. The
    /// <paramref name="environment"/> read is taken as a parameter so the decision does not depend on the machine's
    /// real environment.
    /// </summary>
    internal static ThisPcServices? ThisPcServicesFor(bool clientOnlyOption, Func<string, string?> environment, Func<ThisPcServices>? factory)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // The conditions are checked in this order, so the factory is never called when the option
        // or the environment asks for client only; a null factory also means no offer.
        if (clientOnlyOption || Galnevia.Host.Service.Setup.SetupLayout.IsClientOnly(environment) || factory == null)
        {
            return null;
        }

        // OutOfMemoryException is the one failure let through here; anything else the factory
        // throws becomes null.
        try
        {
            return factory();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A machine that cannot show the window loses the offer, not the client: the installed client is for
            // connecting, and starts even where the setup side cannot.
            return null;
        }
    }

    /// <summary>
    /// Runs this client on a new thread with a single-threaded apartment -- the message pumps, clipboard, drag and
    /// drop and the authentication window all need one -- and returns its exit code once that thread ends.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Run(string[] args)
    {
        // Written by the worker thread and read only after Join, so the value returned is the one
        // RunOnThisThread produced.
        var exitCode = 0;
        var thread = new Thread(() => exitCode = RunOnThisThread(args))
        {
            Name = "Galnevia windows",
        };
        // Must come before Start, because the apartment state of a thread cannot be changed once
        // it runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the windows thread ends, so Run returns only after the message
        // loop and its cleanup are done.
        thread.Join();
        return exitCode;
    }

    /// <summary>
    /// Parses the arguments, then routes to the connect request, a lab tool, a silent tray exit or
    /// the windows under the single-copy name. Returns 2 for a bad argument, otherwise the exit
    /// code of the path taken.
    /// </summary>
    private static int RunOnThisThread(string[] args)
    {
        // A connect request is answered by its own window. Taken before the flags are read: it is the request's own
        // arguments, not a flag.
        if (args.Length != 0 && args[0] == "--ask-connect")
        {
            return RunConnectRequest(args);
        }

        string? stateDirectory = null;
        string? only = null;
        string? snapshots = null;
        double? pointerCheckSeconds = null;
        var selfCheck = false;
        var clientOnly = false;
        var noUpdate = false;
        var tray = false;
        string? finishUpdate = null;
        int? finishAfter = null;
        string? connectTo = null;
        // The arguments that describe how THIS copy was started, in the order they came in. A copy that takes the
        // windows of an older one, or an update that needs this copy to end, starts a new copy with them: anything
        // left out is what goes without saying.
        var forwarded = new List<string>();
        // Each argument passes two switches: the first consumes the relaunch values without
        // forwarding them, the second adds a user flag to forwarded and records it. For example,
        // --tray --state-dir D --finish-update X --after 1234 leaves forwarded as --tray,
        // --state-dir, D.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Values this same copy passes to itself across a relaunch: not user flags, not forwarded.
                case "--finish-update":
                    // Without a value, --finish-update drops to the second switch, matches nothing
                    // there and ends the run as incomplete with code 2.
                    if (i + 1 < args.Length) { finishUpdate = args[++i]; continue; }
                    break;
                case "--after":
                    // NumberStyles.None takes digits only, so --after -5 or --after 12a is not
                    // accepted and the bare --after ends the run as unknown.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                    {
                        finishAfter = pid;
                        i++;
                        continue;
                    }
                    break;
            }

            // Added before its value is checked; a flag that turns out incomplete ends the run
            // below, so it never reaches a relaunch.
            forwarded.Add(args[i]);
            switch (args[i])
            {
                case "--self-check": selfCheck = true; continue;
                case "--client-only": clientOnly = true; continue;
                case "--no-update": noUpdate = true; continue;
                case "--tray": tray = true; continue;
                case "--state-dir":
                    // The value goes into forwarded right behind its flag, so the pair keeps its
                    // order in the next copy.
                    if (i + 1 < args.Length) { stateDirectory = args[++i]; forwarded.Add(stateDirectory); continue; }
                    break;
                case "--connect":
                    if (i + 1 < args.Length) { connectTo = args[++i]; forwarded.Add(connectTo); continue; }
                    break;
                case "--only":
                    if (i + 1 < args.Length) { only = args[++i]; forwarded.Add(only); continue; }
                    break;
                case "--snapshots":
                    if (i + 1 < args.Length) { snapshots = args[++i]; forwarded.Add(snapshots); continue; }
                    break;
                case "--pointer-check":
                    // Takes any number the invariant culture parses as a float, above 0 and up to
                    // 3600: 0.5 and 1e3 pass, 0 and 3601 do not.
                    if (i + 1 < args.Length &&
                        double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) &&
                        seconds is > 0 and <= 3600)
                    {
                        pointerCheckSeconds = seconds;
                        forwarded.Add(args[++i]);
                        continue;
                    }
                    break;
            }

            NativeMethods.UseParentConsoleWhenNoStreams();
            Console.Error.WriteLine($"Unknown or incomplete argument: {args[i]}");
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // These three must run before any window is created on this thread, which is why they come
        // before the lab tools, the splash and the shell.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Lab runs never take the single-copy name, read the settings or check for updates. When
        // both tools are asked for, only the self-check runs.
        if (selfCheck || pointerCheckSeconds.HasValue)
        {
            return RunLabTool(selfCheck, only, snapshots, pointerCheckSeconds);
        }

        // The same directory is handed to the single-copy name, the settings and the shell.
        var directory = stateDirectory ?? ClientIdentity.DefaultDirectory;
        if (tray && !File.Exists(Path.Combine(directory, "client.json")))
        {
            // No connection remembered here: the window is what sets one up, and being silent every time Windows
            // sign-in happens on a PC that never connected from it would be worse than having opened once.
            return 0;
        }

        // The language is set before the name is taken, so the splash and every message after it
        // already use the saved language.
        Tr.Use(new ClientSettingsStore(directory).Load().Language);
        // finishingAnUpdate only says whether a --finish-update value came in; the value itself is
        // used later by RunTheWindows.
        SingleWindows? ours = TakeTheWindows(directory, finishingAnUpdate: finishUpdate != null, tray);
        if (ours == null)
        {
            // Null means another copy holds the name, so this start ends quietly with 0.
            return 0;
        }

        try
        {
            return RunTheWindows(directory, finishUpdate, finishAfter, forwarded, clientOnly, noUpdate, tray, connectTo);
        }
        finally
        {
            // Runs on every way out of RunTheWindows, an exception included, so the splash never
            // stays up and the name is always given back.
            StartupSplash.Close();
            ours.Dispose();
        }
    }

    /// <summary>
    /// Shows the window that asks whether a connection to this PC is allowed, and ends with the code of the answer.
    /// </summary>
    private static int RunConnectRequest(string[] args)
    {
        // The parser is given the current time; arguments it cannot read give null and end the run
        // with 2 before any window setup.
        var ask = ConnectAskWords.Parse(args, DateTimeOffset.UtcNow);
        if (ask == null)
        {
            return 2;
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // No --state-dir is read on this path, so the language always comes from the default
        // directory.
        Tr.Use(new ClientSettingsStore(ClientIdentity.DefaultDirectory).Load().Language);

        using var form = new ConnectRequestForm(ask, prepareThisPc: null);
        // A request that is already expired when the form is built is never shown, yet its exit
        // code is still that of the Expired answer.
        if (form.Answer != AskAnswer.NotAnswered)
        {
            Application.Run(form);
        }

        return ConnectRequestForm.ExitCodeOf(form.Answer);
    }

    /// <summary>
    /// Takes the single-copy name -- the one place every run of this file comes through, so an update never has two
    /// windows or two listeners. A copy that was handed the windows, or that finishes an update, waits for the name
    /// while the copy before it closes. Null: another copy has the name, its windows are brought forward and this
    /// one is given back.
    /// </summary>
    /// <remarks>
    /// When this copy starts in the tray, the way Windows does at sign-in, a Galnevia that runs already is let be.
    /// </remarks>
    private static SingleWindows? TakeTheWindows(string stateDirectory, bool finishingAnUpdate, bool tray)
    {
        StartupSplash.AnswerTo(SingleWindows.ShowMessageFor(stateDirectory));

        var handedBy = HandoverSignal.Received();
        SingleWindows? taken;
        // The ordinary start, with nothing handed over and no update to finish, does not wait:
        // when another copy holds the name, TryTake gives null at once.
        if (handedBy == null && !finishingAnUpdate)
        {
            taken = SingleWindows.TryTake(stateDirectory, TimeSpan.Zero);
            if (taken != null && !tray)
            {
                StartupSplash.Show(SplashTexts.Starting, SplashTexts.OneMoment);
            }
        }
        else
        {
            // True only for a start outside the tray that finishes an update; a handed-over start
            // outside the tray takes the branch below.
            if (!tray & finishingAnUpdate)
            {
                // Finishing an update: the splash names the version being put in place, when it is known.
                var target = BuildVersion.OfThisProcess();
                if (target != null)
                {
                    StartupSplash.Show(UpdateTexts.Updating(target.Short), SplashTexts.PuttingInPlace);
                }
                else
                {
                    StartupSplash.Show(SplashTexts.Starting, SplashTexts.OneMoment);
                }
            }
            else if (!tray)
            {
                StartupSplash.Show(SplashTexts.Starting, SplashTexts.OneMoment);
            }

            // The hand-over signal is answered first, and the wait that follows allows up to
            // HandoverTake, 60 s, for the copy before this one to let go of the name.
            HandoverSignal.Say(handedBy);
            taken = SingleWindows.TryTake(stateDirectory, HandoverTake);
        }

        if (taken == null)
        {
            // Another copy has the name: an older build still doing its part of closing down, one that hung, or a
            // Galnevia that simply runs already. Its windows are brought forward instead.
            StartupSplash.Close();
            // A tray start leaves the running copy as it is and brings no window forward.
            if (!tray)
            {
                SingleWindows.ShowTheOther(stateDirectory);
            }
        }

        return taken;
    }

    /// <summary>
    /// The windows themselves, after the one name was taken: the unfinished housekeeping of an update, the update
    /// check, and the client shell with its message loop.
    /// </summary>
    private static int RunTheWindows(
        string stateDirectory, string? finishUpdate, int? finishAfter, List<string> forwarded, bool clientOnly, bool noUpdate, bool tray, string? connectTo)
    {
        // Finishing an update can itself hand the windows to another copy; this copy then ends
        // with 0, and the caller's finally gives the name back.
        if (finishUpdate != null && StartupUpdate.Finish(finishUpdate, finishAfter, forwarded) == StartupOutcome.HandedOver)
        {
            // Another copy has the windows now, and the name is given back.
            return 0;
        }

        // The running shell, for a Galnevia that is asked to come forward for another start.
        ClientShell? running = null;
        // Another start asks this copy to come forward: the running shell's window, or the newest window of this
        // thread while there is no shell yet.
        Application.AddMessageFilter(new BringForwardFilter(
            SingleWindows.ShowMessageFor(stateDirectory),
            () => running?.ComeForward() ?? BringForwardFilter.NewestOfThisThread()));
        // The filter is added before the update check and reads running through its lambda. A
        // start that arrives while there is no shell yet brings the newest window forward; once
        // running is set, the shell comes forward itself.
        if (!noUpdate)
        {
            // The update check runs only when neither --no-update nor StartupUpdate.IsOff turns it
            // off; a HandedOver outcome ends this copy with 0.
            bool newerIsOff = StartupUpdate.IsOff(Environment.GetEnvironmentVariable);
            if (!newerIsOff)
            {
                // Before anything that could begin a session.
                var outcome = StartupUpdate.Run(forwarded, stateDirectory);
                if (outcome == StartupOutcome.HandedOver)
                {
                    return 0;
                }
            }
        }

        // Asked to start in the tray while this is the installed executable: nothing more to start here.
        if (tray && AppCopy.SamePath(System.Environment.ProcessPath, Galnevia.Host.Service.Setup.SetupLayout.InstalledExecutable))
        {
            // Reached only when no hand-over happened, so a tray start of the installed executable
            // ends here without building a shell.
            return 0;
        }

        // From here on, exceptions on the UI thread go to the handler below and show a message box
        // instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(
                Tr.F("Something went wrong: {0}", e.Exception.Message), "Galnevia", MessageBoxButtons.OK, MessageBoxIcon.Error);

        ClientShell shell;
        try
        {
            // ThisPcServicesFor is evaluated here, so a factory that fails costs only the offer.
            // Restart goes through StartAnew, with forwarded and the tray flag off.
            var options = new ClientShellOptions
            {
                ThisPc = ThisPcServicesFor(clientOnly, Environment.GetEnvironmentVariable, CreateThisPcServices),
                // A restart starts this file again with the same arguments, outside the tray.
                Restart = () => StartAnew(StartupUpdate.WithTray(forwarded, false)),
                StartInTray = tray,
                ConnectOnStart = connectTo,
                // An empty value counts as unset.
                IdentityIssuer = Environment.GetEnvironmentVariable(OurIdentityService.IssuerVariable) is { Length: > 0 } issuer ? issuer : null,
            };
            shell = new ClientShell(stateDirectory, options);
            // Set only after construction succeeds, so the bring-forward filter never sees a
            // half-built shell.
            running = shell;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only data, file and permission failures while building the shell become this message
            // and exit code 1; any other exception propagates to RunOnThisThread's finally.
            StartupSplash.Close();
            MessageBox.Show(
                Tr.F("Galnevia cannot start: {0}", ex.Message), "Galnevia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Without a main form, the splash stays until RunOnThisThread's finally closes it.
        if (shell.MainForm is { } first)
        {
            // The splash goes away once the window is shown.
            first.Shown += (_, _) => StartupSplash.Close();
        }

        // A pulse for as long as this copy runs, after the single-copy name is taken.
        var pulse = WindowPulseWriter.Start(() => shell.Session, stateDirectory, shell.Diagnostics.InstallId);

        try
        {
            // Blocks until the shell's message loop ends.
            Application.Run(shell);
        }
        finally
        {
            // The pulse may be null. It reads shell.Session through its lambda, so it is stopped
            // before the shell shuts down.
            pulse?.Dispose();
            shell.Shutdown();
        }

        return 0;
    }

    /// <summary>
    /// Starts this Galnevia again, with the arguments describing this start. Returns false when it could not be
    /// started or ended at once within the hand-over's wait.
    /// </summary>
    private static bool StartAnew(IReadOnlyList<string> args)
    {
        // Without a known process path nothing can be started, and the restart reports false.
        var executable = Environment.ProcessPath;
        if (executable == null)
        {
            return false;
        }

        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // The signal is created and passed to the start info before Process.Start, so the new
        // process receives it and the wait below can tell what became of it.
        using var handedOver = HandoverSignal.Create();
        handedOver.PassTo(start);
        try
        {
            using var started = Process.Start(start);
            if (started == null)
            {
                return false;
            }

            // Called as soon as the new process id is known, before the wait.
            SingleWindows.LetComeForward(started.Id);
            // Only Ended counts as failure; any other result of the wait, which lasts at most
            // Bootstrap.HandoverWait (30 s), gives true.
            return handedOver.WaitFor(started, Bootstrap.HandoverWait) != WindowHandover.Ended;
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the file cannot be run, and that is
            // reported as false too.
            return false;
        }
    }

    /// <summary>
    /// Lab tools always run in English. When selfCheck is false, pointerCheck must hold a value,
    /// which RunOnThisThread ensures by calling this only when one of the two is set.
    /// </summary>
    private static int RunLabTool(bool selfCheck, string? only, string? snapshots, double? pointerCheck)
    {
        Tr.Use(UiLanguage.English);
        if (selfCheck)
        {
            NativeMethods.UseParentConsoleWhenNoStreams();
            return SelfCheckRunner.Run(Console.Out, Console.Error, only, snapshots);
        }

        NativeMethods.UseParentConsoleWhenNoStreams();
        return PointerCheck.Run(Console.Out, pointerCheck!.Value);
    }
}
