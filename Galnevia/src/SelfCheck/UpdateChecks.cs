/*
 * Checks the client's update path piece by piece and reports each outcome through Expect.
 * Bootstrap.Decide chooses whether a started file runs where it is, hands over, or first becomes
 * the copy. Then come file names, texts and the off switch, and Bootstrap.TryInstall and
 * StartupUpdate.Finish writing a new build over a copy in a temporary folder. RemotePcUpdate and
 * RemotePcUpdateWatch decide on and follow another PC's update. Last, the WinForms windows, the
 * one-per-person mutex and the handover signal are driven directly. Methods that change
 * environment variables restore them in finally, and those that build windows force a handle
 * without showing the form.
 */
using System.Diagnostics;
using Galnevia.Client;
using Galnevia.Client.Shell;
using Galnevia.Client.Updates;
using Galnevia.Client.UI;
using Galnevia.Updates;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// That an update does not cost and does not confuse: the copy a program runs
/// from is never written, a process takes the update and never a second one, a
/// file that is not the build's answers nobody, and a transfer that breaks off
/// installs nothing.
/// </summary>
internal static class UpdateChecks
{
    /// <summary>
    /// Self, Copy and Installed are the three roles Decide weighs: the file that was started, the
    /// copy the program runs from, and the installed file; the cases below swap which of them is
    /// passed as selfPath.
    /// </summary>
    private const string Self = @"C:\Users\me\Downloads\Galnevia-0.1.1-dev.23.exe";
    private const string Copy = @"C:\Users\me\AppData\Local\Galnevia\app\Galnevia.exe";
    private const string Installed = @"C:\Program Files\Galnevia\Galnevia.exe";

