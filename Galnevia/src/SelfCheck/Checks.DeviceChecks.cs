/*
 * Runs self-checks of the device part of the session window, each named in a table and each
 * failing by throwing when an expectation is not met. Every check starts a DeviceHarness with
 * made-up device statuses and, when it needs them, lent devices from a fake maker. It then raises
 * events on the fake session or prints through a lent printer, and reads back the device board,
 * the notices and the bar. The harness must put the statuses in place and run any early events
 * before the controller starts. After the start it swaps the menu and question presenters so that
 * nothing is shown and every question is recorded.
 */
namespace Galnevia.Client.SelfCheck;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Devices.Simulation;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Layout;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

internal static partial class DeviceChecks
{
	/// <summary>
	/// Window message that asks a window what the mouse would hit at a point; it is sent to the
	/// notice panel in NoticesComeAndGo.
	/// </summary>
	private const int WM_NCHITTEST = 0x0084;

	private static readonly DeviceKind[] Kinds =
	[
		DeviceKind.Microphone,
		DeviceKind.Camera,
		DeviceKind.Speaker,
		DeviceKind.Printer,
		DeviceKind.Unspecified,
	];

	/// <summary>
	/// Each entry pairs the sentence that names a check with the method that runs it. The entries
	/// are grouped as texts, settings and devices of this PC, session window behaviour, and what
	/// happens when a session ends.
	/// </summary>
	public static (string, Action)[] All { get; } =
	[
		("device sentences", Sentences),
		("sentences of a device that waits for a program of the remote PC", OccupiedSentences),

		("devices in client.json", SettingsInTheFile),
		("devices of this PC: none", PartWithoutDevices),
		("devices of this PC: listed and chosen", PartWithDevices),
		("devices of this PC: some are gone", PartWithDevicesThatAreGone),
		("devices of this PC: a printer that does not answer", PartWithAPrinterThatDoesNotAnswer),
		("devices of this PC: the lists fail", PartWhenTheListsFail),
		("devices of this PC: a list that does not come is given up", PartGivesUpAListThatDoesNotCome),
		("devices of this PC: a list cancelled by its catalogue", PartWhenAListIsCancelledByItsOwn),
		("making the lent devices", MakingTheDevices),
		("printers say what became of a document", PrintersTellWhatBecameOfADocument),

		("session window without devices", WindowWithoutDevices),
		("session window lists the devices", WindowListsTheDevices),
		("session window says what is closed while someone is at the PC", WindowTellsWhatIsClosedWhileSomeoneIsAtThePc),
		("session window says when a device is closed without being asked", WindowTellsWhenADeviceIsClosedWithoutAnyoneAsking),
		("session window says when the camera of this PC is on and when it is off again", WindowTellsWhenTheCameraOfThisPcIsOn),
		("session window names the program that holds the cable of the microphone", WindowNamesTheProgramThatHoldsTheCable),
		("session window closes a program after two questions", WindowClosesAProgramAfterTwoQuestions),
		("session window tells what became of a request to close a program", WindowTellsWhatBecameOfARequestToCloseAProgram),
		("session window ends a program that has no window to ask", WindowEndsAProgramThatHasNoWindowToAsk),
		("session window waits for a program that the host did not name", WindowWaitsForAProgramThatTheHostDidNotName),
		("session window hears of a host that knows nothing of devices, told before", WindowHearsOfAHostThatKnowsNothingOfDevicesAlthoughItWasToldBefore),
		("session window says which device could not be made", WindowTellsWhichDeviceCouldNotBeMade),
		("session window shows what is printed", WindowShowsWhatIsPrinted),

		("devices are let go of when the session is over", DevicesAreLetGoOfWhenTheSessionIsOver),
		("notices in a session window", NoticesComeAndGo),
	];

	/// <summary>
	/// The host reports the microphone as waiting and in use but names no program (Unnamed
	/// occupants). The line must still carry the host's own words, the notice must promise that the
	/// device starts by itself, and the menu can only switch the device off, since there is no
	/// program to close.
	/// </summary>
	public static void WindowWaitsForAProgramThatTheHostDidNotName()
	{
		using var harness = DeviceHarness.Start(
		[
			MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Offered,
				DeviceFailureCode.Occupied, "the cable is a default playback device of the PC") with
			{
				Occupants = DeviceOccupants.Unnamed,
			},
		], null);
		var window = harness.Window;
		// A null board means the controller made no device board, so the check cannot go on.
		var board = harness.Controller.Devices ?? throw new SelfCheckException("the board of the devices");

