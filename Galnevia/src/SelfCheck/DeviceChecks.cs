/*
 * Checks the user-facing device texts by feeding invented device statuses, print notices, problems
 * and exceptions into the static SessionDeviceTexts formatters and comparing the results. Each
 * Expect call takes the expected value or condition first, then what the code produced, then a
 * description that is reported when they differ. Sentences covers the fixed cases first and then
 * sweeps every combination of kind, state, code, text and flags, checking only the shape of each
 * line. DevicesWith wraps a DevicesSection built from supplied catalogues and settings in a
 * DevicesHost, so a device page can be exercised without real hardware. No state is shared between
 * checks, so their order does not matter.
 */
using System.Runtime.InteropServices;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

internal static partial class DeviceChecks
{
    /// <summary>
    /// Imports the Unicode SendMessageW entry point of user32, with window handle and parameters
    /// declared as pointer-sized integers so the same signature works in 32-bit and 64-bit
    /// processes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    // A page of devices with made-up contents: what the client shows is tested without
    // a microphone, a camera or a printer attached to the PC that runs the test.
    internal static DevicesHost DevicesWith(
        IDeviceCatalogues catalogues, DeviceSettings remembered, TimeSpan? listTimeout = null)
        => new(new DevicesSection(catalogues, remembered, listTimeout, 420, false));

