/*
 * Checks the device list and the choices kept for each PC. DeviceListBehaviour fills the real
 * device window with made-up rows and drives its buttons, its card and the per-PC choice panel,
 * counting the events the window raises to tell choices the person made from those shown on its
 * own. The made-up catalogues and choice give devices the panel can find in its lists.
 * PcChoicesAreKept saves and reads the settings file through the store, then reads hand-written
 * files to show what is dropped and what falls back. The remaining checks cover a Mac's cards, the
 * missing profile choice, and the monitors, resolution, scale and frames of the settings.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Layout;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

// The device list, its per PC choices and the settings that keep them.
internal static partial class FormChecks
{
    /// <summary>
    /// The device list: what is shown and what each button does for the selection, the card of
    /// the PC, the PCs added by number, and the per PC choices under the card — shown as they
    /// were kept, told when the person changes them, and given back by the reset.
    /// </summary>
    public static void DeviceListBehaviour()
    {
        // Kept in a variable, so the count of catalogue requests can be read later.
        FakeCatalogues catalogues = MadeUpCatalogues();
        using DeviceListForm form = new("alice", new FakeScreens(TwoScreens), catalogues);
        Realize(form);
        Expect.True(!form.Visible, "the form was not shown");

        DeviceRow? connectTo = null;
        form.ConnectRequested += (_, device) => connectTo = device;

        // An online row and an offline one last seen three hours ago.
        DeviceRow officePc = new("id-office", "Office PC", true, null, false, null, null, false, null,
            null, "windows-x64");
        DeviceRow basementPc = new("id-basement", "Basement PC", false, DateTimeOffset.UtcNow.AddHours(-3), false, null, null, false, null,
            null, "windows-x64");
        // The first row is selected after filling.
        form.SetDevices([officePc, basementPc]);
        Expect.Equal(2, form.Devices.Count, "two devices");
        Expect.Equal("Office PC", form.SelectedDevice?.Name, "the first device is selected");
        Expect.True(form.ConnectEnabled, "an online device can be connected to");

        // Selecting the offline row works, but connecting to it raises nothing.
        form.SelectAndConnect(basementPc.Id);
        Expect.True(!form.ConnectEnabled, "an offline device cannot");
        Expect.True(connectTo is null, "connecting to an offline device does nothing");

        form.SelectAndConnect(officePc.Id);
        Expect.Equal("id-office", connectTo?.Id, "the online device is connected to");

        // Refresh keeps the selection even when the refreshed list is a new array
        form.SelectAndConnect(basementPc.Id);
        // The basement row comes back as a copy marked online, a different instance with the same
        // id.
        form.SetDevices([officePc, basementPc with { Online = true }]);
        Expect.Equal(basementPc.Id, form.SelectedDevice?.Id, "the selection survives a refresh");
        Expect.True(form.ConnectEnabled, "the device came online");

        DeviceRow? sshTo = null;
        form.SshRequested += (_, device) => sshTo = device;
        // Basement offline again, for the SSH checks.
        form.SetDevices([officePc, basementPc]);   // basement offline again
        form.SelectAndSsh(basementPc.Id);
        Expect.True(sshTo is null, "SSH to an offline device does nothing");
        form.SelectAndSsh(officePc.Id);
        Expect.Equal("id-office", sshTo?.Id, "the online device gets the SSH link");
        Expect.True(form.SshEnabled == form.ConnectEnabled, "SSH is offered to the devices that can be connected to");

        // No button lies outside the client area at this size.
        Expect.True(form.FirstControlOutside() is null, "every button lies inside the window");

        // An empty list clears the selection and turns the actions off.
        form.SetDevices([]);
        Expect.True(form.SelectedDevice is null && !form.ConnectEnabled && !form.SshEnabled, "an empty list");

        // A session that ended says why, until the next one.
        form.SetMessage("Session ended\nSomeone signed in at the PC itself.", false);
        Expect.Contains(form.MessageText, "signed in", "the reason of the last session is shown");
        // Null takes the message away, leaving an empty text.
        form.SetMessage(null, false);
        Expect.Equal(String.Empty, form.MessageText, "and can be taken away");

        // The card of the PC.
        form.SetDevices([officePc with { Version = "0.1.1-dev.33", Number = "482913657" }]);
        Expect.True(form.CardLines.Contains(("VERSION", "Galnevia 0.1.1-dev.33")), "the card shows the version of the host");
        // The nine digits are grouped in threes.
        Expect.True(form.CardLines.Contains(("NUMBER", "482 913 657")), "the card shows the number of the PC in groups of three");

        int adds = 0;
        form.AddRequested += (_, _) => adds++;
        // The + of the section of added PCs.
        form.PressAdd();
        Expect.Equal(1, adds, "the + of the section of the added PCs asks to add one");

        // The devices of the account first, then the PCs added by number and their owner.
        DeviceRow added = new("482913658", "Ноутбук Саши", true, null, false, null, "482913658",
            true, "pcowner", null, "windows-x64");
        form.SetDevices([officePc, added]);
        // Rows of the account come first, then PCs added by number.
        Expect.Same(["id-office", "482913658"], form.ShownRows.Select(device => device.Id),
            "the devices of the account first, then the added PCs");
        form.Choose(added.Id);
        Expect.True(form.CardLines.Contains(("OWNER", "pcowner")),
            "the card of an added PC names its owner");
        Expect.True(form.ConnectEnabled && form.SshEnabled, "an added online PC has a visible SSH button");
        // Remove is on while the added PC is online.
        Expect.True(form.RemoveEnabled, "it leaves the list while it is online");
        DeviceRow? leaves = null;
        form.RemoveRequested += (_, device) => leaves = device;
        // Remove raises the row to be taken from the list.
        form.SelectAndRemove(added.Id);
        Expect.Equal("482913658", leaves?.Id, "Remove from list asks for the added PC");

        // A nine-digit number of a PC of the account connects to its row, and any other is asked
        // for as it is, named by itself.
        form.SetDevices([officePc with { Version = "0.1.1-dev.33", Number = "482913657" }]);
        // Rows where the office PC has a number.
        DeviceRow[] nine = [officePc with { Number = "482913657" }, basementPc];
        // A number that belongs to a row gives back that very row.
        Expect.True(ReferenceEquals(nine[0], ClientShell.NumberTarget(nine, "482913657")), "the number of a PC of the account connects to its row");
        // An unknown number gives a new row made for it.
        DeviceRow? other = ClientShell.NumberTarget(nine, "482913658");
        // The new row's id is the number, its name the number grouped, and it counts as online and
        // not this PC.
        Expect.True(other is not null && other.Id == "482913658" && other.Name == "482 913 658" && other.Online && !other.ThisPc,
            "another number is asked for as it is, and named by itself");

        // The per PC choices under the card.
        int told = 0, reset = 0, chosen = 0;
        form.ChoicesChanged += (_, _) => told++;
        form.ChoicesReset += (_, _) => reset++;
        form.DeviceChosen += (_, _) => chosen++;

        DevicesSection devices = form.ChoicesPart.DevicesPart;
        // The device lists are filled in the background; the loop runs until they are loaded.
        Pump.Until(() => devices.IsLoaded, "the lists of the made-up PC under the card", 10000);
        // Calls so far, to show later that showing choices again does not ask the catalogues.
        int catalogueCalls = catalogues.Asked;
        // Quality first, 1 monitor, height 720, 90 frames, clipboard off, the made-up devices, 150
        // % scale, Hidden.
        ConnectChoices theirChoices = new(QualityStrategy.High, 1, 720, 90, false, MadeUpChoice(), 150, SessionMode.Hidden);
        // true marks the choices as the device's own.
        form.SetChoices(theirChoices, true);
        // Choices set by code are not reported.
        Expect.Equal(0, told, "the remembered choices are shown without telling anybody");
        Expect.True(form.Choices.SameAs(theirChoices), "all of them as they were given");
        Expect.True(form.ChoicesPart.Own && form.ChoicesShown, "they are the device's own, under its card");
        // Every device of the choice is found in its list by id.
        Expect.Equal(MadeUpDevices.Headphones.Name, devices.SelectedText(DeviceGroup.Sound), "the sound output of the device is chosen in its list");
        Expect.True(devices.IsOn(DeviceGroup.Camera) && devices.SelectedText(DeviceGroup.Camera) == MadeUpDevices.SecondCamera.Name, "and its camera");
        // A device that is off stays selected, so turning it on brings back the same one.
        Expect.True(!devices.IsOn(DeviceGroup.Microphone) && devices.SelectedText(DeviceGroup.Microphone) == MadeUpDevices.Headset.Name, "its microphone is off, chosen all the same");
        Expect.Same([MadeUpDevices.BackRoom.Name], devices.TickedPrinterNames, "its printer is ticked");
        // Height 720 on the 2560×1440 main monitor halves it to 1280×720; 144 is that monitor's
        // refresh rate.
        Expect.Contains(form.ChoicesPart.MonitorsLine, "1 monitor: 1280x720@144", "the line says what the remote PC gets, at the resolution chosen");

        ResolutionChoice resolution = form.ChoicesPart.ResolutionPart;
        // The sizes keep the 16:9 shape of the main monitor, from 3840×2160 down.
        Expect.Same(["3840 × 2160", "2560 × 1440", "1920 × 1080", "1600 × 900", "1280 × 720"], resolution.Items,
            "the sizes in the shape of the main monitor of this PC");
        Expect.True(resolution.SelectedText == "1280 × 720" && !resolution.OfTheMonitor.Checked,
            "the resolution of the device is chosen");
        ScaleChoice scale = form.ChoicesPart.ScalePart;
        // Auto first, then the Windows scale steps.
        Expect.Same(["Auto", "100 %", "125 %", "150 %", "175 %", "200 %"], scale.Items,
            "the scales of the settings of Windows, Auto first");
        Expect.True(scale.SelectedText == "150 %" && scale.Percent == 150,
            "the scale of the device is chosen");

        // Index 0 is speed first.
        form.QualityChoice.Choose(0);
        Expect.Equal(1, told, "a quality the person chose is told");
        Expect.Equal(QualityStrategy.Low, form.Quality, "and is the one chosen");

        // Two monitors, stored as the number 2.
        form.ChoicesPart.MonitorSlider.Value = 2;
        Expect.True(told == 2 && form.Choices.Monitors == 2, "the right end keeps the explicit monitor count");
        // The same half factor for both: 1920×1080 becomes 960×540, placed right of the first.
        Expect.Contains(form.ChoicesPart.MonitorsLine, "2 monitors: 1280x720@144, 960x540@60", "both monitors as much smaller, the second right of the first");

        // Each pick below adds one report: 3, 4, 5, 6.
        resolution.Pick("1920 × 1080");
        Expect.True(told == 3 && form.Choices.Resolution == 1080, "a resolution the person picks is told");
        resolution.OfTheMonitor.Checked = true;
        // As the monitor is stored as 0.
        Expect.True(told == 4 && form.Choices.Resolution == 0, "and so is As the monitor");
        scale.Pick("Auto");
        // Auto is also stored as 0.
        Expect.True(told == 5 && form.Choices.Scale == 0, "a scale the person picks is told, Auto among them");
        scale.Pick("200 %");
        Expect.True(told == 6 && form.Choices.Scale == 200, "and so is a percent");
        told = 5;
        form.ChoicesPart.FpsOfTheMonitor.Checked = true;
        Expect.True(told == 6 && form.Choices.Fps == 0, "frames as the monitor");
        // With both monitors chosen, the frames as the monitor are the higher rate, 144 over 60.
        Expect.Equal(144m, form.ChoicesPart.FpsBox.Value, "and the number says what that is for the monitors chosen");

        // Three changes, each reported once: 6 becomes 9.
        form.ChoicesPart.Clipboard.Checked = true;
        devices.Pick(DeviceGroup.Microphone, MadeUpDevices.Microphone.Name);
        devices.Tick(DeviceGroup.Microphone, true);
        Expect.True(told == 9 && form.Choices.Clipboard, "the clipboard, a device picked and a kind ticked are told");
        // The printer tick is reported later through the message loop, hence the wait for 10.
        devices.TickPrinter(MadeUpDevices.Office.Name, true);
        Pump.Until(() => told == 10, "the ticked printer to be told", 10000);

        DeviceSettings picked = form.Choices.Devices;
        DeviceChoiceSettings? microphone = picked.Microphone;
        // The microphone picked and turned on, and the camera kept from before.
        Expect.True(microphone is not null && microphone.Enabled && microphone.Id == "rec-1" && picked.Camera.Id == MadeUpDevices.SecondCamera.Id,
            "the choices have the devices picked");
        // The printers in list order: the newly ticked one first, then the one kept.
        Expect.Same([MadeUpDevices.Office.Name, MadeUpDevices.BackRoom.Name], picked.Printers.Names ?? new List<string>(), "and the printers ticked");

        // The reset gives the settings back, and is no choice.
        form.ChoicesPart.ResetButton.Press();
        Expect.True(reset == 1 && told == 10, "the button gives the settings back, and is not a choice");
        // false: these are the settings, not the device's own, and showing them reports nothing.
        form.SetChoices(ConnectChoices.Of(new ClientSettings()), false);
        Expect.True(!form.ChoicesPart.Own && told == 10, "the choices of the settings are shown without a word back");
        // Defaults: the default output, camera off, one printer ticked.
        Expect.True(devices.SelectedText(DeviceGroup.Sound) == "The default output" && !devices.IsOn(DeviceGroup.Camera) && devices.TickedPrinterNames.Count == 1,
            "the devices of the settings");

        // A device that is gone from this PC.
        DeviceSettings gone = MadeUpChoice();
        gone.Microphone = new DeviceChoiceSettings { Enabled = true, Id = "rec-9", Name = "Old headset" };
        form.SetChoices(theirChoices with { Devices = gone }, true);
        // A missing device is turned off and named in the note.
        Expect.True(!devices.IsOn(DeviceGroup.Microphone) && devices.NoteText.Contains("\"Old headset\" is not on this PC any more", StringComparison.Ordinal),
            "a microphone that is gone is off, and said");
        // The catalogues are not asked again, and nothing is reported.
        Expect.True(told == 10 && catalogues.Asked == catalogueCalls, "nothing is told, and the catalogues are not asked again");

        // The third row is this PC, marked by its fifth argument.
        form.SetDevices([officePc, basementPc, new DeviceRow("id-mine", "OFFICE-PC", true, null, true, null, null, false, null, null, "windows-x64")]);
        // Selecting another row raises DeviceChosen; offline rows still have choices.
        form.SelectAndConnect("id-basement");
        Expect.True(chosen == 1 && form.ChoicesShown, "another device is told, an offline one has its choices too");
        form.SelectAndConnect("id-mine");
        // This PC has no choices to show.
        Expect.True(chosen == 2 && !form.ChoicesShown, "this PC has none");
        form.SetDevices([officePc, basementPc]);
        // When this PC's row goes, another row is chosen and reported.
        Expect.True(chosen == 3 && form.ChoicesShown, "the list without this PC chooses another device");
        Expect.True(form.FirstControlOutside() is null, "every button lies inside the window with the choices");

        (int content, int page) = form.PageHeights;
        Notes.Add($"the device page: {content} px of card and choices in {page} px");
    }

    /// <summary>The catalogues of this PC the made-up devices come from.</summary>
    internal static FakeCatalogues MadeUpCatalogues() => new()
    {
        Playback = [MadeUpDevices.Speakers, MadeUpDevices.Headphones],
        Recording = [MadeUpDevices.Microphone, MadeUpDevices.Headset],
        CameraList = [MadeUpDevices.Camera, MadeUpDevices.SecondCamera],
        PrinterList = [MadeUpDevices.Office, MadeUpDevices.BackRoom],
    };

    /// <summary>The devices of a made-up PC: the headphones, a microphone off, a camera and a printer.</summary>
    internal static DeviceSettings MadeUpChoice() => new()
    {
        Sound = new SoundChoiceSettings { Enabled = true, Id = MadeUpDevices.Headphones.Id, Name = MadeUpDevices.Headphones.Name },
        Microphone = new DeviceChoiceSettings { Enabled = false, Id = MadeUpDevices.Headset.Id, Name = MadeUpDevices.Headset.Name },
        Camera = new CameraChoiceSettings { Enabled = true, Id = MadeUpDevices.SecondCamera.Id, Name = MadeUpDevices.SecondCamera.Name },
        Printers = new PrinterChoiceSettings { Enabled = true, Names = [MadeUpDevices.BackRoom.Name] },
    };

    /// <summary>
    /// The choices of a PC are kept in the file by its id in any case, and what cannot be read of
    /// them falls back to the settings without losing the rest of the file.
    /// </summary>
    public static void PcChoicesAreKept()
    {
        // A new folder for each run; the store keeps its file there.
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-pcs-" + Guid.NewGuid().ToString("N"));
        try
        {
            ClientSettingsStore store = new(directory);
            ClientSettings settings = new();
            // "Low" in the file reads as speed first.
            settings.Connect.Quality = "Low";
            // The settings camera is off with id cam-1; the PC's own choice below overrides it.
            settings.Devices.Camera = new CameraChoiceSettings { Enabled = false, Id = "cam-1", Name = "Made-up camera" };
            ConnectChoices choices = new(QualityStrategy.High, 1, 900, 90, false, MadeUpChoice(), 175, SessionMode.Hidden);
            // Kept under "AABB"; reading below shows the key matches in any letter case.
            settings.KeepChoices("AABB", choices);
            // TrySave reports success; a false return fails the check.
            Expect.True(store.TrySave(settings), "the file is written");

            // A new settings object read from the file.
            ClientSettings read = store.Load();
            Expect.True(read.HasOwnChoices("aabb") && !read.HasOwnChoices("ccdd"), "the PC that has choices of its own, by its id in any case");
            Expect.True(read.ChoicesFor("aabb").SameAs(choices), "its choices are read back, the devices with them");
            // A PC without its own choices gets those built from the settings.
            Expect.True(read.ChoicesFor("ccdd").SameAs(ConnectChoices.Of(read)), "another PC connects with the settings");
            Expect.Equal(QualityStrategy.Low, read.ChoicesFor("ccdd").Quality, "the quality of the settings");
            // The options of a session: quality, 1 monitor, 900 height, 90 frames, 175 %.
            ConnectOptions? options = read.ConnectOptionsFor("aabb");
            Expect.True(options is not null && options.Quality == QualityStrategy.High && options.Monitors == 1
                && options.Resolution == 900 && options.Fps == 90 && options.Scale == 175, "the options of a session to the PC");
            DeviceSettings lent = read.DevicesFor("aabb");
            // The PC gets its own devices: camera cam-3, sound play-2, microphone off, one
            // printer.
            Expect.True(lent.Camera is { Enabled: true, Id: "cam-3" } && lent.Sound.Id == "play-2" && !lent.Microphone.Enabled
                && lent.Printers.Names is ["Back room"], "the PC is lent its own devices");
            // Any other PC gets the settings camera, off with cam-1.
            Expect.True(read.DevicesFor("ccdd").Camera is { Enabled: false, Id: "cam-1" }, "another PC those of the settings");
            // The on and off switches of the old format are not written back.
            Expect.True(!File.ReadAllText(store.Path).Contains("\"sound\": null", StringComparison.Ordinal), "the switches of 0.1.1-dev.72 are not written");
            // Forgetting by "AABB" removes the entry that was found as "aabb".
            Expect.True(read.ForgetChoices("AABB") && !read.HasOwnChoices("aabb"), "a PC is given the settings back");

            // A hand-written file: one old-format entry, bad devices, a bad monitor count, an
            // empty id, an empty entry, out-of-range values, and a valid one.
            File.WriteAllText(store.Path,
                "{\n" +
                "  \"serverUrl\": \"kept\",\n" +
                "  \"connect\": { \"quality\": \"High\" },\n" +
                "  \"devices\": { \"camera\": { \"enabled\": false, \"id\": \"cam-1\", \"name\": \"Made-up camera\" } },\n" +
                "  \"pcs\": {\n" +
                "    \"of-dev-72\": { \"quality\": \"Low\", \"microphone\": true, \"camera\": true },\n" +
                "    \"bad-devices\": { \"quality\": \"Low\", \"devices\": 5 },\n" +
                "    \"broken\": { \"monitors\": \"two\" },\n" +
                "    \"\": { \"quality\": \"Low\" },\n" +
                "    \"empty\": { },\n" +
                "    \"half\": { \"profile\": \"Game\", \"fps\": 5000, \"resolution\": 5, \"scale\": 90 },\n" +
                "    \"kept\": { \"quality\": \"Low\", \"clipboard\": false }\n" +
                "  }\n" +
                "}");
            // Reading must keep the rest of the file even though some entries are broken.
            ClientSettings older = store.Load();
            Expect.Equal("kept", older.ServerUrl, "the rest of the file stays");
            // An unreadable entry, an empty id and an entry with no choice are dropped.
            Expect.True(!older.HasOwnChoices("broken") && !older.HasOwnChoices("") && !older.HasOwnChoices("empty"),
                "choices that cannot be read, a PC without an id and one without a choice are left out");
            // Quality Low reads as speed first, the clipboard as it says; the devices come from
            // the settings, where sound is on.
            Expect.True(older.ChoicesFor("kept") is { Quality: QualityStrategy.Low, Clipboard: false, Devices.Sound.Enabled: true },
                "the PC that can be read keeps its choices, the rest are the settings");
            // The old booleans turn each kind on over the settings devices; the camera keeps the
            // settings id cam-1.
            Expect.True(older.DevicesFor("of-dev-72") is { Microphone.Enabled: true, Camera: { Enabled: true, Id: "cam-1" }, Sound.Enabled: true },
                "a PC of 0.1.1-dev.72: the devices of the settings, each kind as it said");
            // A devices value of the wrong kind falls back to the default devices, and the PC
            // keeps its other choices.
            Expect.True(older.HasOwnChoices("bad-devices") && older.DevicesFor("bad-devices") is { Sound.Enabled: true, Camera.Enabled: false },
                "devices that cannot be read are the defaults, the rest of the PC stays");
            // The profile is ignored; the quality comes from the settings' High, and the
            // out-of-range values 5000, 5 and 90 become 0.
            Expect.True(older.ChoicesFor("half") is { Quality: QualityStrategy.High }
                && older.ChoicesFor("half") is { Fps: 0, Resolution: 0, Scale: 0 },
                "a choice it does not hold is the settings, one out of range the default");

            // PCs given as an array instead of an object.
            File.WriteAllText(store.Path, "{ \"serverUrl\": \"kept\", \"pcs\": [ 1, 2 ] }");
            ClientSettings wrong = store.Load();
            // No PC has choices, and the server address is kept.
            Expect.True(wrong is { ServerUrl: "kept", Pcs.Count: 0 }, "a part of the wrong kind: no PC has choices, the rest of the file stays");
        }
        finally
        {
            // The temporary folder is removed; a file still open is left.
            try { Directory.Delete(directory, recursive: true); }
            catch (IOException) { }
        }
    }

    /// <summary>A Mac has no saved Windows login and no SSH, and its page leaves no empty cards.</summary>
    public static void MacDeviceCards()
    {
        // One moment for both rows and for the card lines read below.
        DateTimeOffset seen = DateTimeOffset.UtcNow;
        using DeviceListForm form = new("owner", null, null);
        Realize(form);
        // The last argument is the platform: mac-arm64 and windows-x64.
        form.SetDevices([
            new DeviceRow("mac", "Desk Mac", true, seen, false, null, null, false, null, "MacBook", "mac-arm64"),
            new DeviceRow("windows", "Desk PC", true, seen, false, null, null, false, null, "WINDOWS-PC", "windows-x64"),
        ]);
        form.Choose("mac");
        // The window holds exactly one device page.
        DevicePage page = Descendants(form).OfType<DevicePage>().Single();
        Expect.True(!page.SignInShown, "a Mac has no saved Windows login card");
        Expect.True(!page.SshShown && !form.SshEnabled, "a Mac has no SSH actions before its host supports them");
        // The Mac's own name is given under the macOS caption.
        Expect.True(form.Card.Lines(seen).Any(line => line.Item1 == Localization.Tr.T("NAME IN MACOS") && line.Item2 == "MacBook"),
            "the card names the Mac's own name as macOS");
        // The Mac page's height, compared with the Windows one below.
        int macHeight = page.ContentHeight;

        int sshRequests = 0;
        form.SshRequested += (_, _) => sshRequests++;
        // SSH requested on the Mac raises nothing.
        form.SelectAndSsh("mac");
        Expect.Equal(0, sshRequests, "a hidden SSH action cannot be invoked");

        form.Choose("windows");
        Expect.True(page.SignInShown && page.SshShown && form.SshEnabled, "a Windows PC keeps its login and SSH cards");
        // The Windows page is taller, because the Mac page does not keep empty space for the
        // hidden cards.
        Expect.True(page.ContentHeight > macHeight, "the hidden Mac actions leave no empty cards in the page");
    }

    /// <summary>The choices and the settings have a quality choice, and no profile.</summary>
    public static void NoProfileChoice()
    {
        using ConnectChoicesPanel panel = new(new FakeScreens(TwoScreens), new FakeCatalogues());
        using SettingsView settings = new(new ClientSettings(),
            new SettingsContext("alice", "0.1.1-dev.1", new FakeCatalogues(), new FakeScreens(TwoScreens), null, null, null, null, null, null),
            SettingsPage.Connection);
        // Only the settings view is realized; Descendants walks the panel's controls without
        // handles.
        Realize(settings);
        foreach (Control root in new Control[] { panel, settings })
        {
            Control[] controls = Descendants(root).ToArray();
            Expect.True(controls.OfType<SegmentedChoice>().Any(choice => choice.SelectedText == Localization.Tr.T("Speed")), "the quality choice is there");
            // Profile values in English and Russian.
            Expect.True(!controls.OfType<SegmentedChoice>().Any(choice => choice.SelectedText is "Work" or "Game" or "Работа" or "Игра"), "there is no profile choice");
            Expect.True(!controls.Any(control => control.Text is "PROFILE" or "Profile" or "ПРОФИЛЬ" or "Профиль"), "there is no profile caption");
        }
    }

    /// <summary>The monitors, the resolution, the scale and the frames on the settings of the connection.</summary>
    public static void SettingsMonitors()
    {
        // Local helper: a connection page over the given screens and settings, realized.
        SettingsView Settings(LocalScreen[] screens, ClientSettings settings)
        {
            SettingsView view = new(settings,
                new SettingsContext("alice", "0.1.1-dev.1", new FakeCatalogues(), new FakeScreens(screens), null, null, null, null, null, null),
                SettingsPage.Connection);
            Realize(view);
            return view;
        }

        ClientSettings chosen = new();
        // Two local monitors, default settings.
        using (SettingsView view = Settings(TwoScreens, chosen))
        {
            StepSlider slider = view.MonitorSlider;
            Expect.True(slider is not null && slider.Minimum == 1 && slider.Maximum == 2 && slider.Value == 1 && slider.Enabled,
                "the slider goes from one to the monitors of this PC, one at first");
            // One monitor is the main one, 2560×1440 at 144.
            Expect.Contains(view.MonitorsLine, "1 monitor: 2560x1440@144", "the initial choice takes the main monitor");
            view.MonitorSlider.Value = 2;
            Expect.Contains(view.MonitorsLine, "2 monitors: 2560x1440@144, 1920x1080@60", "the line says what the explicit count gives the remote PC");
            view.MonitorSlider.Value = 1;
            // Back to 1, stored as 1.
            Expect.Equal(1, chosen.Connect.Monitors, "one monitor is kept");
            Expect.Contains(view.MonitorsLine, "1 monitor: 2560x1440@144", "one monitor is the main one");

            // Starts as the monitor, showing its size.
            Expect.True(view.ResolutionPart is { OfTheMonitor.Checked: true, SelectedText: "2560 × 1440" },
                "the resolution is the one of the monitor at first, and shows it");
            view.ResolutionPart.OfTheMonitor.Checked = false;
            view.ResolutionPart.Pick("1280 × 720");
            // Height 720 is stored.
            Expect.Equal(720, chosen.Connect.Resolution, "a resolution chosen is kept");
            // 720 on a 1440 main monitor gives 1280×720.
            Expect.Contains(view.MonitorsLine, "1 monitor: 1280x720@144", "and the line says what the remote PC gets");
            view.ResolutionPart.OfTheMonitor.Checked = true;
            // As the monitor is stored as 0.
            Expect.Equal(0, chosen.Connect.Resolution, "as the monitor is kept as such");

            Expect.True(view.ScalePart is { SelectedText: "Auto", Percent: 0 }, "the scale is Auto at first");
            view.ScalePart.Pick("125 %");
            Expect.Equal(125, chosen.Connect.Scale, "a scale chosen is kept");
            view.ScalePart.Pick("Auto");
            Expect.Equal(0, chosen.Connect.Scale, "and Auto as such");
        }

        // Three saved, more than this PC has.
        ClientSettings three = new();
        three.Connect.Monitors = 3;
        using (SettingsView view = Settings(TwoScreens, three))
        {
            // The slider stops at 2, the most this PC has.
            Expect.Equal(2, view.MonitorSlider.Value, "three remembered on a PC with two is both of them");
            // Showing does not write 2 back over the saved 3.
            Expect.Equal(3, three.Connect.Monitors, "the missing monitor does not replace the saved count");
        }

        // One monitor: nothing to choose.
        using (SettingsView view = Settings([TwoScreens[0]], new ClientSettings()))
        {
            Expect.True(!view.MonitorSlider.Enabled, "a PC with one monitor has nothing to choose");
            Expect.Contains(view.MonitorsLine, "1 monitor: 2560x1440@144", "and the remote PC gets that one");
        }

        // Two monitors of one size at 60 and 120.
        using (SettingsView view = Settings([
            new LocalScreen(@"\\.\DISPLAY1", new Rectangle(0, 0, 1920, 1080), 60, true),
            new LocalScreen(@"\\.\DISPLAY2", new Rectangle(1920, 0, 1920, 1080), 120, false),
        ], new ClientSettings()))
        {
            // One monitor: the main one's 60.
            Expect.Equal(60, view.ShownFps, "one monitor initially follows the main monitor");
            view.MonitorSlider.Value = 2;
            // Both: the higher, 120.
            Expect.Equal(120, view.ShownFps, "as the monitor, the number is the fastest monitor chosen");
            view.MonitorSlider.Value = 1;
            Expect.Equal(60, view.ShownFps, "and follows the monitors");
        }
    }
}
