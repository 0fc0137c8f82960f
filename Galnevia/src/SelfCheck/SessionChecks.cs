/*
 * Drives a session controller against a simulated remote session and checks what its windows do;
 * each public method is one self-contained check. Every check starts through Harness.Start. That
 * method plans the local windows, builds the simulated session and a frame router, hands both to a
 * SessionController with hidden windows and no keyboard hook, and starts it. The check then feeds
 * input straight into the views or posts window messages, and raises states, stalls, statistics
 * and pointer states on the simulated session. It compares the lines that session records, such as
 * "abs 0 100 50" or "key 42 up", in order. Pump.Until waits for results that arrive later, and
 * disposing the harness disposes the controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Client.Core;
using Galnevia.Client.Input;
using Galnevia.Client.Layout;
using Galnevia.Client.Rendering;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Host.Platform.Input;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Application = System.Windows.Forms.Application;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using TextFormatFlags = System.Windows.Forms.TextFormatFlags;
using TextRenderer = System.Windows.Forms.TextRenderer;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Checks of a session's windows, run against a made-up <see cref="FakeClientSession"/>:
/// pictures on screen as the host made them, mouse and keyboard towards the host with the
/// host's own numbering, the keys let go on focus loss, banners and the end of a session,
/// a session made again after it moved, and the captured mouse.
/// </summary>
internal static partial class SessionChecks
{
    /// <summary>Two monitors in two local windows, the host's numbering kept in both.</summary>
    private static readonly ConnectOptions TwoFullScreen = new() { Monitors = 2 };

    /// <summary>A custom layout of two monitors with different resolutions.</summary>
    private static readonly ConnectOptions TwoWindowed = new()
    {
        Layout = LayoutChoice.Custom,
        CustomLayout = "640x360@60,320x240@30",
    };

    /// <summary>
    /// The monitors the simulated host reports as started, with the host's own monitor numbers.
    /// Their sizes match the entries of the TwoWindowed layout string, so each window's remote size
    /// equals its monitor's.
    /// </summary>
    private static readonly StartedMonitor[] TwoMonitors =
    [
        new StartedMonitor(Id: 0, Width: 640, Height: 360),
        new StartedMonitor(Id: 1, Width: 320, Height: 240),
    ];

    /// <summary>
    /// One 640 by 360 monitor numbered 0, for the checks that need a single window.
    /// </summary>
    private static readonly StartedMonitor[] OneMonitor =
        [new StartedMonitor(Id: 0, Width: 640, Height: 360)];

    /// <summary>
    /// The device as the session names it. The title check expects the number split into groups of
    /// three, "Office PC (482 913 657)", and the bar of every window must carry this exact string.
    /// </summary>
    private static readonly string Target = SessionTarget.Of("Office PC", "482913657");

    /// <summary>Two small local screens side by side.</summary>
    private static readonly LocalScreen[] TwoSmallScreens =
    [
        new("DISPLAY1", new Rectangle(0, 0, 480, 360), 75, true, 100, null),
        new("DISPLAY2", new Rectangle(480, 0, 320, 240), 60, false, 100, null),
    ];

    /// <summary>
    /// Monitors that match TwoSmallScreens pixel for pixel, so a full-screen view shows its picture
    /// at full size. The middle of the first screen is 240,180, and the second screen begins at x
    /// 480; the capture checks expect both values.
    /// </summary>
    private static readonly StartedMonitor[] TwoSmallMonitors =
    [
        new StartedMonitor(Id: 0, Width: 480, Height: 360),
        new StartedMonitor(Id: 1, Width: 320, Height: 240),
    ];

    /// <summary>
    /// A wParam with no bits set, for a message that carries no flags.
    /// </summary>
    private static readonly nint NoFlags = 0;

    /// <summary>The wParam of a mouse message while the left button is held.</summary>
    private static readonly nint LeftButtonHeld = 1;

    /// <summary>
    /// Mouse messages posted to a view; their point is <c>x | (y &lt;&lt; 16)</c> of two signed words.
    /// </summary>
    private const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;

    /// <summary>The pointer state of a remote PC that hides its pointer.</summary>
    private static readonly PointerState HiddenPointer = new(false, 0, 10, 10);

    /// <summary>
    /// Win32 PostMessage, which only queues the message. The view then receives it through its own
    /// message loop, as real input arrives, and not through a direct call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// Packs a point as the lParam of a mouse message: x in the low 16 bits and y in the high 16
    /// bits. Each is masked, so a negative value keeps its two's-complement word. PointerAt(-1,
    /// 400) gives 0xFFFF low and 400 high, which the view is expected to read back as -1, as the
    /// drag check shows.
    /// </summary>
    private static nint PointerAt(int x, int y) => ((y & 0xFFFF) << 16) | (x & 0xFFFF);

    /// <summary>
    /// Two windows show the two monitors in their own sizes, as the host made them; the title
    /// names the device with its number; the last picture of each monitor reaches the screen.
    /// </summary>
    public static void WindowsAndPictures()
    {
        // Two ordinary windows from the custom layout. They stay hidden because the harness turns
        // ShowWindows off, which the Visible check below relies on.
        using var harness = Harness.Start(TwoWindowed, TwoMonitors);
        var windows = harness.Controller.Windows;
        Expect.Equal(2, windows.Count, "one window per remote monitor");
        Expect.Equal((byte)0, windows[0].MonitorId, "first window shows monitor 0");
        Expect.Equal((byte)1, windows[1].MonitorId, "second window shows monitor 1");
        Expect.True(!windows[0].IsFullScreen && !windows[1].IsFullScreen, "a custom layout is shown in ordinary windows");
        // Only the first window has a taskbar button, so the two windows of one session make a
        // single taskbar entry.
        Expect.True(windows[0].ShowInTaskbar && !windows[1].ShowInTaskbar, "one taskbar button for the session");
        Expect.True(!windows[0].Visible && !windows[1].Visible, "the windows were not shown");
        Expect.True(windows[0].View.HasRenderer && windows[1].View.HasRenderer, "both views have a renderer");
        Expect.Contains(windows[0].Text, "Office PC (482 913 657)", "the title names the device with its number");
        Expect.Equal(Target, windows[0].Bar.Target, "the bar names the device with its number");
        Expect.Equal(Target, windows[1].Bar.Target, "the bar of the second window names the device too");
        Expect.Equal(FormBorderStyle.Sizable, windows[0].FormBorderStyle, "resizable");

        // Test pictures at four bytes per pixel, so each row is the width times four bytes long.
        var picture0 = TestPatterns.Quadrants(640, 360, 640 * 4);
        var picture1 = TestPatterns.Quadrants(320, 240, 320 * 4);
        // Publishes from a thread pool thread, 20 pictures per monitor about 2 ms apart, while the
        // UI thread waits below. Only the number of the last published picture is compared with
        // the last drawn one, so pictures in between may go undrawn without failing the check.
        var producer = Task.Run(() =>
        {
            for (var i = 0; i < 20; i++)
            {
                // i counts the pictures 0 to 19, and both mailboxes receive each round.
                harness.Frames.MailboxOf(0).Publish(picture0, 640, 360, 640 * 4, i, 0, 0, true, 0);
                harness.Frames.MailboxOf(1).Publish(picture1, 320, 240, 320 * 4, i, 0, 0, true, 0);
                Thread.Sleep(2);
            }
        });
        // Waits, with a limit of 10000, until all twenty rounds are handed over, and only then
        // waits for the draws.
        Pump.Until(() => producer.IsCompleted, "the made-up decoder to finish", 10000);
        // The last drawn number of each view must equal its mailbox's Published value, that is the
        // final picture and not an earlier one.
        Pump.Until(() => windows[0].View.LastDrawnNumber == harness.Frames.MailboxOf(0).Published,
            "the last picture of monitor 0 on screen", 10000);
        Pump.Until(() => windows[1].View.LastDrawnNumber == harness.Frames.MailboxOf(1).Published,
            "the last picture of monitor 1 on screen", 10000);
    }

    /// <summary>
    /// A picture the host sent smaller than its monitor stands for its whole monitor: the
    /// window keeps that monitor's size, and the input goes on in the monitor's pixels.
    /// </summary>
    public static void APictureTheHostScaledDownShowsTheWholeMonitor()
    {
        // Monitor 0 in a client area of exactly its size, so one window pixel is one monitor pixel
        // before the picture changes.
        using var harness = Harness.Start(TwoWindowed, TwoMonitors);
        var session = harness.Session;
        var first = harness.Window(0);
        first.ClientSize = new Size(640, 360);
        var mailbox = harness.Frames.MailboxOf(0);
        // A full-size first picture, with the two numbers after its picture number at zero, sets
        // RemoteSize to 640 by 360.
        mailbox.Publish(TestPatterns.Quadrants(640, 360, 640 * 4), 640, 360, 640 * 4, 1, 0, 0, true, 0);
        Pump.Until(() => first.View.LastDrawnNumber == mailbox.Published, "the first picture on screen");

        // The second picture is 320 by 180 but carries 640 and 360 after its picture number. The
        // window must go on treating it as the whole 640 by 360 monitor and not shrink to the
        // picture.
        mailbox.Publish(TestPatterns.Quadrants(320, 180, 320 * 4), 320, 180, 320 * 4, 2, 640, 360, true, 0);
        Pump.Until(() => first.View.LastDrawnNumber == mailbox.Published, "the smaller picture on screen");
        // A short wait, so the check also fails if the window were to follow the picture's size a
        // little later.
        Pump.For(100);
        Expect.Equal(new Size(640, 360), first.RemoteSize, "a picture the host scaled down stands for the whole monitor");
        Expect.Contains(first.Text, "640x360", "the title names the monitor");

        // RemoteSize and the client are both 640 by 360, so 100,50 maps one to one and goes out on
        // monitor 0 as 100,50.
        first.View.HandleMouseMove(new Point(100, 50));
        Expect.Same(new[] { "abs 0 100 50" }, session.Events, "the pointer is counted in the pixels of the monitor");

        session.Clear();
        // The same small picture with zeros after its number: now the monitor itself is 320 by
        // 180, and RemoteSize follows.
        mailbox.Publish(TestPatterns.Quadrants(320, 180, 320 * 4), 320, 180, 320 * 4, 3, 0, 0, true, 0);
        Pump.Until(() => first.RemoteSize == new Size(320, 180), "the window to follow the resolution of the monitor");
        // The client is still 640 by 360 over a 320 by 180 remote, so two client pixels make one
        // remote pixel: 100,50 becomes 50,25.
        first.View.HandleMouseMove(new Point(100, 50));
        Expect.Same(new[] { "abs 0 50 25" }, session.Events, "and the pointer with it");
    }

    /// <summary>
    /// Full screen: one borderless window on each local monitor, at its bounds, showing the
    /// same monitors as two windows would.
    /// </summary>
    public static void FullScreenOnTheMatchingMonitors()
    {
        // Local screens whose sizes equal the remote monitors, side by side; the second begins at
        // x 800.
        LocalScreen[] local =
        [
            new LocalScreen("DISPLAY1", new Rectangle(0, 0, 800, 600), 75, true, 100, null),
            new LocalScreen("DISPLAY2", new Rectangle(800, 0, 640, 480), 60, false, 100, null),
        ];
        StartedMonitor[] monitors =
        [
            new StartedMonitor(Id: 0, Width: 800, Height: 600),
            new StartedMonitor(Id: 1, Width: 640, Height: 480),
        ];
        // Passing the screens lets the planner lay one borderless window over each of them.
        using var harness = Harness.Start(TwoFullScreen, monitors, local);
        var windows = harness.Controller.Windows;
        Expect.Equal(2, windows.Count, "two windows for two monitors");
        for (var i = 0; i < 2; i++)
        {
            Expect.True(windows[i].IsFullScreen, $"window {i} is full screen");
            Expect.Equal(FormBorderStyle.None, windows[i].FormBorderStyle, $"window {i} has no border");
            // Window i must cover local screen i exactly, so monitor 0 lands on DISPLAY1 and
            // monitor 1 on DISPLAY2.
            Expect.Equal(local[i].Bounds, windows[i].Bounds, $"window {i} covers its local monitor");
            Expect.True(windows[i].View.HasRenderer, $"window {i} draws");
        }
    }

    /// <summary>
    /// The pointer and the buttons go to the host numbered by it. Pointer positions are scaled
    /// by the drawn rectangle into the remote monitor of their own window. Ctrl+Alt+Shift+Q
    /// lets the held keys go and ends the session.
    /// </summary>
    public static void InputReachesTheHost()
    {
        using var harness = Harness.Start(TwoWindowed, TwoMonitors);
        var remote = harness.Session;
        var first = harness.Window(0);
        var second = harness.Window(1);
        // The first client equals its monitor, one to one. The second is 160 by 120 over a 320 by
        // 240 monitor, at half scale.
        first.ClientSize = new Size(640, 360);
        second.ClientSize = new Size(160, 120);

        // 100,50 stays 100,50 on monitor 0, and 0,0 stays 0,0 on monitor 1. The far corner 159,119
        // is sent as 319,239, the last remote pixel, not 318,238 as plain doubling would give.
        first.View.HandleMouseMove(new Point(100, 50));
        second.View.HandleMouseMove(new Point(0, 0));
        second.View.HandleMouseMove(new Point(159, 119));
        Expect.Same(new[] { "abs 0 100 50", "abs 1 0 0", "abs 1 319 239" }, remote.Events,
            "pointer positions are remote pixels");

        remote.Clear();
        // Every press is at 100,50 on the first window, and the last position sent was 319,239 on
        // monitor 1. Only the first press brings an "abs 0 100 50" line; later presses at the same
        // point bring none.
        first.View.HandleMouseButton(MouseButtons.Left, true, new Point(100, 50));
        first.View.HandleMouseButton(MouseButtons.Left, false, new Point(100, 50));
        first.View.HandleMouseButton(MouseButtons.Right, true, new Point(100, 50));
        first.View.HandleMouseButton(MouseButtons.Right, false, new Point(100, 50));
        // Middle, X1 and X2 go down and are never released here, so ReleaseAll below has exactly
        // these three to let go.
        first.View.HandleMouseButton(MouseButtons.Middle, true, new Point(100, 50));
        first.View.HandleMouseButton(MouseButtons.XButton1, true, new Point(100, 50));
        first.View.HandleMouseButton(MouseButtons.XButton2, true, new Point(100, 50));
        // Wheel deltas go out as given; a horizontal one is marked with h.
        first.View.HandleWheel(120, horizontal: false);
        first.View.HandleWheel(-240, horizontal: true);
        Expect.Same(new[]
        {
            "abs 0 100 50", "button Left down", "button Left up", "button Right down", "button Right up",
            "button Middle down", "button X1 down", "button X2 down", "wheel 120", "wheel -240 h",
        }, remote.Events, "buttons and wheel");

        remote.Clear();
        harness.Controller.Input.ReleaseAll();
        // Both lists are sorted before they are compared, so this checks which buttons are
        // released and not their order.
        Expect.Same(new[] { "button X2 up", "button X1 up", "button Middle up" }.OrderBy(x => x),
            remote.Events.OrderBy(x => x), "buttons still held are released");

        remote.Clear();
        // WM_KEYDOWN with lParam 0x1E0001: bits 16 to 23 hold the scan code 0x1E, which is 30, and
        // the low word is a repeat count of 1. The remote gets scan code 30, not the virtual key
        // 65.
        Expect.True(first.View.HandleKeyMessage(0x0100, 0x1E0001, 65), "a key message is taken");
        // WM_KEYUP with bits 30 and 31 of lParam set, as in a real release. unchecked is needed
        // because 0xC01E0001 does not fit a positive int.
        Expect.True(first.View.HandleKeyMessage(0x0101, unchecked((int)0xC01E0001), 65), "and its release");
        // Bit 24 of 0x014D0001 is the extended-key flag, so scan code 0x4D, which is 77, goes out
        // as "77e".
        Expect.True(second.View.HandleKeyMessage(0x0100, 0x014D0001, 0x27), "an extended key");
        // WM_SYSKEYDOWN, the message Windows sends while Alt is down. Bit 29, the context flag, is
        // set, and scan code 0x38, which is 56, is sent as a plain key down.
        Expect.True(second.View.HandleKeyMessage(0x0104, 0x20380001, 18), "Alt arrives as a system key");
        // 0x020E is a mouse message, not a key message. HandleKeyMessage answers false, and
        // nothing reaches the session.
        Expect.True(!first.View.HandleKeyMessage(0x020E, NoFlags, 0), "anything else is not a key message");
        Expect.Same(new[] { "key 30 down", "key 30 up", "key 77e down", "key 56 down" }, remote.Events,
            "keys are sent as scan codes, extended ones with their flag");

        // A key posted to the view's message queue.
        remote.Clear();
        // Posted rather than called, so the key has to pass through the view's own message
        // handling. lParam 0x300001 carries scan code 0x30, which is 48.
        PostMessage(first.View.Handle, 0x0100, 0x42, 0x300001);
        PostMessage(first.View.Handle, 0x0101, 0x42, unchecked((int)0xC0300001));
        // Waits up to 2000 for both lines, because posted messages are handled only as the loop
        // runs.
        Pump.Until(() => remote.Events.Count >= 2, "a press and its release from the message queue to reach the remote PC", 2000);
        Expect.Same(new[] { "key 48 down", "key 48 up" }, remote.Events,
            "a key from the message queue is sent with its release");

        remote.Clear();
        // The bar button named "sas" sends only the "sas" line, which the expectation calls
        // Ctrl+Alt+Del.
        first.Bar.PerformClick("sas");
        Expect.Same(new[] { "sas" }, remote.Events, "Ctrl+Alt+Del from the bar");

        remote.Clear();
        // Lets go of anything earlier steps left held; the second Clear drops those releases. The
        // hotkey check then starts with no key down and an empty record.
        harness.Controller.Input.ReleaseAll();
        remote.Clear();
        // Ctrl (scan 0x1D, 29), Alt as a system key (0x38, 56) and Shift (0x2A, 42) go down and
        // are sent. Q (scan 0x10) then completes Ctrl+Alt+Shift+Q.
        first.View.HandleKeyMessage(0x0100, 0x1D0001, 17);
        first.View.HandleKeyMessage(0x0104, 0x20380001, 18);
        first.View.HandleKeyMessage(0x0100, 0x2A0001, 16);
        first.View.HandleKeyMessage(0x0100, 0x100001, 81);
        Pump.Until(() => harness.Controller.IsFinished, "the session to end after the hotkey");
        // The releases come in reverse order of the presses, 42, 56, 29, followed by "disconnect".
        // The Q itself never appears.
        Expect.Same(new[] { "key 29 down", "key 56 down", "key 42 down", "key 42 up", "key 56 up", "key 29 up", "disconnect" },
            remote.Events, "the hotkey releases the held keys, then disconnects, and sends no Q");
        // Outcomes collects every Finished outcome, so a count of 1 shows the end was reported
        // once.
        Expect.Equal(1, harness.Outcomes.Count, "the end is reported once");
        var outcome = harness.Outcomes[0];
        Expect.True(outcome is { ByUser: true, Reason: EndReason.ClientRequested }, "the user ended it");
        // An end the user chose carries an empty message.
        Expect.True(harness.Outcomes[0].Message.Length == 0, "nothing to tell the user who ended it themselves");
        Expect.Equal(0, harness.Controller.Windows.Count, "the windows are gone");
        // Disposal of the session is waited for separately and not assumed at IsFinished.
        Pump.Until(() => harness.Session.Disposed, "the session to be disposed");
    }

    /// <summary>
    /// A drag that leaves one full screen window goes on in the next one and ends there;
    /// between the windows the nearest picture gets the pointer.
    /// </summary>
    public static void ADragGoesOnInTheNextWindow()
    {
        // DISPLAY1 spans x 0 to 799. DISPLAY2 begins at x 800 and is only 480 high, shorter than
        // the first.
        LocalScreen[] local =
        [
            new LocalScreen("DISPLAY1", new Rectangle(0, 0, 800, 600), 75, true, 100, null),
            new LocalScreen("DISPLAY2", new Rectangle(800, 0, 640, 480), 60, false, 100, null),
        ];
        StartedMonitor[] monitors =
        [
            new StartedMonitor(Id: 0, Width: 800, Height: 600),
            new StartedMonitor(Id: 1, Width: 640, Height: 480),
        ];
        using var harness = Harness.Start(TwoFullScreen, monitors, local);
        var remote = harness.Session;
        var first = harness.Window(0);
        var second = harness.Window(1);
        // In full screen each view fills its window, so client pixels equal remote pixels on both
        // monitors.
        Expect.Equal(new Size(800, 600), first.View.ClientSize, "the first picture fills its window");
        Expect.Equal(new Size(640, 480), second.View.ClientSize, "the second picture fills its window");

        // The first window sits at 0,0, so its view coordinates here are screen coordinates. 799
        // is its last column. 800,300 is the second picture's first column, sent as monitor 1 at
        // 0,300. 1000,200 becomes 200,200, and the release at 1100,100 ends on monitor 1 at
        // 300,100.
        first.View.HandleMouseButton(MouseButtons.Left, true, new Point(700, 300));
        first.View.HandleMouseMove(new Point(799, 300));
        first.View.HandleMouseMove(new Point(800, 300));
        first.View.HandleMouseMove(new Point(1000, 200));
        first.View.HandleMouseButton(MouseButtons.Left, false, new Point(1100, 100));
        Expect.Same(new[] { "abs 0 700 300", "button Left down", "abs 0 799 300", "abs 1 0 300", "abs 1 200 200", "abs 1 300 100", "button Left up" },
            remote.Events, "a drag out of the first window goes on in the second and ends there");

        remote.Clear();
        // The same kind of drag from the message queue, started in the second view at 5,400 with
        // the left button flag in wParam.
        PostMessage(second.View.Handle, WM_LBUTTONDOWN, LeftButtonHeld, PointerAt(5, 400));
        // One pixel left of the second view is screen x 799, the last column of the first picture,
        // so it goes out as monitor 0 at 799,400.
        PostMessage(second.View.Handle, WM_MOUSEMOVE, LeftButtonHeld, PointerAt(-1, 400));
        // x -300 in the second view is screen x 500, inside the first picture, so the release goes
        // to monitor 0 at 500,550.
        PostMessage(second.View.Handle, WM_LBUTTONUP, 0, PointerAt(-300, 550));
        Pump.Until(() => remote.Events.Count >= 5, "a drag from the message queue to reach the remote PC", 2000);
        Expect.Same(new[] { "abs 1 5 400", "button Left down", "abs 0 799 400", "abs 0 500 550", "button Left up" },
            remote.Events, "a drag out of the second window goes on in the first");

        remote.Clear();
        // 900,550 lies below the 480-high second screen; the nearest picture is monitor 1 with y
        // held at its last row, giving 100,479. 805,590 is 6 pixels right of the first picture and
        // 111 below the second, so it goes to monitor 0 at 799,590. -50,300 is held to x 0 on
        // monitor 0.
        first.View.HandleMouseMove(new Point(900, 550));
        first.View.HandleMouseMove(new Point(805, 590));
        first.View.HandleMouseMove(new Point(-50, 300));
        Expect.Same(new[] { "abs 1 100 479", "abs 0 799 590", "abs 0 0 300" }, remote.Events,
            "between the windows the nearest picture gets the pointer");

        // Screen 900,0 is the top row of the second window, so only that window's bar comes up,
        // even though the move came through the first view.
        first.View.HandleMouseMove(new Point(900, 0));
        Expect.True(second.Bar.IsRaised && !first.Bar.IsRaised, "the top edge of the second window raises the bar of the second window");

        // Halves the second window, so its view is 320 by 240 over a 640 by 480 monitor.
        second.Bounds = new Rectangle(800, 0, 320, 240);
        Expect.Equal(new Size(320, 240), second.View.ClientSize, "the second window at half its size");
        remote.Clear();
        // 810,100 lies at 10,100 inside the shrunken second view; at half scale that is 20,200 on
        // monitor 1.
        first.View.HandleMouseMove(new Point(810, 100));
        Expect.Same(new[] { "abs 1 20 200" }, remote.Events, "a picture at half its size counts two remote pixels for one");
    }

    /// <summary>
    /// A pause raises a banner and lets the keys go; the end raises a banner with its reason,
    /// closes the windows a moment later and is reported once.
    /// </summary>
    public static void BannersAndEnd()
    {
        // A plain windowed layout with one monitor, so there is exactly one window, window 0.
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var session = harness.Session;
        var window = harness.Window(0);
        window.ClientSize = new Size(640, 360);
        Expect.True(!window.Banner.IsActive, "no banner while the session runs");

        // Shift (scan 0x2A) is held so that the pause has a key to let go.
        window.View.HandleKeyMessage(0x0100, 0x2A0001, 16);
        Expect.Equal(1, harness.Controller.Input.PressedKeyCount, "a key is held");
        // The count before the pause, so the one picture the pause adds can be counted.
        var published = harness.Frames.MailboxOf(0).Published;

        // A pause with the UserConsent reason; its banner text is expected to be the fixed paused
        // sentence.
        session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => window.Banner.IsActive, "the paused banner");
        Expect.Equal("paused: someone is at the remote PC", window.Banner.Text, "the paused banner says what the task asks");
        Expect.Equal(BannerKind.Paused, window.Banner.Kind, "paused style");
        Expect.Equal(0, harness.Controller.Input.PressedKeyCount, "the held key is let go when the session pauses");
        // Pausing adds exactly one published picture to monitor 0's mailbox.
        Expect.Equal(published + 1, harness.Frames.MailboxOf(0).Published, "a paused session shows black over the last picture");

        session.Raise(RemoteSessionState.Active, EndReason.None, "");
        Pump.Until(() => !window.Banner.IsActive, "the banner to go when the session resumes");
        session.Clear();
        window.View.HandleMouseMove(new Point(10, 10));
        // After resuming, one mouse move yields exactly one event.
        Expect.Equal(1, session.Events.Count, "input flows again after the session resumed");

        // The host ends the session with SignedInLocally. The banner must give that reason, and
        // input is switched off at once, while the windows are still up.
        session.Raise(RemoteSessionState.Ended, EndReason.LocalSignIn, "someone signed in");
        Pump.Until(() => window.Banner.IsActive, "the ended banner");
        Expect.Equal(BannerKind.Ended, window.Banner.Kind, "ended style");
        Expect.Contains(window.Banner.Text, "Session ended", "the banner says the session ended");
        Expect.Contains(window.Banner.Text, "signed in at the PC", "the banner gives the reason");
        Expect.True(!harness.Controller.Input.Enabled, "nothing is sent to a session that ended");
        // EndedBannerTime, 150 ms by default in the harness, keeps the windows open, so no outcome
        // exists yet.
        Expect.Equal(0, harness.Outcomes.Count, "the windows stay for a moment so that the reason can be read");

        Pump.Until(() => harness.Controller.IsFinished, "the windows to close and the device list to come back");
        Expect.Equal(1, harness.Outcomes.Count, "the end is reported once");
        var outcome = harness.Outcomes[0];
        // The host ended it: ByUser is false, and the reason carries over into the outcome.
        Expect.True(outcome is { ByUser: false, Reason: EndReason.LocalSignIn }, "the host ended it, with the reason");
        Expect.Contains(outcome.Message, "signed in at the PC itself", "the message for the device list");
        Expect.Equal(0, harness.Controller.Windows.Count, "the windows are gone");
        Pump.Until(() => session.Disposed, "the session to be disposed");
    }

    /// <summary>
    /// The bar comes up at the top edge, shows the statistics with hints, switches to full
    /// screen and back, and disconnects.
    /// </summary>
    public static void BarAndWindowButtons()
    {
        // The bar starts lowered and comes up only when the pointer reaches the top row, y 0; y
        // 100 leaves it down.
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var window = harness.Window(0);
        window.ClientSize = new Size(640, 360);
        Expect.True(!window.Bar.IsRaised, "the bar is hidden at first");
        window.View.HandleMouseMove(new Point(300, 100));
        Expect.True(!window.Bar.IsRaised, "and stays hidden while the pointer is elsewhere");
        window.View.HandleMouseMove(new Point(300, 0));
        Expect.True(window.Bar.IsRaised, "the pointer at the top edge raises the bar");

        // Statistics for one stream over a relay, with the frame, target and asked rates all at
        // 144. The bar should show them as "relay, 144 FPS, 20.0 Mbit/s, latency 33 ms".
        var statistics = TestStatistics.Create(ConnectionPath.Relay, 20, new[]
        {
            new RemoteStreamStatistics(0, 640, 360, 10, 10, 0, 0, 144, 20000, 1, 33)
            {
                FrameRate = 144,
                TargetRate = 144,
                AskedRate = 144,
            },
        });
        harness.Session.RaiseStatistics(statistics);
        // The text starting with "relay" shows that these statistics, and not an earlier text, are
        // on the bar.
        Pump.Until(() => window.Bar.StatisticsText.StartsWith("relay", StringComparison.Ordinal), "statistics on the bar");
        Expect.Equal("relay, 144 FPS, 20.0 Mbit/s, latency 33 ms", window.Bar.StatisticsText, "path, frame rate and latency");

        // The bar is drawn into a bitmap of its own size before FpsBounds is read; the bitmap is
        // disposed at the end of the block.
        using (var bitmap = new Bitmap(window.Bar.Width, window.Bar.Height))
        {
            window.Bar.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            var fps = window.Bar.FpsBounds;
            // The width "144 FPS" needs in the bar's 9-point regular font, with no padding or
            // prefix handling, on one line. The FPS hit rectangle must be at least that wide.
            var needed = TextRenderer.MeasureText("144 FPS", Theme.Font(window.Bar, 9f, FontStyle.Regular),
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width;
            Expect.True(fps.Width >= needed, "the FPS part has a hit rectangle wide enough for the entire value");

            // OnMouseMove and OnMouseLeave are non-public handlers of the bar. They are reached
            // through reflection, so pointer positions can be fed in without a real mouse.
            var mouseMove = typeof(TopBar).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic);
            var mouseLeave = typeof(TopBar).GetMethod("OnMouseLeave", BindingFlags.Instance | BindingFlags.NonPublic);
            // One pixel inside the FPS rectangle, then 0,0 where the dot is, then just inside the
            // target name. Only the first two open the statistics hint.
            mouseMove.Invoke(window.Bar, new object[] { new MouseEventArgs(MouseButtons.None, 0, fps.Left + 1, fps.Top + 1, 0) });
            Expect.True(window.Bar.StatisticsTipOpen, "pointing at FPS opens the hint");
            mouseMove.Invoke(window.Bar, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0) });
            Expect.True(window.Bar.StatisticsTipOpen, "pointing at the dot opens the hint of the connection");
            mouseMove.Invoke(window.Bar, new object[] { new MouseEventArgs(MouseButtons.None, 0, window.Bar.TargetBounds.Left + 1, 1, 0) });
            Expect.True(!window.Bar.StatisticsTipOpen, "pointing at the name, outside FPS and the dot, closes the hint");
            mouseMove.Invoke(window.Bar, new object[] { new MouseEventArgs(MouseButtons.None, 0, fps.Left + 1, fps.Top + 1, 0) });
            // The hint is open over FPS when the leave arrives, so closing it comes from leaving
            // alone.
            mouseLeave.Invoke(window.Bar, new object[] { EventArgs.Empty });
            Expect.True(!window.Bar.StatisticsTipOpen, "leaving the bar closes the hint");
        }

        Expect.True(!window.IsFullScreen, "a window at first");
        // The "fullscreen" button toggles: once to a borderless full screen, once back to a
        // sizable window.
        window.Bar.PerformClick("fullscreen");
        Expect.True(window.IsFullScreen, "the bar switches to full screen");
        Expect.Equal(FormBorderStyle.None, window.FormBorderStyle, "borderless");
        window.Bar.PerformClick("fullscreen");
        Expect.True(!window.IsFullScreen, "and back");
        Expect.Equal(FormBorderStyle.Sizable, window.FormBorderStyle, "with a border again");

        harness.Session.Clear();
        // The bar's Disconnect ends the session as the user's choice and tells the host with
        // "disconnect".
        window.Bar.PerformClick("disconnect");
        Pump.Until(() => harness.Controller.IsFinished, "the session to end after Disconnect on the bar");
        Expect.True(harness.Session.Events.Contains("disconnect"), "the host is told");
        Expect.True(harness.Outcomes[0].ByUser, "the user ended it");
    }

    /// <summary>Shutdown lets the held keys go, tells the host and closes everything before it returns.</summary>
    public static void ShutdownEndsTheSession()
    {
        using var harness = Harness.Start(TwoWindowed, TwoMonitors);
        // Shift goes down on the first window, so Shutdown has a key to let go.
        harness.Window(0).View.HandleKeyMessage(0x0100, 0x2A0001, 16);
        harness.Session.Clear();
        // Shutdown waits up to two seconds and must have finished everything when it returns, so
        // IsFinished is read with no wait.
        harness.Controller.Shutdown(TimeSpan.FromSeconds(2));
        Expect.True(harness.Controller.IsFinished, "everything is closed when Shutdown returns");
        // The order is fixed: the release of Shift, scan 42, then the disconnect.
        Expect.Same(new[] { "key 42 up", "disconnect" }, harness.Session.Events, "held keys are let go, then the host is told");
        Expect.Equal(0, harness.Controller.Windows.Count, "no windows left");
        // Only the disposal of the session is waited for afterwards.
        Pump.Until(() => harness.Session.Disposed, "the session to be disposed");
        Expect.True(harness.Outcomes.Count == 1 && harness.Outcomes[0].ByUser, "reported once, as the user's end");
    }

    /// <summary>A renderer that gives up is said on a banner, and the session goes on.</summary>
    public static void ARendererThatGivesUpIsReported()
    {
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var window = harness.Window(0);
        window.ClientSize = new Size(640, 360);
        // Reports a renderer failure with the given reason. The banner must quote the reason and
        // say that the session is still running.
        window.View.RaiseRenderFailed("the graphics device is gone");
        Expect.True(window.Banner.IsActive, "the window says that it cannot draw");
        Expect.Contains(window.Banner.Text, "the graphics device is gone", "and why");
        Expect.Contains(window.Banner.Text, "still running", "and that the session goes on");
        harness.Session.Clear();
        // Input still goes out under the banner: one move gives one event.
        window.View.HandleMouseMove(new Point(5, 5));
        Expect.Equal(1, harness.Session.Events.Count, "input still reaches the host");
    }

    /// <summary>Closing any window disconnects the whole session.</summary>
    public static void ClosingAWindowDisconnects()
    {
        using var harness = Harness.Start(TwoWindowed, TwoMonitors);
        // Closes the second window, not the first, to show that any window ends the whole session.
        harness.Window(1).Close();
        Pump.Until(() => harness.Controller.IsFinished, "the session to end when a window is closed");
        Expect.True(harness.Session.Events.Contains("disconnect"), "closing a window disconnects the whole session");
        Expect.True(harness.Outcomes[0].ByUser, "by the user");
        Expect.Equal(0, harness.Controller.Windows.Count, "all windows are gone");
    }

    /// <summary>
    /// The lock keys of this PC go to the remote PC at start, with the focus, and after a lock
    /// key when they changed.
    /// </summary>
    public static void KeyboardIndicatorsFollowFocusAndLockKeyReleases()
    {
        // The readLockKeys delegate captures the local variable on. Changing on later changes what
        // the controller reads as this PC's lock keys; it starts with NumLock only.
        var on = LockKeys.NumLock;
        // The mask of the three lock keys, sent with every update together with the keys that are
        // on.
        var all = LockKeys.NumLock | LockKeys.CapsLock | LockKeys.ScrollLock;
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor,
            readLockKeys: () => on);
        var window = harness.Window(0);
        var indicators = harness.Session.Indicators;
        Expect.Equal(1, indicators.Count, "one update at start");
        // The one update at start has the full mask and NumLock on.
        Expect.Equal(new KeyboardIndicatorsMessage(all, on), indicators[0], "all lock keys are sent at start");

        // Gaining the focus sends the lock keys again, even though they did not change.
        window.RaiseFocusEntered();
        Expect.Equal(2, indicators.Count, "focus sends the lock keys again");

        // Caps Lock (scan 0x3A) goes down and up. The count is still 2 right after, so the lock
        // keys are read later and not inside HandleKeyMessage.
        window.View.HandleKeyMessage(0x0100, 0x3A0001, 20);
        window.View.HandleKeyMessage(0x0101, unchecked((int)0xC03A0001), 20);
        Expect.Equal(2, indicators.Count, "lock keys are read after the key message");
        // Caps Lock now reads as on. DoEvents lets the deferred read run, which sees the change
        // and sends a third update.
        on |= LockKeys.CapsLock;
        Application.DoEvents();
        Expect.Equal(new KeyboardIndicatorsMessage(all, on), indicators[indicators.Count - 1], "changed lock keys go to the PC");
        Expect.Equal(3, indicators.Count, "one update after a lock key");

        // The A key (scan 0x1E) pressed and released sends no indicator update.
        window.View.HandleKeyMessage(0x0100, 0x1E0001, 65);
        window.View.HandleKeyMessage(0x0101, unchecked((int)0xC01E0001), 65);
        Application.DoEvents();
        Expect.Equal(3, indicators.Count, "an ordinary key sends no indicators");

        // Caps Lock again without changing on: the read finds the same state and sends nothing.
        window.View.HandleKeyMessage(0x0100, 0x3A0001, 20);
        window.View.HandleKeyMessage(0x0101, unchecked((int)0xC03A0001), 20);
        Application.DoEvents();
        Expect.Equal(3, indicators.Count, "unchanged indicators are not sent again after a lock key");
    }

    /// <summary>Losing the focus lets the buttons go first, then the keys, the most recent first.</summary>
    public static void FocusLossReleasesKeys()
    {
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var window = harness.Window(0);
        // Shift, then A, then the left button. On focus loss they are let go as the button first,
        // then A (30), then Shift (42), the reverse of the key order.
        window.View.HandleKeyMessage(0x0100, 0x2A0001, 16);
        window.View.HandleKeyMessage(0x0100, 0x1E0001, 65);
        window.View.HandleMouseButton(MouseButtons.Left, true, new Point(5, 5));
        harness.Session.Clear();
        window.RaiseFocusLeft();
        Pump.Until(() => harness.Controller.Input.PressedKeyCount == 0, "the keys to be released when the window loses the focus");
        Expect.Same(new[] { "button Left up", "key 30 up", "key 42 up" }, harness.Session.Events,
            "buttons first, then keys, most recent first");
    }

    /// <summary>The window switches the keyboard layout of this PC to the next one and back.</summary>
    public static void TheWindowSwitchesTheLayoutOfThisPc()
    {
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var window = harness.Window(0);
        Exception thrown = null;
        // Keeps the first exception that Windows Forms reports from the message loop while the
        // layout requests are handled; ??= ignores any later one.
        ThreadExceptionEventHandler handler = (_, e) => thrown ??= e.Exception;
        Application.ThreadException += handler;
        try
        {
            // Counts the distinct loaded layouts. With only one, there is nothing to switch to,
            // and only the round trip is checked.
            var loaded = WindowsLayoutReader.GetLoadedLayouts().Distinct().Count();
            var before = WindowsLayoutReader.GetActiveLayout();
            // false asks for the next layout and true returns to the previous one. Each request is
            // followed by DoEvents, so the posted request is handled before the layout is read.
            SessionWindow.PostLayoutSwitch(window.Handle, false);
            Application.DoEvents();
            var switched = WindowsLayoutReader.GetActiveLayout();
            SessionWindow.PostLayoutSwitch(window.Handle, true);
            Application.DoEvents();
            Expect.True(thrown == null, "the request for another layout is served without an error: " + thrown?.Message);
            if (loaded > 1)
            {
                Expect.True(switched != before, "the next layout is the active one after the request");
            }
            else
            {
                Notes.Add("this PC has one keyboard layout; the change itself was not tried");
            }
            // Whether or not a switch happened, the active layout must end up as the one at the
            // start.
            Expect.Equal(before, WindowsLayoutReader.GetActiveLayout(), "the previous layout is the first one again");
        }
        finally
        {
            // Removed in finally, so a failed expectation does not leave the handler attached for
            // later checks.
            Application.ThreadException -= handler;
        }
    }

    /// <summary>
    /// Another owner asking for the PC brings up a question; its answers reach the session,
    /// and the end of the session takes an open question away without an answer.
    /// </summary>
    public static void AnotherOwnerWantsThePc()
    {
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var session = harness.Session;
        // The simulated session asks for the PC on behalf of another owner, with a 10 second
        // limit, and the controller shows a question for it.
        session.RaiseYieldAsked(TimeSpan.FromSeconds(10));
        Pump.Until(() => harness.Controller.YieldQuestion != null, "the question to come up");
        var question = harness.Controller.YieldQuestion;
        // Each question is armed before its button is pressed. Keep then sends false and Give it
        // up sends true, which gives the "False,True" expected below.
        question.Arm();
        question.KeepButton.Press();
        Pump.Until(() => harness.Controller.YieldQuestion == null, "the question to go after the answer");

        session.RaiseYieldAsked(TimeSpan.FromSeconds(10));
        Pump.Until(() => harness.Controller.YieldQuestion != null, "the question to come up again");
        harness.Controller.YieldQuestion.Arm();
        harness.Controller.YieldQuestion.GiveUpButton.Press();
        // Read under a lock on the list itself, so an answer added at the same time cannot change
        // the list during the read.
        lock (session.YieldAnswers)
        {
            Expect.Equal("False,True", string.Join(",", session.YieldAnswers), "Keep it, then Give it up, reach the session");
        }

        session.RaiseYieldAsked(TimeSpan.FromSeconds(10));
        Pump.Until(() => harness.Controller.YieldQuestion != null, "a third question");
        var third = harness.Controller.YieldQuestion;
        // Ending the session while the third question is open must dispose that question and add
        // no answer, so two answers stay.
        session.Raise(RemoteSessionState.Ended, EndReason.Superseded, "superseded by another client");
        Pump.Until(() => harness.Controller.YieldQuestion == null && third.IsDisposed, "the question to go with the session");
        lock (session.YieldAnswers)
        {
            Expect.Equal(2, session.YieldAnswers.Count, "and to say nothing on its way");
        }
    }

    /// <summary>A session that ended before its windows came up is closed again with its reason.</summary>
    public static void EndedBeforeTheWindowsAppear()
    {
        // Planned against FormChecks' two screens as the harness would, but built by hand so the
        // session can end before any controller exists.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Single1080p }, FormChecks.TwoScreens,
            out var plan, out _, null), "plan");
        var session = new FakeClientSession(OneMonitor);
        // The session is already Ended, with HostShutdown, before the controller is made and
        // started.
        session.Raise(RemoteSessionState.Ended, EndReason.HostShuttingDown, "restarting");
        var outcomes = new List<SessionOutcome>();
        // The same options as the harness, with an ended banner time of 100 ms.
        using var controller = new SessionController(session, new FrameRouter(), plan, "Office PC", new SessionControllerOptions
        {
            InstallKeyboardHook = false,
            ShowWindows = false,
            EndedBannerTime = TimeSpan.FromMilliseconds(100),
            PointerCadence = TimeSpan.Zero,
        });
        // Subscribed before Start, so an outcome reported during Start is recorded too.
        controller.Finished += outcomes.Add;
        controller.Start();
        Pump.Until(() => controller.IsFinished, "a session that ended before it began to be closed again");
        Expect.True(outcomes.Count == 1 && outcomes[0].Reason == EndReason.HostShuttingDown, "the reason survives");
        Expect.Contains(outcomes[0].Message, "shutting down", "and is explained");
    }

    /// <summary>
    /// A session that moved before its windows started is made again with the host's word,
    /// and the first window takes the session that came back.
    /// </summary>
    public static void ASessionMovedDuringInitialSignInIsMadeAgainWhenItsWindowsStart()
    {
        // The session handed back after the move; the later input must appear in its events.
        var next = new FakeClientSession(OneMonitor);
        // RunContinuationsAsynchronously keeps continuations of made.Task off the thread that
        // calls SetResult, so SetResult below does not run the controller's follow-up inline.
        var made = new TaskCompletionSource<SessionReturned>(TaskCreationOptions.RunContinuationsAsynchronously);
        var asked = 0;
        // A move with an empty payload and a 20 second limit; only its identity matters here.
        var move = new SessionMove(ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(20));
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor,
            comeBack: (word, _) =>
            {
                // ReferenceEquals shows that the controller passes on the very SessionMove it got.
                Expect.True(ReferenceEquals(move, word), "the original authenticated handoff is retained");
                // Interlocked here and Volatile.Read below keep the count correct whichever thread
                // runs comeBack.
                Interlocked.Increment(ref asked);
                return made.Task;
            },
            before: session => session.Raise(RemoteSessionState.Ended, EndReason.LocalSignIn, "connection lost: RemoteClosed", move));

        // comeBack is asked once, while the only window stays open and the controller is not
        // finished.
        Pump.Until(() => Volatile.Read(ref asked) == 1, "the already-ended initial connection to be made again");
        Expect.True(!harness.Controller.IsFinished && harness.Controller.Windows.Count == 1,
            "the session window remains during the initial handoff");
        made.SetResult(new SessionReturned(next, null));
        Pump.Until(() => !harness.Window(0).Banner.IsActive, "the returned connection to take the initial window");
        // After the handover, input from the first window goes only to the returned session.
        harness.Window(0).View.HandleMouseMove(new Point(20, 30));
        Expect.Same(new[] { "abs 0 20 30" }, next.Events, "the initial window sends input to the returned connection");
    }

    /// <summary>
    /// A session the host moved to another Windows session is made again in the same windows:
    /// a banner says so meanwhile, nothing is sent, and the session that comes back takes the
    /// input and ends the windows when it ends.
    /// </summary>
    public static void AMovedSessionIsMadeAgainInItsWindows()
    {
        var next = new FakeClientSession(OneMonitor);
        // Guarded by locks, because comeBack may be called on another thread.
        var asked = new List<SessionMove>();
        var made = new TaskCompletionSource<SessionReturned>(TaskCreationOptions.RunContinuationsAsynchronously);
        var returned = new List<IClientSession>();
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor,
            comeBack: (word, _) =>
            {
                lock (asked)
                {
                    asked.Add(word);
                }
                return made.Task;
            },
            returned: again =>
            {
                returned.Add(again);
                return Task.CompletedTask;
            });
        var first = harness.Session;
        var window = harness.Window(0);
        window.ClientSize = new Size(640, 360);
        // Shift is held, so the move can be seen to let it go.
        window.View.HandleKeyMessage(0x0100, 0x2A0001, 16);
        Expect.Equal(1, harness.Controller.Input.PressedKeyCount, "a key is held");

        // A non-empty payload, bytes 1, 2, 3, whose instance must reach comeBack unchanged.
        var move = new SessionMove(new byte[] { 1, 2, 3 }, TimeSpan.FromSeconds(20));
        // The host ends with SessionMoved and a move. The window must show an Info banner, not an
        // end, and let go of the held key.
        first.Raise(RemoteSessionState.Ended, EndReason.LocalSignIn, "console session changed", move);
        Pump.Until(() => window.Banner.IsActive, "the windows to say that the session is made again");
        Expect.Equal(BannerKind.Info, window.Banner.Kind, "not the style of an end");
        Expect.Contains(window.Banner.Text, "another Windows session", "the banner says what happens");
        Expect.Equal(0, harness.Controller.Input.PressedKeyCount, "the held key is let go");
        // The session that ended is disposed before the new one arrives.
        Pump.Until(() => first.Disposed, "the session that ended to be let go of");
        Pump.Until(() =>
        {
            lock (asked)
            {
                return asked.Count == 1;
            }
        }, "the session to be asked for again");
        lock (asked)
        {
            Expect.True(ReferenceEquals(move, asked[0]), "with the word of the host");
        }

        // 400 ms while the new session is still pending: the window stays, there is no outcome,
        // nothing is sent, and returned is not called.
        Pump.For(400);
        Expect.True(!harness.Controller.IsFinished && harness.Controller.Windows.Count == 1 && harness.Outcomes.Count == 0,
            "the window stays while the session is made again");
        first.Clear();
        // A move with no session behind it is recorded by neither the old session nor the new one.
        window.View.HandleMouseMove(new Point(10, 10));
        Expect.Equal(0, first.Events.Count + next.Events.Count, "nothing is sent while there is no session");
        Expect.Equal(0, returned.Count, "nothing is signed in to before the session is there again");

        // Completing the task hands over next. The banner goes, and returned is called once, with
        // next.
        made.SetResult(new SessionReturned(next, null));
        Pump.Until(() => !window.Banner.IsActive, "the banner to go when the session is there again");
        Expect.True(returned.Count == 1 && ReferenceEquals(next, returned[0]),
            "the shell is told of the session made again, once (it may sign in to Windows there)");
        window.View.HandleMouseMove(new Point(20, 30));
        Expect.Same(new[] { "abs 0 20 30" }, next.Events, "the input goes to the session that was made again");
        Expect.Equal(0, first.Events.Count, "and not to the one that ended");

        // The new session's pause and end now drive the window; its end closes the windows and is
        // the end that is reported.
        next.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => window.Banner.IsActive && window.Banner.Kind == BannerKind.Paused,
            "the pause of the session that was made again");
        next.Raise(RemoteSessionState.Ended, EndReason.LocalSignIn, "someone signed in");
        Pump.Until(() => harness.Controller.IsFinished, "the end of the session that was made again to close the windows");
        Expect.True(harness.Outcomes.Count == 1 && harness.Outcomes[0] is { ByUser: false, Reason: EndReason.LocalSignIn },
            "the end that is reported is the one of the session that was made again");
        Pump.Until(() => next.Disposed, "the session that was made again to be disposed");
    }

    /// <summary>
    /// A stream that stands raises a banner with its cause, gives way to a pause, and goes
    /// when the pictures of its own monitor are back.
    /// </summary>
    public static void TheWindowSaysWhenThePcGivesNoPictures()
    {
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor);
        var window = harness.Window(0);
        // A stall on monitor 0 with cause InputUnanswered; the banner text comes from
        // SessionTexts.Stalled for that cause.
        harness.Session.RaiseStalled(new StreamStalledMessage(0, 3, StreamStallCause.NoAnswer, "the input of the client got no answer"));
        Pump.Until(() => window.Banner.IsActive && window.Banner.Kind == BannerKind.Stalled, "the banner of a stream that stands");
        Expect.Equal(SessionTexts.Stalled(StreamStallCause.NoAnswer), window.Banner.Text, "with the cause");

        // 77 is cast into the cause type as a cause the client does not know. The banner must
        // still be a stall banner, with SessionTexts.Stalled's text for it.
        harness.Session.RaiseStalled(new StreamStalledMessage(0, 13, (StreamStallCause)77, string.Empty));
        Pump.Until(() => window.Banner.Text == SessionTexts.Stalled((StreamStallCause)77),
            "a cause this client does not know is a stop all the same");

        // A pause outranks a stall: while paused, a Resumed and then a new CaptureFailed both
        // leave the Paused banner in place.
        harness.Session.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => window.Banner.Kind == BannerKind.Paused, "the pause over the stop");
        harness.Session.RaiseStalled(new StreamStalledMessage(0, 20, StreamStallCause.Over, string.Empty));
        harness.Session.RaiseStalled(new StreamStalledMessage(0, 3, StreamStallCause.CaptureLost, string.Empty));
        Pump.Until(() => true, "the window to take what was said");
        Expect.Equal(BannerKind.Paused, window.Banner.Kind, "a stop does not take the place of a pause");

        // Back to running, the banner goes. The CaptureFailed raised during the pause does not
        // come back, so a fresh stall is raised to show the banner again.
        harness.Session.Raise(RemoteSessionState.Active, EndReason.None, string.Empty);
        Pump.Until(() => !window.Banner.IsActive, "the banner to go with the pause");
        harness.Session.RaiseStalled(new StreamStalledMessage(0, 3, StreamStallCause.CaptureLost, string.Empty));
        Pump.Until(() => window.Banner.IsActive && window.Banner.Text == SessionTexts.Stalled(StreamStallCause.CaptureLost),
            "the next stop");

        // A Resumed for monitor 1 leaves monitor 0's stall banner up; only monitor 0's own Resumed
        // takes it down.
        harness.Session.RaiseStalled(new StreamStalledMessage(1, 3, StreamStallCause.Over, string.Empty));
        Pump.Until(() => true, "the window to take what was said");
        Expect.True(window.Banner.IsActive, "the end of a stop of another monitor is not the end of this one");
        harness.Session.RaiseStalled(new StreamStalledMessage(0, 9, StreamStallCause.Over, string.Empty));
        Pump.Until(() => !window.Banner.IsActive, "the banner to go when the pictures are back");
    }

    /// <summary>A moved session that cannot be made again ends with the reason, said once.</summary>
    public static void AMovedSessionThatIsNotMadeAgainEnds()
    {
        // comeBack fails with an Unreachable error. Its message must appear on the ended banner
        // and in the outcome.
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor,
            comeBack: (_, _) => Task.FromException<SessionReturned>(new RemoteSessionException(RemoteSessionError.Transport,
                "The remote PC went on in another session of Windows and could not be reached again: The device is offline.", null)));
        var window = harness.Window(0);
        // A move with a one second limit and an empty payload.
        harness.Session.Raise(RemoteSessionState.Ended, EndReason.LocalSignIn, "console session changed",
            new SessionMove(ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(1)));
        Pump.Until(() => window.Banner.IsActive && window.Banner.Kind == BannerKind.Ended, "the windows to say that the session ended");
        Expect.Contains(window.Banner.Text, "could not be reached again", "and why");
        Pump.Until(() => harness.Controller.IsFinished, "the windows to close");
        // One outcome, not by the user, with the SessionMoved reason.
        Expect.True(harness.Outcomes.Count == 1 && harness.Outcomes[0] is { ByUser: false, Reason: EndReason.LocalSignIn },
            "the end is an error, said once");
        Expect.Contains(harness.Outcomes[0].Message, "The device is offline", "the device list is told why");
    }

    /// <summary>
    /// Closing the window while the session is made again ends it by the user, calls the
    /// making off, and disposes a session that comes too late.
    /// </summary>
    public static void ClosingAWindowWhileTheSessionIsMadeAgain()
    {
        var next = new FakeClientSession(OneMonitor);
        var made = new TaskCompletionSource<SessionReturned>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set when the controller cancels the token it gave comeBack.
        using var calledOff = new ManualResetEventSlim();
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor,
            comeBack: (_, token) =>
            {
                // Register runs Set when the token is cancelled, or at once if it already is.
                token.Register(calledOff.Set);
                return made.Task;
            });
        harness.Session.Raise(RemoteSessionState.Ended, EndReason.LocalSignIn, "console session changed",
            new SessionMove(ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(20)));
        Pump.Until(() => harness.Window(0).Banner.IsActive, "the windows to say that the session is made again");
        // Closing during the handover ends it as the user's end with an empty message, and cancels
        // the pending comeBack.
        harness.Window(0).Close();
        Pump.Until(() => harness.Controller.IsFinished, "the session to end when the window is closed");
        Expect.True(harness.Outcomes.Count == 1 && harness.Outcomes[0].ByUser, "by the user, and said once");
        Expect.True(harness.Outcomes[0].Message.Length == 0, "nothing to tell the user who closed the window themselves");
        Pump.Until(() => calledOff.IsSet, "the making of the session to be called off");
        // A session that arrives after the cancellation must be disposed and open no window.
        made.SetResult(new SessionReturned(next, null));
        Pump.Until(() => next.Disposed, "a session that comes too late to be disposed");
        Expect.Equal(0, harness.Controller.Windows.Count, "and no window comes back");
    }

    /// <summary>
    /// The screen point at the centre of the view's client area. A 640 by 360 client at screen
    /// 100,50 gives 420,230; odd sizes round down.
    /// </summary>
    private static Point MiddleOf(SessionView view)
    {
        var area = view.RectangleToScreen(view.ClientRectangle);
        return new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
    }

    /// <summary>
    /// Ctrl, Alt as a system key with the context bit set, and Shift go down. These are the first
    /// three keys of Ctrl+Alt+Shift+M, and each reaches the session as a key down.
    /// </summary>
    private static void HoldTheModifiers(SessionView view)
    {
        view.HandleKeyMessage(0x0100, 0x1D0001, 17);
        view.HandleKeyMessage(0x0104, 0x20380001, 18);
        view.HandleKeyMessage(0x0100, 0x2A0001, 16);
    }

    /// <summary>
    /// M down and up, scan 0x32. With the three modifiers held it is the capture hotkey and is not
    /// sent.
    /// </summary>
    private static void TapM(SessionView view)
    {
        view.HandleKeyMessage(0x0100, 0x320001, 77);
        view.HandleKeyMessage(0x0101, unchecked((int)0xC0320001), 77);
    }

    /// <summary>
    /// A remote PC that hides its pointer captures the mouse in the picture in front; showing
    /// the pointer again gives the mouse back where the remote pointer is.
    /// </summary>
    public static void AHiddenPointerCapturesTheMouse()
    {
        // A clock the check holds: timestamp returns now, so adding to now moves time for the
        // controller.
        long now = 1_000_000;
        // Records what the controller asks of this PC's pointer, as lines such as "hold 240,180",
        // "release", "move 640,120", "again x,y" or "refused".
        var pointer = new RecordingLocalPointer();
        using var harness = Harness.Start(TwoFullScreen, TwoSmallMonitors, TwoSmallScreens,
            localPointer: pointer, timestamp: () => now);
        var capture = harness.Controller.Capture;
        var input = harness.Controller.Input;
        var remote = harness.Session;
        var photo = harness.Window(0);
        var other = harness.Window(1);

        // Focus on the first picture while the remote pointer is still shown: no capture, and no
        // request to this PC's pointer.
        photo.RaiseFocusEntered();
        Expect.True(!capture.IsHeld && !capture.IsWanted, "nothing is captured while the remote PC shows its pointer");
        Expect.Equal(0, pointer.Events.Count, "and the pointer of this PC is left alone");

        // The remote hides its pointer, and this PC's pointer is held at 240,180, the middle of
        // the 480 by 360 first screen.
        remote.RaisePointer(HiddenPointer);
        Pump.Until(() => capture.IsHeld, "the mouse to be captured when the remote PC hides its pointer");
        Expect.Same(new[] { "hold 240,180" }, pointer.Events, "the pointer of this PC is held in the middle of the picture in front");
        Expect.Equal(photo.View.Handle, pointer.Window, "that picture gets the movements of the mouse");
        Expect.True(photo.View.PointerHeld && !other.View.PointerHeld, "and takes its own pointer out of sight");
        Expect.True(input.Relative, "the input sends movement from now on");
        Expect.True(!photo.Notices.IsActive, "nothing is said yet: a pointer hidden for a moment is back at the first movement");

        // The movement of the mouse goes to the holding window only.
        remote.Clear();
        // The last argument marks that more movement follows. 5,-3 goes at once, while 1,1 waits
        // and is added to 2,2, giving 3,3. The other window's 50,50 is dropped because that window
        // does not hold the pointer.
        photo.View.RaiseRawMouse(0, 5, -3, false);
        photo.View.RaiseRawMouse(0, 1, 1, true);
        photo.View.RaiseRawMouse(0, 2, 2, false);
        other.View.RaiseRawMouse(0, 50, 50, false);
        Expect.Same(new[] { "rel 5 -3", "rel 3 3" }, remote.Events, "the movement of the mouse, from the picture that holds the pointer only");

        // After a while the window says once where the pointer went and how to get it back.
        Expect.True(!photo.Notices.IsActive, "not said while the movement is young");
        // Moving the clock on by ExplainAfterTicks makes the next movement late enough for the
        // notice that names Ctrl+Alt+Shift+M.
        now += PointerCapture.ExplainAfterTicks;
        photo.View.RaiseRawMouse(0, 1, 0, false);
        Expect.True(photo.Notices.IsActive, "the window says where the pointer went");
        Expect.Contains(photo.Notices.Lines[0], "Ctrl+Alt+Shift+M", "and how to get it back");

        // The mouse being held, no bar is raised.
        remote.Clear();
        // Moves at the top row of either view raise no bar while the mouse is held.
        photo.View.HandleMouseMove(new Point(300, 0));
        other.View.HandleMouseMove(new Point(10, 0));
        Expect.True(!photo.Bar.IsRaised && !other.Bar.IsRaised, "a held pointer raises no bar");

        // Wheel and buttons of a captured mouse go without a position.
        photo.View.HandleMouseButton(MouseButtons.Right, true, new Point(240, 180));
        // The right press carries 240,180, yet no abs line precedes it: buttons and wheel of a
        // captured mouse go out without a position.
        photo.View.HandleWheel(-120, horizontal: false);
        photo.View.HandleMouseButton(MouseButtons.Right, false, new Point(240, 180));
        Expect.Same(new[] { "button Right down", "wheel -120", "button Right up" }, remote.Events,
            "buttons and wheel of a captured mouse, and no position");

        // The remote pointer comes back on monitor 1: the mouse is given back and put where
        // the remote pointer is, on the second screen that begins at 480.
        pointer.Events.Clear();
        // The remote pointer shows on monitor 1 at 160,120. The capture ends, and this PC's
        // pointer moves to 480 + 160 = 640, y 120, on the second screen.
        remote.RaisePointer(new PointerState(true, 1, 160, 120));
        Pump.Until(() => !capture.IsHeld, "the mouse to be given back when the remote PC shows its pointer");
        Expect.Same(new[] { "release", "move 640,120" }, pointer.Events,
            "let go, and put where the remote pointer is shown");
        Expect.True(!photo.View.PointerHeld && !input.Relative, "positions go again");
        remote.Clear();
        photo.View.HandleMouseMove(new Point(100, 50));
        Expect.Same(new[] { "abs 0 100 50" }, remote.Events, "the pointer over the picture is a position again");

        // A pointer that goes away again: the mouse is captured again, and nothing is said twice.
        remote.RaisePointer(HiddenPointer);
        // Captured again, and the clock moves past ExplainAfterTicks once more. The explanation
        // was given once already, so Lines stays at one.
        Pump.Until(() => capture.IsHeld, "the mouse to be captured again");
        photo.View.RaiseRawMouse(0, 1, 0, false);
        now += PointerCapture.ExplainAfterTicks;
        photo.View.RaiseRawMouse(0, 1, 0, false);
        Expect.Equal(1, photo.Notices.Lines.Count, "what happened is said once in a session");

        // A monitor with no place on this PC has none to offer: nothing is held.
        pointer.Events.Clear();
        // Monitor 9 is not among the started monitors, so there is no local spot for the pointer:
        // a release, and no move.
        remote.RaisePointer(new PointerState(true, 9, 1, 1));
        Pump.Until(() => !capture.IsHeld, "the mouse to be given back");
        Expect.Same(new[] { "release" }, pointer.Events, "no place to put the pointer at");
    }

    /// <summary>
    /// Ctrl+Alt+Shift+M switches the capture of the mouse, and the bar's command captures it
    /// too; the remote PC showing its pointer gives the mouse back.
    /// </summary>
    public static void TheHotkeyAndTheBarCaptureTheMouse()
    {
        var pointer = new RecordingLocalPointer();
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor, localPointer: pointer);
        var capture = harness.Controller.Capture;
        var remote = harness.Session;
        var picture = harness.Window(0);
        picture.ClientSize = new Size(640, 360);
        // The view's centre in screen coordinates, taken after the client size is set.
        var center = MiddleOf(picture.View);

        // Ctrl+Alt+Shift+M captures the mouse, and carries nothing to the remote PC.
        picture.RaiseFocusEntered();
        // The modifiers reach the session, but the M of the hotkey does not. The pointer is held
        // at the centre, and the last notice line is MouseCaptured.
        HoldTheModifiers(picture.View);
        TapM(picture.View);
        Expect.True(capture.IsHeld, "the hotkey captures the mouse");
        Expect.Same(new[] { $"hold {center.X},{center.Y}" }, pointer.Events,
            "the pointer is held in the middle of the picture");
        Expect.Same(new[] { "key 29 down", "key 56 down", "key 42 down" }, remote.Events,
            "the M of the hotkey is not sent");
        Expect.Equal(SessionTexts.MouseCaptured, picture.Notices.Lines[^1],
            "the window says that the mouse is captured and how to get it back");

        // A second M turns capture off: a release with no move. IsWanted stays false, because the
        // remote never hid its pointer.
        TapM(picture.View);
        Expect.True(!capture.IsHeld && !capture.IsWanted, "the hotkey gives the mouse back");
        Expect.Same(new[] { $"hold {center.X},{center.Y}", "release" }, pointer.Events, "let go, and not moved anywhere");
        Expect.Equal(SessionTexts.MouseReleased, picture.Notices.Lines[^1], "the window says so");

        // The bar's command captures the mouse, and the remote PC takes it back again.
        picture.Bar.PerformClick("capture");
        // The "capture" bar command holds the mouse again in the same way.
        Expect.True(capture.IsHeld, "the bar captures the mouse");
        pointer.Events.Clear();
        // The remote shows its pointer at 100,50 on monitor 0. This PC's pointer is let go, then
        // moved to that point as the view maps it to the screen.
        remote.RaisePointer(new PointerState(true, 0, 100, 50));
        Pump.Until(() => !capture.IsHeld, "the remote PC to have the last word");
        var moveTo = picture.View.PointToScreen(new Point(100, 50));
        Expect.Same(new[] { "release", $"move {moveTo.X},{moveTo.Y}" }, pointer.Events,
            "let go and put where the remote pointer is");

        // Ctrl+Alt+Shift+M captures the mouse again after the remote PC took it back.
        TapM(picture.View);
        // The hotkey captures again after the remote's word. The session still has only the three
        // modifier downs from the start.
        Expect.True(capture.IsHeld, "the person has the last word again");
        Expect.Equal(3, remote.Events.Count, "no M was ever sent");
    }

    /// <summary>
    /// The captured mouse follows the focus from window to window; a session without the
    /// focus gives the mouse back and lets the held keys go.
    /// </summary>
    public static void TheCapturedMouseFollowsTheFocus()
    {
        var pointer = new RecordingLocalPointer();
        using var harness = Harness.Start(TwoFullScreen, TwoSmallMonitors, TwoSmallScreens,
            localPointer: pointer);
        var capture = harness.Controller.Capture;
        var photo = harness.Session;
        var left = harness.Window(0);
        var right = harness.Window(1);
        // The pointer is hidden before any window has the focus, so the capture is wanted but
        // nothing is held.
        photo.RaisePointer(HiddenPointer);
        Pump.Until(() => capture.IsWanted, "the word of the remote PC to arrive");
        Expect.True(!capture.IsHeld && pointer.Events.Count == 0, "no window in front, nothing held");

        // The left window's focus holds at 240,180. Moving the focus to the right window releases
        // and holds at 640,120, the middle of the second screen (480 + 160, 120).
        left.RaiseFocusEntered();
        Expect.Same(new[] { "hold 240,180" }, pointer.Events, "the window that comes to the front takes the mouse");
        right.RaiseFocusEntered();
        left.RaiseFocusLeft();
        Pump.For(50);
        Expect.Same(new[] { "hold 240,180", "release", "hold 640,120" }, pointer.Events,
            "the capture moves with the focus");
        Expect.True(right.View.PointerHeld && !left.View.PointerHeld, "the picture in front holds the pointer");

        // The movement goes to the holding picture only.
        photo.Clear();
        // Only the right picture's raw movement, 4,2, is sent; the left one's 9,9 is dropped.
        left.View.RaiseRawMouse(0, 9, 9, false);
        right.View.RaiseRawMouse(0, 4, 2, false);
        Expect.Same(new[] { "rel 4 2" }, photo.Events, "the movement comes from the picture that holds the pointer");
        pointer.Events.Clear();
        photo.Clear();

        // Switching back the same instant leaves the mouse where it is.
        var input = harness.Controller.Input;
        // A key sent straight through the input and recorded as "key 17 down", so a focus loss has
        // a key to let go.
        input.Key(new KeyTransition(0x11, false, false, 87));
        // Leaving and coming back in the same instant: no release, no new hold, and no key let go.
        right.RaiseFocusLeft();
        right.RaiseFocusEntered();
        Pump.For(50);
        Expect.True(capture.IsHeld && pointer.Events.Count == 0, "the mouse stays captured when the front comes straight back");
        Expect.Same(new[] { "key 17 down" }, photo.Events, "and no key is let go");
        photo.Clear();

        // A real focus loss releases the pointer where it is and lets the key go. The capture
        // stays wanted, but input does not switch to relative.
        right.RaiseFocusLeft();
        Pump.Until(() => !capture.IsHeld, "the mouse to be given back when the session loses the focus");
        Expect.Same(new[] { "release" }, pointer.Events, "let go where it is");
        Expect.Same(new[] { "key 17 up" }, photo.Events, "the key that was down is let go with it");
        Expect.True(capture.IsWanted && !input.Relative, "still wanted, and not sent meanwhile");

        // The focus coming back captures the mouse again.
        right.RaiseFocusEntered();
        // The focus coming back captures at once, with no wait.
        Expect.True(capture.IsHeld, "the capture comes back with the focus");
    }

    /// <summary>
    /// A paused session, a picture under a banner and a session that is over hold no pointer;
    /// after a pause the remote PC says the pointer's state anew.
    /// </summary>
    public static void ThePauseAndTheEndGiveTheMouseBack()
    {
        var pointer = new RecordingLocalPointer();
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor, localPointer: pointer);
        var capture = harness.Controller.Capture;
        var remote = harness.Session;
        var picture = harness.Window(0);
        picture.ClientSize = new Size(640, 360);

        // Focus first, then the hidden pointer, so the capture is held before the pause.
        picture.RaiseFocusEntered();
        remote.RaisePointer(HiddenPointer);
        Pump.Until(() => capture.IsHeld, "the mouse to be captured");

        // Pausing releases the pointer and clears the wanted state, so a later capture needs a new
        // word from the remote.
        remote.Raise(RemoteSessionState.Paused, EndReason.LocalUserPresent, string.Empty);
        Pump.Until(() => !capture.IsHeld, "the mouse to be given back when the session pauses");
        Expect.True(!capture.IsWanted, "a paused session forgets that the mouse was wanted: the remote PC says it anew");

        // After the pause only a new word captures the mouse.
        remote.Raise(RemoteSessionState.Active, EndReason.None, "");
        Pump.Until(() => !picture.Banner.IsActive, "the banner to go");
        // Running again does not capture on the word from before the pause; only the new
        // HiddenPointer does.
        Expect.True(!capture.IsHeld, "not captured on the word of before the pause");
        remote.RaisePointer(HiddenPointer);
        Pump.Until(() => capture.IsHeld, "the mouse to be captured on the new word");

        // A picture under a banner holds no pointer, and holds it again when the banner goes.
        picture.View.RaiseRenderFailed("the graphics device is gone");
        // A render failure raises a banner. The pointer is let go while the capture stays wanted,
        // and HideBanner brings the hold back.
        Expect.True(picture.Banner.IsActive && !capture.IsHeld && capture.IsWanted,
            "a picture under a banner holds no pointer");
        picture.HideBanner();
        Expect.True(capture.IsHeld, "and holds it again when the banner has gone");

        // The end of the session gives the mouse back, once.
        pointer.Events.Clear();
        // The end releases the pointer once. A later focus and a hidden pointer must not hold it
        // again, so "release" stays the only line.
        remote.Raise(RemoteSessionState.Ended, EndReason.HostShuttingDown, "restarting");
        Pump.Until(() => !capture.IsHeld, "the mouse to be given back when the session ends");
        Expect.Same(new[] { "release" }, pointer.Events, "let go once");
        picture.RaiseFocusEntered();
        remote.RaisePointer(HiddenPointer);
        Pump.Until(() => harness.Controller.IsFinished, "the windows to close");
        Expect.True(!capture.IsHeld && !pointer.IsHeld, "a session that is over holds no pointer");
        Expect.Same(new[] { "release" }, pointer.Events, "and asks nothing more of the pointer of this PC");
    }

    /// <summary>
    /// A capture Windows refuses leaves the mouse free and is asked once; a word that came
    /// before the windows is known, and the end of the windows lets the pointer go.
    /// </summary>
    public static void ACaptureThatWindowsRefusesAndAWordThatCameEarly()
    {
        // With Refuses set, a hold attempt is recorded as "refused" and nothing is held.
        var pointer = new RecordingLocalPointer { Refuses = true };
        // SetPointerQuietly gives the session a hidden pointer before the controller exists, and
        // the controller must know it at start.
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor,
            before: session => session.SetPointerQuietly(HiddenPointer), localPointer: pointer);
        var capture = harness.Controller.Capture;
        var photo = harness.Window(0);
        photo.ClientSize = new Size(640, 360);
        Expect.True(capture.IsWanted && !capture.IsHeld, "the word that came early is known, and no window is in front yet");

        // One focus makes one refused attempt.
        photo.RaiseFocusEntered();
        Expect.Same(new[] { "refused" }, pointer.Events, "asked once");
        Expect.True(!capture.IsHeld && !photo.View.PointerHeld && !harness.Controller.Input.Relative,
            "a pointer that is not held changes nothing");
        // With no hold, raw movement sends nothing, and ordinary positions go on: only "abs 0 20
        // 30".
        photo.View.RaiseRawMouse(0, 3, 3, false);
        photo.View.HandleMouseMove(new Point(20, 30));
        Expect.Same(new[] { "abs 0 20 30" }, harness.Session.Events,
            "positions go on while the mouse is not captured");

        // Once Windows lets it, the focus asks again.
        pointer.Refuses = false;
        // Once Refuses is cleared, the next focus asks again and the hold succeeds.
        photo.RaiseFocusEntered();
        Expect.True(capture.IsHeld && pointer.IsHeld, "captured once Windows lets it");
        pointer.Events.Clear();
        // Disposing the controller must let this PC's pointer go.
        harness.Controller.Dispose();
        Expect.Same(new[] { "release" }, pointer.Events, "the end of the windows lets the pointer go");
        Expect.True(!pointer.IsHeld, "nothing is held after the windows are gone");
    }

    /// <summary>
    /// The captured mouse in time: a burst of movement is sent together a moment later, and
    /// the pointer is held again now and then, where the picture is by then.
    /// </summary>
    public static void TheCapturedMouseInTime()
    {
        long now = 1_000_000;
        var pointer = new RecordingLocalPointer();
        using var harness = Harness.Start(new ConnectOptions { Layout = LayoutChoice.Single1080p }, OneMonitor, localPointer: pointer,
            timestamp: () => now);
        var capture = harness.Controller.Capture;
        var remote = harness.Session;
        var photo = harness.Window(0);
        photo.ClientSize = new Size(640, 360);
        var place = MiddleOf(photo.View);
        photo.RaiseFocusEntered();
        remote.RaisePointer(HiddenPointer);
        Pump.Until(() => capture.IsHeld, "the mouse to be captured");
        pointer.Events.Clear();

        // One millisecond in Stopwatch ticks, since Frequency is ticks per second.
        var tick = Stopwatch.Frequency / 1000;

        // Movements with more behind them wait, and go together after two milliseconds.
        photo.View.RaiseRawMouse(0, +1, +1, true);
        // After one millisecond, both movements with more behind them still wait.
        now += tick;
        photo.View.RaiseRawMouse(0, +1, +1, true);
        Expect.Equal(0, remote.Events.Count, "two movements with more behind them wait");
        // The clock is now two milliseconds and one tick past the first movement, beyond the
        // two-millisecond wait. The third movement goes out together with the other two as 3,3.
        now += tick + 1;
        photo.View.RaiseRawMouse(0, +1, +1, true);
        Expect.Same(new[] { "rel 3 3" }, remote.Events, "after two milliseconds they go, more behind them or not");

        // A report without movement sends nothing; the pointer is held again only now and then.
        photo.View.RaiseRawMouse(0, 0, 0, false);
        // A 0,0 report sends nothing and does not re-hold the pointer.
        Expect.Equal(1, remote.Events.Count, "a report without movement sends nothing");
        Expect.Equal(0, pointer.Events.Count, "not yet");
        // After HoldAgainTicks, the next movement holds the pointer again at the view's centre,
        // recorded as "again".
        now += PointerCapture.HoldAgainTicks;
        photo.View.RaiseRawMouse(0, +2, 0, false);
        Expect.Same(new[] { $"again {place.X},{place.Y}" }, pointer.Events, "held again where the picture is now");
        // A movement right after that sends its movement but does not re-hold.
        photo.View.RaiseRawMouse(0, +2, 0, false);
        Expect.Equal(1, pointer.Events.Count, "and not with every movement");

        // The window has been moved: the spot follows it.
        photo.Location = new Point(photo.Left + 100, photo.Top + 40);
        // After the window moves by 100,40 and another interval, the new hold spot moves by the
        // same amount.
        now += PointerCapture.HoldAgainTicks;
        photo.View.RaiseRawMouse(0, 0, +1, false);
        Expect.Equal($"again {place.X + 100},{place.Y + 40}", pointer.Events[^1], "the place follows the window");
    }

    /// <summary>A made-up session with its frames and the controller of its windows, started hidden.</summary>
    private sealed partial class Harness : IDisposable
    {
        /// <summary>
        /// Subscribes to Finished here, before Start is called, so every outcome lands in Outcomes.
        /// </summary>
        private Harness(FakeClientSession session, FrameRouter frames, SessionController controller)
        {
            Session = session;
            Frames = frames;
            Controller = controller;
            controller.Finished += outcome => Outcomes.Add(outcome);
        }

        public FakeClientSession Session { get; }

        public FrameRouter Frames { get; }

        public SessionController Controller { get; }

        /// <summary>
        /// Every Finished outcome in the order it arrives; checks use its count to prove an end was
        /// reported once.
        /// </summary>
        public List<SessionOutcome> Outcomes { get; } = new();

        /// <summary>
        /// The windows in the controller's order, which WindowsAndPictures expects to be the order
        /// of the monitor numbers.
        /// </summary>
        public SessionWindow Window(int index) => Controller.Windows[index];

        /// <summary>
        /// Parameters left as null take defaults below: FormChecks.TwoScreens for the screens, a
        /// 150 ms ended banner, and no lock keys on.
        /// </summary>
        public static Harness Start(
            ConnectOptions options,
            StartedMonitor[] monitors,
            IReadOnlyList<LocalScreen> screens = null,
            TimeSpan? endedBanner = null,
            Func<SessionMove, CancellationToken, Task<SessionReturned>> comeBack = null,
            ILocalPointer localPointer = null,
            Func<long> timestamp = null,
            Action<FakeClientSession> before = null,
            Func<IClientSession, Task> returned = null,
            Func<LockKeys> readLockKeys = null)
        {
            // A layout that cannot be planned stops the check with the planner's error.
            if (!LayoutPlanner.TryPlan(options, screens ?? FormChecks.TwoScreens, out var plan, out var error, null))
            {
                throw new SelfCheckException("the plan for the session check: " + error);
            }

            var session = new FakeClientSession(monitors);
            // before runs on the new session before the controller exists, so whatever it sets is
            // already there when the controller starts.
            before?.Invoke(session);
            var frames = new FrameRouter();
            // Windows are made but not shown, and no keyboard hook is installed. The pointer
            // cadence is zero, and the work area is fixed at 1920 by 1040.
            var controller = new SessionController(session, frames, plan, "Office PC", new SessionControllerOptions
            {
                InstallKeyboardHook = false,
                ShowWindows = false,
                PointerCadence = TimeSpan.Zero,
                EndedBannerTime = endedBanner ?? TimeSpan.FromMilliseconds(150),
                WorkArea = new Rectangle(0, 0, 1920, 1040),
                Target = Target,
                ComeBack = comeBack,
                Returned = returned,
                LocalPointer = localPointer,
                Timestamp = timestamp,
                ReadLockKeys = readLockKeys ?? (() => LockKeys.None),
            });
            var harness = new Harness(session, frames, controller);
            // Started only after the harness exists, so its Finished subscription is in place.
            controller.Start();
            return harness;
        }

        /// <summary>
        /// Disposing the harness disposes the controller.
        /// </summary>
        public void Dispose() => Controller.Dispose();
    }
}