    /// <summary>
    /// Runs every text check in one pass; each Expect line stands on its own, so a failing check
    /// names its case through the description passed last.
    /// </summary>
    public static void Sentences()
    {
        // For a microphone the label is the kind alone: the device name given to Status never
        // appears in the line.
        Expect.Equal("microphone: in use by the remote PC",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Microphone, "Microphone (Made-up audio)",
                DeviceState.Ready, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "a microphone that works");
        Expect.Equal("camera: the remote PC cannot take a camera (its Windows is too old)",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(2, DeviceKind.Camera, "Made-up camera",
                DeviceState.Unsupported, DeviceFailureCode.UnsupportedSystem), switchedOffByUser: false, paused: false),
            "a camera that the host cannot take");
        // The busy host's own text is ignored here: the Busy code has a sentence of its own,
        // which wins over the supplied text, and a printer's label keeps its name.
        Expect.Equal("printer Office: the remote PC is still removing the one before; trying again",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(3, DeviceKind.Printer, "Office",
                DeviceState.Offered, DeviceFailureCode.Busy, "the host is busy; the device is offered again in a moment"), switchedOffByUser: false, paused: false),
            "a printer that is offered again");
        // A device that was removed reads as failed even though its state is Closed, and the
        // supplied text follows the word.
        Expect.Equal("sound: failed: the output device was unplugged",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(4, DeviceKind.Speaker, "Speakers",
                DeviceState.Closed, DeviceFailureCode.InternalError, "the output device was unplugged"), switchedOffByUser: false, paused: false),
            "sound that broke");
        Expect.Equal("sound: waiting for the remote PC to answer",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Speaker, "S", DeviceState.Offered, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "offered");
        Expect.Equal("camera: the remote PC is setting it up",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Pending, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "pending");
        Expect.Equal("sound: playing the sound of the remote PC",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Speaker, "S", DeviceState.Ready, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "sound that plays");
        // Printers, unlike the other kinds, carry their name in the label.
        Expect.Equal("printer Back room: ready for the remote PC",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Printer, "Back room", DeviceState.Ready, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "a printer");
        // A printer whose name is just the kind word gets the bare label, so the line does not
        // read "printer printer".
        Expect.Equal("printer: ready for the remote PC",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Printer, "printer", DeviceState.Ready, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "a printer whose name could not be read is called by its kind");
        Expect.Equal("microphone: closed while someone is at the remote PC",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Microphone, "M", DeviceState.Ready, DeviceFailureCode.None), switchedOffByUser: false, paused: true),
            "a microphone while the session is paused");

        // The camera that is off for now: the host keeps it switched off until an
        // application on the remote PC uses it, and says whether one does.
        DeviceStatus offStandby = MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Ready, DeviceFailureCode.None) with { Demand = DeviceDemand.None };
        // The with expression copies offStandby and changes only Demand, so both statuses share
        // id, kind, name and state and differ only in whether a program uses the camera.
        var usedBySomething = offStandby with { Demand = new DeviceDemand(true, "Zoom Meetings") };
        Expect.Equal("camera: off; it turns on when a program on the remote PC uses it",
            SessionDeviceTexts.DeviceLineText(offStandby, switchedOffByUser: false, paused: false),
            "a camera that nobody on the remote PC uses");
        // Standby wins over the pause: the camera is already off, so the pause sentence is not
        // used.
        Expect.Equal("camera: off; it turns on when a program on the remote PC uses it",
            SessionDeviceTexts.DeviceLineText(offStandby, switchedOffByUser: false, paused: true),
            "which a pause changes nothing about");
        Expect.Equal("camera: in use by Zoom Meetings on the remote PC",
            SessionDeviceTexts.DeviceLineText(usedBySomething, switchedOffByUser: false, paused: false),
            "a camera that a program uses");
        // An empty program name falls back to the plain in-use line rather than leaving an empty
        // name in it.
        Expect.Equal("camera: in use by the remote PC",
            SessionDeviceTexts.DeviceLineText(offStandby with { Demand = new DeviceDemand(true, string.Empty) }, switchedOffByUser: false, paused: false),
            "a program that the remote PC did not name");
        // Unlike standby, a camera in use is closed by the pause.
        Expect.Equal("camera: closed while someone is at the remote PC",
            SessionDeviceTexts.DeviceLineText(usedBySomething, switchedOffByUser: false, paused: true),
            "a camera in use while the session is paused");

        // Whether the camera of this PC is on, and why. A toast when it turns, and a
        // word at the end of the session: the PC that is being used must be able to
        // tell which program it is, and that the camera is off again.
        Expect.Equal("The camera of this PC is on: Zoom Meetings on the remote PC is using it.",
            SessionDeviceTexts.CameraOnNotice(usedBySomething),
            "the word when the camera goes on");
        // A name of only whitespace counts as no name, so the notice says "a program".
        Expect.Equal("The camera of this PC is on: a program on the remote PC is using it.",
            SessionDeviceTexts.CameraOnNotice(offStandby with { Demand = new DeviceDemand(true, " ") }),
            "and for a program without a name");
        // CameraOffNotice is a fixed text, not a method, because the off notice names no program.
        Expect.Equal("The camera of this PC is off again: nothing on the remote PC is using it.",
            SessionDeviceTexts.CameraOffNotice,
            "the word when it is off again");
        // IsOnStandby and IsInUse follow from Demand alone: no demand gives standby, a demand
        // gives in use, never both.
        Expect.True(offStandby.IsOnStandby && !offStandby.IsInUse && usedBySomething.IsInUse && !usedBySomething.IsOnStandby,
            "what the two states are called");
        // With Closed and no failure code the supplied text is shown after "closed: ".
        Expect.Equal("camera: closed: the remote PC has an older Galnevia that would keep it on for the whole session; update Galnevia there to use it",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Closed, DeviceFailureCode.None, "the remote PC has an older Galnevia that would keep it on for the whole session; update Galnevia there to use it"), switchedOffByUser: false, paused: false),
            "a remote PC whose Galnevia would keep the camera on: the camera is not started, and the line says what to do");
        Expect.Equal("sound: silent while someone is at the remote PC",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Speaker, "S", DeviceState.Ready, DeviceFailureCode.None), switchedOffByUser: false, paused: true),
            "sound while the session is paused");
        // When the user closed it on this PC, the fixed sentence replaces the supplied text.
        Expect.Equal("microphone: switched off for this session",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Microphone, "M", DeviceState.Closed, DeviceFailureCode.None, "disabled by the user"), switchedOffByUser: true, paused: false),
            "a device the user ended");
        Expect.Equal("camera: closed: the host did not make the device ready in time",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Closed, DeviceFailureCode.None, "the host did not make the device ready in time"), switchedOffByUser: false, paused: false),
            "a device that was closed without a reason of its own");
        // ServiceUnavailable has a sentence of its own, so the host's text about the camera service is
        // not shown.
        Expect.Equal("camera: closed by the remote PC (a service it needs is not running)",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Closed, DeviceFailureCode.ServiceUnavailable, "the camera service stopped"), switchedOffByUser: false, paused: false),
            "a device that the host closed for a reason");
        // MalformedParameters keeps the supplied detail after "closed: " and does not say the
        // remote PC closed it.
        Expect.Equal("camera: closed: the host selected a configuration that was not offered: 4000x3000",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Closed, DeviceFailureCode.MalformedParameters, "the host selected a configuration that was not offered: 4000x3000"), switchedOffByUser: false, paused: false),
            "a device that this PC closed because the answer of the host could not be used: not the blame of the host");
        // A supplied text that already begins with "closed" is used as it is, without another
        // "closed: " in front.
        Expect.Equal("printer Office: closed by the host (Removed)",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Printer, "Office", DeviceState.Closed, DeviceFailureCode.None, "closed by the host (Removed)"), switchedOffByUser: false, paused: false),
            "a text that says closed is not given the word twice");
        Expect.Equal("printer Office: failed: the host could not create the device",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Printer, "Office", DeviceState.Failed, DeviceFailureCode.None, "the host could not create the device"), switchedOffByUser: false, paused: false),
            "a failure that only has words");
        // ComponentMissing replaces the supplied text with its own sentence.
        Expect.Equal("microphone: the remote PC cannot take a microphone (a part it needs is not installed)",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Microphone, "M", DeviceState.Unsupported, DeviceFailureCode.ComponentMissing, "this host cannot redirect a microphone"), switchedOffByUser: false, paused: false),
            "a host without the driver");
        Expect.Equal("sound: the remote PC cannot send its sound here (it is switched off there)",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Speaker, "S", DeviceState.Unsupported, DeviceFailureCode.DisabledByPolicy), switchedOffByUser: false, paused: false),
            "a host with the sound switched off");

        // Every state, every failure that this client has a sentence for, all four
        // devices, offered with and without a text of its own, on a PC in use or not
        // and during a pause or not: one line, and it never shows the name of a state or a code.
        DeviceFailureCode[] codes = Enum.GetValues<DeviceFailureCode>().Append((DeviceFailureCode)999).ToArray();
        // "None" is dropped from the names searched for; every other code name, and every state
        // name below, must never appear in a line.
        string[] knownCodes = Enum.GetNames<DeviceFailureCode>().Where(name => name != "None").ToArray();
        var looked = 0;
        // The total is the product of the kinds, the states plus 42, the codes plus 999, two texts
        // and three flag pairs; with four kinds, states plus one times codes plus one must exceed
        // 62 to pass 1,500.
        foreach (DeviceKind kind in Kinds)
        {
            // 42 is a state outside the enum, to check that an unknown state still yields a proper
            // line.
            foreach (DeviceState state in Enum.GetValues<DeviceState>().Append((DeviceState)42))
            {
                foreach (DeviceFailureCode code in codes)
                {
                    // The empty text checks the fallback sentences; the other checks that a
                    // supplied text never breaks the line shape.
                    foreach (string text in new[] { string.Empty, "the device said this" })
                    {
                        // Only three flag pairs are tried: neither, in use by this PC, and paused.
                        foreach ((bool off, bool paused) in new[] { (false, false), (true, false), (false, true) })
                        {
                            // The off flag is passed as switchedOffByUser.
                            string line = SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(7, kind, "Name", state, code, text), off, paused);
                            string tried = $"{kind}, {state}, {code}, \"{text}\", off {off}, paused {paused}";
                            // Every line must contain the ": " between label and sentence and stay
                            // on one line.
                            Expect.True(line.Contains(": ", StringComparison.Ordinal) && !line.Contains('\n', StringComparison.Ordinal),
                                "one line with a label: " + tried);
                            // Neither side of the colon may be empty.
                            Expect.True(!line.StartsWith(": ", StringComparison.Ordinal) && !line.EndsWith(": ", StringComparison.Ordinal),
                                "something follows the label: " + tried);
                            foreach (string word in knownCodes.Concat(Enum.GetNames<DeviceState>()))
                            {
                                // The search is ordinal and case-sensitive, so "closed" in a line
                                // does not count as the state name Closed; only the capitalised
                                // enum spelling fails.
                                Expect.True(!line.Contains(word, StringComparison.Ordinal), $"the line shows {word}: {line} ({tried})");
                            }
                            // The code 999 has no name, so a leak would show as its number.
                            Expect.True(!line.Contains("999", StringComparison.Ordinal), "the line shows the number of a code: " + tried);
                            looked++;
                        }
                    }
                }
            }
        }
        // Guards against the loops running over empty sets and passing with nothing checked.
        Expect.True(looked > 1_500, "every state, code and kind was looked at");
        // A 2,000-character text must be cut so the whole line stays under 200 characters.
        Expect.True(SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Failed, DeviceFailureCode.None, new string('x', 2_000)), switchedOffByUser: false, paused: false).Length < 200,
            "a long text is cut");
        // Without a supplied text a failure is just "failed", with nothing after it.
        Expect.Equal("camera: failed",
            SessionDeviceTexts.DeviceLineText(MadeUpDevices.Status(1, DeviceKind.Camera, "C", DeviceState.Failed, DeviceFailureCode.None), switchedOffByUser: false, paused: false),
            "a failure without words");
        // The camera's name is left out here too; only the kind and the problem's reason are
        // shown.
        Expect.Equal("camera: cannot be lent: Windows keeps this program away from it",
            SessionDeviceTexts.DeviceNotMade(new DeviceProblem(DeviceKind.Camera, "Made-up camera", "Windows keeps this program away from it")), "a camera that cannot be made");
        // An empty message gets a fallback reason instead of an empty one.
        Expect.Equal("it could not be made", SessionDeviceTexts.ReasonOf(new InvalidOperationException(string.Empty)), "an exception without a message");
        // Only the text before the first newline is kept, so the reason fits on one line.
        Expect.Equal("the first line", SessionDeviceTexts.ReasonOf(new InvalidOperationException("the first line\nthe second")), "only the first line of a message");

        // The first argument says whether a microphone is lent, the second a camera; with neither
        // the banner is a single line.
        Expect.Equal("paused: someone is at the remote PC", SessionDeviceTexts.PausedBanner(false, false), "no microphone, no camera: the banner of old");
        // Each lent device adds a second line after a newline; the first line stays the same.
        Expect.Equal("paused: someone is at the remote PC\nThe microphone of this PC is closed until the session goes on.", SessionDeviceTexts.PausedBanner(true, false), "a microphone is lent");
        Expect.Equal("paused: someone is at the remote PC\nThe camera of this PC is closed until the session goes on.", SessionDeviceTexts.PausedBanner(false, true), "a camera is lent");
        // Both lent give one combined sentence, not two lines.
        Expect.Equal("paused: someone is at the remote PC\nThe microphone and the camera of this PC are closed until the session goes on.", SessionDeviceTexts.PausedBanner(true, true), "both are lent");

        // The words in which the report that a document was printed is written.
        Expect.Equal("Printing \"Report.pdf\" on Office (2 copies)...",
            SessionDeviceTexts.PrintNoticeText(new PrintNotice(PrintNoticeKind.Started, "Office", "Report.pdf", 2, string.Empty)),
            "a document that is being printed");
        // One copy leaves out the count; two copies above added "(2 copies)".
        Expect.Equal("Printed \"Report.pdf\" on Office.",
            SessionDeviceTexts.PrintNoticeText(new PrintNotice(PrintNoticeKind.Printed, "Office", "Report.pdf", 1, string.Empty)),
            "a document that is printed");
        // A failure with a reason names the document in quotes and puts the reason after a colon.
        Expect.Equal("\"Report.pdf\" was not printed on Office: the printer is out of paper.",
            SessionDeviceTexts.PrintNoticeText(new PrintNotice(PrintNoticeKind.Failed, "Office", "Report.pdf", 1, "the printer is out of paper")),
            "a document that was not printed");
        // A title of only spaces counts as none, giving "A document", and an empty reason gets a
        // fallback reason.
        Expect.Equal("A document was not printed on Office: the printer could not print the document.",
            SessionDeviceTexts.PrintNoticeText(new PrintNotice(PrintNoticeKind.Failed, "Office", "  ", 1, string.Empty)),
            "a document without a title and a failure without a reason");
        // Stopped notices say the printing was stopped and add no reason.
        Expect.Equal("Printing \"Report.pdf\" on Office was stopped.",
            SessionDeviceTexts.PrintNoticeText(new PrintNotice(PrintNoticeKind.Stopped, "Office", "Report.pdf", 1, string.Empty)),
            "a document that was stopped");
        // A 500-character title must be cut so the whole notice stays under 140 characters.
        Expect.True(SessionDeviceTexts.PrintNoticeText(new PrintNotice(PrintNoticeKind.Started, "Office", new string('t', 500), 1, string.Empty)).Length < 140, "a long title is cut");
    }
}
