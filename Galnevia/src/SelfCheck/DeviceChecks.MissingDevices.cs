/*
 * Each check builds a made-up PC from FakeCatalogues and a set of remembered DeviceSettings, then
 * opens a dialog on them with DevicesWith. It waits with Pump.Until until the lists it needs have
 * answered, and then looks at three things: what the part shows (IsOn, SelectedText,
 * TickedPrinterNames, NoteText), what is lent (dialog.Devices) and what is remembered
 * (dialog.DeviceSettings). A list that must come late is a TaskCompletionSource that the check
 * holds itself. So the order of Pump, Tick, Pick and SetResult decides which state of the dialog
 * is seen. Every dialog is disposed, by using or in a finally.
 */
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Galnevia.Client.Redirection.DeviceGroup;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The part of the dialog about what is redirected, against a PC of made-up devices.
/// <para>
/// The whole of what a device list is made of is written beforehand: the recording means, a startup
/// that never answers, a printer that adds nothing to its address, a catalogue that gives a name that
/// cannot be chosen, a name that is on more than one thing. What is checked is what is on screen, what
/// is lent, and what is remembered, not that a window was drawn.
/// </para>
/// </summary>
internal static partial class DeviceChecks
{
    public static void PartWithDevicesThatAreGone()
    {
        // A device that is not on this PC any more is told on the dialog, once a list exists, and what
        // is lent is what the user can see: the default output in the place of one that is gone, no
        // microphone and no camera, and a printer whose address is spent left out. What the user chose
        // is gone too, so that the same line is not told again the next time. And a device that was off
        // and is not there is not told about, because the user did not choose it.
        var devices = new FakeCatalogues
        {
            Playback = [MadeUpDevices.Speakers],
            Recording = [MadeUpDevices.Microphone],
            CameraList = [MadeUpDevices.Camera],
            PrinterList = [MadeUpDevices.Office, MadeUpDevices.BackRoom],
        };
        // The remembered sound, microphone and camera are each expected to be gone from the lists
        // above, so all three take the gone path. The printer names mix a gone one with BackRoom,
        // which is in PrinterList, so one printer can be seen kept and one dropped in the same
        // dialog.
        var settings = new DeviceSettings
        {
            Sound = new SoundChoiceSettings { Enabled = true, Id = "play-9", Name = "Old headphones" },
            Microphone = new DeviceChoiceSettings { Enabled = true, Id = "rec-9", Name = "Old headset" },
            Camera = new CameraChoiceSettings { Enabled = true, Id = "cam-9", Name = "Old camera" },
            Printers = new PrinterChoiceSettings { Enabled = true, Names = ["Old printer", MadeUpDevices.BackRoom.Name] },
        };

        using var dialog = DevicesWith(devices, settings);
        Realize(dialog);
        var part = dialog.DevicesPart;
        // Whether a remembered device is gone can only be known once its list has answered, so
        // nothing below is checked until every list is loaded.
        Pump.Until(() => part.IsLoaded, "the lists of the made-up PC");
        Expect.True(dialog.CanConnect, "a device that is gone is no reason to keep the user from connecting");

        // Sound and the others are handled differently. A gone output falls back to the default
        // and the sound stays on. A gone microphone or camera is turned off, though the catalogues
        // do hold a Microphone and a Camera that could have been put in its place.
        Expect.Equal("The default output", part.SelectedText(Sound), "the output that is gone: the default one");
        Expect.True(part.IsOn(Sound), "and the sound stays on");
        Expect.True(!part.IsOn(Microphone), "the microphone that is gone: off, not another microphone that nobody chose");
        Expect.True(!part.IsOn(Camera), "the camera that is gone: off");
        Expect.Same([MadeUpDevices.BackRoom.Name], part.TickedPrinterNames, "the printer that is gone is not ticked, the other one is");

        // The four lines are each looked for on their own with Contains, so the order in which
        // NoteText holds them is not fixed by this check.
        Expect.Contains(part.NoteText, "\"Old headphones\" is not on this PC any more: the default output is used.", "the line about the output");
        Expect.Contains(part.NoteText, "\"Old headset\" is not on this PC any more: no microphone is lent.", "the line about the microphone");
        Expect.Contains(part.NoteText, "\"Old camera\" is not on this PC any more: no camera is lent.", "the line about the camera");
        Expect.Contains(part.NoteText, "\"Old printer\" is not on this PC any more.", "the line about the printer");

        var session = dialog.Devices;
        // A null Speaker with PlaySound on is how the session is told to use the default output.
        Expect.True(session.PlaySound && session.Speaker == null, "the sound is lent on the default output");
        Expect.True(!session.UseMicrophone && session.Camera == null, "no microphone and no camera is lent");
        Expect.Same([MadeUpDevices.BackRoom.Name], session.Printers.Select(printer => printer.Name), "the printer that is left is lent");

        var kept = dialog.DeviceSettings;
        // An empty Id is what the settings keep for the default output. The microphone is cleared
        // to the same empty Id, while the camera below keeps the Id of the camera that is listed,
        // though off.
        Expect.True(kept.Sound is { Enabled: true, Id: "" }, "the default output is remembered");
        Expect.True(kept.Microphone is { Enabled: false, Id: "" }, "the microphone is off, and the one that is gone is forgotten");
        Expect.True(kept.Camera is { Enabled: false } && kept.Camera.Id == MadeUpDevices.Camera.Id, "the camera is off");
        Expect.Same([MadeUpDevices.BackRoom.Name], kept.Printers.Names ?? [], "only the printer that is there is remembered");

        // A camera that is not lent is told nothing either: the user never asked for it, and nothing is
        // gone from what the user chose.
        using var unchosen = DevicesWith(devices, new DeviceSettings
        {
            Camera = new CameraChoiceSettings { Enabled = true },
        });
        // These camera settings are on but hold no Id or Name, so no device was ever chosen. The
        // check expects the camera to come up off and nothing to be lent.
        Pump.Until(() => unchosen.DevicesPart.IsLoaded, "the lists of the made-up PC, for the camera that was not chosen");
        Expect.True(!unchosen.DevicesPart.IsOn(Camera) && unchosen.Devices.Camera == null, "no camera is lent that nobody chose");

        // A camera that is there is given what the device said about itself last time, and what the
        // device said is remembered with what the user chose. Another camera is not given what it said
        // about the first, because that would be saying something about a device that has not been
        // asked.
        var twoCameras = new FakeCatalogues
        {
            Playback = [MadeUpDevices.Speakers],
            CameraList = [MadeUpDevices.Camera, MadeUpDevices.SecondCamera],
        };
        // Modes holds what the camera said about itself, stored with CameraChoiceSettings.Keep and
        // read back with KnownModes(). The two sides are compared through Named, so only the names
        // have to match.
        var asked = new DeviceSettings
        {
            Camera = new CameraChoiceSettings
            {
                Enabled = true,
                Id = MadeUpDevices.Camera.Id,
                Name = MadeUpDevices.Camera.Name,
                Modes = CameraChoiceSettings.Keep(MadeUpDevices.CameraModes),
            },
        };
        using var known = DevicesWith(twoCameras, asked);
        Realize(known);
        Pump.Until(() => known.DevicesPart.IsLoaded, "the lists of the made-up PC, for the camera that was opened before");
        Expect.Same(Named(MadeUpDevices.CameraModes), Named(known.Devices.CameraModes), "the session is given what the chosen camera said the last time");
        Expect.Same(Named(MadeUpDevices.CameraModes), Named(known.DeviceSettings.Camera!.KnownModes()), "and it stays remembered with the same choice");

        // Picking the second camera must drop the first camera's modes both from the session and
        // from the settings, while the camera stays on with the new Id.
        known.DevicesPart.Pick(Camera, MadeUpDevices.SecondCamera.Name);
        Expect.True(known.Devices.Camera == MadeUpDevices.SecondCamera && known.Devices.CameraModes == null, "another camera is one that has not been asked yet");
        Expect.True(known.DeviceSettings.Camera is { Enabled: true, Modes: null } && known.DeviceSettings.Camera.Id == MadeUpDevices.SecondCamera.Id,
            "and what the first camera said is not kept for the second");

        // Unticking clears both the camera and its modes from what is lent.
        known.DevicesPart.Tick(Camera, false);
        Expect.True(known.Devices.Camera == null && known.Devices.CameraModes == null, "a camera that is not lent takes nothing into the session");

        // The printers are off when none of them is left, and that is said.
        using var empty = DevicesWith(devices, new DeviceSettings
        {
            Printers = new PrinterChoiceSettings { Enabled = true, Names = ["Old printer"] },
        });
        // Every remembered printer is gone here, so the printer list ends up off, with nothing
        // lent and the gone name still told in the note.
        Pump.Until(() => empty.DevicesPart.IsLoaded, "the lists of the made-up PC, for the second dialog");
        Expect.True(!empty.DevicesPart.IsOn(Printers) && empty.Devices.Printers.Count == 0, "the printers are off when none of them is left");
        Expect.Contains(empty.DevicesPart.NoteText, "\"Old printer\"", "and it says which");

        // What the user decided to do without is not told about: you cannot leave what you chose not to
        // have, and one line is enough.
        using var quiet = DevicesWith(devices, new DeviceSettings
        {
            Microphone = new DeviceChoiceSettings { Enabled = false, Id = "rec-9", Name = "Old headset" },
        });
        Pump.Until(() => quiet.DevicesPart.IsLoaded, "the lists of the made-up PC, for the third dialog");
        // The whole note is compared with an empty string, so no other line may appear either.
        Expect.Equal(string.Empty, quiet.DevicesPart.NoteText, "a device that was off and is gone is not mentioned");
    }

