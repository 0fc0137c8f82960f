/*
 * Checks the session journal of the device window and the start of the shell. The journal part
 * goes from pure text helpers, through how direction is decided by the key or device of this PC,
 * to the real device window: tabs, loading, filters, the card lines of each made-up session, and
 * matching a session to a row of the list so that Connect and a double click raise
 * ConnectRequested only for an online device. The journal and settings tabs take each other's
 * place. The shell part writes saved files into a temporary state folder and starts the shell with
 * a built-in server, to show that the built-in one always wins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

// Cases touching the journal of the device list and the start of the shell.
internal static partial class FormChecks
{
    /// <summary>
    /// The journal of sessions on the device list: the incoming and the outgoing split like the
    /// list of devices, a card with what each session was, and Connect or a double click to the
    /// PC the session went to, when it is a device of the list that is online.
    /// </summary>
    public static void JournalBehaviour()
    {
        // Under a minute: seconds only.
        Expect.Equal("45 s", JournalTexts.Duration(45), "under a minute in seconds");
        // 185 s is 3 × 60 + 5: minutes with seconds.
        Expect.Equal("3 min 5 s", JournalTexts.Duration(185), "a few minutes with the seconds");
        // 745 s is 12 min 25 s; from ten minutes on the seconds are dropped.
        Expect.Equal("12 min", JournalTexts.Duration(745), "more minutes without them");
        // 4352 s is 3600 + 720 + 32: hours and minutes, seconds dropped.
        Expect.Equal("1 h 12 min", JournalTexts.Duration(4352), "hours with the minutes");

        // Incoming, outgoing, between two other PCs: the key of this PC, written in any case of
        // its letters, decides.
        SessionJournalEntry from = new("x", "ended", DateTimeOffset.UtcNow, null, 1, "A", "aaaa-bbbb",
            null, "d", "B", null, null, null, "",
            null, null, null, null, null);
        // This PC's key written in capitals still matches the entry's lower-case key: outgoing.
        Expect.Equal(JournalDirection.Outgoing, JournalItem.From(from, "AAAA-BBBB", "d", null).Direction,
            "a session that names the key of this PC is from it, in any case of letters");
        // No key match, but the device matches regardless of letter case: incoming.
        Expect.Equal(JournalDirection.Incoming, JournalItem.From(from, "CCCC", "D", null).Direction,
            "one that names its device is to it");
        // Neither matches: between two other PCs.
        Expect.Equal(JournalDirection.Unknown, JournalItem.From(from, "CCCC", "e", null).Direction,
            "the others are between two other PCs");

        using DeviceListForm form = new("alice", null, null);
        // Opened with no screens and no catalogues; the journal needs neither.
        Realize(form);
        int asked = 0, settingsAsked = 0;
        // Counts requests to read the journal; the window asks, the shell would answer.
        form.JournalRequested += (_, _) => asked++;
        form.SettingsRequested += (_, _) => settingsAsked++;
        // Pressing the tab opens the journal and asks for it once.
        form.JournalTab.Press();
        Expect.True(form.JournalOpen && ReferenceEquals(form.OpenTab, form.JournalTab) && form.JournalTab.Active,
            "the tab of the journal is the open one");
        Expect.Equal(1, asked, "and the journal is asked for");
        // The journal covers the client area right of the tab column.
        Expect.True(form.Journal.Left > 0 && form.Journal.Right == form.ClientSize.Width
            && form.Journal.Height == form.ClientSize.Height,
            "over all of it but the column of tabs");

        // Read anew: nothing is shown until the server has answered.
        form.Journal.SetLoading();
        Expect.True(form.Journal.Items.Count == 0, "nothing is shown before the server answers");

        // Made-up sessions, with ids that the checks below choose.
        IReadOnlyList<JournalItem> items = Snapshots.MadeUpJournal();
        form.Journal.SetItems(items);
        Expect.Equal(items.Count, form.Journal.ShownItems.Count, "all of them are shown at first");
        // The newest session, still running, is chosen first.
        Expect.Equal("s-running", form.Journal.Selected?.Id, "the newest is chosen");

        // Index 1 is Incoming: exactly two of the made-up sessions are to this PC.
        form.Journal.FilterChoice.SelectedIndex = 1;   // Incoming
        Expect.True(form.Journal.ShownItems.Count == 2 && form.Journal.ShownItems.All(item => item.Direction == JournalDirection.Incoming), "incoming keeps those to this PC");
        // Index 2 is Outgoing; the choice moves to a shown item.
        form.Journal.FilterChoice.SelectedIndex = 2;   // Outgoing
        Expect.True(form.Journal.ShownItems.Count == 2 && form.Journal.ShownItems.All(item => item.Direction == JournalDirection.Outgoing), "outgoing keeps those from it");
        Expect.True(form.Journal.Selected?.Direction is JournalDirection.Outgoing, "and one of them is chosen");

        // Back to all, so Choose can reach every session.
        form.Journal.FilterChoice.SelectedIndex = 0;
        form.Journal.Choose("s-office");
        // Caption to value; ToDictionary throws on a repeated caption, so a card that repeats one
        // fails here.
        Dictionary<string, string> lines = form.Journal.CardLines.ToDictionary(line => line.Item1, line => line.Item2);
        // "(this PC)" is added after the name when the side is this PC.
        Expect.Equal("Study PC (this PC) · alice", lines["FROM"], "who connected, from this PC");
        Expect.Equal("Office PC · 482 913 657", lines["TO"], "to which PC, with its number");
        Expect.Equal("1 h 12 min", lines["DURATION"], "for how long");
        Expect.Equal("Ended at Study PC", lines["OUTCOME"], "and where it was ended");
        Expect.Equal("Auto", lines["QUALITY"], "the quality");
        Expect.True(!lines.ContainsKey("PROFILE"), "the journal has no profile line");
        // Both monitors are listed, and a picture smaller than its monitor is given in brackets.
        Expect.Equal("2 monitors: 1920×1080, 2560×1440 (pictures 1920×1080)", lines["MONITORS"],
            "the monitors, and a picture smaller than its monitor");
        // "as the monitor" is the frame rate asked for, and the average is the one seen.
        Expect.Equal("as the monitor · 142 on average", lines["FRAMES"], "the frames a second asked for and seen");
        Expect.Equal("h264_nvenc → D3D11VA (NVIDIA GeForce RTX 4080)", lines["CODEC"], "the encoder and the decoder");
        // Direct link, delay and loss, joined by middle dots.
        Expect.Equal("Direct · 7 ms · 0.12 % lost", lines["LINK"], "the link");
        Expect.Equal("18.4 Mbit/s on average", lines["STREAM"], "the stream");
        Expect.Equal("Sound, microphone, clipboard", lines["SHARED"], "what this PC shared");
        Expect.Equal("2 of 2 opened", lines["DEVICES"], "and the devices the remote PC opened");

        // A session that never started has a reason instead of a duration or parameters.
        form.Journal.Choose("s-lab");
        lines = form.Journal.CardLines.ToDictionary(line => line.Item1, line => line.Item2);
        Expect.Equal("It did not start: the PC did not answer in time", lines["OUTCOME"],
            "a session that did not start says why");
        Expect.True(!lines.ContainsKey("DURATION") && !lines.ContainsKey("PARAMETERS"), "and has no duration nor parameters");

        // A running session has a duration ending in "so far" and no parameters yet.
        form.Journal.Choose("s-running");
        lines = form.Journal.CardLines.ToDictionary(line => line.Item1, line => line.Item2);
        Expect.True(lines["DURATION"].EndsWith("so far", StringComparison.Ordinal) && lines["PARAMETERS"] == "Known when it ends",
            "a session that runs says so");
        Expect.Equal("Spare laptop · alice", lines["FROM"], "who connected to this PC");
        Expect.Equal("Study PC (this PC) · 204 943 356", lines["TO"], "and that it was this PC");

        // Ended by a sign-in at the PC, shared nothing, one tunnel, through the server.
        form.Journal.Choose("s-basement");
        lines = form.Journal.CardLines.ToDictionary(line => line.Item1, line => line.Item2);
        Expect.Equal("Somebody signed in at Study PC", lines["OUTCOME"], "a sign-in at the PC ended it");
        Expect.True(lines["SHARED"] == "Nothing" && lines["TUNNELS"] == "1" && lines["LINK"].StartsWith("Through the server", StringComparison.Ordinal),
            "nothing shared, a tunnel, through the server");

        // Before SetDevices there are no rows, so no session has a peer and Connect is off.
        Expect.True(form.Journal.ChosenPeer is null && !form.Journal.ConnectEnabled,
            "before the devices are known, no session has a PC to connect to");

        // The PC of a session is a device of the list: by the device the server names first, then
        // by its name or its number.
        DeviceRow? connectTo = null;
        form.ConnectRequested += (_, device) => connectTo = device;
        // The made-up devices the sessions name.
        form.SetDevices(Snapshots.MadeUpJournalDevices());
        // The running session is from a PC found among the devices by its name.
        Expect.Equal("spare-id", PeerOf("s-running")?.Id, "a PC that connected here is the device of its name");
        Expect.Equal("lab-id", PeerOf("s-between")?.Id, "a session between two others goes to the PC connected to");
        // A PC that only connects out and is not in the list has no peer.
        Expect.True(PeerOf("s-basement") is null, "a PC that only connects is no device");

        JournalItem basement = items.First(item => item.Id == "s-basement");
        // The device id the server gives wins over the name when it is in the list.
        Expect.Equal("office-id", JournalTexts.PeerOf(basement with { Entry = basement.Entry with { ClientDeviceId = "office-id" } }, form.Devices)?.Id,
            "the device the server names comes before the name");
        // An id that is gone is not replaced by the name: no peer at all.
        Expect.True(JournalTexts.PeerOf(basement with { Entry = basement.Entry with { ClientName = "Office PC", ClientDeviceId = "gone-id" } }, form.Devices) is null,
            "and a device that is gone is no PC, whatever its name");

        // A row added by number: its id and number are the nine digits.
        DeviceRow byNumber = new("482913657", "Office PC by number", true, null, false, null, "482913657", true, null, null, "windows-x64");
        JournalItem office = items.First(item => item.Id == "s-office");
        // Without the office row, the session still finds the PC by its number.
        Expect.Equal("482913657", JournalTexts.PeerOf(office, [.. form.Devices.Where(device => device.Id != "office-id"), byNumber])?.Id,
            "a PC added by its number is found by its number");

        // The office session's peer is online, so Connect is on.
        form.Journal.Choose("s-office");
        Expect.True(form.Journal.ChosenPeer?.Id == "office-id" && form.Journal.ConnectEnabled,
            "Connect on the card goes to the PC the session went to, which is online");
        form.Journal.PressConnect();
        // The exact row of the list is passed, not a copy, so its own choices go with the
        // connection.
        Expect.True(ReferenceEquals(connectTo, form.Devices.First(device => device.Id == "office-id")),
            "and asks for the very row of the list, which connects with the choices of that PC");

        // Cleared, so any later request shows up.
        connectTo = null;
        form.Journal.Choose("s-lab");      // the chosen PC, offline
        form.Journal.PressConnect();
        // ActivateChosen is what a double click does.
        form.Journal.ActivateChosen();
        // The peer is found, but it is offline, so neither way connects.
        Expect.True(form.Journal.ChosenPeer?.Id == "lab-id" && !form.Journal.ConnectEnabled && connectTo is null,
            "a PC that is offline is not connected to, by the button nor by a double click");
        form.Journal.Choose("s-basement"); // no device
        form.Journal.PressConnect();
        Expect.True(!form.Journal.ConnectEnabled && connectTo is null, "and one that is no device has no Connect");
        // The running session's peer is the spare laptop, which is online.
        form.Journal.Choose("s-running");  // the spare laptop's
        form.Journal.ActivateChosen();
        Expect.Equal("spare-id", connectTo?.Id, "a double click connects to the PC of the row");

        // The settings take the place of the journal, and the journal the place of the settings.
        form.SettingsTab.Press();
        Expect.True(!form.JournalOpen && settingsAsked == 1, "the tab of the settings takes the place of the journal");

        // A settings view like the one the shell would give, in place of the journal.
        SettingsView settingsView = new(new ClientSettings(),
            new SettingsContext(
                "alice",
                "0.1.1-dev.1",
                new FakeCatalogues(),
                new FakeScreens(TwoScreens),
                null,
                null,
                null,
                null,
                null,
                null),
            SettingsPage.Connection);
        form.ShowSettings(settingsView);
        // Going back to the journal removes the settings view.
        form.JournalTab.Press();
        Expect.True(form.SettingsView is null && form.JournalOpen && ReferenceEquals(form.OpenTab, form.JournalTab),
            "and the journal takes the place of the settings");
        // The items read before stay until the next read.
        Expect.Equal(items.Count, form.Journal.Items.Count, "showing what it read last until it reads again");

        // The devices tab closes both the journal and the settings.
        form.DevicesTab.Press();
        Expect.True(!form.JournalOpen && form.SettingsView is null && ReferenceEquals(form.OpenTab, form.DevicesTab),
            "the tab of the devices brings the list back");

        // Local helper over the made-up items and the current rows; it throws if the id is not
        // there.
        DeviceRow? PeerOf(string id) => JournalTexts.PeerOf(items.First(item => item.Id == id), form.Devices);
    }

    /// <summary>
    /// The shell starts with the sign-in window, not shown, and signs in to the server of the
    /// program whatever server the saved file names.
    /// </summary>
    public static void ShellStartup()
    {
        // A fresh state folder, holding the saved file and the identity key.
        string stateDirectory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stateDirectory);
            // A saved file naming another server, marked as chosen, with a signed-in user.
            File.WriteAllText(Path.Combine(stateDirectory, "client.json"),
                "{\"serverUrl\":\"http://galnevia.example:47100\",\"serverNamed\":true,\"userName\":\"alice\"}");
            // Options give a built-in server and never show windows.
            ClientShell shell = new(stateDirectory, Options());
            try
            {
                // The built-in server replaces the one in the file.
                Expect.Equal("http://own.example:47101", shell.SignIn.ServerText, "a server the file names gives way to the one of the program");
                Expect.True(!shell.SignIn.AsksForServer, "which is not asked for");
                // The shell creates the identity key at start, in the state folder.
                Expect.True(File.Exists(Path.Combine(stateDirectory, "client.key")), "the identity key was created in the state directory");
                // The sign-in window is the first one.
                Expect.True(ReferenceEquals(shell.MainForm, shell.SignIn), "the sign-in window is the first window");
                Expect.True(!shell.SignIn.Visible, "and it was not shown");
            }
            finally
            {
                // The sign-in window is disposed before Shutdown, because it was never shown and
                // closed.
                shell.SignIn.Dispose();
                shell.Shutdown();
            }

            // A file from an older build: only a server address, with no mark that it was chosen.
            File.WriteAllText(Path.Combine(stateDirectory, "client.json"),
                "{\"serverUrl\":\"http://192.168.77.100:47101\",\"userName\":\"alice\"}");
            // A new shell over the same folder reads the new file.
            ClientShell older = new(stateDirectory, Options());
            try
            {
                Expect.Equal("http://own.example:47101", older.SignIn.ServerText, "the server an older build had built in gives way to the one of the program");
                Expect.True(!older.SignIn.AsksForServer, "which is not asked for");
            }
            finally
            {
                older.SignIn.Dispose();
                older.Shutdown();
            }

            // No file at all: a first start.
            File.Delete(Path.Combine(stateDirectory, "client.json"));
            ClientShell first = new(stateDirectory, Options());
            try
            {
                Expect.Equal("http://own.example:47101", first.SignIn.ServerText, "a first start has the server of the program");
                Expect.True(!first.SignIn.AsksForServer, "and does not ask for one");
            }
            finally
            {
                first.SignIn.Dispose();
                first.Shutdown();
            }
        }
        finally
        {
            // The folder is removed; a file still open is left without failing.
            try { Directory.Delete(stateDirectory, recursive: true); }
            catch (IOException) { }
        }

        // The built-in server, windows never shown, and logins kept in memory, so nothing real is
        // read or saved.
        static ClientShellOptions Options() => new()
        {
            Screens = new FakeScreens(TwoScreens),
            ShowWindows = false,
            BuiltInServerUrl = "http://own.example:47101",
            Logins = new MemoryLoginStore(),
        };
    }
}
