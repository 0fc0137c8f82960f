/*
 * Drives a session window through a harness seeded with made-up device statuses, then raises
 * session states and device reports and compares the board's lines, the devices menu, the notices,
 * the banner and the bar's button text with exact strings. Each check starts its own harness and
 * disposes of it at the end. Within a check the board, the notices and the session's event list
 * carry over from step to step, so the steps must run in the order written: a later expectation,
 * such as a notice count or a line that must stay switched off, depends on what earlier steps did.
 * Waits use Pump so that changes the window has not applied yet can arrive before they are
 * checked.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// The devices in the session window: the lines of the board, the menu of the button, the notices and the banner of
/// the pause.
/// </summary>
internal static partial class DeviceChecks
{
    /// <summary>
    /// The window lists what is lent. The user opens the list, sees a line for each device with what it says, switches
    /// the microphone off, and sees that the line tells so and that an old report does not bring it back.
    /// </summary>
    public static void WindowListsTheDevices()
    {
        // Four devices in mixed states; the first argument of each status is the redirect id that
        // later steps use, for example SwitchOff(1) for the microphone. The printer starts as
        // Offered with Busy and a reason, which the board shows as waiting to try again, not as a
        // problem.
        using var harness = DeviceHarness.Start([
            MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Ready),
            MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Pending),
            MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name, DeviceState.Ready),
            MadeUpDevices.Status(4, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Offered, DeviceFailureCode.Busy, "the host is busy; the device is offered again in a moment")]);

        var window = harness.Window;
        // A missing board stops the check here with a named SelfCheckException instead of a null
        // failure further down.
        var board = harness.Controller.Devices ?? throw new SelfCheckException("the board of the devices");
        Expect.True(window.Bar.DevicesAreLent, "devices are lent: the button is on the bar");
        Expect.Equal("Devices", window.Bar.DevicesText, "nothing is wrong");
        // The sound line comes first although the sound was seeded third; the other devices keep
        // their seeded order.
        Expect.Same(
            ["sound: playing the sound of the remote PC", "microphone: in use by the remote PC",
                "camera: the remote PC is setting it up", "printer Office laser: the remote PC is still removing the one before; trying again"],
            board.Lines.Select(line => line.Text),
            "a line for each device, the sound first");
        // Ready reads as Working, and Pending and Offered both read as Waiting, so neither
        // the busy printer nor the camera that is being set up turns the button's text to a
        // warning.
        Expect.Same(
            [nameof(DeviceLevel.Working), nameof(DeviceLevel.Working), nameof(DeviceLevel.Waiting), nameof(DeviceLevel.Waiting)],
            board.Lines.Select(line => line.Level.ToString()),
            "how each is read");

        window.Bar.PressDevices();
        var menu = harness.TakeMenu();
        // The separator is mapped to an empty string so the whole menu can be compared as one list
        // of texts.
        Expect.Same(
            [SessionDeviceTexts.DevicesMenuTitle, string.Empty,
                "sound: playing the sound of the remote PC", "microphone: in use by the remote PC",
                "camera: the remote PC is setting it up", "printer Office laser: the remote PC is still removing the one before; trying again"],
            menu.Items.Cast<ToolStripItem>().Select(item => item is ToolStripSeparator ? string.Empty : item.Text ?? string.Empty),
            "the menu has a title, and a line for each device");
        // The title is not a ToolStripMenuItem, so it drops out here, and the options line up with
        // the devices: index 0 is the sound and index 1 is the microphone, which the tooltip check
        // confirms.
        var options = menu.Items.OfType<ToolStripMenuItem>().ToList();
        // Every device gets the switch-off sub-item, even the waiting camera and the printer that
        // is still being removed.
        Expect.True(options.All(item => item.DropDownItems.Count == 1 && item.DropDownItems[0].Text == SessionDeviceTexts.SwitchOffDevice),
            "a device that is not over can be switched off");
        Expect.Equal("Headset (Made-up USB)", options[1].ToolTipText, "the name of the device is at hand");

        // The user switches the microphone off: the session is asked for it, and the line of it follows.
        harness.Session.Clear();
        // Clicking the sub-item sends a request to the session; the board's line is then checked
        // by waiting, not straight away.
        options[1].DropDownItems[0].PerformClick();
        // The event names the redirect id, 1 for the microphone, and the earlier Clear makes this
        // the only event.
        Expect.Same(["close device 1"], harness.Session.Events, "the session is told to close the device");
        Pump.Until(() => board.Lines.Any(line => line.Text == "microphone: switched off for this session"), "the line of the microphone to change");
        // A device the user ended is Off, not Problem, so the bar keeps the plain text.
        Expect.Equal(DeviceLevel.Off, board.Lines.First(line => line.RedirectId == 1).Level, "a device that the user ended is not a problem");
        Expect.Equal("Devices", window.Bar.DevicesText, "and nothing is wrong");

        // It is not off twice, and a device that is not there cannot be switched off.
        Expect.True(!board.SwitchOff(1), "it cannot be switched off twice");
        Expect.True(!board.SwitchOff(99), "a device that is not there cannot be switched off");

        // The report that was already on its way does not bring the microphone back.
        harness.Session.RaiseOldReport(MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Ready));
        // No condition can be waited for, because nothing should change, so the loop is pumped for
        // a fixed span to give a stale report time to be applied wrongly.
        Pump.For(30);
        Expect.Equal("microphone: switched off for this session", board.Lines.First(line => line.RedirectId == 1).Text,
            "the line is not brought back to life by an old report");
        // A false result here shows that the user's mark survived the Ready report, not only
        // the text of the line.
        Expect.True(!board.SwitchOff(1), "and the mark of the user is still there, so a second try changes nothing");
        Expect.Equal("microphone: switched off for this session", board.Lines.First(line => line.RedirectId == 1).Text,
            "the line still says that the user ended it");

        // A device that is over needs nothing: it cannot be switched off.
        window.Bar.PressDevices();
        var back = harness.TakeMenu();
        // The item is found by the start of its text because the menu was rebuilt; comparison is
        // ordinal so the test does not depend on culture.
        var first = back.Items.OfType<ToolStripMenuItem>().First(item => (item.Text ?? string.Empty).StartsWith("microphone", StringComparison.Ordinal));
        Expect.True(first.DropDownItems.Count == 0, "a device that is over has nothing to switch off");

        // No notice: the user knows what was asked.
        Expect.True(!window.Notices.IsActive, "the user's own wish is not told to the user");

        // A device the host refuses is told about, because nobody asked for it to go away.
        harness.Session.RaiseDevice(MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name,
            DeviceState.Unsupported, DeviceFailureCode.UnsupportedSystem));
        Pump.Until(() => window.Notices.IsActive, "the notice about the camera");
        Expect.Same(["camera: the remote PC cannot take a camera (its Windows is too old)"], window.Notices.Lines, "what is said");
        Expect.True(window.Notices.IsProblem, "as a problem");
        Expect.Equal("Devices (!)", window.Bar.DevicesText, "the button shows that something is wrong");
        Expect.Equal(DeviceLevel.Problem, board.Lines.First(line => line.RedirectId == 2).Level, "a camera that is refused is a problem");

        // A sound device that falls, by itself, is told about.
        harness.Session.RaiseDevice(MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name,
            DeviceState.Closed, DeviceFailureCode.InternalError, "the output device was unplugged"));
        Pump.Until(() => window.Notices.Lines.Count == 2, "the second notice");
        Expect.Equal("sound: failed: the output device was unplugged", window.Notices.Lines[1], "what is said about the sound");

        // A printer that comes and is ready is not told about.
        harness.Session.RaiseDevice(MadeUpDevices.Status(4, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Ready));
        Pump.Until(() => board.Lines.Any(line => line.Text == "printer Office laser: ready for the remote PC"), "the printer to be ready");
        // A printer becoming ready changes only its line; the count of notices stays at the two
        // from before.
        Expect.Equal(2, window.Notices.Lines.Count, "nothing new is said when a printer is ready");

        // A host that lends no devices: the lines become one, and one notice says so.
        harness.Session.RaiseDevice(MadeUpDevices.Status(4, DeviceKind.Printer, MadeUpDevices.Office.Name,
            DeviceState.Unsupported, DeviceFailureCode.None, "the host does not support device redirection"));
        // The printer's refusal and the unsupported report carry the same reason, yet the board
        // collapses to a single line and, as checked below, the notice appears only once.
        harness.Session.RaiseDevicesUnsupported("the host does not support device redirection");
        Pump.Until(() => board.Lines.Count == 1, "the lines to be one");
        Expect.Same([SessionDeviceTexts.DevicesUnsupported], board.Lines.Select(line => line.Text),
            "one line, which says that the remote PC knows nothing of devices");
        // The one remaining line cannot be switched off, so the menu built from it below has no
        // sub-item.
        Expect.True(!board.Lines[0].CanSwitchOff, "and there is nothing to switch off");

        // An ampersand in a printer's name is an ampersand in the list, not an access key.
        using var ampersandMenu = DevicesMenu.Build([new DeviceLine(1, DeviceKind.Printer, "Q&A printer",
            "printer Q&A printer: ready for the remote PC", DeviceLevel.Working, true, null)], _ => true, null);
        // Windows Forms reads a single ampersand as an access-key marker, so the name "Q&A" must
        // appear as "Q&&A" to be shown as typed.
        Expect.Equal("printer Q&&A printer: ready for the remote PC", ampersandMenu.Items.OfType<ToolStripMenuItem>().Single().Text,
            "an ampersand is doubled in the menu");

        // And the user opens the list once more: the line of what is not lent is there, and the button shows it.
        window.Bar.PressDevices();
        var again = harness.TakeMenu();
        Expect.Same([SessionDeviceTexts.DevicesMenuTitle, string.Empty, SessionDeviceTexts.DevicesUnsupported],
            again.Items.Cast<ToolStripItem>().Select(item => item is ToolStripSeparator ? string.Empty : item.Text ?? string.Empty),
            "the menu says that and nothing else");
        Expect.True(window.Notices.Lines.Contains(SessionDeviceTexts.DevicesUnsupported), "and it is said once for a moment");
        // Counting the exact text proves the unsupported notice was not added twice, once for each
        // of the two reports.
        Expect.Equal(1, window.Notices.Lines.Count(line => line == SessionDeviceTexts.DevicesUnsupported), "once");
        Expect.Equal("Devices (!)", window.Bar.DevicesText, "the button shows it");
    }

    /// <summary>
    /// While someone is at the remote PC the banner names the devices of this PC that the pause closes, leaving out
    /// those the user switched off, and sound and printers.
    /// </summary>
    public static void WindowTellsWhatIsClosedWhileSomeoneIsAtThePc()
    {
        // All three devices are attached, so the first pause can close the microphone and the
        // camera while the sound keeps playing.
        using var harness = DeviceHarness.Start([
            MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Ready),
            MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Ready),
            MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name, DeviceState.Ready)]);
        var window = harness.Window;
        var board = harness.Controller.Devices!;

        // The microphone and the camera are closed; the sound is not, so the reason names exactly those two.
        harness.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => window.Banner.IsActive, "the paused banner");
        Expect.Equal(
            "paused: someone is at the remote PC\nThe microphone and the camera of this PC are closed until the session goes on.",
            window.Banner.Text, "the banner says what the session does with the microphone and the camera");
        Expect.Equal(BannerKind.Paused, window.Banner.Kind, "paused style");
        // The sound's line says that it is silent, but the banner does not name it; only
        // microphone and camera lines say closed.
        Expect.Same(["sound: silent while someone is at the remote PC", "microphone: closed while someone is at the remote PC",
            "camera: closed while someone is at the remote PC"], board.Lines.Select(line => line.Text), "the lines say it too");

        // Going back to Active removes the banner and restores each line to its text from before
        // the pause.
        harness.Session.Raise(RemoteSessionState.Active, EndReason.None);
        Pump.Until(() => !window.Banner.IsActive, "the banner to go when the session goes on");
        Expect.Equal("microphone: in use by the remote PC", board.Lines.First(line => line.RedirectId == 1).Text,
            "the microphone is in use again");

        // The user switches the camera off: the next pause names only the microphone.
        Expect.True(board.SwitchOff(2), "the camera is switched off");
        harness.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => window.Banner.IsActive, "the paused banner, again");
        // With one device left the sentence uses the singular "is" instead of "are".
        Expect.Equal(
            "paused: someone is at the remote PC\nThe microphone of this PC is closed until the session goes on.",
            window.Banner.Text, "only the microphone is named");

        // The microphone is switched off too: nothing is left that the pause closes.
        Expect.True(board.SwitchOff(1), "the microphone is switched off during the pause");
        Expect.Equal("paused: someone is at the remote PC", window.Banner.Text, "nothing is left that the pause closes: the banner of old");

        // A pause that closes none of the three says nothing about devices.
        using var quiet = DeviceHarness.Start([
            MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name, DeviceState.Ready),
            MadeUpDevices.Status(4, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Ready)]);
        quiet.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => quiet.Window.Banner.IsActive, "the paused banner of the quiet one");
        Expect.Equal("paused: someone is at the remote PC", quiet.Window.Banner.Text,
            "sound and printers are not closed in a way that the user must be told");
    }

    /// <summary>
    /// A device that is closed when nobody asked to have it closed is told about; the devices closed by the end of the
    /// session are not told about and are not a problem.
    /// </summary>
    public static void WindowTellsWhenADeviceIsClosedWithoutAnyoneAsking()
    {
        using var harness = DeviceHarness.Start([
            MadeUpDevices.Status(1, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Pending),
            MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Ready),
            MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name, DeviceState.Ready)]);
        var window = harness.Window;
        var board = harness.Controller.Devices!;

        // A removal with no failure code but with a reason, while the session is still running,
        // counts as unasked: the line reads "closed:" followed by the reason, and it is a problem.
        harness.Session.RaiseDevice(MadeUpDevices.Status(1, DeviceKind.Printer, MadeUpDevices.Office.Name,
            DeviceState.Closed, DeviceFailureCode.None, "the host did not make the device ready in time"));
        Pump.Until(() => window.Notices.IsActive, "the notice about the printer");
        Expect.Same(["printer Office laser: closed: the host did not make the device ready in time"], window.Notices.Lines, "what is said");
        Expect.Equal("Devices (!)", window.Bar.DevicesText, "the button shows that something is wrong");
        Expect.Equal(DeviceLevel.Problem, board.Lines.First(line => line.RedirectId == 1).Level,
            "a device that closed when nobody asked it to is a problem");

        // The end of the session must be raised before the removals; removals that arrive after it
        // are read as caused by the end and not as unasked.
        harness.Session.Raise(RemoteSessionState.Ended, EndReason.Superseded, "restarting");
        harness.Session.RaiseDevice(MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name,
            DeviceState.Closed, DeviceFailureCode.None, "the session ended"));
        harness.Session.RaiseDevice(MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name,
            DeviceState.Closed, DeviceFailureCode.None, "the session ended"));
        // The sound is the last of the two removals raised, so waiting for its line also covers
        // the camera's.
        Pump.Until(() => board.Lines.Any(line => line.Text == "sound: closed: the session ended"), "the devices to be closed by the end of the session");

        // Nothing is added to what was said: the end of the session closes them for a reason the user knows.
        Expect.Equal(1, window.Notices.Lines.Count, "nothing more is said");
        // Devices closed by the end are Off, not Problem, unlike the printer closed before it.
        Expect.True(board.Lines.Where(line => line.RedirectId is 2 or 3).All(line => line.Level == DeviceLevel.Off), "they are over, and nothing is wrong with them");
    }
}