		Expect.Same(
			["microphone: the microphone cable of the remote PC is in use: the cable is a default playback device of the PC"],
			board.Lines.Select(static line => line.Text),
			"the line has the words of the host");
		Expect.Equal(DeviceLevel.Problem, board.Lines[0].Level, "the microphone cannot start");
		// The notice is read only once it is active, because it is shown after the session starts
		// and not at once; 10000 is the limit given to the wait.
		Pump.Until(() => window.Notices.IsActive, "the notice", 10000);
		Expect.Equal(
			"microphone: the microphone cable of the remote PC is in use: the cable is a default playback device of the PC. The microphone starts by itself as soon as the remote PC can take it.",
			window.Notices.Lines[0],
			"the notice says that it starts by itself");
		Expect.Same(
			[SessionDeviceTexts.SwitchOffDevice],
			ItemsOfTheMicrophone(harness).Select(static item => item.Text ?? string.Empty),
			"nothing to close");

		// A new status with the same id 1 must replace the text of the existing first line, not
		// add a second one, while the level stays Problem.
		harness.Session.RaiseDevice(MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Offered, DeviceFailureCode.Occupied, "the cable is in use there"));
		Pump.Until(() => board.Lines[0].Text.EndsWith("the cable is in use there", StringComparison.Ordinal), "the line to follow", 10000);
		Expect.Equal(DeviceLevel.Problem, board.Lines[0].Level, "still a problem");
	}

	/// <summary>
	/// The host says it knows nothing of devices before the session starts, and it also sends one
	/// Unsupported status per device. The two device lines must fold into the single
	/// DevicesUnsupported line, and the notice must be said only once.
	/// </summary>
	public static void WindowHearsOfAHostThatKnowsNothingOfDevicesAlthoughItWasToldBefore()
	{
		using var harness = DeviceHarness.Start(
			[
				MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Unsupported, DeviceFailureCode.None, "the host does not support device redirection"),
				MadeUpDevices.Status(2, DeviceKind.Camera, MadeUpDevices.SecondCamera.Name, DeviceState.Unsupported, DeviceFailureCode.None, "the host does not support device redirection"),
			],
			null,
			beforeStart: static session => session.RaiseDevicesUnsupported("the host does not support device redirection"));
		var window = harness.Window;

		Expect.Same(
			[SessionDeviceTexts.DevicesUnsupported],
			harness.Controller.Devices!.Lines.Select(static line => line.Text),
			"one line, and nothing else about devices");
		Expect.Same([SessionDeviceTexts.DevicesUnsupported], window.Notices.Lines, "said once, as the session starts");
		Expect.Equal("Devices (!)", window.Bar.DevicesText, "and the button shows it");
	}

	/// <summary>
	/// The maker is told to fail the camera, so the lent set lacks it. The board must add a line of
	/// its own for the camera after the host's microphone line, and the notice names only the
	/// camera.
	/// </summary>
	public static void WindowTellsWhichDeviceCouldNotBeMade()
	{
		var maker = new FakeDeviceMaker();
		maker.Failing.Add("camera");
		using var lent = LentDevices.Create(MadeUpDevices.Everything, maker);
		using var harness = DeviceHarness.Start(
		[
			MadeUpDevices.Status(1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Offered, DeviceFailureCode.None, ""),
		], lent);
		var window = harness.Window;
		var board = harness.Controller.Devices!;

		Expect.True(window.Bar.DevicesAreLent, "devices are lent");
		Expect.Equal("Devices (!)", window.Bar.DevicesText, "and one of them is a problem");
		Expect.Same(
			["microphone: waiting for the remote PC to answer", "camera: cannot be lent: the check made camera cam-3 fail"],
			board.Lines.Select(static line => line.Text),
			"the camera that was not made is a line of its own, with the reason");
		Pump.Until(() => window.Notices.IsActive, "the notice", 10000);
		Expect.Same(["camera: cannot be lent: the check made camera cam-3 fail"], window.Notices.Lines, "and it is said when the session begins");

		// Second case: only a speaker is chosen and it fails, so nothing is lent and the host
		// sends no status, yet the bar still shows lent devices and the board has one line.
		var speakerMaker = new FakeDeviceMaker();
		speakerMaker.Failing.Add("speaker");
		using var nothingLent = LentDevices.Create(new DeviceChoices { PlaySound = true }, speakerMaker);
		using var empty = DeviceHarness.Start([], nothingLent);
		Expect.True(empty.Window.Bar.DevicesAreLent, "the user is told even when no device made it to the session");
		Expect.Equal(1, empty.Controller.Devices!.Lines.Count, "one line");
	}

	/// <summary>
	/// Follows one document from start to end through notices, then a second one that fails; the
	/// notice time is 30 seconds so nothing expires during the waits.
	/// </summary>
	public static void WindowShowsWhatIsPrinted()
	{
		var maker = new FakeDeviceMaker();
		using var lent = LentDevices.Create(new DeviceChoices { Printers = [MadeUpDevices.Office] }, maker);
		using var harness = DeviceHarness.Start(
		[
			MadeUpDevices.Status(1, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Ready, DeviceFailureCode.None, ""),
		], lent, TimeSpan.FromSeconds(30));
		var window = harness.Window;
		var printer = lent.Options.Printers[0];
		var fake = (FakePrinter)maker.Made[0];
		// All six print settings are null, meaning no settings are given for the job.
		var settings = new PrintJobParameters(null, null, null, null, null, null);

		// Hold keeps the fake printer from finishing, so the "Printing" notice can be seen before
		// the "Printed" one comes.
		fake.Hold = new TaskCompletionSource();
		// The print runs off this thread, so this thread stays free to pump the window while the
		// printer is held.
		var running = Task.Run(() => printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, settings, "Report.pdf", 2, CancellationToken.None));
		Pump.Until(() => window.Notices.IsActive, "the notice of the document", 10000);
		Expect.Same(["Printing \"Report.pdf\" on Office laser (2 copies)..."], window.Notices.Lines, "what is printed and where");
		Expect.True(!window.Notices.IsProblem, "nothing is wrong");

		fake.Hold.SetResult();
		Pump.Until(() => running.IsCompleted, "the document to be printed", 10000);
		Pump.Until(() => window.Notices.Lines.Count == 2, "the second notice", 10000);
		Expect.Equal("Printed \"Report.pdf\" on Office laser.", window.Notices.Lines[1], "and what became of it");

		// With no Hold the fake printer does not wait, and FailWith makes the job fail with that
		// reason. The two notices of the second document bring the count from 2 to 4, with the
		// failure as the fourth.
		fake.Hold = null;
		fake.FailWith = "the printer is out of paper";
		Task.Run(() => printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, settings, "Letter.pdf", 1, CancellationToken.None)).GetAwaiter().GetResult();
		Pump.Until(() => window.Notices.Lines.Count == 4, "the notices of the second document", 10000);
		Expect.Equal("\"Letter.pdf\" was not printed on Office laser: the printer is out of paper.", window.Notices.Lines[3], "the document that was not printed, and why");
		Expect.True(window.Notices.IsProblem, "as a problem");

		window.Notices.Expire();
		Expect.True(window.Notices.IsActive, "they are not over yet");
	}

	public static void DevicesAreLetGoOfWhenTheSessionIsOver()
	{
		// No using here, because the check disposes the harness itself partway through and then
		// keeps using the session and the window.
		var harness = DeviceHarness.Start(
		[
			MadeUpDevices.Status(1, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Ready, DeviceFailureCode.None, ""),
		], null);
		var session = harness.Session;
		var controller = harness.Controller;
		var window = harness.Window;

		Expect.True(controller.Devices is not null && window.Bar.DevicesAreLent, "the devices are there while the session runs");
		harness.Dispose();
		Expect.True(controller.Devices is null, "the board is gone with the session");

		// Events raised after the end must neither bring back a board nor show a notice; Pump.For
		// gives them time to arrive.
		session.RaiseDevice(MadeUpDevices.Status(1, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Closed, DeviceFailureCode.NoSuchDevice, "the printer is gone"));
		session.RaiseDevicesUnsupported("too late");
		Pump.For(30);
		Expect.True(!window.Notices.IsActive, "and nothing is said");
	}

	/// <summary>
	/// The notice time is cut to 150 ms so the notices are seen to leave within the wait limits.
	/// </summary>
	public static void NoticesComeAndGo()
	{
		using var harness = DeviceHarness.Start(
		[
			MadeUpDevices.Status(1, DeviceKind.Printer, MadeUpDevices.Office.Name, DeviceState.Ready, DeviceFailureCode.None, ""),
		], null, TimeSpan.FromMilliseconds(150));
		var window = harness.Window;
		window.ClientSize = new Size(640, 360);

		// First notice lasts 150 ms and the second 1200 ms, so the first leaves while the second
		// stays.
		window.ShowNotice(NoticeKind.Info, "first", TimeSpan.FromMilliseconds(150));
		window.ShowNotice(NoticeKind.Problem, "second", TimeSpan.FromMilliseconds(1200));
		Expect.Same(["first", "second"], window.Notices.Lines, "one under the other");
		Expect.True(window.Notices.Width > 0 && window.Notices.Height > 0, "the notice has a size");

		var controls = window.Controls;
		// A lower child index is further in front, so the bar and banner sit above the notices,
		// and the notices sit above the picture.
		Expect.True(
			controls.GetChildIndex(window.Bar) < controls.GetChildIndex(window.Notices)
				&& controls.GetChildIndex(window.Banner) < controls.GetChildIndex(window.Notices)
				&& controls.GetChildIndex(window.Notices) < controls.GetChildIndex(window.View),
			"in front of the picture, behind the bar and the banner");

		// The point goes in lParam with y in the high word and x in the low word: (10 << 16) | 10
		// = 655370 is the point (10, 10).
		nint point = (10 << 16) | 10;
		// -1 is HTTRANSPARENT, which lets mouse input pass through the notice to whatever lies
		// under it.
		Expect.Equal<long>(-1L, SendMessage(window.Notices.Handle, WM_NCHITTEST, IntPtr.Zero, point), "a notice is transparent to the mouse (HTTRANSPARENT)");
		Expect.True(
			window.Notices.Bottom <= window.ClientSize.Height
				&& window.Notices.Bottom > window.ClientSize.Height / 2
				&& window.Notices.Top >= 0,
			"inside the window, in its lower half");

		Pump.Until(() => window.Notices.Lines.Count == 1, "the first notice to go", 10000);
		Expect.Same(["second"], window.Notices.Lines, "the one that has time left stays");
		Pump.Until(() => !window.Notices.IsActive, "the last notice to go", 10000);

		// Text of spaces only must show nothing.
		window.ShowNotice(NoticeKind.Info, "   ", TimeSpan.FromSeconds(1));
		Expect.True(!window.Notices.IsActive, "a notice without words is no notice");

		for (var i = 0; i < 9; i++)
		{
			window.ShowNotice(NoticeKind.Info, "line " + i, TimeSpan.FromSeconds(30));
		}
		Expect.Same(["line 5", "line 6", "line 7", "line 8"], window.Notices.Lines, "no more than four lines, the newest");
	}

	/// <summary>
	/// Reads the disposed flag of each fake device type. Any other type throws, so a device that
	/// cannot be checked is never counted as released.
	/// </summary>
	private static bool IsDisposed(IClientDevice device) => device switch
	{
		RecordingSpeaker speaker => speaker.IsDisposed,
		ToneMicrophone microphone => microphone.IsDisposed,
		MarkerCamera camera => camera.IsDisposed,
		FakePrinter printer => printer.IsDisposed,
		_ => throw new SelfCheckException("a device that the check does not know: " + device.GetType().Name),
	};

	/// <summary>
	/// A null list gives no names; each mode is written as its text, then " #" and its index, for
	/// example a mode with Index 2 ends in " #2".
	/// </summary>
	private static IEnumerable<string> Named(IReadOnlyList<NativeCameraMode>? modes) =>
		(modes ?? Array.Empty<NativeCameraMode>()).Select(static mode => mode.ToString() + " #" + mode.Index);

	/// <summary>
	/// Sums up the choices on one line; a missing speaker, microphone or camera leaves its id
	/// empty.
	/// </summary>
	private static string Describe(DeviceChoices choices) =>
		$"sound {choices.PlaySound} {choices.Speaker?.Id}; microphone {choices.UseMicrophone} {choices.Microphone?.Id}; camera {choices.Camera?.Id}; printers {string.Join(",", choices.Printers.Select(static printer => printer.Name))}";

	/// <summary>
	/// Reading Handle creates the native window; the recursion does this parent first, then every
	/// child, so handle-bound calls work on windows that are never shown.
	/// </summary>
	internal static void Realize(Control root)
	{
		_ = root.Handle;
		foreach (Control child in root.Controls)
		{
			Realize(child);
		}
	}

	/// <summary>
	/// Only IOException is swallowed, and it covers a directory that is already gone; other errors,
	/// such as access being denied, still propagate.
	/// </summary>
	private static void DeleteQuietly(string directory)
	{
		try
		{
			Directory.Delete(directory, true);
		}
		catch (IOException)
		{
		}
	}

	/// <summary>
	/// Builds the text that the session window would give for a close request on device 1 held by
	/// MadeUpDevices.Recorder; by default there is no detail, no text and no option to end the
	/// program.
	/// </summary>
	internal static string OccupantText(DeviceOccupantCloseStatus? status, bool force, DeviceFailureCode detail = DeviceFailureCode.None, string text = "", bool canEnd = false) =>
		SessionDeviceTexts.OccupantResultText(new DeviceOccupantResult(1, MadeUpDevices.Recorder, force, status, detail, text), canEnd);

	private sealed partial class DeviceHarness : IDisposable
	{
		/// <summary>
		/// Questions put through the confirm presenter, in the order they were asked.
		/// </summary>
		private readonly List<string> _questions = [];
		/// <summary>
		/// The latest device menu the window made; it is disposed when replaced and when the
		/// harness ends.
		/// </summary>
		private ContextMenuStrip? _menu;

		private DeviceHarness(FakeClientSession session, SessionController controller)
		{
			Session = session;
			Controller = controller;
		}

		/// <summary>
		/// The made-up session the checks raise events on and read the requests of.
		/// </summary>
		public FakeClientSession Session { get; }

		public SessionController Controller { get; }

		/// <summary>
		/// Checks look only at the first window of the controller.
		/// </summary>
		public SessionWindow Window => Controller.Windows[0];

		/// <summary>
		/// The reply given to every confirm question; it starts as false, so questions are declined
		/// until a check sets it.
		/// </summary>
		public bool Answer { get; set; }

		public QuestionBox LastBox { get; private set; }

		public static DeviceHarness Start(Galnevia.Client.Core.Devices.DeviceStatus[] statuses, LentDevices? lent = null, TimeSpan? noticeTime = null, Action<FakeClientSession>? beforeStart = null)
		{
			// A windowed plan over FormChecks.TwoScreens; if planning fails, the harness cannot
			// start, and the planner's error goes into the exception.
			if (!LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Single1080p }, FormChecks.TwoScreens, out var plan, out var error, null))
			{
				throw new SelfCheckException("the plan for the device check: " + error);
			}

			// One monitor of 640 by 360 is started, and the statuses are stored before the
			// controller exists, so the session begins with them.
			var session = new FakeClientSession([new StartedMonitor(0, 640, 360)]);
			session.SetDevices(statuses);
			// Windows stay hidden and the keyboard is not hooked. Pointer cadence is zero, the
			// ended banner leaves after 150 ms, and notices last 30 seconds unless a check asks
			// otherwise.
			var controller = new SessionController(session, new FrameRouter(), plan, "Office PC", new SessionControllerOptions
			{
				InstallKeyboardHook = false,
				ShowWindows = false,
				PointerCadence = TimeSpan.Zero,
				EndedBannerTime = TimeSpan.FromMilliseconds(150),
				WorkArea = new Rectangle(0, 0, 1920, 1040),
				Devices = lent,
				NoticeTime = noticeTime ?? TimeSpan.FromSeconds(30),
			});
			var harness = new DeviceHarness(session, controller);
			// Runs before Start, so events raised here reach the controller before the session
			// begins.
			beforeStart?.Invoke(session);
			controller.Start();

			// The menu is kept instead of shown, and returning true reports it as shown.
			controller.Windows[0].MenuPresenter = menu =>
			{
				harness._menu?.Dispose();
				harness._menu = menu;
				return true;
			};
			controller.Windows[0].ConfirmPresenter = (question, box) =>
			{
				harness._questions.Add(question);
				harness.LastBox = box;
				return harness.Answer;
			};
			return harness;
		}

		/// <summary>
		/// Returns a copy and then clears, so the next call sees only questions asked after this
		/// one.
		/// </summary>
		public IReadOnlyList<string> TakeQuestions()
		{
			var questions = PeekQuestions();
			_questions.Clear();
			return questions;
		}

		public IReadOnlyList<string> PeekQuestions() => [.. _questions];

		/// <summary>
		/// Throws when no menu was made; the menu stays held, so Dispose still frees it.
		/// </summary>
		public ContextMenuStrip TakeMenu() =>
			_menu ?? throw new SelfCheckException("the window made no menu of the devices");

		/// <summary>
		/// The menu goes first, then the controller, which takes the board and the window with it.
		/// </summary>
		public void Dispose()
		{
			_menu?.Dispose();
			Controller.Dispose();
		}
	}
}