    public static void PartWithAPrinterThatDoesNotAnswer()
    {
        // A PC can have a printer that does not answer: a network printer that is asleep, or one that
        // was unplugged, is the same thing to the spooler. The other lists do not wait for it, and
        // Connect waits for it only when the printers are on.
        var hanging = new TaskCompletionSource<IReadOnlyList<Galnevia.Client.Devices.Printing.PrinterEntry>>();
        // There is no PrinterList here; PrintersPending stands in for it. The printer list stays
        // Loading until the check calls SetResult on hanging.
        var devices = new FakeCatalogues
        {
            Playback = [MadeUpDevices.Speakers],
            Recording = [MadeUpDevices.Microphone],
            CameraList = [MadeUpDevices.Camera],
            PrintersPending = hanging,
        };

        using var dialog = DevicesWith(devices, new DeviceSettings());
        Realize(dialog);
        var part = dialog.DevicesPart;
        // IsLoaded cannot be waited for here, since it stays false while the printers hang. So
        // only the three other lists are waited for.
        Pump.Until(() => part.StateOf(Sound) == Galnevia.Client.UI.DevicesSection.ListState.Ready
                      && part.StateOf(Microphone) == Galnevia.Client.UI.DevicesSection.ListState.Ready
                      && part.StateOf(Camera) == Galnevia.Client.UI.DevicesSection.ListState.Ready,
            "the lists that are quick");

        // Default settings have the printers off, which is why Connect is still there while the
        // printer list is loading.
        Expect.Equal(Galnevia.Client.UI.DevicesSection.ListState.Loading, part.StateOf(Printers), "the printers have not answered");
        Expect.Equal("Looking for printers...", part.PrintersStatusText, "and the dialog says what it waits for");
        Expect.True(!part.IsLoaded, "not everything is loaded");
        Expect.True(dialog.CanConnect, "the printers are off: Connect does not wait for them");

        // A list that is there does not hold Connect back when it is ticked; only a list that is on and
        // is still looked for keeps the user here.
        part.Tick(Microphone, true);
        Expect.True(dialog.CanConnect, "a list that is there does not hold Connect back");

        // Ticking the printers on while their list is still Loading is the one case that takes
        // Connect away. Nothing can be lent before the list comes.
        part.Tick(Printers, true);
        Expect.True(!dialog.CanConnect, "the printers are wanted now: Connect waits for them");
        Expect.True(!dialog.Devices.Printers.Any(), "and no printer is lent yet");

        // SetResult only completes the task. The dialog takes the answer in later, which is why
        // the state is pumped until it is Ready.
        hanging.SetResult([MadeUpDevices.Office, MadeUpDevices.BackRoom]);
        Pump.Until(() => part.StateOf(Printers) == Galnevia.Client.UI.DevicesSection.ListState.Ready, "the printers to answer at last");

        Expect.True(dialog.CanConnect, "Connect is there again");
        Expect.Equal(string.Empty, part.PrintersStatusText, "the line is gone");
        // With no remembered choice, only Office, taken here as the default printer, is ticked and
        // lent. BackRoom is listed but left unticked.
        Expect.Same([MadeUpDevices.Office.Name], part.TickedPrinterNames, "the default printer is ticked");
        Expect.Same([MadeUpDevices.Office.Name], dialog.Devices.Printers.Select(printer => printer.Name), "and lent");

        // A dialog that is closed while the printers are looked for gives the question up.
        var never = new TaskCompletionSource<IReadOnlyList<Galnevia.Client.Devices.Printing.PrinterEntry>>();
        // This dialog is not in a using because it is disposed by hand straight away. The check
        // then waits for never's task to end cancelled, which is how giving up the printer
        // question is seen from outside.
        var abandoned = DevicesWith(new FakeCatalogues { PrintersPending = never }, new DeviceSettings());
        Realize(abandoned);
        abandoned.Dispose();
        Pump.Until(() => never.Task.IsCanceled, "the question about the printers to be given up");

        // A printer that says nothing about itself is still lent.
        var silent = new FakeCatalogues { PrinterList = [MadeUpDevices.Silent] };
        // The Silent printer is remembered on, so the dialog has to lend it without anything it
        // could have said about itself.
        var probed = new DeviceSettings { Printers = new PrinterChoiceSettings { Enabled = true, Names = [MadeUpDevices.Silent.Name] } };
        using var third = DevicesWith(silent, probed);
        Pump.Until(() => third.DevicesPart.IsLoaded, "the list of the printer that does not say");
        Expect.Same([MadeUpDevices.Silent.Name], third.Devices.Printers.Select(printer => printer.Name), "it is lent as the plainest printer there is");

        // What was chosen last time does not wait for the printers either: the dialog opens, what is
        // ready is lent, and another list's printer is left out if it answers last.
        var never2 = new TaskCompletionSource<IReadOnlyList<Galnevia.Client.Devices.Printing.PrinterEntry>>();
        // The camera and both printers are remembered on, so Connect depends on the printer list
        // from the moment the dialog opens.
        var remembered = new DeviceSettings
        {
            Camera = new CameraChoiceSettings { Enabled = true, Id = MadeUpDevices.Camera.Id, Name = MadeUpDevices.Camera.Name },
            Printers = new PrinterChoiceSettings { Enabled = true, Names = [MadeUpDevices.Office.Name, MadeUpDevices.BackRoom.Name] },
        };
        using var fourth = DevicesWith(new FakeCatalogues
        {
            Playback = [MadeUpDevices.Speakers],
            CameraList = [MadeUpDevices.Camera],
            PrintersPending = never2,
        }, remembered);
        var fourthPart = fourth.DevicesPart;
        Pump.Until(() => fourthPart.StateOf(Camera) == Galnevia.Client.UI.DevicesSection.ListState.Ready
                      && fourthPart.StateOf(Sound) == Galnevia.Client.UI.DevicesSection.ListState.Ready,
            "the quick lists of the fourth dialog");
        // Only the quick lists have answered here, and the printers are remembered on, so Connect
        // is held back by them.
        Expect.True(!fourth.CanConnect, "the printers are remembered on and have not answered: Connect waits");

        fourthPart.Tick(Printers, false);
        Expect.True(fourth.CanConnect, "the user does not want them: Connect does not wait");
        // Unticking turns the printers off in the settings but leaves the remembered names as they
        // were, in the same order.
        var kept = fourth.DeviceSettings.Printers;
        Expect.True(kept is { Enabled: false } && (kept.Names ?? []).SequenceEqual([MadeUpDevices.Office.Name, MadeUpDevices.BackRoom.Name]),
            "the printers are off in the settings, and which they were is kept");

        fourthPart.Tick(Camera, false);
        // An unticked camera keeps its Id and only Enabled changes, unlike the microphone that was
        // gone in the first check.
        Expect.True(fourth.DeviceSettings.Camera is { Enabled: false } && fourth.DeviceSettings.Camera.Id == MadeUpDevices.Camera.Id, "a camera that is unticked is remembered as off");

        // never2 is completed only after every check, so the pending printer task is finished
        // before fourth is disposed by its using.
        never2.SetResult([MadeUpDevices.Office]);
    }

