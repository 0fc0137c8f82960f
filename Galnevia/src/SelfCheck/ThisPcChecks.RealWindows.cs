/*
 * Drives the client's real windows through a Harness per case and then reads back what its Server
 * recorded, what its Pc counted and what its Launcher was asked. Most cases call MakePrepared
 * before SignIn, because the prepared state decides whether closing the list hides it, whether the
 * strip offers Remove or Update, and whether a stopped service is started. Pump.Until and
 * UntilStrip wait for effects the shell produces later, so a check does not read state too early.
 * RemoteAccessSwitch and StartupUpdate.WithTray are also called directly, with no windows.
 * VaultThroughTheShell runs its steps in order in one folder that it always deletes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.ThisPc;
using Galnevia.Client.UI;
using Galnevia.Client.Updates;
using Galnevia.Host.Service.Setup;
using Galnevia.Host.Service.Setup.ThisPc;
using Galnevia.Host.Service.Supervision;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Checks of this PC walked through the real windows: naming PCs, taking a newer build the
/// server asks for, staying in the tray, offering a newer build on the strip and keeping
/// remote access on.
/// </summary>
internal static partial class ThisPcChecks
{
    /// <summary>
    /// PCs of the account and PCs added by their number are named from the device list; an empty
    /// name or the PC's own name gives its own name back, and a server that keeps no names says so.
    /// </summary>
    public static void PcsAreNamedThroughTheShell()
    {
        using Harness harness = Harness.Start(null, false, false); // a build that is not installed: not this PC
        // The account's PC starts with no label, so every name shown for it below comes either
        // from a rename or from the PC's own name "Office PC".
        harness.Server.Add("office-id", "Office PC", canUsePassword: true);
        harness.Server.OtherPcs["482913658"] = true;
        // The rename steps below use rows of the device list that signing in opens.
        harness.SignIn();

        DeviceListForm list = harness.Shell.DeviceList!;
        Pump.Until(() => list.Devices.Count == 1, "the list to arrive");
        Realize(list);

        // Written in the same "VERB route" form as the entries of Server.Requests, so later checks
        // can count the exact PUTs made to this PC's label route.
        string path = "PUT " + RestRoutes.DeviceLabel("office-id");

        // Each step looks the row up again rather than keeping one, so every check sees what the
        // list shows after the last change.
        DeviceRow pc = RowWithId(list, "office-id");
        // With no label, Name and PcName are both "Office PC". A rename must change only Name, as
        // the checks after it show.
        Expect.True(pc is not null && pc.Name == "Office PC" && pc.PcName == "Office PC",
            "a PC nobody named is shown by its own name");
        // RenamePcAsync returns null when the rename succeeded and a message otherwise, as the
        // refused rename further down shows.
        Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "office-id")!, "Кабинет")),
            "a PC of the account is named");
        // The label is checked on the server itself, not only in the list, so a list that only
        // changed locally would fail here.
        Expect.Equal("Кабинет", harness.Server.LabelOf("office-id"), "the server keeps the name");
        pc = RowWithId(list, "office-id");
        Expect.True(pc is not null && pc.Name == "Кабинет" && pc.PcName == "Office PC",
            "the list shows the name, and knows the name of the PC itself");
        // The card chosen here stays selected, so the card check after the name is cleared still
        // reads this PC's card.
        list.Choose("office-id");
        Expect.True(list.CardLines.Contains(("NAME IN WINDOWS", "Office PC")),
            "and the card names the PC itself");

        // What the server keeps is taken after a refresh, and the list with it.
        Await(harness.Shell.RefreshDevicesAsync());
        // After the refresh the name must still be "Кабинет", so the list takes labels from the
        // server's reply and does not lose a local rename.
        Expect.Equal("Кабинет", RowWithId(list, "office-id")!.Name, "a refresh shows the name the server keeps");

        // An empty name gives the PC its own name back.
        Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "office-id")!, string.Empty)),
            "an empty name is allowed");
        // An empty name clears the server label to null, and the row falls back to PcName, which
        // is "Office PC".
        Expect.True(harness.Server.LabelOf("office-id") is null
                && RowWithId(list, "office-id")!.Name == "Office PC",
            "it gives the PC its own name back");
        // This reads the card chosen earlier: once the PC has no label, the "NAME IN WINDOWS" line
        // goes away because it would only repeat the name.
        Expect.True(list.CardLines.All(line => line.Name != "NAME IN WINDOWS"),
            "and the card has no line for it");

        // The name of the PC itself is no name for it, whatever it was told before.
        Await(harness.Shell.RenamePcAsync(RowWithId(list, "office-id")!, "Кабинет"));
        // The label is "Кабинет" again here. The count taken now is compared after the next rename
        // to prove that exactly one PUT is sent.
        int putsBefore = harness.Server.Requests.Count(request => request == path);
        {
            // Giving the PC's own name is handled like an empty name: it clears the label instead
            // of storing a copy of the PC's own name.
            Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "office-id")!, "Office PC")),
                "the name of the PC itself is no name of the account either");
            // One more PUT and no label: for example, if putsBefore is 2, the count must be 3. So
            // the server is told to forget the label, and the call is not simply skipped.
            Expect.True(harness.Server.LabelOf("office-id") is null
                    && harness.Server.Requests.Count(request => request == path)
                       == putsBefore + 1,
                "the server is told to forget the name");
        }

        // A server older than the names answers a rename of one of its PCs with a 404, and the
        // window says so instead of carrying on.
        harness.Server.LabelStatus = HttpStatusCode.NotFound;
        {
            // Every label call now gets a 404. The message returned must say that names are not
            // kept, instead of treating the rename as done.
            Expect.Contains(Await(harness.Shell.RenamePcAsync(RowWithId(list, "office-id")!, "Кабинет")),
                "does not keep names", "a server older than the names says so");
            // The label was cleared two steps earlier, so the unchanged row still shows "Office
            // PC" and not the refused "Кабинет".
            Expect.Equal("Office PC", RowWithId(list, "office-id")!.Name, "and the list is as it was");
        }
        // The success answer comes back before the PCs added by number are renamed, so no refused
        // call carries into those steps.
        harness.Server.LabelStatus = HttpStatusCode.NoContent;

        // A PC added by its number may be named too, once it has let this account in.
        harness.Server.AddedPcs.Add(new AddedPcInfo(
            "482913658", null, Exists: true, Online: true,
            Name: "DESKTOP-TEST01", Owner: "owner1", DateTimeOffset.UtcNow, null));
        // The refresh is what brings the newly listed added PC into the list as a row.
        Await(harness.Shell.RefreshDevicesAsync());
        {
            // An added PC that reported its name and owner shows them: Name and PcName are both
            // "DESKTOP-TEST01" and Owner is "owner1".
            DeviceRow added = RowWithId(list, "482913658")!;
            Expect.True(added is not null && added.Name == "DESKTOP-TEST01"
                    && added.PcName == "DESKTOP-TEST01" && added.Owner == "owner1",
                "a PC added by its number goes by its own name once it let the account in");
            // The rename of an added PC must succeed the same way a rename of an account PC does.
            Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "482913658")!, "Ноутбук")),
                "it is named");
            // An added PC is named through its AddedPc route, not through the label route used for
            // the account's PC.
            Expect.True(harness.Server.Requests.Contains("PUT " + RestRoutes.AddedPc("482913658")),
                "with the call that adds it");
            // The row is read again after the rename. The new Name must sit next to the reported
            // PcName and Owner, not replace them.
            added = RowWithId(list, "482913658")!;
            Expect.True(added is not null && added.Name == "Ноутбук"
                    && added.PcName == "DESKTOP-TEST01" && added.Owner == "owner1",
                "the list shows the name and still knows the PC and its owner");
            // Choosing this row moves the card from the account's PC to the added one.
            list.Choose("482913658");
            Expect.True(list.CardLines.Contains(("NAME IN WINDOWS", "DESKTOP-TEST01")),
                "the card names the PC itself");

            // Its own name is no name for it either.
            Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "482913658")!, "DESKTOP-TEST01")),
                "its own name given back");
            // Renaming to the reported name clears the given name, just as it did for the
            // account's PC.
            Expect.Equal("DESKTOP-TEST01",
                RowWithId(list, "482913658")!.Name, "is its name again");
        }

        // One that has not let the account in goes by its number.
        harness.Server.AddedPcs.Clear();
        // Clearing the list and adding the same number with no reported name or owner stands for a
        // PC that has not let the account in.
        harness.Server.AddedPcs.Add(new AddedPcInfo(
            "482913658", null, Exists: true, Online: true,
            Name: null, Owner: null, DateTimeOffset.UtcNow, null));
        // The refresh replaces the earlier row with this entry, which reports no name.
        Await(harness.Shell.RefreshDevicesAsync());
        {
            // With no reported name the row shows the number in groups of three: "482913658"
            // becomes "482 913 658".
            Expect.Equal("482 913 658", RowWithId(list, "482913658")!.Name,
                "one that has not let the account in goes by its number");
            // Naming does not depend on a reported name: a PC known only by its number can still
            // be named.
            Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "482913658")!, "Гостевой")),
                "and can be named all the same");
            Expect.Equal("Гостевой", RowWithId(list, "482913658")!.Name, "which the list shows");
            // Clearing the name of this PC also succeeds.
            Expect.Equal(null, Await(harness.Shell.RenamePcAsync(RowWithId(list, "482913658")!, string.Empty)),
                "an empty name is allowed here too");
            // The fallback is the grouped number, because no reported name exists to go back to.
            Expect.Equal("482 913 658", RowWithId(list, "482913658")!.Name, "and gives the number back");
        }
    }

    /// <summary>
    /// A build the server turns away by a version goes for the newer one instead of asking anybody
    /// — and takes nothing when there is nothing newer.
    /// </summary>
    public static void ABuildTheServerTurnsDownGoesForTheNewOne()
    {
        // One row, with platform "windows-x64", serves as the device the requirement arrives with
        // in all three cases below.
        DeviceRow row = new DeviceRow("b", "lab-vm", true, null, false, null, null, false, null, null,
            "windows-x64");

        // Each case starts its own Harness, so NewerBuildOut from one case cannot carry into the
        // next.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath))
        {
            harness.MakePrepared();
            harness.SignIn();

            // The first version is the oldest build the server lets in and the second is the
            // newest. The newest one, "99.0.0-dev.2", must be chosen.
            harness.Shell.OnUpdateRequired(new UpdateRequirement("98.0.0", "99.0.0-dev.2"), row);
            // Reading Short from NewerBuildOut shows which build the windows settled on.
            Expect.True(harness.Shell.NewerBuildOut?.Short == "99.0.0-dev.2", "the windows know the build to take");
            // No launcher request may be made: the requirement is only recorded and never installs
            // anything.
            Expect.Equal(0, harness.Launcher.Requests.Count, "and nobody is asked anything");
        }

        // Without a newest build the oldest one the server lets in is the one to move on to.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath))
        {
            harness.MakePrepared();
            harness.SignIn();

            // With no newest build, the oldest allowed build, "98.0.0", is the target.
            harness.Shell.OnUpdateRequired(new UpdateRequirement("98.0.0", null), row);
            Expect.True(harness.Shell.NewerBuildOut?.Short == "98.0.0",
                "without a newest build the oldest one the server lets in is the one to take");
        }

        // A build no newer than this one is nothing to go for.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath))
        {
            harness.MakePrepared();
            harness.SignIn();

            // "0.0.1" and "0.0.2" are both no newer than the running build, so NewerBuildOut stays
            // null.
            harness.Shell.OnUpdateRequired(new UpdateRequirement("0.0.1", "0.0.2"), row);
            Expect.True(harness.Shell.NewerBuildOut is null, "a build no newer than these windows is nothing to take");
        }

        // The connection failures are said in the language of the windows.
        ClientSignalingException construction = new ClientSignalingException(
            "Galnevia needs an update: the server no longer lets this version in.",
            true, null);

        Tr.Use(UiLanguage.Russian);
        try
        {
            // The English message passed in is not what is shown: ConnectFailure must give the
            // Russian banner text in its place.
            Expect.Contains(SessionTexts.ConnectFailure(construction), "Нужно обновление",
                "the banner speaks the language of the windows");
            Expect.Contains(SessionTexts.ConnectFailure(new RemoteSessionException(
                RemoteSessionError.Ticket, "The server gave no ticket for the session.", null)),
                "разрешение", "and so does the line about a ticket");
        }
        finally
        {
            Tr.Use(UiLanguage.English);
        }
    }

    /// <summary>
    /// Closing the device list of a prepared PC leaves the program in the tray, and Exit is the
    /// way out that stops remote access.
    /// </summary>
    public static void TheProgramStaysInTheTray()
    {
        // A prepared PC nobody works on: closing the window hides it, and the icon brings it back.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true))
        {
            harness.MakePrepared();
            harness.SignIn();

            // The null-forgiving operator only quiets the compiler. The check after it still fails
            // if no tray icon was made.
            TrayIcon tray = harness.Shell.Tray!;
            Expect.True(tray is not null, "the program has its icon in the tray");
            // Open, the separator and Exit.
            Expect.Same(new[] { "Open Galnevia", string.Empty, "Exit" },
                tray.Items.Cast<ToolStripItem>().Select(item => item.Text ?? string.Empty),
                "with the window and Exit in its menu");

            DeviceListForm window = harness.Shell.DeviceList!;
            window.Close();
            // A closed window that is not disposed and is still the shell's DeviceList shows that
            // closing only hid it.
            Expect.True(!window.IsDisposed && window == harness.Shell.DeviceList,
                "closing the device list does not end the program");
            Expect.True(harness.Shell.InTray, "it is in the tray");
            // Hiding into the tray must not touch the service, so Stops is still 0.
            Expect.Equal(0, harness.Pc.Stops, "and remote access stays on");

            // ComeForward returns the window it brings up. Comparing by reference proves it is the
            // same hidden list, not a new one.
            Expect.True(window == harness.Shell.ComeForward(), "the icon brings the device list back");
            Expect.True(!harness.Shell.InTray, "and the windows are out of the tray");

            // Exit stops remote access, and the program ends with it.
            Await(harness.Shell.ExitFromTrayAsync());
            // Exit stops the service exactly once, and the stopped state is then read from the
            // Pc's service details.
            Expect.Equal(1, harness.Pc.Stops, "Exit stops the service");
            Expect.Equal(ServiceRunState.Stopped, harness.Pc.Service.State, "remote access is off");
            // A null Tray is how these checks tell that the program has ended.
            Expect.True(harness.Shell.Tray is null, "and the program has ended");
        }

        // When Windows refuses to stop the service, the program still ends.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true))
        {
            harness.MakePrepared();
            harness.SignIn();

            // The stop is refused this time. Exit must still count one stop attempt and still end
            // the program.
            harness.Pc.SwitchRefusal = new Win32Exception(5);
            Await(harness.Shell.ExitFromTrayAsync());
            Expect.Equal(1, harness.Pc.Stops, "a service of an older setup is asked to stop as well");
            Expect.True(harness.Shell.Tray is null, "and the program ends although Windows refused");
        }

        // On a PC that is not prepared the window closing is the offer being turned down, and
        // the program ends like any other.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true))
        {
            harness.SignIn();
            // The wait covers both the one launcher request for the offer and the end of SetupRun,
            // so the window is closed only after the offer was declined.
            Pump.Until(() => harness.Launcher.Requests.Count == 1 && harness.Shell.SetupRun.IsCompleted,
                "the offer of the preparation to be declined");

            DeviceListForm window = harness.Shell.DeviceList!;
            window.Close();
            // On this PC closing disposes the window, the opposite of the prepared case above.
            Expect.True(window.IsDisposed && harness.Shell.Tray is null,
                "on a PC that is not prepared closing the window ends the program");
            // No service was set up, so nothing is stopped.
            Expect.Equal(0, harness.Pc.Stops, "and touches no service");
        }

        // Signing out closes the device list rather than hiding it.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true))
        {
            harness.MakePrepared();
            harness.SignIn();

            DeviceListForm window = harness.Shell.DeviceList!;
            // Signing out must dispose the list, not hide it. A hidden list would leave the old
            // account's devices behind.
            harness.Shell.SignOut(null);
            Expect.True(window.IsDisposed && harness.Shell.DeviceList is null,
                "signing out on a prepared PC closes the device list, not hides it");
            // After signing out the tray icon remains and the windows are not in the tray, because
            // the sign-in has to be seen.
            Expect.True(!harness.Shell.InTray && harness.Shell.Tray is not null,
                "and the program goes on with the sign-in");
        }

        // Started with the tray switch the start shows no window at all, and signing in keeps
        // it in the tray.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true, startInTray: true))
        {
            harness.MakePrepared();
            // Before sign-in no MainForm exists, because the tray start shows nothing.
            Expect.True(harness.Shell.InTray && harness.Shell.MainForm is null,
                "a start in the tray shows no window");

            harness.SignIn();
            // Signing in does not bring the windows out of the tray, yet the device list is made
            // and the icon can bring it forward.
            Expect.True(harness.Shell.InTray, "and signing in by itself keeps it in the tray");
            Expect.True(harness.Shell.DeviceList == harness.Shell.ComeForward(),
                "and the icon brings the device list");
        }

        // The next version starts in the tray only when the windows are in the tray, and a
        // connection this start was given is not made again.
        Expect.Same(
            new[] { "--state-dir", "x" },
            StartupUpdate.WithTray(new[] { "--state-dir", "x", "--tray" }, inTray: false),
            "windows on the screen start the next version on the screen");
        // "--connect" and its id are both removed, leaving only "--state-dir x", so the next
        // version does not connect again.
        Expect.Same(
            new[] { "--state-dir", "x" },
            StartupUpdate.WithTray(new[] { "--connect", "id-1", "--state-dir", "x" }, inTray: false),
            "a connection this start was given is not made again by the next one");
        // "--tray" already present with inTray true gives exactly one "--tray", not two.
        Expect.Same(new[] { "--state-dir", "x", "--tray" },
            StartupUpdate.WithTray(new[] { "--state-dir", "x", "--tray" }, inTray: true),
            "windows in the tray start it in the tray, once");
    }

    /// <summary>
    /// A prepared PC is offered a newer build on the strip — one the server announces or one
    /// already installed — and a session on this PC takes the offer away.
    /// </summary>
    public static void ANewerBuildIsOfferedOnTheStrip()
    {
        // A prepared PC, and then a newer build out.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath))
        {
            // Without MakePrepared the strip would not reach Ready with Remove.
            harness.MakePrepared();
            harness.SignIn();
            ThisPcStrip strip = harness.Shell.DeviceList!.Strip!;
            // The strip starts on Remove, so the switch to Update below is a change that can be
            // seen.
            UntilStrip(strip, shown => shown.ShownKind == ThisPcKind.Good && shown.ButtonText == "Remove",
                "the strip to say the PC is ready");

            // A newer build announced while the list is on the screen is offered on the strip.
            harness.Shell.OnNewerBuildOut(BuildVersion.Parse("99.0.0-dev.1"));
            // The announced build takes the place of Remove on the same button.
            UntilStrip(strip, shown => shown.ButtonShown && shown.ButtonText == "Update",
                "the strip to offer the build instead of the removal");
            Expect.Contains(strip.ShownText, "Galnevia 99.0.0-dev.1 is out",
                "and to say which build is out");
            // The build shown on the strip and the build the shell keeps must agree.
            Expect.True(harness.Shell.NewerBuildOut?.Short == "99.0.0-dev.1", "the windows know the build");

            // Nothing is installed by the offer alone.
            Expect.Equal(0, harness.Launcher.Requests.Count, "nothing is installed by the window");

            // A session on this PC takes it away: the Update button waits out every session, and
            // an offer the window cannot act on is no offer.
            harness.Pc.Live = new HostLiveStatus(
                "Running", 5100, "Active",
                DateTimeOffset.UtcNow, null,
                0, DateTimeOffset.UtcNow);
            // Setting Live changes nothing until this refresh reads it.
            Await(harness.Shell.PcController.RefreshAsync());
            // The offer goes away and Remove returns while the status says a session is running.
            UntilStrip(strip, shown => shown.ButtonShown && shown.ButtonText == "Remove",
                "a session on this PC to take the offer away");
        }

        // An installed build newer than this one is offered too, and the windows stay on the
        // screen.
        using (Harness harness = Harness.Start())
        {
            // MakePrepared comes first. The Summary is then changed to report an installed build
            // newer than the running one.
            harness.MakePrepared();
            // Version "0.3.0+new" is shown as "0.3.0": the part after "+" is not part of Short or
            // of the strip text.
            harness.Pc.Summary = Harness.ReadySummary() with { Version = "0.3.0+new", ExecutableSha256 = "nn11" };
            harness.SignIn();
            ThisPcStrip strip = harness.Shell.DeviceList!.Strip!;

            // No announcement is made here: the offer comes only from the installed version in the
            // Summary.
            UntilStrip(strip, shown => shown.ButtonShown && shown.ButtonText == "Update",
                "the strip to offer the installed build");
            Expect.Contains(strip.ShownText, "A new version of Galnevia is ready: 0.3.0",
                "and to say it is ready");
            // The windows must not go into the tray on their own while this offer waits.
            Expect.True(harness.Shell.NewerBuildOut?.Short == "0.3.0" && !harness.Shell.InTray,
                "the windows on the screen know the build and wait");
        }

        // A start given a device code connects to that device.
        using (Harness harness = Harness.Start(
            runningPath: Harness.InstalledPath,
            connectOnStart: "00112233445566778899aabbccddeeff"))
        {
            // No connect call is made below; only the device code given at start may lead the list
            // to this message.
            harness.MakePrepared();
            harness.SignIn();
            DeviceListForm list = harness.Shell.DeviceList!;

            // The wait ends only when the list's message mentions the PC in use.
            Pump.Until(() => list.MessageText.Contains("the PC you are using", StringComparison.Ordinal),
                "the start to connect to the device it was given");
        }
    }

    /// <summary>
    /// The program turns remote access on when it can, keeps it on under the tray icon, mends
    /// with the setup what it cannot turn on itself, and sees a session on this PC.
    /// </summary>
    public static void RemoteAccessFollowsTheProgram()
    {
        (string Case, ServiceRunState State, HostSetupPhase Phase, bool Busy, bool Mismatch, bool ExpectStarted)[] cases =
        {
            ("a stopped service", ServiceRunState.Stopped, HostSetupPhase.Ready, false, false, true),
            ("a running service", ServiceRunState.Running, HostSetupPhase.Ready, false, false, false),
            // What a reboot or the setup without the switch leaves: nothing started it yet.
            ("a PC that waits for a restart", ServiceRunState.Stopped, HostSetupPhase.RestartRequired, false, false, false),
            // Never the right thing to turn on, whatever state the service is said to be in.
            ("a setup that did not end", ServiceRunState.Stopped, HostSetupPhase.InProgress, false, false, false),
            ("a setup at work", ServiceRunState.Stopped, HostSetupPhase.Ready, true, false, false),
            // Windows refuses the switch: nothing is started, and that is a failure.
            ("a service of an older setup", ServiceRunState.Stopped, HostSetupPhase.Ready, false, true, false),
        };
        // Each case builds its own PC and calls TurnOn once. Only the first case expects the
        // service to be started.
        foreach ((string name, ServiceRunState state, HostSetupPhase phase, bool busy, bool mismatch, bool started) in cases)
        {
            // One object is used as the Service, Summary and Switch, so its SetupLocked and
            // SwitchRefusal are what TurnOn sees.
            StandInPc pc = new()
            {
                Service = new ServiceDetails(state,
                    Harness.InstalledPath,
                    ProcessId: null),
                Summary = Harness.ReadySummary() with { Phase = phase },
                SetupLocked = busy,
                SwitchRefusal = mismatch ? new Win32Exception(5) : null,
            };

            // SetupLockHeld ignores its argument and returns SetupLocked, which makes the "setup
            // at work" case busy.
            SwitchOutcome outcome = RemoteAccessSwitch.TurnOn(new ThisPcServices
            {
                Service = pc, Summary = pc, Switch = pc, SetupLockHeld = _ => pc.SetupLocked,
            });
            // Done must match the expected start. Outcome.Text is added to the message so a
            // failing case shows why.
            Expect.True(outcome.Done == started, $"{name}: started {started} ({outcome.Text})");
            // Failed is true only for the refused switch. A running service, a PC awaiting
            // restart, a partial setup and a busy setup are not failures.
            Expect.True(outcome.Failed == mismatch, $"{name}: failed {mismatch}");
        }

        // Without the switch there is nothing to act with, whatever the state is.
        Expect.True(!RemoteAccessSwitch.TurnOn(new ThisPcServices()).Done, "a window without the switch starts nothing");

        // The start of the program starts a stopped service on a prepared PC.
        {
            using Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true,
                before: pc =>
                {
                    // buildHost shapes the PC before the program starts, so the start itself finds
                    // the stopped service without SignIn or MakePrepared.
                    pc.Service = new ServiceDetails(ServiceRunState.Stopped, Harness.InstalledPath, ProcessId: null);
                    pc.Summary = Harness.ReadySummary();
                });

            // One start is counted, and the service is then expected to be running.
            Pump.Until(() => harness.Pc.Starts == 1, "the start of the program to start the service");
            Expect.Equal(ServiceRunState.Running, harness.Pc.Service.State, "remote access is on");
        }

        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath, withSwitch: true))
        {
            harness.MakePrepared();
            harness.SignIn();
            // The service is stopped after sign-in. Only the refresh below lets the shell notice
            // it.
            harness.Pc.Service = new ServiceDetails(ServiceRunState.Stopped,
                Harness.InstalledPath, ProcessId: null);

            // A service that stopped is started again by this window, without the setup.
            Await(harness.Shell.RefreshDevicesAsync());
            // Waiting for SetupRun to complete before counting launcher requests keeps the zero
            // from being read too early.
            Pump.Until(() => harness.Pc.Starts == 1, "a service that stopped to be started with the rights of the person");
            Pump.Until(() => harness.Shell.SetupRun.IsCompleted, "that to end");
            Expect.Equal(0, harness.Launcher.Requests.Count, "without the setup and its question of Windows");

            // And stopped again by hand: still without the setup.
            harness.Pc.Service = new ServiceDetails(ServiceRunState.Stopped,
                Harness.InstalledPath, ProcessId: null);
            Await(harness.Shell.RefreshDevicesAsync());
            // The count grows to 2, so each refresh that finds the service stopped starts it
            // again.
            Pump.Until(() => harness.Pc.Starts == 2, "a service that stopped after it ran to be started by hand again");
            Pump.Until(() => harness.Shell.SetupRun.IsCompleted, "that to end");
            Expect.Equal(0, harness.Launcher.Requests.Count, "still without the setup");

            // A service Windows refuses to start is mended by the setup after one try.
            harness.Pc.SwitchRefusal = new Win32Exception(5);
            harness.Pc.Service = new ServiceDetails(ServiceRunState.Stopped,
                Harness.InstalledPath, ProcessId: null);
            // The refused switch makes the next start attempt fail.
            Await(harness.Shell.RefreshDevicesAsync());
            Pump.Until(() => harness.Launcher.Requests.Count == 1,
                "a service that cannot be started by hand to be mended by the setup");
            // Starts counts tries, not successes: two earlier starts plus the one refused try
            // gives 3, and only then is the setup launched.
            Expect.Equal(3, harness.Pc.Starts, "after one try by hand");
        }

        // A PC whose display adapter is gone is mended only once the windows are opened.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath,
            withSwitch: true))
        {
            harness.MakePrepared();
            harness.SignIn();
            // On a prepared PC closing the list puts the windows in the tray, which the next check
            // confirms.
            harness.Shell.DeviceList!.Close();
            Expect.True(harness.Shell.InTray, "the windows are in the tray");

            // A missing display adapter is waited out while the windows are in the tray.
            harness.Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.NotInstalled, null, 0, null);
            // The refresh sees the missing adapter while the windows are hidden, so the setup has
            // to wait.
            Await(harness.Shell.RefreshDevicesAsync());
            Pause(900);
            Pump.Until(() => harness.Shell.SetupRun.IsCompleted, "the wait to end");
            // The wait has ended, and still no launcher request is made while the windows stay in
            // the tray.
            Expect.Equal(0, harness.Launcher.Requests.Count, "no setup comes up while the windows are in the tray");

            // Brought forward, the windows open the setup to mend the PC.
            harness.Shell.ComeForward();
            // Bringing the windows forward is what launches the setup.
            Pump.Until(() => harness.Launcher.Requests.Count == 1, "the setup to mend the PC once the windows are opened");
        }

        // A PC whose display adapter is back by the end of the wait needs no setup.
        using (Harness harness = Harness.Start(runningPath: Harness.InstalledPath,
            withSwitch: true))
        {
            harness.MakePrepared();
            harness.SignIn();
            // The list stays on screen here, so only the adapter returning can keep the setup from
            // launching.
            harness.Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.NotInstalled, null, 0, null);
            Await(harness.Shell.RefreshDevicesAsync());

            // The adapter comes back before the wait is over, so the check at the end of the wait
            // finds it present.
            harness.Pc.Display = new DisplayDeviceStatus(DisplayDeviceState.Working, "ROOT\\DISPLAY\\0000", 0, null);
            Pause(900);
            Pump.Until(() => harness.Shell.SetupRun.IsCompleted, "the wait to end");
            // No launcher request is made, because the PC was well again when the wait ended.
            Expect.Equal(0, harness.Launcher.Requests.Count, "a PC that is well again by then is not mended");
        }

        // A session on this PC is seen while it runs or ends, and not once it is idle or stale.
        StandInPc connected = new()
        {
            Live = new HostLiveStatus("Running", 5100, "Active", DateTimeOffset.UtcNow, null, 0, DateTimeOffset.UtcNow),
        };
        // Only Summary is given, so SomebodyIsConnected is judged from the live status alone.
        Expect.True(RemoteAccessSwitch.SomebodyIsConnected(new ThisPcServices { Summary = connected }),
            "a session on this PC is seen");
        // `with` changes only ReportedState, so each step below tests one field against the first
        // status.
        connected.Live = connected.Live with { ReportedState = "Terminating" };
        Expect.True(RemoteAccessSwitch.SomebodyIsConnected(new ThisPcServices { Summary = connected }),
            "and one that is ending, too");
        connected.Live = connected.Live with { ReportedState = "Idle" };
        Expect.True(!RemoteAccessSwitch.SomebodyIsConnected(new ThisPcServices { Summary = connected }),
            "an idle PC is not");
        // State goes back to "Active" and WrittenUtc moves five minutes back, so staleness alone
        // must make the answer false.
        connected.Live = connected.Live with { ReportedState = "Active", WrittenUtc = DateTimeOffset.UtcNow.AddMinutes(-5) };
        Expect.True(!RemoteAccessSwitch.SomebodyIsConnected(new ThisPcServices { Summary = connected }),
            "nor a status nobody has written for minutes");
    }

    /// <summary>
    /// The settings vault walked through the real program, step after step, in a folder of its
    /// own that is removed afterwards.
    /// </summary>
    public static void VaultThroughTheShell()
    {
        // A Guid in "N" form makes the folder name unique, so runs cannot share or clash over
        // settings.
        string folder = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            (WindowsLogin login, string userPassword, List<string> storageAttempts) = VaultOfOneAccount(folder);
            // The login, password and storage attempts from the first step are passed on, so this
            // step must run after it.
            VaultAnotherAccountSignsIn(folder, login, userPassword, storageAttempts);
            // The remaining steps take no folder.
            VaultItemsOfAPcThatHadItsOwn();
            VaultSettingsThatCannotBeRead();
            VaultRunsEverySoOften();
        }
        finally
        {
            // This runs in finally, so the folder is removed even when a step throws.
            TryDelete(folder);
        }
    }
}