    /// <summary>Which file runs, which becomes the copy and when a process hands over.</summary>
    public static void BootstrapDecisions()
    {
        // Ordering rests on the dev numbers 22, 23 and 24; in SemVer terms the text after + is
        // build metadata.
        BuildVersion current = BuildVersion.Parse("0.1.1-dev.23+abc");
        BuildVersion older = BuildVersion.Parse("0.1.1-dev.22+def");
        BuildVersion newer = BuildVersion.Parse("0.1.1-dev.24");

        // No copy exists (copyVersion null) and nothing is installed, so the started file has
        // nothing to compare with and copies itself.
        BootstrapDecision downloaded = Bootstrap.Decide(
            selfPath: Self, selfVersion: current,
            copyPath: Copy, copyVersion: null,
            installedPath: null, installedVersion: null,
            handedOver: false);
        Expect.Equal(BootstrapKind.CopyThenHandOver, downloaded.Kind,
            "a downloaded file on a PC without a copy becomes the copy");
        Expect.Equal(Self, downloaded.Source, "from itself");

        // Self is dev.22, the copy dev.23 and the installed file dev.22; the copy is newest, so
        // the started file hands over without writing anything.
        BootstrapDecision older_file = Bootstrap.Decide(Self, older, Copy, copyVersion: current,
            Installed, installedVersion: older, handedOver: false);
        Expect.Equal(BootstrapKind.HandOver, older_file.Kind,
            "an older downloaded file hands over to the newer copy");

        // Equal versions lead to HandOver here and in no_install, so a candidate as new as the
        // copy is not copied.
        BootstrapDecision same_file = Bootstrap.Decide(Self, current, Copy, copyVersion: current,
            installedPath: null, installedVersion: null, handedOver: false);
        Expect.Equal(BootstrapKind.HandOver, same_file.Kind,
            "a file as new as the copy hands over without copying");

        // Self dev.24 beats the copy and the installed file, both dev.23, so the source is the
        // started file.
        BootstrapDecision newer_file = Bootstrap.Decide(Self, newer, Copy, copyVersion: current,
            Installed, installedVersion: current, handedOver: false);
        Expect.Equal(BootstrapKind.CopyThenHandOver, newer_file.Kind,
            "a newer downloaded file becomes the copy");
        Expect.Equal(Self, newer_file.Source, "from itself, not from the installed file");

        // Self dev.22, copy dev.23, installed dev.24: the installed file is newest of the three,
        // so it is copied even though a downloaded file was started.
        BootstrapDecision later_install = Bootstrap.Decide(Self, older, Copy, copyVersion: current,
            Installed, installedVersion: newer, handedOver: false);
        Expect.Equal(BootstrapKind.CopyThenHandOver, later_install.Kind,
            "an installed file newer than both becomes the copy");
        Expect.Equal(Installed, later_install.Source, "from the installed file");

        BootstrapDecision no_install = Bootstrap.Decide(Self, older, Copy, copyVersion: current,
            Installed, installedVersion: current, handedOver: false);
        Expect.Equal(BootstrapKind.HandOver, no_install.Kind,
            "an installed file as new as the copy does not replace it");

        // The started file is itself at the installed path and no copy exists; Source is then
        // Installed, the same path as selfPath.
        BootstrapDecision from_installed = Bootstrap.Decide(Installed, current, Copy, copyVersion: null,
            Installed, installedVersion: current, handedOver: false);
        Expect.Equal(BootstrapKind.CopyThenHandOver, from_installed.Kind,
            "the installed file started from the Start menu makes the copy");
        Expect.Equal(Installed, from_installed.Source, "from itself");

        // Running from Copy gives RunHere even though Installed is dev.24 and the copy only
        // dev.22.
        BootstrapDecision from_copy = Bootstrap.Decide(Copy, older, Copy, copyVersion: older,
            Installed, installedVersion: newer, handedOver: false);
        Expect.Equal(BootstrapKind.RunHere, from_copy.Kind,
            "the copy runs, whatever the installed file is: the server updates the copy");

        // Copy.ToUpperInvariant() differs from Copy only in case; RunHere shows Decide matched it
        // to copyPath.
        BootstrapDecision same_copy = Bootstrap.Decide(
            Copy.ToUpperInvariant(), older, Copy, copyVersion: older, null, null, false);
        Expect.Equal(BootstrapKind.RunHere, same_copy.Kind,
            "the path of the copy is compared without regard to case");

        // handedOver true outweighs the copy being newer, dev.23 over dev.22, which gives HandOver
        // in older_file; this keeps handovers from passing work on in a loop.
        BootstrapDecision after_handover = Bootstrap.Decide(
            Self, older, Copy, copyVersion: current, null, null, handedOver: true);
        Expect.Equal(BootstrapKind.RunHere, after_handover.Kind,
            "a process that was handed over to never hands over again");

        // With selfVersion null the started file cannot be ranked, and Decide lets it run rather
        // than copy or hand over.
        BootstrapDecision without_version = Bootstrap.Decide(Self, null, Copy, copyVersion: current,
            null, null, handedOver: false);
        Expect.Equal(BootstrapKind.RunHere, without_version.Kind,
            "a file without a version is left where it is");
    }

    /// <summary>
    /// The names of update files, the text on the window and the switch.
    /// </summary>
    public static void FileNamesAndTexts()
    {
        // A valid name is Galnevia- followed by a version and .exe, as the two accepted names
        // show; the rejected ones cover a missing version, path parts before or after the name,
        // another extension and null.
        Expect.True(StartupUpdate.IsFileName("Galnevia-0.1.1-dev.23.exe"), "the name of a build");
        Expect.True(StartupUpdate.IsFileName("Galnevia-0.2.0.exe"), "the name of a release");
        Expect.True(!StartupUpdate.IsFileName("Galnevia.exe"), "too short to be a build");
        Expect.True(!StartupUpdate.IsFileName(@"..\Galnevia-0.2.0.exe"), "no path parts");
        Expect.True(!StartupUpdate.IsFileName(@"Galnevia-0.2.0.exe\..\x.exe"), "no path parts after the name");
        Expect.True(!StartupUpdate.IsFileName("Galnevia-0.2.0.msi"), "an executable only");
        Expect.True(!StartupUpdate.IsFileName(null), "nothing is not a name");

        Expect.Equal("Updating Galnevia to 0.1.1-dev.23", UpdateTexts.Updating("0.1.1-dev.23"),
            "the title names the version");
        // 45L << 20 is 45 MiB, 47185920 bytes, and 190L << 20 is 190 MiB, so MB in these texts
        // means 2^20 bytes.
        Expect.Equal("45 of 190 MB", UpdateTexts.Progress(new UpdateProgress(45L << 20, 190L << 20)),
            "progress in megabytes");
        // A total of 0 means the size is unknown, and the text gives an amount received instead;
        // the extra 1000 bytes, under a megabyte, do not show.
        Expect.Equal("3 MB received", UpdateTexts.Progress(new UpdateProgress((3L << 20) + 1000, 0)),
            "progress without a known size");

        // IsOff takes a lookup from a name to its value, so the check feeds fixed answers instead
        // of the environment; null and 0 mean on, while 1 and a true with spaces around it mean
        // off.
        Expect.True(!StartupUpdate.IsOff(_ => null) && StartupUpdate.IsOff(_ => "1") && StartupUpdate.IsOff(_ => " true ")
            && !StartupUpdate.IsOff(_ => "0"), "the switch");
    }