    public static void PartWhenAListIsCancelledByItsOwn()
    {
        // One of the catalogues is no part of the dialog: it is another part of Galnevia, and its
        // cancellation is not something that is asked about. So a listing it gives up for its own reason
        // is treated as a failure of that list, not as the dialog's own listing being given up.
        var devices = new FakeCatalogues
        {
            PlaybackFailure = new OperationCanceledException("the audio service gave up"),
        };

        // This dialog is not in a using because the body disposes DevicesPart itself first. The
        // finally then disposes the dialog in any case.
        var dialog = DevicesWith(devices, new DeviceSettings());
        try
        {
            Realize(dialog);
            var part = dialog.DevicesPart;
            Pump.Until(() => part.IsLoaded, "the lists, though one was cancelled by its catalogue");

            // An OperationCanceledException from the catalogue leaves the list in the Empty state.
            // The exception message is put after the colon in the note.
            Expect.Equal(Galnevia.Client.UI.DevicesSection.ListState.Empty, part.StateOf(Sound), "the sound list failed");
            Expect.Contains(part.NoteText, "The sound outputs of this PC cannot be listed: the audio service gave up", "and says why");
            Expect.True(dialog.CanConnect, "Connect is there");

            // Dispose is called twice on purpose; neither call may throw, and the dialog's own
            // Dispose in the finally comes after both.
            dialog.DevicesPart.Dispose();
            dialog.DevicesPart.Dispose();
        }
        finally
        {
            dialog.Dispose();
        }
    }

