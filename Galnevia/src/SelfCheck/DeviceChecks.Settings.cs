/*
 * Checks that the device choices are saved and loaded correctly, and that the devices section of
 * the connect window behaves as expected, by driving the real settings store and section against
 * made-up device lists. SettingsInTheFile loads the defaults, saves a full choice and reads it
 * back. It then rewrites the same file many times with hand-written JSON and loads after each
 * write, so each step reads only the file the step before left. The two section checks build a
 * host over made-up catalogues, pump messages until the lists are loaded, and then read states,
 * items and the resulting choices. PartWithDevices also passes its result through a store into a
 * second host, to see the same choice come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// What the <see cref="DevicesSection"/> part does, against the PC's own devices or with none, and
/// the settings file's part for it. The sound is on from the very start, the microphone, the
/// camera and the printers are not, and what is here is kept.
/// </summary>
internal static partial class DeviceChecks
{
    /// <summary>
    /// Runs against a folder named with a fresh GUID under the temp path, so no file from another
    /// run can change what Load returns.
    /// </summary>
    public static void SettingsInTheFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The store is tied to this folder. store.Path is the file it writes, and the later
            // steps write that same file directly to hand Load their own text.
            ClientSettingsStore store = new(folder);

            // Nothing has been saved yet, so this is the defaults. The sound is on with an empty
            // Id, which stands for the default output. The printers have no names at all, null
            // rather than an empty list.
            DeviceSettings none = store.Load().Devices;
            Expect.True(none.Sound is { Enabled: true, Id: "" }, "the sound is on by default, on the default output");
            Expect.True(none.Microphone is { Enabled: false } &&
                        none.Camera is { Enabled: false } &&
                        none.Printers is { Enabled: false, Names: null }, "the rest is off");

            // Every part is set away from its default: the sound off, the rest on with a device.
            // That way the round trip below shows the saved values coming back, not the defaults.
            ClientSettings chosen = new()
            {
                ServerUrl = "http://192.168.77.100:47100",
                UserName = "alice",
                Devices = new DeviceSettings
                {
                    Sound = new SoundChoiceSettings { Enabled = false, Id = MadeUpDevices.Headphones.Id, Name = MadeUpDevices.Headphones.Name },
                    Microphone = new DeviceChoiceSettings { Enabled = true, Id = MadeUpDevices.Headset.Id, Name = MadeUpDevices.Headset.Name },
                    // The camera and what it said it can do, together. So that the next session
                    // need not open the camera again to find that out.
                    Camera = new CameraChoiceSettings
                    {
                        Enabled = true, Id = MadeUpDevices.Camera.Id, Name = MadeUpDevices.Camera.Name,
                        Modes = CameraChoiceSettings.Keep(MadeUpDevices.CameraModes),
                    },
                    Printers = new PrinterChoiceSettings { Enabled = true, Names = [MadeUpDevices.Office.Name, MadeUpDevices.BackRoom.Name] },
                },
            };
            // TrySave returns whether the save worked, and the text checks below read the file it
            // wrote.
            Expect.True(store.TrySave(chosen), "saving");

            // The device part is by identifier, and not only by name, so that a second device of
            // the same name is not the same.
            string saved = File.ReadAllText(store.Path);
            // These look for quoted text in the raw file, so the key is lower-case devices and the
            // headset's id itself is written, not only its name.
            Expect.Contains(saved, "\"devices\"", "the devices have their place in the file");
            Expect.Contains(saved, "\"" + MadeUpDevices.Headset.Id + "\"", "a device is kept by its id");
            Expect.Contains(saved, "\"" + MadeUpDevices.Office.Name + "\"", "a printer by its name");

            // A second Load reads the same file back. The sound was saved off and must come back
            // off rather than fall back to the default on.
            DeviceSettings back = store.Load().Devices;
            Expect.True(back.Sound is { Enabled: false } &&
                        back.Sound.Id == MadeUpDevices.Headphones.Id &&
                        back.Sound.Name == MadeUpDevices.Headphones.Name, "the sound round trip");
            Expect.True(back.Microphone is { Enabled: true } && back.Microphone.Id == MadeUpDevices.Headset.Id, "the microphone round trip");
            Expect.True(back.Camera is { Enabled: true } &&
                        back.Camera.Id == MadeUpDevices.Camera.Id &&
                        back.Camera.Name == MadeUpDevices.Camera.Name, "the camera round trip");
            // Both sides go through Named: the saved list as given, and what KnownModes returns
            // after the load.
            Expect.Same(Named(MadeUpDevices.CameraModes), Named(back.Camera.KnownModes()),
                "and with it what the camera said it can do, so that the next session need not ask it");
            Expect.True(back.Printers.Enabled, "the printers are on");
            // Names may be null, and ?? [] hands the comparison an empty list instead of null.
            Expect.Same(new List<string> { MadeUpDevices.Office.Name, MadeUpDevices.BackRoom.Name }, back.Printers.Names ?? [],
                "the printers that were ticked");

            // An older client's file, that does not speak of the devices. The sound is still on.
            File.WriteAllText(store.Path, "{\"serverUrl\":\"x\"}");
            // The file has no devices key at all. Load still gives a Devices object whose Sound is
            // on.
            Expect.True(store.Load().Devices.Sound!.Enabled, "a file of an older program: the sound is on");

            // The part written as null is the same as the part left out.
            File.WriteAllText(store.Path, "{\"devices\":null}");
            DeviceSettings defaults = store.Load().Devices;
            // A null devices object and null parts inside it both load as the defaults, with
            // Printers.Names still null rather than empty.
            Expect.True(defaults is { Sound.Enabled: true, Printers.Names: null }, "devices that are null: the defaults");
            File.WriteAllText(store.Path, "{\"devices\":{\"sound\":null,\"printers\":null}}");
            DeviceSettings parts = store.Load().Devices;
            Expect.True(parts is { Sound.Enabled: true, Printers.Names: null }, "a part that is null is the default");

            // Something of the wrong kind on its own is a mistake on that part, not on the rest.
            File.WriteAllText(store.Path, "{\"serverUrl\":\"kept\",\"userName\":\"alice\",\"devices\":{\"camera\":42}}");
            // The file keeps a server URL and user name so the check can see that the damage stays
            // inside devices. Those two load, while the whole devices part falls back to its
            // defaults, not only the camera.
            ClientSettings wrongKind = store.Load();
            Expect.True(wrongKind is { ServerUrl: "kept", UserName: "alice" } &&
                        wrongKind.Devices is { Sound.Enabled: true, Camera.Enabled: false },
                "a part of the wrong kind: the devices are the defaults, the rest of the file stays");
            // A string where a boolean belongs is handled the same way: the word "yes" does not
            // switch the printers on.
            File.WriteAllText(store.Path, "{\"serverUrl\":\"kept\",\"devices\":{\"printers\":{\"enabled\":\"yes\"}}}");
            ClientSettings wrongFlag = store.Load();
            Expect.True(wrongFlag is { ServerUrl: "kept" } &&
                        wrongFlag.Devices is { Printers.Enabled: false },
                "a flag that is a word: the same");
            // An array where the devices object belongs leaves the server URL loaded as well.
            File.WriteAllText(store.Path, "{\"serverUrl\":\"kept\",\"devices\":[1,2]}");
            Expect.Equal<string>("kept", store.Load().ServerUrl, "devices that are a list: the same");

            // The sound got an identifier and a friendly name after it had been written without
            // them. An empty one of those is the sound of old, so that it stays on.
            File.WriteAllText(store.Path, "{\"devices\":{\"sound\":{}}}");
            // An empty sound object has no enabled flag, and it loads as on with an empty Id.
            Expect.True(store.Load().Devices.Sound is { Enabled: true, Id: "" }, "an empty sound is the sound of old: on, on the default output");
            File.WriteAllText(store.Path, "{\"devices\":{\"sound\":{\"id\":\"play-2\",\"name\":\"Headphones\"}}}");
            // An id and name with no flag still load as on, and the given Id is kept.
            Expect.True(store.Load().Devices.Sound is { Enabled: true, Id: "play-2" }, "a sound with a device and no flag is on");
            File.WriteAllText(store.Path, "{\"devices\":{\"sound\":{\"enabled\":false}}}");
            // Only an explicit false switches the sound off.
            Expect.True(store.Load().Devices.Sound is { Enabled: false }, "and one that is switched off is off");

            // A camera is only on when one has been chosen.
            File.WriteAllText(store.Path, "{\"devices\":{\"camera\":{\"enabled\":true}}}");
            // Enabled true with no id loads as Enabled false with an empty Id, so a camera is
            // never on without a device to open.
            Expect.True(store.Load().Devices.Camera is { Enabled: false, Id: "" }, "a camera that is on and has not been chosen is off");
            // Of the modes in a hand-edited file, only the ones that can be used are kept.
            File.WriteAllText(store.Path, "{\"devices\":{\"camera\":{\"enabled\":true,\"id\":\"cam-1\",\"modes\":[" +
                "{\"width\":1280,\"height\":720,\"fps\":30,\"format\":\"nv12\"}," +
                "{\"width\":0,\"height\":720,\"fps\":30,\"format\":\"Nv12\"}," +
                "{\"width\":640,\"height\":480,\"fps\":-1,\"format\":\"Yuy2\"}," +
                "{\"width\":640,\"height\":480,\"fps\":30,\"format\":\"Bogus\"}," +
                "{\"width\":640,\"height\":480,\"fps\":30,\"format\":\"Other\"}," +
                "null]}}}");
            // Of the six entries only the first passes. The second has width 0, the third fps -1,
            // the fourth a format name that is no pixel format, the fifth Other, and the last is
            // null. The first is written as lower-case nv12 yet kept as Nv12, so format names are
            // read without regard to case. The expected mode carries an empty string and 0 in its
            // last two places.
            Expect.Same(Named([new NativeCameraMode(1280, 720, CameraPixelFormat.Nv12, 30d, string.Empty, 0)]),
                Named(store.Load().Devices.Camera!.KnownModes()),
                "of the modes of a hand-edited file, the one that can be used is kept");
            File.WriteAllText(store.Path, "{\"devices\":{\"camera\":{\"enabled\":true,\"id\":\"cam-1\",\"modes\":[{\"width\":0}]}}}");
            // When no mode survives, Modes is null, the same as a camera never asked, and the
            // camera itself stays on.
            Expect.True(store.Load().Devices.Camera is { Enabled: true, Modes: null }, "no mode that can be used: the camera has not been asked yet");
            File.WriteAllText(store.Path, "{\"devices\":{\"camera\":{\"enabled\":true,\"id\":\"cam-1\",\"modes\":7}}}");
            DeviceSettings notAList = store.Load().Devices;
            // Modes written as a number is a wrong kind like those above, so the whole devices
            // part resets and the camera is off.
            Expect.True(notAList is { Sound.Enabled: true, Camera.Enabled: false }, "modes that are not a list: the devices are the defaults");

            // A microphone that is ticked with null text, and printer names with nulls, empty
            // ones and repeats.
            File.WriteAllText(store.Path, "{\"serverUrl\":\"kept\",\"devices\":{" +
                "\"microphone\":{\"enabled\":true,\"id\":null,\"name\":null}," +
                "\"printers\":{\"enabled\":true,\"names\":[null,\"\",\"A\",\"a\",\"B\"]}}}");
            // The ticked microphone has null id and name and must load on with both empty. The
            // names [null, "", "A", "a", "B"] lose the null and the empty one, and "a" counts as a
            // repeat of "A". That leaves "A" and "B", with the first spelling kept.
            ClientSettings running = store.Load();
            Expect.Equal<string>("kept", running.ServerUrl, "the rest of the file survives");
            Expect.True(running.Devices.Microphone is { Enabled: true, Id: "", Name: "" }, "null text is no text");
            // "A" and "a" differ only in case and count as the same printer. Empty names are
            // dropped.
            Expect.Same(new List<string> { "A", "B" }, running.Devices.Printers!.Names ?? [],
                "empty and repeated printer names are dropped");

            // A hand-edited or damaged file: a long id is cut.
            string longText = new('z', 5000);
            // Both the id and the name are 5000 characters, but only the id's length is checked,
            // against an upper bound of 512.
            File.WriteAllText(store.Path, "{\"devices\":{\"camera\":{\"enabled\":true,\"id\":\"" + longText + "\",\"name\":\"" + longText + "\"}}}");
            Expect.True(store.Load().Devices.Camera!.Id.Length <= 512, "an id that is too long is cut");
            // More printers than a session can offer.
            string many = string.Join(",", Enumerable.Range(0, 400).Select(i => "\"printer " + i + "\""));
            // 400 different names, "printer 0" to "printer 399", are written, and exactly 252 must
            // load, not merely at most 252.
            File.WriteAllText(store.Path, "{\"devices\":{\"printers\":{\"enabled\":true,\"names\":[" + many + "]}}}");
            int printersChosen = store.Load().Devices.Printers!.Names?.Count ?? 0;
            Expect.Equal(252, printersChosen, "no more printers than a session can offer");

            // Text that is not JSON at all makes the whole file fall back to defaults, so the
            // sound is on again.
            File.WriteAllText(store.Path, "{ this is not json");
            Expect.True(store.Load().Devices.Sound!.Enabled, "a damaged file gives the defaults, devices included");
        }
        finally
        {
            // Removes the temp folder even when a step throws part way through.
            DeleteQuietly(folder);
        }
    }

    /// <summary>
    /// A FakeCatalogues with nothing set gives empty lists everywhere, while the default settings
    /// still have the sound on.
    /// </summary>
    public static void PartWithoutDevices()
    {
        FakeCatalogues none = new();
        using DevicesHost host = DevicesWith(none, new DeviceSettings());
        Realize(host);
        DevicesSection part = host.DevicesPart;

        // The sound is on by default, so until the outputs are there Connect waits.
        Expect.True(!part.IsLoaded && !host.CanConnect, "the sound is on by default, so Connect waits for the list of sound devices");
        // Read right after the host is realized and before any pumping, the sound list is still
        // Loading. This and the check above depend on the lists not being filled at once.
        Expect.Equal(DevicesSection.ListState.Loading, part.StateOf(DeviceGroup.Sound), "the list is being made");

        // The lists are filled while messages are pumped, so every read below comes after this
        // wait.
        Pump.Until(() => part.IsLoaded, "the lists of the made-up PC", 10000);

        // A PC without a camera or a microphone or sound says so under the box it belongs to, and
        // a PC without printers under its list, and there is nothing to ask for.
        Expect.True(host.CanConnect, "Connect is there when the lists are");
        // The three boxes share one rule: an empty list has state Empty, cannot be ticked and is
        // off. That holds even for sound, which the settings have on.
        foreach (DeviceGroup group in new[] { DeviceGroup.Sound, DeviceGroup.Microphone, DeviceGroup.Camera })
        {
            Expect.Equal(DevicesSection.ListState.Empty, part.StateOf(group), group + ": nothing to choose from");
            Expect.True(!part.CanTick(group) && !part.IsOn(group), group + ": cannot be ticked");
        }
        // Each empty box shows a single line of text in its list in place of devices, and the
        // printers show theirs in PrintersStatusText.
        Expect.Same(new List<string> { "No sound output found" }, part.Items(DeviceGroup.Sound), "a PC without sound says so");
        Expect.Same(new List<string> { "No microphone found" }, part.Items(DeviceGroup.Microphone), "a PC without a microphone says so");
        Expect.Same(new List<string> { "No camera found" }, part.Items(DeviceGroup.Camera), "a PC without a camera says so");
        Expect.Equal("No printer found", part.PrintersStatusText, "a PC without a printer says so");
        Expect.True(!part.CanTick(DeviceGroup.Printers) && !part.IsOn(DeviceGroup.Printers), "no printer to tick");
        // The sound is on in the settings, but with no output to lend, LendsAnything is false.
        Expect.True(!host.Devices.LendsAnything, "nothing is lent");
        // Having no devices is said in each list, so the note under the lists stays empty.
        Expect.Equal(string.Empty, part.NoteText, "a PC that has none has nothing else to say");

        // The choice stays on for the next PC, so that it is not lost for a moment.
        Expect.True(host.DeviceSettings.Sound!.Enabled, "the sound stays on in the settings");
    }

    /// <summary>
    /// Two devices of each kind and four printers. The same catalogues are given to the second host
    /// later, so both hosts see the same PC.
    /// </summary>
    public static void PartWithDevices()
    {
        FakeCatalogues devices = new()
        {
            Playback = [MadeUpDevices.Speakers, MadeUpDevices.Headphones],
            Recording = [MadeUpDevices.Microphone, MadeUpDevices.Headset],
            CameraList = [MadeUpDevices.Camera, MadeUpDevices.SecondCamera],
            PrinterList = [MadeUpDevices.Office, MadeUpDevices.PdfWriter, MadeUpDevices.NoteBook, MadeUpDevices.Silent],
        };
        using DevicesHost host = DevicesWith(devices, new DeviceSettings());
        Realize(host);
        DevicesSection part = host.DevicesPart;
        Pump.Until(() => part.IsLoaded, "the lists of the made-up PC", 10000);

        Expect.True(host.CanConnect, "Connect is there");
        // The sound and microphone lists put a default entry ahead of the devices, so two outputs
        // make three items. The empty Id of the default settings selects that first entry.
        Expect.Same(new List<string> { "The default output", MadeUpDevices.Speakers.Name, MadeUpDevices.Headphones.Name },
            part.Items(DeviceGroup.Sound), "the outputs, the default one first");
        Expect.Equal("The default output", part.SelectedText(DeviceGroup.Sound), "the default output is chosen");
        Expect.True(part.IsOn(DeviceGroup.Sound), "the sound is on by default");
        Expect.Same(new List<string> { "The default microphone", MadeUpDevices.Microphone.Name, MadeUpDevices.Headset.Name },
            part.Items(DeviceGroup.Microphone), "the microphones");
        Expect.True(!part.IsOn(DeviceGroup.Microphone) && part.CanTick(DeviceGroup.Microphone),
            "the microphone is off by default, and can be ticked");
        // Of the cameras only the name and the place are known until one of them has been opened.
        Expect.Same(new List<string> { MadeUpDevices.Camera.Name, MadeUpDevices.SecondCamera.Name }, part.Items(DeviceGroup.Camera),
            "the cameras, by name: none of them was asked anything");
        Expect.True(!part.IsOn(DeviceGroup.Camera) && part.CanTick(DeviceGroup.Camera), "the camera is off by default");
        Expect.Equal(string.Empty, part.NoteText, "nothing is wrong, so nothing is said under the lists");
        Expect.True(!part.IsOn(DeviceGroup.Printers) && part.CanTick(DeviceGroup.Printers), "the printers are off by default");
        // Each printer line is its name with a short note. The default printer is marked, and the
        // others say why they are not plain paper printers or not ready. The lines follow the
        // catalogue order.
        Expect.Same(new List<string>
        {
            "Office laser (default)",
            "Made-up PDF writer - asks for a file name when it prints",
            "Made-up notebook - a virtual printer",
            "Made-up network printer - did not say what it can do, offline",
        }, part.Items(DeviceGroup.Printers), "the printers, a word beside the ones that are not paper or not ready");
        // The default printer is ticked even while the printer group is off. The ticks only count
        // once the group is on: the choices below hold no printers yet.
        Expect.Same(new List<string> { MadeUpDevices.Office.Name }, part.TickedPrinterNames, "the default printer is ticked at first");
        DeviceChoices chosen = host.Devices;
        // Sound is lent with a null Speaker, meaning the default output.
        Expect.True(chosen.PlaySound && chosen.Speaker is null, "the sound is lent, on the default output");
        Expect.True(!chosen.UseMicrophone && chosen.Camera is null && chosen.Printers.Count == 0, "nothing else is lent");

        // The headphones, the headset, the camera and two printers are chosen, and the default
        // printer is unticked.
        part.Pick(DeviceGroup.Sound, MadeUpDevices.Headphones.Name);
        part.Tick(DeviceGroup.Microphone, true);
        part.Pick(DeviceGroup.Microphone, MadeUpDevices.Headset.Name);
        part.Tick(DeviceGroup.Camera, true);
        part.Tick(DeviceGroup.Printers, true);
        part.TickPrinter(MadeUpDevices.PdfWriter.Name, true);
        part.TickPrinter(MadeUpDevices.Silent.Name, true);
        // Office was ticked from the start, so it has to be unticked for only the two picked
        // printers to remain.
        part.TickPrinter(MadeUpDevices.Office.Name, false);

        // Read again after the picks: the Speaker is now the headphones rather than null.
        DeviceChoices result = host.Devices;
        Expect.Equal(MadeUpDevices.Headphones, result.Speaker, "the headphones play the sound");
        Expect.True(result.UseMicrophone && result.Microphone == MadeUpDevices.Headset, "the headset is the microphone");
        Expect.Equal(MadeUpDevices.Camera, result.Camera, "the camera");
        // The devices also leave with what the camera said it can do. The fake camera was never
        // opened, so there is nothing to pass on and the session goes on to ask.
        Expect.True(result.CameraModes is null, "a camera that no session has opened yet: nothing is known of what it can do");
        // The printers come out as device objects, and only their names are compared.
        Expect.Same(new List<string> { MadeUpDevices.PdfWriter.Name, MadeUpDevices.Silent.Name }, result.Printers.Select(printer => printer.Name).ToList(),
            "the printers that are ticked, and not the one that was unticked");

        // The choice is remembered in the settings, against this same PC.
        DeviceSettings saved = host.DeviceSettings;
        // There is no save call between the picks and this read, so host.DeviceSettings follows
        // the section's picks directly.
        Expect.True(saved.Sound is { Enabled: true } &&
                    saved.Sound.Id == MadeUpDevices.Headphones.Id &&
                    saved.Sound.Name == MadeUpDevices.Headphones.Name, "the sound is remembered by id and name");
        Expect.True(saved.Microphone is { Enabled: true } && saved.Microphone.Id == MadeUpDevices.Headset.Id, "the microphone");
        Expect.True(saved.Camera is { Enabled: true } && saved.Camera.Id == MadeUpDevices.Camera.Id, "the camera");
        Expect.True(saved.Printers.Enabled, "the printers are on");
        Expect.Same(new List<string> { MadeUpDevices.PdfWriter.Name, MadeUpDevices.Silent.Name }, saved.Printers.Names ?? [],
            "the printers are remembered by name");

        // A second part over the same settings is filled in the same way, and told nothing is
        // missing: everything that was chosen is there.
        string folder = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The saved devices pass through a real file, so the second host gets what a later
            // session would load.
            ClientSettingsStore store = new(folder);
            Expect.True(store.TrySave(new ClientSettings { Devices = saved }), "saving");
            DeviceSettings again = store.Load().Devices;
            using DevicesHost second = DevicesWith(devices, again);
            DevicesSection samePart = second.DevicesPart;
            // The second host's lists load on their own, and its selections are only there after
            // this wait.
            Pump.Until(() => samePart.IsLoaded, "the lists of the made-up PC, again", 10000);
            // The saved headphones are found again in the list, so the selected text is their name
            // and not the default entry.
            Expect.Equal(MadeUpDevices.Headphones.Name, samePart.SelectedText(DeviceGroup.Sound), "the same output again");
            Expect.Equal(MadeUpDevices.Headset.Name, samePart.SelectedText(DeviceGroup.Microphone), "the same microphone again");
            Expect.True(samePart.IsOn(DeviceGroup.Microphone) && samePart.IsOn(DeviceGroup.Camera) && samePart.IsOn(DeviceGroup.Printers), "the same kinds are on");
            Expect.Same(new List<string> { MadeUpDevices.PdfWriter.Name, MadeUpDevices.Silent.Name }, samePart.TickedPrinterNames,
                "the same printers are ticked");
            // All the saved ids are in the same catalogues, so the note must not contain its text
            // for a chosen device that is gone.
            Expect.True(!samePart.NoteText.Contains("not on this PC any more", StringComparison.Ordinal),
                "everything that was chosen is there: nothing is said to be gone");
            // The first host's result and the second host's choices are compared through Describe,
            // so the reload must lend what the picks did.
            Expect.Equal(Describe(result), Describe(second.Devices), "the same choice");
        }
        finally
        {
            // Removes this check's temp folder even when a step throws.
            DeleteQuietly(folder);
        }
    }
}