    /// <summary>
    /// A copy a program runs from is not written over; one nobody runs is, and the new
    /// build hands over to it and clears away what was set aside.
    /// </summary>
    public static void TheRunningCopyIsNeverReplaced()
    {
        // A fresh folder per run, named with a GUID, keeps runs apart and shares nothing with a
        // real install.
        string folder = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-copy-" + Guid.NewGuid().ToString("N"));
        // The old value, possibly null, is kept so finally can put the environment back as it was.
        string? previous = Environment.GetEnvironmentVariable("GALNEVIA_APP_DIR");
        Directory.CreateDirectory(folder);
        // Set before any call below, so every call in the try block sees the temporary folder as
        // GALNEVIA_APP_DIR.
        Environment.SetEnvironmentVariable("GALNEVIA_APP_DIR", folder);
        try
        {
            string copy = Path.Combine(folder, "Galnevia.exe");
            string downloaded = Path.Combine(folder, "Galnevia-0.1.1-dev.40.exe");
            // The contents are marker text, so each replacement can be checked by reading the file
            // back.
            File.WriteAllText(copy, "old build");
            File.WriteAllText(downloaded, "new build");
            List<string> lines = new List<string>();

            // Opening with FileShare.Read still allows other readers but refuses writers and
            // deletion while the handle lives, which is how a copy a window runs from is held.
            using (new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Expect.True(AppCopy.IsRunning(copy), "a file held as a running program is seen as running");
                // TryInstall answers through its return value, and its messages go to lines
                // through the callback.
                Expect.True(!Bootstrap.TryInstall(downloaded, copy, lines.Add),
                    "the copy a window runs from is not replaced");
                Expect.Equal("old build", File.ReadAllText(copy), "and keeps what it was");
            }

            // The handle closed at the end of the using block, so the same file is now free.
            Expect.True(!AppCopy.IsRunning(copy), "a file nobody holds is not running");
            Expect.True(Bootstrap.TryInstall(downloaded, copy, lines.Add), "a copy nobody runs is replaced");
            Expect.Equal("new build", File.ReadAllText(copy), "with the new file");
            Expect.True(!File.Exists(copy + ".new"), "and nothing half-written is left beside it");

            // The copy is put back to the old marker so Finish has something to write over.
            File.WriteAllText(copy, "old build");
            // cmd /c exit 0 ends at once; after WaitForExit its Id belongs to a process that has
            // already exited when Finish gets it.
            using (Process cmd = Process.Start(new ProcessStartInfo(
                       Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c exit 0")
                   { CreateNoWindow = true, UseShellExecute = false })!)
            {
                cmd.WaitForExit();
                string? started = null;
                IReadOnlyList<string>? given = null;
                // The last argument replaces starting a process: it records the path and arguments
                // and returns true, so the handover is checked without launching the copy.
                StartupOutcome outcome = StartupUpdate.Finish(downloaded, copy, cmd.Id, new[] { "--state-dir", "x" },
                    copy, (path, arguments) => { started = path; given = arguments; return true; });
                Expect.Equal(StartupOutcome.HandedOver, outcome, "the new build hands over to the copy it wrote");
                Expect.Equal("new build", File.ReadAllText(copy), "after writing itself over it");
                Expect.Equal(copy, started, "the copy is what is started");
                Expect.Same(new[] { "--state-dir", "x" }, given, "with the arguments the window had");

                string other = Path.Combine(folder, "other.exe");
                File.WriteAllText(other, "someone else");
                // other is not the copy given as the fifth argument, so Finish returns Continue
                // and writes nothing; the process id is null here.
                Expect.Equal(StartupOutcome.Continue,
                    StartupUpdate.Finish(downloaded, other, null, Array.Empty<string>(), copy, (_, _) => true),
                    "a request to write another file is refused");
                Expect.Equal("someone else", File.ReadAllText(other), "and the file stays as it was");

                // Three leftovers are planted: a set-aside old build, a half-written .new file and
                // an earlier downloaded build, dev.39.
                File.WriteAllText(Path.Combine(folder, "Galnevia.old.exe"), "x");
                File.WriteAllText(Path.Combine(folder, "Galnevia.exe.new"), "x");
                File.WriteAllText(Path.Combine(folder, "Galnevia-0.1.1-dev.39.exe"), "x");
                // RemoveWhatWasSetAside gets the copy and the running downloaded file, dev.40, and
                // both must survive.
                Bootstrap.RemoveWhatWasSetAside(copy, downloaded);
                // Ordinal order puts Galnevia- before Galnevia. because '-' sorts before '.';
                // update.log is expected to remain although none of these lines writes it.
                Expect.Same(
                    new[] { "Galnevia-0.1.1-dev.40.exe", "Galnevia.exe", "other.exe", "update.log" },
                    Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!,
                    "the leftovers are gone, the copy and the running file stay");
            }
        }
        finally
        {
            // Setting null back when there was no value removes the variable again.
            Environment.SetEnvironmentVariable("GALNEVIA_APP_DIR", previous);
            // Only IOException is swallowed, so a folder still held open stays behind without
            // failing the check.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The decisions about a PC's own update, its own channel and the watching of it.
    /// </summary>
    public static void RemoteUpdateDecisionsAndWatch()
    {
        // The hash is 64 characters, the length of a hex SHA-256.
        var update = new Galnevia.Protocol.Rest.UpdateInfo("0.1.1-dev.31", "Galnevia-0.1.1-dev.31.exe",
            1000L, new string('a', 64), DateTimeOffset.UtcNow, null, null);
        // pc builds a device with id pc on windows-x64; only online, version and features vary,
        // and later cases change Platform and Version with with-expressions.
        static Galnevia.Protocol.Rest.DeviceInfo pc(bool online, string? version, string[]? features) =>
            new("pc", "PC", online, "key", null, version, features, null, null, "windows-x64", null);
        // The feature a device must list to be updated on request; passing null as features leaves
        // it out.
        string[] can = { "update-on-request" };

        Expect.Equal("0.1.1-dev.31", RemotePcUpdate.Target(pc(true, "", can), update)?.Short,
            "an older PC that can update is brought to the newest build");
        Expect.True(RemotePcUpdate.Target(pc(true, "", can), update) is null, "a PC on the newest build is not");
        Expect.True(RemotePcUpdate.Target(pc(true, "", can), update) is null, "nor one on a newer build");
        Expect.True(RemotePcUpdate.Target(pc(true, "", null), update) is null,
            "nor one that cannot update on request");
        Expect.True(RemotePcUpdate.Target(pc(false, "", can), update) is null, "nor one that is offline");
        Expect.True(RemotePcUpdate.Target(pc(true, null, can), update) is null, "nor one that said no version");
        Expect.True(RemotePcUpdate.Target(pc(true, "", can), null) is null, "nor when the server has no build");

        Expect.Equal("dev", RemotePcUpdate.ChannelOf(pc(true, "", can)), "a build of main follows dev");
        Expect.Equal("stable", RemotePcUpdate.ChannelOf(pc(true, "", can)), "a release follows stable");
        // A with-expression copies the record and changes only Platform, so mac differs from the
        // others by platform alone.
        Galnevia.Protocol.Rest.DeviceInfo mac = pc(true, "", can) with { Platform = "mac-arm64" };
        Expect.Equal("dev-mac-arm64", RemotePcUpdate.ChannelOf(mac), "a Mac follows its own dev builds");
        // 0.2.0 has no prerelease part, so it counts as a release and the channel becomes the
        // platform's stable one.
        Expect.Equal("stable-mac-arm64", RemotePcUpdate.ChannelOf(mac with { Version = "0.2.0" }),
            "and its own releases");
        // An unrecognised platform yields null rather than a fallback to a Windows channel.
        Expect.Equal(null, RemotePcUpdate.ChannelOf(mac with { Platform = "unknown" }),
            "an unknown host platform gets no Windows channel");

        DateTimeOffset t0 = new DateTimeOffset(2026, 10, 20, 12, 0, 0, TimeSpan.Zero);
        // StartLimit is 240 s and BackLimit 180 s; each watch below starts at t0 and is fed times
        // as offsets from it.
        var timing = new RemotePcUpdateTiming { StartLimit = TimeSpan.FromMinutes(4), BackLimit = TimeSpan.FromMinutes(3) };
        // was is the version the PC ran when it was asked to update.
        BuildVersion was = BuildVersion.Parse("0.1.1-dev.31");

        // One watch follows a whole update: online at 30 s is still fetching, offline at 60 s is
        // installing, offline at 200 s is 140 s after going away, within BackLimit's 180 s, and at
        // 210 s the PC is back.
        var asked_and_back = new RemotePcUpdateWatch("pc", was, timing, t0);
        Expect.Equal(RemotePcUpdateState.Asked,
            asked_and_back.Observe([pc(true, "", can)], t0.AddSeconds(30)).State,
            "online on the old version: fetching");
        Expect.Equal(RemotePcUpdateState.Restarting,
            asked_and_back.Observe([pc(false, null, null)], t0.AddSeconds(60)).State,
            "offline: installing");
        Expect.Equal(RemotePcUpdateState.Restarting,
            asked_and_back.Observe([pc(false, null, null)], t0.AddSeconds(200)).State,
            "still offline within the limit");
        Expect.Equal(RemotePcUpdateState.Done,
            asked_and_back.Observe([pc(true, "", can)], t0.AddSeconds(210)).State,
            "back with the new version");

        // Five minutes online without ever going offline passes StartLimit's four.
        var never_began = new RemotePcUpdateWatch("pc", was, timing, t0);
        Expect.Equal(RemotePcUpdateState.GaveUp,
            never_began.Observe([pc(true, "", can)], t0.AddMinutes(5)).State,
            "a PC that never began is given up on");

        // Offline from 10 s to 240 s is 230 s away, past BackLimit's 180 s.
        var stayed_away = new RemotePcUpdateWatch("pc", was, timing, t0);
        stayed_away.Observe([pc(false, null, null)], t0.AddSeconds(10));
        Expect.Equal(RemotePcUpdateState.GaveUp,
            stayed_away.Observe([pc(false, null, null)], t0.AddMinutes(4)).State,
            "a PC that stays away is given up on");

        // Going away and coming back on the version it had counts as a failed update, not as one
        // still running.
        var same_again = new RemotePcUpdateWatch("pc", was, timing, t0);
        same_again.Observe([pc(false, null, null)], t0.AddSeconds(10));
        Expect.Equal(RemotePcUpdateState.GaveUp,
            same_again.Observe([pc(true, "", can)], t0.AddSeconds(40)).State,
            "a PC back on the old version is given up on");

        // An empty device list means the PC is no longer on the account, and the watch gives up at
        // the first observation.
        var gone = new RemotePcUpdateWatch("pc", was, timing, t0);
        Expect.Equal(RemotePcUpdateState.GaveUp, gone.Observe([], t0.AddSeconds(5)).State,
            "a PC no longer on the account is given up on");
    }

    /// <summary>
    /// Contacting a PC can mean updating it first: the window the connection is made in
    /// says so, names the version, has only a button to cancel, and says how the update
    /// is going until it connects.
    /// </summary>
    public static void ConnectingWindowDuringAnUpdate()
    {
        // Reading Handle creates the window and its controls without showing the form, so texts
        // and controls can be checked off screen.
        using var form = new ConnectingForm("Office PC");
        _ = form.Handle;

        Expect.True(!form.ShowsUpdate, "connecting plainly shows no update");
        Expect.Contains(form.ShownText, "Connecting to Office PC", "and says it connects");

        form.ShowRemoteUpdate("0.1.1-dev.31");
        Expect.True(form.ShowsUpdate, "an update of the remote PC is shown");
        Expect.Contains(form.ShownText, "Updating Office PC to 0.1.1-dev.31", "and names the version");

        // Descendants walks nested containers, so a button inside a panel is counted too; exactly
        // one button, Cancel, must exist.
        Expect.Same(new[] { "Cancel" },
            form.Controls.Cast<Control>().SelectMany(Descendants).OfType<Button>().Select(b => b.Text),
            "nothing to skip: the only button cancels the connection");

        // The detail set here shows in ShownText alongside the update title.
        form.SetRemoteUpdateDetail(RemotePcUpdateTexts.Restarting);
        Expect.Contains(form.ShownText, RemotePcUpdateTexts.Restarting, "the detail follows the update");

        // ShowConnecting must take away every Updating text, the title and the detail alike.
        form.ShowConnecting();
        Expect.True(!form.ShownText.Contains("Updating", StringComparison.Ordinal),
            "after the update the window says it connects");
    }

    /// <summary>A control and everything it holds, itself included.</summary>
    private static IEnumerable<Control> Descendants(Control control) =>
        new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Descendants));

    /// <summary>The window that says what is happening while nothing is left to press, and how it ends when the update fails.</summary>
    public static void UpdateWindow()
    {
        // The handle is forced as in the connecting window, so the controls exist before any
        // check.
        using var form = new UpdateForm("0.1.1-dev.23");
        _ = form.Handle;

        // Single() also requires there to be exactly one progress bar.
        var bar = form.Controls.OfType<ProgressBar>().Single();
        var labels = form.Controls.OfType<Label>().ToArray();
        Expect.Equal(ProgressBarStyle.Marquee, bar.Style, "before the first byte the bar moves on its own");
        Expect.True(labels.Any(l => l.Text == UpdateTexts.Updating("0.1.1-dev.23")), "the title");
        Expect.True(labels.Any(l => l.Text == UpdateTexts.Connecting), "the first detail");
        Expect.True(!form.Controls.OfType<Button>().Any(), "nothing to press: the update is not offered, it happens");
        Expect.True(!form.ControlBox, "and the window has no close button either");

        // 99614720 is 95 << 20 and 199229440 is 190 << 20, exactly half, which the bar shows as
        // 500.
        form.ShowProgress(new UpdateProgress(99614720L, 199229440L));
        // DoEvents runs the window messages waiting in the queue, so any change still pending is
        // applied before the checks read the controls.
        Application.DoEvents();
        Expect.Equal(ProgressBarStyle.Continuous, bar.Style, "with bytes the bar shows them");
        Expect.Equal(500, bar.Value, "half way");
        Expect.True(labels.Any(l => l.Text == "95 of 190 MB"), "the detail says how far");

        // Close from outside is refused while the update runs, so the form is still not disposed.
        form.Close();
        Expect.True(!form.IsDisposed, "closing by hand does nothing while the update runs");

        // A second form for the failure case keeps the first one's state out of it.
        using (var failing = new UpdateForm("0.1.1-dev.24"))
        {
            _ = failing.Handle;
            // Fail shows the reason on the window, and the form is then expected to end by itself
            // with DialogResult Cancel.
            failing.Fail("the hash is wrong");
            Application.DoEvents();
            Expect.True(failing.Controls.OfType<Label>().Any(l => l.Text == UpdateTexts.Failed("the hash is wrong")),
                "a failure is said on the window");
            // Either way of ending counts, disposed or hidden with Cancel set, and the check waits
            // for one of them.
            Pump.Until(() => failing.IsDisposed || (!failing.Visible && failing.DialogResult == DialogResult.Cancel),
                "the failed update to go on by itself", 8000);
            Expect.Equal(DialogResult.Cancel, failing.DialogResult, "and the program goes on as it is");
        }
    }

    /// <summary>One Galnevia per person, and the way a new one hands over to the one there is.</summary>
    public static void OneGalneviaPerPerson()
    {
        // A unique path per run keeps the mutex name from meeting that of a real Galnevia.
        string state = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-single-" + Guid.NewGuid().ToString("N"));

        // NameFor ignores case and a trailing backslash: the upper-cased path with \ added gives
        // the same name.
        Expect.Equal(SingleWindows.NameFor(state), SingleWindows.NameFor(state.ToUpperInvariant() + "\\"),
            "the same directory, whatever the case and the slash");
        Expect.True(SingleWindows.NameFor(state) != SingleWindows.NameFor(state + "-other"), "another directory, another name");
        // The Local\ prefix puts the kernel object in the current logon session's namespace, so
        // other sessions get their own.
        Expect.True(SingleWindows.NameFor(state).StartsWith(@"Local\", StringComparison.Ordinal),
            "one per logon session");
        Expect.True(SingleWindows.ShowMessageFor(state) != 0, "the message that brings the windows forward");

        // The other starts try on threads of their own: a mutex belongs to the thread that took it.
        SingleWindows? TryTakeHere(TimeSpan wait, bool keep = false)
        {
            SingleWindows? taken = null;
            // taken is read only after Join, so the value written on the worker thread is seen;
            // without keep it is disposed on that same thread, the one that owns it.
            Thread attempt = new Thread(() => { taken = SingleWindows.TryTake(state, wait); if (!keep) taken?.Dispose(); });
            attempt.Start();
            attempt.Join();
            return taken;
        }

        // The first take runs on this thread with no wait and holds until the using block ends.
        using (SingleWindows? first = SingleWindows.TryTake(state, TimeSpan.Zero))
        {
            Expect.True(first is not null, "the first start takes the windows");
            Expect.True(TryTakeHere(TimeSpan.Zero) is null, "a second start finds them taken");
            // Even 200 ms of waiting fails while first is held.
            Expect.True(TryTakeHere(TimeSpan.FromMilliseconds(200)) is null,
                "and a process the work is handed to waits while they are held");
        }
        Expect.True(TryTakeHere(TimeSpan.Zero) is not null, "once let go, they are free");
        // keep: true lets the worker thread end without disposing its take, like an owner that
        // quit without letting go.
        TryTakeHere(TimeSpan.Zero, keep: true);

        // The next take, waiting up to a second, must still succeed after that abandoned hold.
        using (SingleWindows? free = SingleWindows.TryTake(state, TimeSpan.FromSeconds(1)))
            Expect.True(free is not null, "a Galnevia that ended without letting go leaves the windows free");

        // The signal a new process gives when its first window is up.
        using (HandoverSignal signal = HandoverSignal.Create())
        {
            var startInfo = new ProcessStartInfo("x.exe");
            // PassTo writes the name into startInfo's environment only, not into this process.
            signal.PassTo(startInfo);
            Expect.Equal(signal.Name, startInfo.Environment["GALNEVIA_HANDOVER_SIGNAL"],
                "the name is in the environment of the new process");

            // Saved so finally can put back whatever this process had.
            string? mine = Environment.GetEnvironmentVariable("GALNEVIA_HANDOVER_SIGNAL");
            try
            {
                Environment.SetEnvironmentVariable("GALNEVIA_HANDOVER_SIGNAL", signal.Name);
                // Received reads the name and removes the variable in the same call.
                Expect.Equal(signal.Name, HandoverSignal.Received(), "the new process finds it");
                Expect.True(Environment.GetEnvironmentVariable("GALNEVIA_HANDOVER_SIGNAL") is null,
                    "and takes it out, so the processes it starts do not get it");
                // A name outside the program's own, here under Global\, gives null.
                Environment.SetEnvironmentVariable("GALNEVIA_HANDOVER_SIGNAL", @"Global\SomethingElse");
                Expect.True(HandoverSignal.Received() is null, "a name that is not of the program is ignored");
            }
            finally { Environment.SetEnvironmentVariable("GALNEVIA_HANDOVER_SIGNAL", mine); }

            // ping -n 4 sends four echoes about a second apart, so cmd stays alive well past the
            // 300 ms wait.
            using (Process waiting = Quiet("/c ping -n 4 127.0.0.1 >nul"))
            {
                Expect.Equal(WindowHandover.StillStarting, signal.WaitFor(waiting, TimeSpan.FromMilliseconds(300)),
                    "a process that says nothing is still starting");
                // Say sets the signal by name, as the new process does once its window is up, so
                // the next WaitFor returns Shown though the process still runs.
                HandoverSignal.Say(signal.Name);
                Expect.Equal(WindowHandover.Shown, signal.WaitFor(waiting, TimeSpan.FromSeconds(5)),
                    "one that said its window is up");
                // Killed so the ping does not outlive the check.
                waiting.Kill();
            }
        }

        // A fresh signal that nobody sets: the process ends first, and WaitFor reports Ended.
        using (HandoverSignal signal = HandoverSignal.Create())
        using (Process ending = Quiet("/c exit 3"))
        {
            Expect.Equal(WindowHandover.Ended, signal.WaitFor(ending, TimeSpan.FromSeconds(10)),
                "a process that ends without a word has ended");
            Expect.Equal(3, ending.ExitCode, "with its code");
        }

        // Saying a name no signal was created with must not throw; the method goes on.
        HandoverSignal.Say("Local\\Galnevia.Handover.gone");
        using (var splash = new SplashForm(SplashTexts.Starting, SplashTexts.OneMoment))
        {
            _ = splash.Handle;
            // ShownText joins the two lines with Environment.NewLine.
            Expect.Equal(SplashTexts.Starting + Environment.NewLine + SplashTexts.OneMoment, splash.ShownText,
                "the splash says the program starts");
            Expect.True(splash.ShowInTaskbar && !splash.ControlBox, "on the taskbar, without a close button");
            Expect.Equal(ProgressBarStyle.Marquee, splash.Controls.OfType<ProgressBar>().Single().Style,
                "and a bar that moves");

            // Say replaces both lines; the title is the same text the update window uses.
            splash.Say(UpdateTexts.Updating("0.1.1-dev.40"), SplashTexts.PuttingInPlace);
            Expect.Contains(splash.ShownText, "Updating Galnevia to 0.1.1-dev.40", "the words change as the start goes on");

            // As with the update window, Close from outside is ignored; only CloseForGood ends and
            // disposes the splash.
            splash.Close();
            Expect.True(!splash.IsDisposed, "closing by hand does nothing");
            splash.CloseForGood();
            Expect.True(splash.IsDisposed, "the program closes it");
        }

        int showMessage = SingleWindows.ShowMessageFor(state);
        int picked = 0;
        // The callback counts how often the window would be brought forward and returns null.
        var filter = new BringForwardFilter(showMessage, () => { picked++; return null; });
        // copied carries the show message for this state directory and ordinary another message
        // number; only the number tells them apart.
        var copied = Message.Create(IntPtr.Zero, showMessage, IntPtr.Zero, IntPtr.Zero);
        var ordinary = Message.Create(IntPtr.Zero, 0x0400, IntPtr.Zero, IntPtr.Zero);
        Expect.True(filter.PreFilterMessage(ref copied), "the message is the filter's");
        // Returning true keeps the message from being dispatched further, so each copy of the
        // broadcast is swallowed.
        Expect.True(filter.PreFilterMessage(ref copied), "every copy of the broadcast is");
        Expect.True(!filter.PreFilterMessage(ref ordinary), "other messages are not");
        // picked is 1 after two accepted copies, so the second copy was swallowed without calling
        // back.
        Expect.Equal(1, picked, "a burst brings the window forward once");
    }

    /// <summary>Starts cmd.exe with the given arguments, without a window.</summary>
    private static Process Quiet(string arguments) =>
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arguments)
        { CreateNoWindow = true, UseShellExecute = false })!;
}
