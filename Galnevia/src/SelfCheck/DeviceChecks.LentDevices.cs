/*
 * Checks how lent devices are opened and let go of, how a lent printer reports its jobs, and what
 * a session window with no devices shows. LentDevices.Create takes the chosen devices and a
 * FakeDeviceMaker, which records each request and each device it makes. The checks then read the
 * session options and the problem list that come back. The printer check watches a job through the
 * PrintNoticed notices and the printer's own Failed event. The window check drives a DeviceHarness
 * session between states and waits on the window between each step.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Redirection;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

internal static partial class DeviceChecks
{
    // ------------------------------------------------------------------
    // Opening what the host offers
    // ------------------------------------------------------------------
    //
    // The client opens every device here - the speaker, the headset, the camera
    // and the printers - through a maker that stands in for the real ones. What
    // is checked is that what came back is lent, and that a device that could
    // not be opened is left out of the session with a line to say why.

    public static void MakingTheDevices()
    {
        // The maker records every request in Requests and every device it makes in Made, so the
        // checks below can compare what was asked for with what came back.
        var makers = new FakeDeviceMaker();
        // The using block disposes lent again at its end, after the two explicit Dispose calls
        // below, so Dispose has to be harmless when repeated.
        using (var lent = LentDevices.Create(MadeUpDevices.Everything, makers))
        {
            Expect.True(lent.Problems.Count == 0, "everything could be made");
            // Options is null when no device was lent, so a null here stops the check with a
            // SelfCheckException instead of a null dereference further on.
            var options = lent.Options ?? throw new SelfCheckException("the options of the session");
            Expect.True(options.Speaker != null && options.Microphone != null && options.Camera != null && options.Printers.Count == 2, "a device of every kind");
            // The speaker is asked for as the default, the microphone and camera by id, and each
            // printer by its name.
            Expect.Same(new[] { "speaker default", "microphone rec-2", "camera cam-3", "printer Office laser", "printer Back room" },
                makers.Requests, "the devices that were asked for: the default output, the headset, the camera and the printers by name");
            Expect.Equal("Made-up second camera", options.Camera!.DisplayName, "the camera is the one that was chosen");
            Expect.Same(new[] { "Office laser", "Back room" }, options.Printers.Select(printer => printer.DisplayName), "the printers keep their names");

            // HasDevices is the flag the session reads to know it has anything lent.
            Expect.True(options.HasDevices, "the session is lent devices");

            // And nothing is let go of until the session ends.
            Expect.True(makers.Made.All(device => !IsDisposed(device)), "nothing is let go of yet");
            lent.Dispose();
            Expect.True(makers.Made.All(IsDisposed), "every device is let go of");
            lent.Dispose();     // and letting go twice is nothing

            // Two devices could not be opened, and the session still starts with
            // the rest: the problem is there for the client to show, and the
            // device is not in the session.
            var makers2 = new FakeDeviceMaker { Failing = { "camera", "printer Back room" } };
            // A using var declaration lives until the end of the enclosing block, so lent2, lent3,
            // lent4 and none stay open through every check that follows.
            using var lent2 = LentDevices.Create(MadeUpDevices.Everything, makers2);
            Expect.Equal(2, lent2.Problems.Count, "two devices could not be made");
            // The problem carries the camera's display name rather than its id, and the reason
            // only has to contain the maker's message, so other wording around it is allowed.
            Expect.True(lent2.Problems.Any(problem => problem is { Kind: DeviceKind.Camera, Name: "Made-up second camera", Reason: var reason }
                    && reason.Contains("the check made camera cam-3 fail", StringComparison.Ordinal)),
                "the camera, and why");
            Expect.True(lent2.Problems.Any(problem => problem is { Kind: DeviceKind.Printer, Name: "Back room" }), "the printer");
            var options2 = lent2.Options;
            Expect.True(options2 != null && options2.Speaker != null && options2.Microphone != null
                    && options2.Camera == null && lent2.Options.Printers.Count == 1,
                "the session is lent the rest");
            // A failure of some devices must not make Create let go of the ones that opened.
            Expect.True(makers2.Made.All(device => !IsDisposed(device)), "what could be made is there for the session");

            // A camera that was never opened has said nothing, so nothing is
            // known of it and it is not asked.
            Expect.True(makers.CameraKnownModes == null, "a camera that was never opened: nothing is known of it, and it is not asked");

            // The maker is given what the camera said the last time, and what
            // the camera says when it is opened is told with its id.
            var makers3 = new FakeDeviceMaker();
            using var lent3 = LentDevices.Create(
                new DeviceChoices { Camera = MadeUpDevices.Camera, CameraModes = MadeUpDevices.CameraModes }, makers3);
            // Both lists go through Named before they are compared.
            Expect.Same(Named(MadeUpDevices.CameraModes), Named(makers3.CameraKnownModes),
                "the maker is given what the camera said the last time");
            var reports = new List<(string Id, IReadOnlyList<NativeCameraMode>? Modes)>();
            // The handler is added after Create, so it only sees reports raised from here on.
            lent3.CameraModesRead += (id, modes) => reports.Add((id, modes));
            // This calls the maker's callback by hand, as the camera would when opened; it is null
            // if Create never set it.
            makers3.CameraModesRead!(MadeUpDevices.CameraModes);
            Expect.True(reports.Count == 1 && reports[0].Id == MadeUpDevices.Camera.Id,
                "what the camera says when it is opened is told with its id");
            Expect.Same(Named(MadeUpDevices.CameraModes), Named(reports[0].Modes), "and as the camera said it");

            // A session whose only device could not be opened has no devices,
            // only a line; and nothing chosen makes nothing.
            var makers4 = new FakeDeviceMaker { Failing = { "speaker" } };
            // PlaySound alone chooses only the speaker, so when that fails the result is no
            // options at all, not an empty set, plus one problem.
            using var lent4 = LentDevices.Create(new DeviceChoices { PlaySound = true }, makers4);
            Expect.True(lent4.Options == null && lent4.Problems.Count == 1, "a session without devices, and a line");
            using var none = LentDevices.Create(new DeviceChoices(), new FakeDeviceMaker());
            Expect.True(none.Options == null && none.Problems.Count == 0, "nothing chosen, nothing made");
        }
    }

    // ------------------------------------------------------------------
    // Printing on the client's printer
    // ------------------------------------------------------------------
    //
    // What a printer has to say about the jobs that come to it is said through
    // the notices of what was lent, and through the return value.

    public static void PrintersTellWhatBecameOfADocument()
    {
        var makers = new FakeDeviceMaker();
        using var lent = LentDevices.Create(new DeviceChoices { Printers = new[] { MadeUpDevices.Office } }, makers);
        var printer = lent.Options!.Printers[0];
        var printerMade = (FakePrinter)makers.Made[0];

        var notices = new List<PrintNotice>();
        // The handler and every read below take the same lock, as notices may be raised from the
        // printing task's thread.
        lent.PrintNoticed += notice =>
        {
            lock (notices)
                notices.Add(notice);
        };
        var parameters = new PrintJobParameters();

        var done = printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, parameters, "Report.pdf", 2, CancellationToken.None).GetAwaiter().GetResult();
        Expect.True(done.Succeeded, "the printer did its work, and the outcome is the printer's");
        lock (notices)
        {
            Expect.Same(new[] { "Started Office laser Report.pdf 2", "Printed Office laser Report.pdf 2" },
                notices.Select(notice => $"{notice.Kind} {notice.Printer} {notice.Title} {notice.Copies}"), "a document that starts and is printed");
            notices.Clear();
        }

        // With FailWith set, the fake ends the job with this text, and the text must reach both
        // the result and the Failed notice.
        printerMade.FailWith = "the printer is out of paper";
        var failed = printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, parameters, "Report.pdf", 1, CancellationToken.None).GetAwaiter().GetResult();
        Expect.True(!failed.Succeeded && failed.Text == "the printer is out of paper", "the outcome is passed on as it is");
        lock (notices)
        {
            Expect.Same(new[] { "Started", "Failed" }, notices.Select(notice => notice.Kind.ToString()), "a document that fails");
            Expect.Equal("the printer is out of paper", notices[1].Reason, "and why");
            notices.Clear();
        }

        printerMade.FailWith = null;
        printerMade.Hold = new TaskCompletionSource();
        using var stopped = new CancellationTokenSource();
        var cancellable = printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, parameters, "Report.pdf", 1, stopped.Token);
        stopped.Cancel();
        // The SelfCheckException is only reached if GetResult returns normally; a cancelled job
        // must throw OperationCanceledException instead.
        try { cancellable.GetAwaiter().GetResult(); throw new SelfCheckException("a document that is stopped ends with a cancellation"); }
        catch (OperationCanceledException) { }
        lock (notices)
            Expect.Same(new[] { "Started", "Stopped" }, notices.Select(notice => notice.Kind.ToString()), "a document that is stopped");

        // A handler of the notices that throws does not stop the printing.
        printerMade.Hold = null;
        // This second handler is added beside the first, so the notice list keeps filling while
        // this one throws on every notice.
        lent.PrintNoticed += _ => throw new InvalidOperationException("the window is gone");
        var unattended = printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, parameters, "Report.pdf", 1, CancellationToken.None).GetAwaiter().GetResult();
        Expect.True(unattended.Succeeded, "the printing does not depend on the window");

        var gone = default(string);
        printer.Failed += text => gone = text;
        // Break is raised on the fake, and it reaches the test only through the lent printer's
        // Failed event.
        printerMade.Break("the printer is gone");
        Expect.Equal("the printer is gone", gone, "the printer tells the session that it is gone");
        Expect.Equal("Office laser", printer.DisplayName, "the name is the printer's");
        Expect.True(printer.Capabilities.Formats.Contains(PrintJobFormat.Pdf), "what it can do is the printer's");

        // The printer is disposed here, and lent disposes it again when the method ends.
        printer.Dispose();
        Expect.True(printerMade.IsDisposed, "disposing the printer disposes the real one");
    }

    // ------------------------------------------------------------------
    // The windows with devices in them, and without
    // ------------------------------------------------------------------

    public static void WindowWithoutDevices()
    {
        // An empty status list starts the harness with nothing lent.
        using var h = DeviceHarness.Start(Array.Empty<DeviceStatus>());
        var window = h.Window;
        Expect.True(!window.Bar.DevicesAreLent, "no device is lent: no button on the bar");
        // The board may be null, and a null board also fails this check.
        var board = h.Controller.Devices;
        Expect.True(board != null && !board.Any, "and nothing to list");

        // A pause puts up a banner that says nothing of devices.
        h.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent);
        // The banner changes as the window handles the state change, so Pump.Until waits for that
        // before the text is read.
        Pump.Until(() => window.Banner.IsActive, "the paused banner");
        Expect.Equal("paused: someone is at the remote PC", window.Banner.Text, "nothing of devices on the banner");
        // Active with no end reason is the state that should take the paused banner down again.
        h.Session.Raise(RemoteSessionState.Active, EndReason.None);
        Pump.Until(() => !window.Banner.IsActive, "the banner to go");
        // Leaving the pause must not put up a notice in place of the banner.
        Expect.True(!window.Notices.IsActive, "no notice");
    }
}