    public static void PartWhenTheListsFail()
    {
        var devices = new FakeCatalogues
        {
            Playback = [MadeUpDevices.Speakers],
            CamerasCannotBeListed = "Media Foundation is not there",
        };

        var dialog = DevicesWith(devices, new DeviceSettings
        {
            Camera = new CameraChoiceSettings { Enabled = true, Id = MadeUpDevices.Camera.Id, Name = MadeUpDevices.Camera.Name },
        });
        try
        {
            Realize(dialog);
            var part = dialog.DevicesPart;
            Pump.Until(() => part.IsLoaded, "the lists");

            Expect.True(dialog.CanConnect, "a list that cannot be made does not keep the user from connecting");
            // A list that failed shows a single placeholder item in place of cameras.
            Expect.Same(["No camera found"], part.Items(Camera), "the camera says there is none");
            Expect.Contains(part.NoteText, "The cameras of this PC cannot be listed: Media Foundation is not there", "and why");
            // A failed list is not taken as the camera being gone. The remembered choice stays on
            // with the same Id, unlike the gone devices of the first check.
            Expect.True(dialog.DeviceSettings.Camera is { Enabled: true } && dialog.DeviceSettings.Camera.Id == MadeUpDevices.Camera.Id, "what was remembered about the camera is not lost");
        }
        finally
        {
            dialog.Dispose();
        }
    }

