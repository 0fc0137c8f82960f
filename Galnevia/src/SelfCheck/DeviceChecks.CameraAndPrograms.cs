/*
 * Drives a session window through a test harness with made-up redirected devices, raising device
 * states, session states and results of requests to close programs, then checking the lines on the
 * device board, the Devices button, the notices, the banner, the menu items and the questions
 * asked. Every check starts its own harness with a `using` declaration, so the window is disposed
 * when the method ends. After each raised event the check waits for the window to react before it
 * reads anything. The helper that opens the microphone submenu is shared by the checks that click
 * the items for closing a program. Some checks set the harness answer before a click or a result,
 * and that answer decides whether a question leads to a request.
 */
using System.Windows.Forms;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

// The devices that the remote PC redirects, as the window of the session shows them: the line of a device that
// is closed while someone is at the remote PC, of one that is in use by a program on that PC, and the questions
// that close or end such a program. What a device is like is pushed to the window.
internal static partial class DeviceChecks
{
    // A camera that nothing on the remote PC uses is worth a line and a word on the way, because of what
    // happens when it comes on. The line says what the camera is doing; when someone on the remote PC
    // starts using it, the notice says that the camera of this PC is on from that moment, and a word when it
    // goes off again.
    public static void WindowTellsWhenTheCameraOfThisPcIsOn()
    {
        // `with` copies the record and changes only its demand, so this status and every later
        // variant keep the same redirect id 2, kind and name. The board therefore treats each of
        // them as an update to one camera line.
        DeviceStatus offCamera = MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Ready)
            with { Demand = DeviceDemand.None };
        // The speakers (id 3) are in the harness so that the camera is not the only device, and
        // the lookup by redirect id 2 must pick out the camera line.
        using var harness = DeviceChecks.DeviceHarness.Start([MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name, DeviceState.Ready), offCamera]);
        SessionWindow window = harness.Window;
        DeviceBoard board = harness.Controller.Devices;

        // Reads the board again on every call, so each check sees the line as it stands after the
        // latest event, not one that was taken earlier.
        DeviceLine CameraLine() => board.Lines.First(line => line.RedirectId == 2);

        // Waiting is the expected level for a camera that only waits for demand, yet the next two
        // checks require that the button stays plain and no notice is shown. So this level must
        // not count as a fault.
        Expect.Equal(@"camera: off; it turns on when a program on the remote PC uses it", CameraLine().Text, "a camera that nobody on the remote PC uses");
        Expect.Equal(DeviceLevel.Waiting, CameraLine().Level, "it waits for the remote PC");
        Expect.Equal("Devices", window.Bar.DevicesText, "nothing is wrong");
        Expect.True(!window.Notices.IsActive, "and nothing is said about a camera that is off");

        // A demand whose flag is true and that carries a program name is what turns the camera on.
        // The same name then shows in the notice and in the line.
        DeviceStatus onCamera = offCamera with { Demand = new DeviceDemand(true, "Zoom Meetings") };
        harness.Session.RaiseDevice(onCamera);
        Pump.Until(() => window.Notices.IsActive, "the notice that the camera is on");
        Expect.Same([@"The camera of this PC is on: Zoom Meetings on the remote PC is using it."], window.Notices.Lines, "what is said");
        Expect.Equal(@"camera: in use by Zoom Meetings on the remote PC", CameraLine().Text, "the line names the program");
        Expect.Equal(DeviceLevel.Working, CameraLine().Level, "the camera works");
        Expect.Equal("Devices", window.Bar.DevicesText, "and nothing is wrong");

        // Paused with LocalUserPresent is the pair that pauses the session. It is raised while the
        // camera is in use, so the banner must report the device.
        harness.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent);
        Pump.Until(() => window.Banner.IsActive, "the paused banner");
        // The camera is on here, so closing it for the pause cuts off the program that is using it, and the
        // banner says so.
        Expect.Equal(SessionDeviceTexts.PausedBanner(microphone: false, camera: true), window.Banner.Text, "the banner says that the camera is closed");
        Expect.Equal(@"camera: closed while someone is at the remote PC", CameraLine().Text, "and so does the line");
        // Going back to Active while the demand is still on repeats the on-notice as a second
        // entry, at index 1, not as a change to the first.
        harness.Session.Raise(RemoteSessionState.Active, EndReason.None);
        Pump.Until(() => window.Notices.Lines.Count == 2, "the notice that the camera is on again");
        Expect.Equal(@"The camera of this PC is on: Zoom Meetings on the remote PC is using it.", window.Notices.Lines[1], "what is said when the session goes on");

        // The original status with no demand is the off event. It adds the third notice and sets
        // the line and its level back to their first values.
        harness.Session.RaiseDevice(offCamera);
        Pump.Until(() => window.Notices.Lines.Count == 3, "the notice that the camera is off");
        Expect.Equal(@"The camera of this PC is off again: nothing on the remote PC is using it.", window.Notices.Lines[2], "what is said");
        Expect.Equal(@"camera: off; it turns on when a program on the remote PC uses it", CameraLine().Text, "the line is back");
        Expect.Equal(DeviceLevel.Waiting, CameraLine().Level, "and it waits again");

        // This is the same pause as before, but now the camera is off. The check below expects the
        // plain banner text, which shows that the device part of the banner depends on the demand
        // at the moment of the pause.
        harness.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent);
        Pump.Until(() => window.Banner.IsActive, "the paused banner, again");
        // The camera is off here, so closing it would cut nothing off, and the banner does not speak of it at all.
        Expect.Equal("paused: someone is at the remote PC", window.Banner.Text, "a camera that was off is not closed by the pause");
        Expect.Equal(@"camera: off; it turns on when a program on the remote PC uses it", CameraLine().Text, "and its line stays");
        harness.Session.Raise(RemoteSessionState.Active, EndReason.None);
        Pump.Until(() => !window.Banner.IsActive, "the banner to go");
        // The count is still 3 after the pause and the resume, so leaving the pause must not
        // announce a camera that stayed off.
        Expect.Equal(3, window.Notices.Lines.Count, "nothing is said about a camera that stayed off");

        // A demand with an empty name falls back to the generic wording in both the notice and the
        // line, not to an empty name.
        harness.Session.RaiseDevice(offCamera with { Demand = new DeviceDemand(true, string.Empty) });
        Pump.Until(() => window.Notices.Lines.Count == 4, "the notice without a name");
        Expect.Equal(@"The camera of this PC is on: a program on the remote PC is using it.", window.Notices.Lines[3], "the word without the name");
        Expect.Equal(@"camera: in use by the remote PC", CameraLine().Text, "the line without the name");
        // And the name on the line is the name that the remote PC gave, and no more.
        harness.Session.RaiseDevice(offCamera with { Demand = new DeviceDemand(true, "Camera") });
        // The name "Camera" matches the device kind, yet it is shown word for word. The wait looks
        // at the last notice, not at a count.
        Pump.Until(() => window.Notices.Lines[^1] == @"The camera of this PC is on: Camera on the remote PC is using it.", "the notice with the name");
        Expect.Equal(@"camera: in use by Camera on the remote PC", CameraLine().Text, "the line with the name");

        // The same demand raised again is not said again.
        harness.Session.RaiseDevice(offCamera with { Demand = new DeviceDemand(true, "Camera") });
        harness.Session.RaiseDevice(offCamera);
        Pump.Until(() => window.Notices.Lines[^1] == @"The camera of this PC is off again: nothing on the remote PC is using it.", "the notice that the camera is off, at the end");
        // The expected list has one "Camera" on-notice followed by one off-notice, so raising the
        // same demand twice must have added nothing between them.
        Expect.Same([
            @"The camera of this PC is off again: nothing on the remote PC is using it.",
            @"The camera of this PC is on: a program on the remote PC is using it.",
            @"The camera of this PC is on: Camera on the remote PC is using it.",
            @"The camera of this PC is off again: nothing on the remote PC is using it."], window.Notices.Lines, "what was said is not said twice");

        // An old Galnevia on the remote PC says that out as the closed state, with the word of it: the line
        // says that and why, and the word is shown.
        using var old = DeviceChecks.DeviceHarness.Start([MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Offered)]);
        // The reason text that comes with a Closed state is shown after "camera: closed:" both on
        // the line and in the notice.
        old.Session.RaiseDevice(MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Closed, DeviceFailureCode.None, "the remote PC has an older Galnevia that would keep it on for the whole session; update Galnevia there to use it"));
        Pump.Until(() => old.Window.Notices.IsActive, "the notice about the older Galnevia");
        Expect.Same([@"camera: closed: the remote PC has an older Galnevia that would keep it on for the whole session; update Galnevia there to use it"], old.Window.Notices.Lines, "what is said");
        // Unlike the Waiting camera at the start, a Closed camera sets the mark on the Devices
        // button.
        Expect.Equal("Devices (!)", old.Window.Bar.DevicesText, "the button shows that something is wrong");
    }

    private static IReadOnlyList<ToolStripItem> ItemsOfTheMicrophone(DeviceHarness harness)
    {
        // Pressing the button opens the menu, and TakeMenu returns it. The submenu found is the
        // single item whose text starts with "microphone", compared ordinally; `Single` throws
        // when there is no such item or more than one. A null text counts as empty.
        harness.Window.Bar.PressDevices();
        ToolStripMenuItem microphone = harness.TakeMenu().Items.OfType<ToolStripMenuItem>().Single(item => (item.Text ?? string.Empty).StartsWith("microphone", StringComparison.Ordinal));
        // The spread copies the drop-down items into a new list, so later changes to the menu do
        // not alter what the caller holds.
        return [.. microphone.DropDownItems.Cast<ToolStripItem>()];
    }

    // The line of a microphone that is in use by a program on the remote PC names that program, and has the
    // menu that asks to close it.
    public static void WindowNamesTheProgramThatHoldsTheCable()
    {
        // The microphone (id 1) is occupied by two programs on the cable named "Made-up cable".
        // The speakers are available, so they are the device with nothing to wait for.
        using var harness = DeviceChecks.DeviceHarness.Start([
            MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Recorder, MadeUpDevices.Sounds]),
            MadeUpDevices.Status(3, DeviceKind.Speaker, MadeUpDevices.Speakers.Name, DeviceState.Ready),
        ]);
        SessionWindow window = harness.Window;
        // A null board becomes a SelfCheckException that names it, so the failure shows what was
        // missing.
        DeviceBoard board = harness.Controller.Devices ?? throw new SelfCheckException("the board of the devices");

        // The full name of the cable, and the names of the programs that have it: which program it is is what
        // the user wants to know when the microphone will not work.
        Expect.Same(
            ["sound: playing the sound of the remote PC",
                @"microphone: the microphone cable (Made-up cable) of the remote PC is in use by Made-up recorder and audiodg.exe"],
            board.Lines.Select(line => line.Text), "the line of the microphone names the programs");
        // Problem is the level that sets the mark on the Devices button and makes the notice a
        // problem.
        Expect.Equal(DeviceLevel.Problem, board.Lines.First(line => line.RedirectId == 1).Level, "a microphone that cannot start is a problem");
        Expect.Equal("Devices (!)", window.Bar.DevicesText, "the button shows it");
        Pump.Until(() => window.Notices.IsActive, "the notice about the cable");
        Expect.Equal(1, window.Notices.Lines.Count, "one notice");
        Expect.Contains(window.Notices.Lines[0], @"in use by Made-up recorder and audiodg.exe", "it names the programs");
        Expect.Contains(window.Notices.Lines[0], @"from the Devices menu or on the remote PC", "and says what to do");
        Expect.True(window.Notices.IsProblem, "as a problem");
        IReadOnlyList<ToolStripItem> items = DeviceChecks.ItemsOfTheMicrophone(harness);
        // Only the recorder gets a Close item, and the second occupying program gets none. The
        // ellipsis marks an item that asks a question before anything is sent.
        Expect.Same(["Close Made-up recorder...", SessionDeviceTexts.SwitchOffDevice], items.Select(item => item.Text ?? string.Empty), "an item for the program that may be closed, and the way to switch the microphone off");
        // The tip says which process on the remote PC it is.
        Expect.Equal("recorder.exe, process 4242 on the remote PC", items[0].ToolTipText, "the tip says which program it is");

        // A device that waits for nothing has no such item however it is in use.
        ToolStripMenuItem speakers = harness.TakeMenu().Items.OfType<ToolStripMenuItem>().Single(item => (item.Text ?? string.Empty).StartsWith(@"sound", StringComparison.Ordinal));
        // The way to switch it off is its only item.
        Expect.Same([SessionDeviceTexts.SwitchOffDevice], speakers.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text ?? string.Empty), "a device that waits for nothing has no such item");

        // The same occupation is not said again when it is raised again, and a different occupation is
        // what was happening from there on.
        harness.Session.RaiseDevice(MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Recorder, MadeUpDevices.Sounds]));
        // A repeat must produce nothing, so there is no condition to wait on. A fixed pump of 30
        // gives a duplicate notice time to show up before the count is checked.
        Pump.For(30);
        Expect.Equal(1, window.Notices.Lines.Count, "the same occupation is said once");
        // Only the list of programs differs from the first occupation, and that alone is enough
        // for a second notice.
        harness.Session.RaiseDevice(MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Stubborn]));
        Pump.Until(() => window.Notices.Lines.Count == 2, "the notice about the other program");
        Expect.Contains(window.Notices.Lines[1], @"in use by Made-up stubborn tool.", "it names the other program");

        // Working again is said again, and the line follows.
        harness.Session.RaiseDevice(MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Ready));
        Pump.Until(() => window.Notices.Lines.Count == 3, "the notice that the microphone works");
        // The notice that the microphone works again uses the same text as the board line.
        Expect.Equal(@"microphone: in use by the remote PC", window.Notices.Lines[2], "what is said");
        Expect.Equal(@"microphone: in use by the remote PC", board.Lines.First(line => line.RedirectId == 1).Text, "the line follows");
        Expect.Equal("Devices", window.Bar.DevicesText, "nothing is wrong any more");

        // While the session is paused there is no program to close.
        harness.Session.RaiseDevice(MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Recorder]));
        harness.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent);
        Pump.Until(() => window.Banner.IsActive, "the paused banner");
        Expect.Same([SessionDeviceTexts.SwitchOffDevice], DeviceChecks.ItemsOfTheMicrophone(harness).Select(item => item.Text ?? string.Empty), "nothing to close while the session is paused");
    }

    // The window asks before a request to close a program is sent, and names the program and the microphone
    // that is in the way. When the program is not shut by the ask, the window asks again before it ends it,
    // in a box that no letter typed for the remote PC answers. A program that is ended says that.
    public static void WindowClosesAProgramAfterTwoQuestions()
    {
        using var harness = DeviceChecks.DeviceHarness.Start([
            MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Recorder]),
        ]);
        SessionWindow window = harness.Window;
        DeviceBoard board = harness.Controller.Devices ?? throw new SelfCheckException("the board of the devices");

        Expect.Equal(@"Close Made-up recorder...", ItemsOfTheMicrophone(harness)[0].Text, "the item of the program");
        // With the answer set to No, the question is asked but nothing reaches the session, as the
        // empty event list below confirms.
        harness.Answer = false;
        ItemsOfTheMicrophone(harness)[0].PerformClick();
        IReadOnlyList<string> questions = harness.TakeQuestions();
        Expect.Equal(1, questions.Count, "one question before anything is sent");
        Expect.Contains(questions[0], @"Close Made-up recorder on the remote PC?", "it names the program");
        Expect.Contains(questions[0], "the microphone cable (Made-up cable) of the remote PC", "and the cable");
        Expect.Equal(QuestionBox.AfterAClick, harness.LastBox, "it follows a click, so it is the box with Yes and No, and No is what Enter gives");
        Expect.Same(Array.Empty<string>(), harness.Session.Events, "no is no request");

        harness.Answer = true;
        ItemsOfTheMicrophone(harness)[0].PerformClick();
        Expect.Equal(1, harness.TakeQuestions().Count, "the same question");
        // The event names the redirect id 1 and ends in "ask", which is the polite request and not
        // the ending.
        Expect.Same(["close program 1 11 ask"], harness.Session.Events, "the remote PC is asked to close it");

        // The program is not shut by the ask, so the second question comes up by itself, in a box with OK and
        // Cancel and Cancel the default, so that a key typed for the remote PC does not end the program.
        harness.Answer = false;
        // StillRunning with an empty reason means the ask did not shut the program. The second
        // question follows from that result alone.
        harness.Session.RaiseOccupantResult(1, DeviceOccupantCloseStatus.StillRunning, DeviceFailureCode.None, string.Empty);
        Pump.Until(() => harness.PeekQuestions().Count == 1, "the second question");
        IReadOnlyList<string> second = harness.TakeQuestions();
        Expect.Contains(second[0], @"End it anyway?", "the second question asks to end it");
        Expect.Contains(second[0], "Made-up recorder", "and names the program");
        Expect.Equal(QuestionBox.Unprompted, harness.LastBox, "it comes up by itself, so it is a box that no letter typed for the remote PC answers");
        // OK and Cancel have no letter that answers them, and Cancel as the default means Enter or
        // Space pressed for the remote PC declines.
        Expect.Equal(MessageBoxButtons.OKCancel, harness.LastBox.Buttons, "with OK and Cancel, which have no letter to answer with");
        Expect.Equal(MessageBoxDefaultButton.Button2, harness.LastBox.Default, "and Cancel is what Enter and Space give");
        Expect.Equal(DialogResult.OK, harness.LastBox.Yes, "and OK is the answer that ends the program");
        // The list still holds only the first ask, because declining the second question sends no
        // request to end the program.
        Expect.Same(["close program 1 11 ask"], harness.Session.Events, "no is no request to end it");
        // The notice says that the program is still running.
        Expect.Equal(@"Made-up recorder is still running.", window.Notices.Lines[^1], "it is said that the program is still running");
        // The remote PC reported that there was no window to ask, so the text must not claim that
        // the program was asked to close.
        Expect.True(!second[0].Contains("asked to", StringComparison.Ordinal), "and not that it was asked to close, which the remote PC did not say");

        // What the remote PC said is shown in the second question and in the notice, and Yes ends the program.
        harness.Answer = true;
        ItemsOfTheMicrophone(harness)[0].PerformClick();
        Expect.Equal(1, harness.TakeQuestions().Count, "the first question again");
        Expect.Equal(QuestionBox.AfterAClick, harness.LastBox, "which follows a click again");
        harness.Session.RaiseOccupantResult(1, DeviceOccupantCloseStatus.StillRunning, DeviceFailureCode.None, @"the program has no window to ask to close");
        Pump.Until(() => harness.PeekQuestions().Count == 1, "the second question again");
        string endingQuestion = harness.TakeQuestions()[0];
        Expect.Contains(endingQuestion, @"End it anyway?", "the second question");
        // A non-empty reason goes in parentheses after "still running", in the question and in the
        // notice alike.
        Expect.Contains(endingQuestion, @"Made-up recorder is still running (the program has no window to ask to close).",
            "it shows what the remote PC said, and does not say that the program was asked");
        Expect.Equal(@"Made-up recorder is still running (the program has no window to ask to close).", window.Notices.Lines[^1], "and so does the notice");
        Expect.Equal(QuestionBox.Unprompted, harness.LastBox, "in the same box");
        // The session is not cleared in this method, so the events add up: the first ask, the
        // second ask and then the end.
        Expect.Same(["close program 1 11 ask", "close program 1 11 ask", "close program 1 11 end"], harness.Session.Events, "the remote PC is told to end it");
        harness.Session.RaiseOccupantResult(1, DeviceOccupantCloseStatus.Closed, DeviceFailureCode.None, string.Empty);
        Pump.Until(() => window.Notices.Lines[^1] == "Made-up recorder was ended on the remote PC.", "the notice that the program was ended");
        // A Closed result only produces the notice. The device line stays a Problem until the
        // remote PC sends a new status for the microphone.
        Expect.Equal(DeviceLevel.Problem, board.Lines.First(line => line.RedirectId == 1).Level, "the result alone does not change the device");

        harness.Session.RaiseDevice(MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Ready));
        // The button clears only after the Ready status arrives.
        Pump.Until(() => board.Lines.First(line => line.RedirectId == 1).Text == "microphone: in use by the remote PC", "the microphone to work");
        Expect.Equal("Devices", window.Bar.DevicesText, "nothing is wrong any more");
    }

    // A request to close a program that did not close it is told about in the window of the session, so that
    // the user knows what became of what was asked for: the remote PC refusing it, being too busy for it,
    // Windows not letting it go, and a remote PC too old to answer at all.
    public static void WindowTellsWhatBecameOfARequestToCloseAProgram()
    {
        using var harness = DeviceChecks.DeviceHarness.Start([
            MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Recorder]),
        ]);
        SessionWindow window = harness.Window;

        // A shared step: click the first item, throw away the question that comes up, raise the
        // given result for redirect 1, and wait until the last notice matches. It depends on the
        // answer being Yes, so that each click sends an ask.
        void AskFails(DeviceOccupantCloseStatus? status, DeviceFailureCode code, string reason, string notice)
        {
            ItemsOfTheMicrophone(harness)[0].PerformClick();
            harness.TakeQuestions();
            harness.Session.RaiseOccupantResult(1, status, code, reason);
            Pump.Until(() => window.Notices.Lines[^1] == notice, notice);
        }

        // Answered before it is asked: the ask reaches the remote PC and comes back refused.
        harness.Answer = true;
        // Refused puts the reason after "was not closed:". LimitReached with an empty reason
        // uses a fixed text that asks the user to wait.
        AskFails(DeviceOccupantCloseStatus.Refused, DeviceFailureCode.AccessDenied, "the PC is locked", @"Made-up recorder was not closed: the PC is locked");
        AskFails(DeviceOccupantCloseStatus.Refused, DeviceFailureCode.LimitReached, String.Empty, @"Made-up recorder was not closed: too many requests; try again in a minute");
        // Failed after an ask is worded as "could not be closed", and the remote
        // PC's reason follows the colon.
        AskFails(DeviceOccupantCloseStatus.Failed, DeviceFailureCode.None, @"Windows would not let Galnevia close it", @"Made-up recorder could not be closed: Windows would not let Galnevia close it");
        // A remote PC too old to answer at all: the reason is not shown, and the notice says what to do.
        AskFails(null, DeviceFailureCode.None, @"the host did not answer the request to close the program", @"The remote PC did not answer the request to close Made-up recorder. It may be an older version of Galnevia; try again, or close the program on the remote PC.");
        Expect.True(window.Notices.IsProblem, "as a problem");
        // The events are cleared so that the next check can expect exactly one request.
        harness.Session.Clear();

        // The same request can be made again afterwards: a program that has since stopped running is what
        // this says.
        AskFails(DeviceOccupantCloseStatus.Gone, DeviceFailureCode.None, string.Empty, @"Made-up recorder is not in the way any more.");
        Expect.Same(["close program 1 11 ask"], harness.Session.Events, "and the request was made");

        // A program that has since stopped running says so before anything is sent, and sends nothing.
        IReadOnlyList<ToolStripItem> items = ItemsOfTheMicrophone(harness);
        harness.Session.RaiseDevice(MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Stubborn]));
        // The wait ensures the board has taken in the stubborn tool before the old item is
        // clicked.
        Pump.Until(() => harness.Controller.Devices.Lines.Any(line => line.RedirectId == 1 && line.Text.Contains("Made-up stubborn tool", StringComparison.Ordinal)), "the other program");
        harness.Session.Clear();
        items[0].PerformClick();
        // Any question is discarded. What counts is that no event is sent and that the user is
        // told why.
        harness.TakeQuestions();
        Expect.Same(Array.Empty<string>(), harness.Session.Events, "nothing is sent for a program that the list does not name any more");
        Expect.Equal(@"Made-up recorder is not in the way any more.", window.Notices.Lines[^1], "the user is told");
    }

    // A program that has no window to ask to close can still be ended once the user answers Yes, and what
    // became of that is said in the window of the session.
    public static void WindowEndsAProgramThatHasNoWindowToAsk()
    {
        using var harness = DeviceChecks.DeviceHarness.Start([
            MadeUpDevices.Occupied(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, "Made-up cable", [MadeUpDevices.Stubborn]),
        ]);
        SessionWindow window = harness.Window;

        // A program that can only be ended has an item too: picking it asks which program and says why it is
        // not asked to close.
        IReadOnlyList<ToolStripItem> items = ItemsOfTheMicrophone(harness);
        Expect.Equal(@"Close Made-up stubborn tool...", items[0].Text, "a program that can only be ended has its item too");
        harness.Answer = true;
        items[0].PerformClick();
        IReadOnlyList<string> questions = harness.TakeQuestions();
        Expect.Equal(1, questions.Count, "one question");
        Expect.Contains(questions[0], @"End Made-up stubborn tool on the remote PC?", "it names the program");
        Expect.Contains(questions[0], @"has no window that Galnevia can ask to close", "and says why it is not asked to close");
        Expect.Contains(questions[0], "the microphone cable (Made-up cable) of the remote PC", "and names the cable");
        Expect.Equal(QuestionBox.AfterAClick, harness.LastBox, "it follows a click, so it is the box with Yes and No");
        // One Yes leads straight to an "end" request. There is no ask first, so there is no second
        // question.
        Expect.Same(["close program 1 21 end"], harness.Session.Events, "the program is ended");

        // What the remote PC made of the ending is what is said about it, in the window the user is at.
        harness.Session.RaiseOccupantResult(1, DeviceOccupantCloseStatus.Failed, DeviceFailureCode.AccessDenied, @"Windows would not let Galnevia end it");
        // After an end request, the same Failed status reads "could not be ended",
        // while after an ask it reads "could not be closed".
        Pump.Until(() => window.Notices.Lines[^1] == @"Made-up stubborn tool could not be ended: Windows would not let Galnevia end it", "the notice that it could not be ended");
        // A failed ending gives only a notice. No question follows, unlike a failed ask.
        Expect.Equal(0, harness.PeekQuestions().Count, "and nothing is asked");
    }
}