    public static void PartGivesUpAListThatDoesNotCome()
    {
        var pending = new TaskCompletionSource<IReadOnlyList<Galnevia.Client.Devices.Printing.PrinterEntry>>();
        var devices = new FakeCatalogues
        {
            Playback = [MadeUpDevices.Speakers],
            PrintersPending = pending,
        };

        // The third argument gives the dialog 1500 milliseconds to wait for a list. pending is
        // never completed, so only this time limit can end the printer list.
        var dialog = DevicesWith(devices, new DeviceSettings
        {
            Printers = new PrinterChoiceSettings { Enabled = true, Names = [MadeUpDevices.Office.Name] },
        }, TimeSpan.FromMilliseconds(1500));
        try
        {
            Realize(dialog);
            var part = dialog.DevicesPart;
            Pump.Until(() => part.StateOf(Sound) == Galnevia.Client.UI.DevicesSection.ListState.Ready, "the sound list");
            // This is checked as soon as the sound list is Ready, before the time limit has run
            // out. The remembered printers are on, so Connect waits.
            Expect.True(!dialog.CanConnect, "the printers are ticked and have not answered: Connect waits for them");

            // IsLoaded can only come true here once the printer list has been given up by the time
            // limit.
            Pump.Until(() => part.IsLoaded, "the printers to be given up");

            Expect.Equal(Galnevia.Client.UI.DevicesSection.ListState.Empty, part.StateOf(Printers), "the printers failed");
            Expect.True(dialog.CanConnect, "Connect is there again");
            Expect.Contains(part.NoteText, "The printers of this PC cannot be listed: it did not answer in time", "the line says what happened");
            // Running out of time, like a failure, leaves the remembered printer names and Enabled
            // as they were. Only what is lent this time is empty.
            Expect.True(dialog.DeviceSettings.Printers is { Enabled: true } && (dialog.DeviceSettings.Printers.Names ?? []).SequenceEqual([MadeUpDevices.Office.Name]),
                "what was remembered about the printers is not lost");
            Expect.True(!dialog.Devices.Printers.Any(), "and none is lent this time");
        }
        finally
        {
            dialog.Dispose();
        }
    }
}
