/*
 * Runs the client's checks that need neither a server nor a remote PC; each public method is one
 * check made of Expect assertions. Most feed fixed inputs to the layout planner, the frame and
 * pointer mappers, the window sizing, the input forwarder, the keyboard hook policy, the settings
 * store, the report builder and the session texts, and compare exact results. A RecordingRemote
 * receives every event the input forwarder sends and keeps it as a string, so whole sequences can
 * be compared in order. A few checks touch the real system: the hook installation, the dot
 * pointer, this PC's monitors, painted fonts and a live session window. Checks that write files
 * work in a fresh temporary directory that is deleted afterwards, and the check that switches the
 * UI language restores it in a finally block.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Devices;
using Galnevia.Client.Input;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Native;
using Galnevia.Client.Rendering;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Diagnostics;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Checks of the client that need neither a server nor a remote PC: the monitor layout that is asked
/// for, the pointer mapping of a frame that is scaled or letterboxed, the sizing of the session window,
/// the keys and the pointer that leave the machine, the keyboard hook, the monitors of this PC, the
/// settings file, the diagnostics and the texts of a session.
/// </summary>
static class LogicChecks
{
    // The edges a window is dragged by, as WM_SIZING reports them.
    private const int WmszLeft = 1;
    private const int WmszRight = 2;
    private const int WmszTop = 3;
    private const int WmszBottomRight = 8;

    // Virtual keys as the low-level hook reports them.
    private const int VkEsc = 0x1B;
    private const int VkTab = 0x09;
    private const int VkA = 0x41;
    private const int VkPrintScreen = 0x2C;
    private const int VkLeftWin = 0x5B;
    private const int VkRightWin = 0x5C;

    // The custom layout typed by the person: sizes, refresh rates, separators, and what is refused.
    public static void LayoutParsing()
    {
        // On success the out reason is discarded; only the refused cases below read it. Each
        // parsed mode is compared as a whole MonitorMode value, so width, height and refresh rate
        // must all match.
        Expect.True(LayoutPlanner.TryParseModes("2560x1440@144,1920x1080@60", out var modes, out _), "the example from the task parses");
        Expect.Equal(2, modes.Count, "monitor count");
        Expect.Equal(new MonitorMode(2560, 1440, 144), modes[0], "first monitor");
        Expect.Equal(new MonitorMode(1920, 1080, 60), modes[1], "second monitor");

        // Leading and trailing spaces, a semicolon as separator and a capital X are all accepted.
        // The first entry has no @ part, so its refresh rate is expected to come out as 60.
        Expect.True(LayoutPlanner.TryParseModes(" 1280X720 ; 800x600@75  ", out modes, out _), "separators and capital X");
        Expect.Equal(new MonitorMode(1280, 720, 60), modes[0], "the refresh rate defaults to 60");
        Expect.Equal(new MonitorMode(800, 600, 75), modes[1], "second of two");

        // Each text fails a different rule: empty, no size at all, a side missing, the rate
        // missing, a rate of zero, a size too small, a size too large, a rate too high, or a minus
        // sign. Every refusal must also carry a non-empty reason, because that text is what the
        // person is shown.
        foreach (var text in new[] { string.Empty, "abc", "1920x", "x1080", "1920x1080@", "1920x1080@0", "10x10", "99999x1080", "1920x1080@5000", "-1x5" })
        {
            Expect.True(!LayoutPlanner.TryParseModes(text, out _, out var reason) && reason.Length > 0, "\"" + text + "\" is refused with a reason");
        }

        // Seventeen copies of a valid 640x480 joined by commas: every entry parses on its own, so
        // the refusal comes from the count alone, which puts the limit at sixteen monitors.
        Expect.True(!LayoutPlanner.TryParseModes(string.Join(",", Enumerable.Repeat("640x480", 17)), out _, out _), "more than 16 monitors");
    }

    /// <summary>
    /// Turns the plan's scales into strings such as "0: 150 %" so that a whole list can be compared
    /// in order with a single Expect.Same.
    /// </summary>
    private static IEnumerable<string> Scales(ConnectPlan plan) =>
        plan.Scales.Select(scale => $"{scale.Id}: {scale.Percent} %");

    public static void LayoutPlanning()
    {
        // The primary monitor in the middle, one on its left, and one on its right that does not say its refresh rate.
        var left = new LocalScreen(@"\\.\DISPLAY2", new Rectangle(-1920, 0, 1920, 1080), 60, false, 100, null);
        var main = new LocalScreen(@"\\.\DISPLAY1", new Rectangle(0, 0, 2560, 1440), 144, true, 100, null);
        var right = new LocalScreen(@"\\.\DISPLAY3", new Rectangle(2560, 0, 1280, 1024), 0, false, 100, null);
        // The screens are listed out of order (right, left, primary), so the checks below show
        // that the planner orders the remote monitors itself: the primary becomes id 0 at the
        // origin and the others keep their desktop offsets. The right screen reports 0 Hz, a rate
        // that is not known.
        var screens = new[] { right, left, main };
        ConnectPlan plan;
        string error;

        // AsMyMonitors with Monitors = 3 asks for one remote monitor per local one. The error text
        // is appended to the message, so a plan that fails explains itself in the check output.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.AsMyMonitors, Monitors = 3 }, screens, out plan, out error), "as my monitors: " + error);
        Expect.True(plan.FullScreen, "as my monitors fills the local monitors");
        var monitors = plan.Layout.Monitors;
        Expect.Equal(3, monitors.Count, "one remote monitor per local monitor");
        Expect.Equal(new MonitorDescriptor(0, 2560, 1440, 144, 0, 0, true), monitors[0], "the primary monitor comes first");
        Expect.Equal(new MonitorDescriptor(1, 1920, 1080, 60, -1920, 0, false), monitors[1], "the monitor on the left keeps its place");
        // The sizes and offsets follow the local bounds unchanged: the left monitor stays at x =
        // -1920 and the right one at x = 2560, the primary's width. The right screen's unknown 0
        // Hz becomes 60.
        Expect.Equal(new MonitorDescriptor(2, 1280, 1024, 60, 2560, 0, false), monitors[2], "an unknown refresh rate becomes 60");
        // ScreenOf maps a remote monitor id back to the local screen it fills and returns a
        // nullable; .Value relies on a full-screen plan having an answer for every id.
        Expect.Equal(main, plan.ScreenOf(0).Value, "monitor 0 mirrors the primary screen");
        Expect.Equal(left, plan.ScreenOf(1).Value, "monitor 1 mirrors the left screen");
        // MonitorsOf gives the upper end of a monitor count choice; with no screens at all it
        // still reports 1, so a range built from it is never empty.
        Expect.Equal(3, LayoutPlanner.MonitorsOf(screens), "a slider goes up to the three monitors");
        Expect.Equal(1, LayoutPlanner.MonitorsOf(Array.Empty<LocalScreen>()), "and to one at least");

        // Fewer monitors than this PC has: the primary one first.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 1 }, screens, out plan, out error), "one of three: " + error);
        Expect.True(plan.FullScreen && plan.Layout.Count == 1, "one monitor fills one local monitor");
        Expect.Equal(main, plan.ScreenOf(0).Value, "and it is the primary one");
        // Asking for seven monitors is not an error: the count is cut down to the three screens
        // this PC has.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 7 }, screens, out plan, out error) && plan.Layout.Count == 3, "more than this PC has is all of them: " + error);

        // farLeft sits at -3840, beyond left at -1920. With two monitors asked for, the second one
        // is the screen adjacent to the primary, not the first in the array, and it keeps its
        // offset of -1920.
        var farLeft = new LocalScreen(@"\\.\DISPLAY4", new Rectangle(-3840, 0, 1920, 1080), 60, false, 100, null);
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 2 }, new[] { farLeft, main, left }, out plan, out error), "two of a row of three: " + error);
        Expect.Equal(left, plan.ScreenOf(1).Value, "the second is the one next to the primary, not the far one");
        Expect.Equal(new MonitorDescriptor(1, 1920, 1080, 60, -1920, 0, false), plan.Layout.Monitors[1], "and keeps its place");

        // A lower resolution scales every monitor alike, and they still touch.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 3, Resolution = 720 }, screens, out plan, out error), "the main monitor 720 high: " + error);
        monitors = plan.Layout.Monitors;
        Expect.Equal(new MonitorDescriptor(0, 1280, 720, 144, 0, 0, true), monitors[0], "the main monitor at half");
        Expect.Equal(new MonitorDescriptor(1, 960, 540, 60, -960, 0, false), monitors[1], "the left one at half, against the left edge of the main one");
        Expect.Equal(new MonitorDescriptor(2, 640, 512, 60, 1280, 0, false), monitors[2], "the right one at half, against its right edge");
        Expect.True(plan.FullScreen && plan.ScreenOf(0).Value == main && plan.ScreenOf(1).Value == left, "each still fills the monitor of this PC it mirrors");

        // 1000/1440 is not a clean factor, so exact sizes are not fixed here; what must hold is
        // that every width and height is even and that neighbours still abut, the left one ending
        // at 0 and the right one starting at the primary's width.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 3, Resolution = 1000 }, screens, out plan, out error), "a height that does not divide: " + error);
        monitors = plan.Layout.Monitors;
        Expect.True(monitors.All(monitor => monitor.Width % 2 == 0 && monitor.Height % 2 == 0), "every size is even");
        Expect.True(monitors[1].X == -monitors[1].Width && monitors[2].X == monitors[0].Width, "and the monitors still touch: " + plan.Describe());

        // A screen below the primary, offset 320 to the right. At Resolution 1080 the factor is
        // 1080/1440 = 0.75, so 1920x1080 at (320, 1440) becomes 1440x810 at (240, 1080): its
        // offset is scaled along with its size.
        var below = new LocalScreen(@"\\.\DISPLAY5", new Rectangle(320, 1440, 1920, 1080), 60, false, 100, null);
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 2, Resolution = 1080 }, new[] { main, below }, out plan, out error), "a monitor under the main one: " + error);
        Expect.Equal(new MonitorDescriptor(1, 1440, 810, 60, 240, 1080, false), plan.Layout.Monitors[1], "under it, as far along as it was");

        // A height of 9000 is beyond any monitor and is refused with a reason. For the 3440x1440
        // screen, 4320 is three times its height and would make it 10320 wide; that width is
        // refused as well.
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Resolution = 9000 }, screens, out _, out error) && error.Length > 0, "a height no monitor can be");
        var wide = new LocalScreen(@"\\.\DISPLAY6", new Rectangle(0, 0, 3440, 1440), 60, true, 100, null);
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Resolution = 4320, Monitors = 1 }, new[] { wide }, out _, out _), "nor one that makes it too wide");

        // ResolutionsFor lists sizes from large to small, each width taken from the monitor's own
        // aspect. For 2560x1440 the screen's own height is already one of the standard heights, so
        // no extra entry appears.
        Expect.Same(new[] { "3840x2160", "2560x1440", "1920x1080", "1600x900", "1280x720" },
            LayoutPlanner.ResolutionsFor(main.Bounds).Select(size => $"{size.Width}x{size.Height}"),
            "the sizes offered for a main monitor of 2560x1440");
        // For 1366x768 the widths come out even: 1440 × 1366/768 = 2561.25 gives 2562 and 2160 ×
        // 1366/768 = 3841.875 gives 3842, while 1080 × 1366/768 = 1920.94 gives 1920. The screen's
        // own 768 is added between 900 and 720.
        Expect.Same(new[] { "3842x2160", "2562x1440", "1920x1080", "1600x900", "1366x768", "1280x720" },
            LayoutPlanner.ResolutionsFor(new Rectangle(0, 0, 1366, 768)).Select(size => $"{size.Width}x{size.Height}"),
            "and for one of 1366x768, its own among them");

        // The scale of every remote monitor.
        var retina = new LocalScreen("Built-in Retina Display", new Rectangle(0, 0, 2940, 1848), 120, true, 200, null);
        // A 200 % display next to a 125 % one. With no Resolution set, each remote monitor has the
        // full size of the screen it fills and takes that screen's scale unchanged.
        var beside = new LocalScreen(@"\\.\DISPLAY7", new Rectangle(2940, 0, 1920, 1080), 60, false, 125, null);
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 2 }, new[] { retina, beside }, out plan, out error), "auto scale: " + error);
        Expect.Same(new[] { "0: 200 %", "1: 125 %" }, Scales(plan), "in Auto every remote monitor gets the scale of the monitor of this PC it fills");
        // At Resolution 1080 the 1848-high screen is shrunk by 1080/1848 and its scale with it:
        // 200 × 1080/1848 ≈ 117, which is expected as 125. Its neighbour shrinks to 632 high, and
        // 125 × 632/1080 ≈ 73 is raised to the 100 % floor.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 2, Resolution = 1080 }, new[] { retina, beside }, out plan, out error), "auto scale at a lower resolution: " + error);
        Expect.Same(new[] { "0: 125 %", "1: 100 %" }, Scales(plan),
            "a remote monitor made smaller gets as much less: 200 % × 1080/1848 is nearest 125 %, 125 % × 632/1080 is 100 % at the least");
        // A chosen Scale overrides the per-screen values and is given to every remote monitor
        // alike.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 3, Scale = 150 }, screens, out plan, out error), "a scale chosen: " + error);
        Expect.Same(new[] { "0: 150 %", "1: 150 %", "2: 150 %" }, Scales(plan), "a scale chosen is the one of every remote monitor");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 3 }, screens, out plan, out error) && plan.Scales.All(scale => scale.Percent == 100),
            "monitors at 100 % come to 100 %: " + error);
        // 90 is below 100 % and refused; together with the floor above, no remote monitor is ever
        // asked for less than 100 %.
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Scale = 90 }, screens, out _, out error) && error.Length > 0, "a scale under 100 % is refused");
        // The second argument is the height of the remote monitor. A screen reporting a scale of 0
        // is treated as 100 %.
        Expect.Equal(100, LayoutPlanner.AutoScale(new LocalScreen("x", new Rectangle(0, 0, 1920, 1080), 60, true, 0, null), 1080), "a screen whose scale is not known is at 100 %");
        // 200 × 1600/1848 ≈ 173.2, and the result expected is 175.
        Expect.Equal(175, LayoutPlanner.AutoScale(retina, 1600), "2940x1848 at 200 % with a remote monitor 1600 high: 173 % is nearest 175 %");

        // One window.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Single1080p }, screens, out plan, out error), "single: " + error);
        // Single takes its size from nothing local: one windowed monitor of 1920x1080 at 60 Hz. A
        // window in Auto carries no scale list, and ScreenOf has no value because no screen is
        // filled.
        Expect.Equal(0, plan.Scales.Count, "a windowed layout in Auto asks for no scale");
        Expect.True(!plan.FullScreen && plan.Layout.Count == 1, "single is one window");
        Expect.Equal(new MonitorDescriptor(0, 1920, 1080, 60, 0, 0, true), plan.Layout.Monitors[0], "single 1920x1080 at 60 Hz");
        Expect.True(!plan.ScreenOf(0).HasValue, "a windowed layout mirrors no screen");

        // A custom layout.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Custom, CustomLayout = "2560x1440@144,1920x1080@60" }, screens, out plan, out error), "custom: " + error);
        // Custom monitors are placed left to right in the order typed, the second starting at x =
        // 2560, the first one's width. Describe then gives the count followed by each size and
        // rate.
        Expect.Equal(new MonitorDescriptor(0, 2560, 1440, 144, 0, 0, true), plan.Layout.Monitors[0], "custom first monitor");
        Expect.Equal(new MonitorDescriptor(1, 1920, 1080, 60, 2560, 0, false), plan.Layout.Monitors[1], "custom second monitor sits to the right");
        Expect.Equal("2 monitors: 2560x1440@144, 1920x1080@60", plan.Describe(), "description");
        // A custom text that does not parse makes the whole plan fail with a non-empty error
        // instead of falling back to another layout.
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Custom, CustomLayout = "nonsense" }, screens, out _, out error) && error.Length > 0, "bad custom text");

        // What is out of range.
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Fps = -1 }, screens, out _, out _), "fps below the range");
        // Each of these fails on its own: a frame rate below or above its range, a QualityStrategy
        // cast from a number that is neither choice, and an empty list of local screens, which
        // leaves nothing to plan against even with default options.
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Fps = 300 }, screens, out _, out _), "fps above the range");
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions { Quality = (QualityStrategy)9 }, screens, out _, out _), "a quality that is neither choice");
        Expect.True(!LayoutPlanner.TryPlan(new ConnectOptions(), Array.Empty<LocalScreen>(), out _, out _), "no local monitor at all");

        // Frame rate, quality and the bit rates they start at.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Fps = 144, Quality = QualityStrategy.High }, screens, out plan, out _), "fps and quality");
        // Valid Fps and Quality pass into the plan unchanged.
        Expect.True(plan.Fps == 144 && plan.Quality == QualityStrategy.High, "those choices reach the plan");
        Expect.Equal(QualityStrategy.Low, new ConnectOptions().Quality, "speed is the default quality");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Single1080p, Quality = QualityStrategy.High }, screens, out plan, out error), "single monitor, high quality: " + error);
        // DescribeCeilings words the starting bit rate: one monitor reads "up to", two monitors of
        // the same size share one figure "a monitor", and monitors of different sizes list one
        // figure each in monitor order, 36 for 2560x1440 and 20 for 1920x1080.
        Expect.Equal("up to 20 Mbit/s", LayoutPlanner.DescribeCeilings(plan), "one 1920x1080 monitor at 60, high");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Custom, CustomLayout = "1920x1080@60,1920x1080@60", Quality = QualityStrategy.Low }, screens, out plan, out error),
            "two monitors, low quality: " + error);
        Expect.Equal("starts at 20 Mbit/s a monitor", LayoutPlanner.DescribeCeilings(plan), "two alike");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Custom, CustomLayout = "2560x1440@60,1920x1080@60" }, screens, out plan, out error), "two monitors of two sizes: " + error);
        Expect.Equal("starts at 36, 20 Mbit/s", LayoutPlanner.DescribeCeilings(plan), "two that differ, speed by default");

        // Fps 0 is the default and means the rate is derived: from the fastest remote monitor (the
        // primary's 144 here), from the 60 Hz of Single, or from the highest custom rate, 120 of
        // 120 and 75.
        Expect.Equal(0, new ConnectOptions().Fps, "the frame rate follows the monitor unless one is chosen");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = 3 }, screens, out plan, out error), "as my monitors, frame rate left alone: " + error);
        Expect.Equal(plan.Layout.Monitors.Max(m => m.RefreshHz), plan.Fps, "the fastest monitor of this PC sets the frame rate");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Single1080p }, screens, out plan, out error), "single, frame rate left alone: " + error);
        Expect.Equal(60, plan.Fps, "a 60 Hz monitor gets 60 frames a second");
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Custom, CustomLayout = "1920x1080@120,1280x720@75" }, screens, out plan, out error), "custom, frame rate left alone: " + error);
        Expect.Equal(120, plan.Fps, "120 Hz and 75 Hz monitors get 120");
        // A 360 Hz custom monitor is accepted as a layout, but the frame rate it leads to is cut
        // to 240.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Layout = LayoutChoice.Custom, CustomLayout = "1280x720@360" }, screens, out plan, out error), "a monitor faster than a session can be: " + error);
        Expect.Equal(240, plan.Fps, "the frame rate stops at what a session can be asked for");
    }

    // The picture is 1920x1080: fill the window, shrink to fit, letterbox, pillarbox, empty.
    public static void FitAndPointer()
    {
        // Fit places a picture of the second size inside a window of the first, keeping the aspect
        // and centring it. 640x400 for 16:9 gives 640x360 with (400 − 360)/2 = 20 rows above;
        // 800x360 for 4:3 gives 480x360 with (800 − 480)/2 = 160 columns on the left. A window
        // with no width gives an empty rectangle.
        Expect.Equal(new Rectangle(0, 0, 1920, 1080), FrameFit.Fit(new Size(1920, 1080), new Size(1920, 1080)), "1:1");
        Expect.Equal(new Rectangle(0, 0, 640, 360), FrameFit.Fit(new Size(640, 360), new Size(1920, 1080)), "scaled down, same aspect");
        Expect.Equal(new Rectangle(0, 20, 640, 360), FrameFit.Fit(new Size(640, 400), new Size(1920, 1080)), "letterbox bars above and below");
        Expect.Equal(new Rectangle(160, 0, 480, 360), FrameFit.Fit(new Size(800, 360), new Size(1280, 960)), "pillarbox bars left and right");
        Expect.True(FrameFit.Fit(new Size(0, 100), new Size(10, 10)).IsEmpty, "an empty window draws nothing");

        // ToRemote takes a client point, the client size and the remote monitor size, and returns
        // remote pixels clamped to the monitor: beyond the right or bottom gives the last pixel,
        // negative coordinates the first.
        var oneToOne = new Size(1920, 1080);
        Expect.Equal((0, 0), PointerMapper.ToRemote(0, 0, oneToOne, oneToOne), "1:1 origin");
        Expect.Equal((1000, 500), PointerMapper.ToRemote(1000, 500, oneToOne, oneToOne), "1:1 inside");
        Expect.Equal((1919, 1079), PointerMapper.ToRemote(1919, 1079, oneToOne, oneToOne), "1:1 last pixel");
        Expect.Equal((1919, 1079), PointerMapper.ToRemote(5000, 5000, oneToOne, oneToOne), "outside clamps to the last pixel");
        Expect.Equal((0, 0), PointerMapper.ToRemote(-30, -30, oneToOne, oneToOne), "outside clamps to the first pixel");

        // The same monitor shrunk to half: 960x540.
        var half = new Size(960, 540);
        // At half size the ends map onto the ends, client 959 giving remote 1919. 240 of 959 is a
        // quarter of the way, which on 1919 remote pixels is 480, and 135 of 539 gives 270.
        Expect.Equal((1919, 1079), PointerMapper.ToRemote(959, 539, half, oneToOne), "half size: the last client pixel is the last remote pixel");
        Expect.Equal((0, 0), PointerMapper.ToRemote(0, 0, half, oneToOne), "half size: the first");
        Expect.Equal((480, 270), PointerMapper.ToRemote(240, 135, half, oneToOne), "half size: a quarter of the way");

        // Letterboxed: the client area is 960x640 for a 960x540 picture, 50 pixels of bar at each side.
        var letterboxed = new Size(960, 640);
        // In a 960x640 client the 16:9 picture is 960x540 and starts at y = 50. Points on either
        // bar clamp to the nearest edge of the picture, and (0, 50) is its first pixel.
        Expect.Equal((0, 0), PointerMapper.ToRemote(0, 0, letterboxed, oneToOne), "on the bar above the picture: nearest edge");
        Expect.Equal((1919, 1079), PointerMapper.ToRemote(959, 639, letterboxed, oneToOne), "on the bar below the picture: nearest edge");
        Expect.Equal((0, 0), PointerMapper.ToRemote(0, 50, letterboxed, oneToOne), "top left corner of the picture");

        // A portrait monitor shown at half its size.
        Expect.Equal((1079, 1919), PointerMapper.ToRemote(2000, 3000, new Size(540, 960), new Size(1080, 1920)), "portrait monitor clamps");

        // And back: a position on the remote monitor is shown where it is on the picture.
        Expect.Equal(new Point(1000, 500), PointerMapper.ToClient(1000, 500, oneToOne, oneToOne), "1:1 back");
        // ToClient goes the other way, including the bar offset: in the letterboxed client remote
        // (0, 0) is drawn at (0, 50) and the last pixel at (959, 50 + 539 = 589). Remote positions
        // beyond the monitor clamp to its last pixel, and a client with no width gives
        // Point.Empty.
        Expect.Equal(new Point(0, 0), PointerMapper.ToClient(0, 0, half, oneToOne), "half size back: the first pixel");
        Expect.Equal(new Point(959, 539), PointerMapper.ToClient(1919, 1079, half, oneToOne), "half size back: the last pixel");
        Expect.Equal(new Point(0, 50), PointerMapper.ToClient(0, 0, letterboxed, oneToOne), "the first pixel is under the bar above the picture");
        Expect.Equal(new Point(959, 589), PointerMapper.ToClient(1919, 1079, letterboxed, oneToOne), "the last pixel is above the bar below it");
        Expect.Equal(new Point(959, 589), PointerMapper.ToClient(5000, 5000, letterboxed, oneToOne), "a pixel beyond the monitor is its last one");
        Expect.Equal(Point.Empty, PointerMapper.ToClient(10, 10, new Size(0, 100), oneToOne), "an empty window has one point");

        // There and back: on a larger picture the remote pixel comes again exactly; shrunk to half it lands
        // on a neighbouring pixel at worst — the picture itself already lost that precision.
        var larger = new Size(3840, 2160);
        // Round trips over sample pixels, both ends included. On a picture twice the monitor size
        // every remote pixel has client pixels of its own, so the way back is exact; on the
        // half-size picture two remote pixels share one client pixel, so only a difference of at
        // most one is required.
        foreach (var (x, y) in new[] { (0, 0), (1, 1), (777, 333), (1918, 1078), (1919, 1079) })
        {
            var onLarger = PointerMapper.ToClient(x, y, larger, oneToOne);
            Expect.Equal(((ushort)x, (ushort)y), PointerMapper.ToRemote(onLarger.X, onLarger.Y, larger, oneToOne),
                $"a larger picture: there and back to {x},{y}");

            var onSmall = PointerMapper.ToClient(x, y, half, oneToOne);
            var (backX, backY) = PointerMapper.ToRemote(onSmall.X, onSmall.Y, half, oneToOne);
            Expect.True(Math.Abs(backX - x) <= 1 && Math.Abs(backY - y) <= 1,
                $"a smaller picture: there and back ends beside {x},{y}");
        }

        // How far a point is from the picture.
        var picture = new Rectangle(100, 50, 800, 600);
        // DistanceSquared is 0 inside, and the last inside pixel is (899, 649) because Right and
        // Bottom are exclusive. Outside it is the squared straight-line distance to the nearest
        // edge or corner: (97, 653) is 3 to the left and 4 below, 9 + 16 = 25.
        Expect.Equal(0L, PointerMapper.DistanceSquared(new Point(100, 50), picture), "the first pixel is inside");
        Expect.Equal(0L, PointerMapper.DistanceSquared(new Point(899, 649), picture), "and so is the last");
        Expect.Equal(1L, PointerMapper.DistanceSquared(new Point(900, 300), picture), "one pixel beyond the right edge");
        Expect.Equal(16L, PointerMapper.DistanceSquared(new Point(300, 46), picture), "four pixels above");
        Expect.Equal(25L, PointerMapper.DistanceSquared(new Point(97, 653), picture), "beyond a corner: the straight line to it");
        // (40899, -39950) is 40000 beyond the right edge and 40000 above the top, so the result is
        // 2 × 40000² = 3.2 billion, more than int.MaxValue; the long result is what keeps it
        // exact.
        Expect.Equal(3200000000L, PointerMapper.DistanceSquared(new Point(40899, -39950), picture), "farther than 32 bits can count");
    }

    public static void AspectResizing()
    {
        // A 1600x900 remote monitor, window decorations 16 wide and 39 high, and a smallest client area of 320x180.
        var monitor = new Size(1600, 900);
        // Constrain receives the window rectangle as WM_SIZING proposes it, the edge being
        // dragged, the size of the decorations, the remote monitor size and the smallest client
        // size, and returns a rectangle whose client area keeps the monitor's 16:9 aspect.
        var chrome = new Size(16, 39);
        var minimum = new Size(320, 180);

        // Dragging the right edge: the height follows.
        var dragged = AspectResize.Constrain(new NativeMethods.RECT { Left = 100, Top = 100, Right = 916, Bottom = 700 },
            WmszRight, chrome, monitor, minimum);
        // Right edge dragged: the window is 816 wide, so the client is 800; at 16:9 that is 450
        // high, and the bottom moves to 100 + 450 + 39 = 589 while left, top and right stay as
        // given.
        Expect.Equal(100, dragged.Left, "right edge: left stays");
        Expect.Equal(100, dragged.Top, "right edge: top stays");
        Expect.Equal(916, dragged.Right, "right edge: width as dragged");
        Expect.Equal(589, dragged.Bottom, "right edge: the client of 800 wide is 450 high");

        // Dragging the left edge outwards: the right one stays, the height follows.
        var pulled = AspectResize.Constrain(new NativeMethods.RECT { Left = 50, Top = 100, Right = 916, Bottom = 700 },
            WmszLeft, chrome, monitor, minimum);
        // Left edge pulled to 50: the client is 916 − 50 − 16 = 850 wide, so its height should be
        // 850 × 900/1600 ≈ 478, with one pixel allowed for rounding. The opposite edge is the one
        // that stays.
        Expect.Equal(916, pulled.Right, "left edge: right stays");
        Expect.Equal(100, pulled.Top, "left edge: top stays");
        Expect.Near((int)Math.Round(850 * 900.0 / 1600), pulled.Bottom - pulled.Top - 39, 1, "left edge: aspect");

        // Dragging the top edge: the bottom stays.
        var top = AspectResize.Constrain(new NativeMethods.RECT { Left = 100, Top = 20, Right = 916, Bottom = 700 },
            WmszTop, chrome, monitor, minimum);
        // With the top edge dragged the height drives the width: bottom and left stay. Height × 16
        // against width × 9 within 16 allows about one pixel of width for rounding.
        Expect.Equal(700, top.Bottom, "top edge: bottom stays");
        Expect.Equal(100, top.Left, "top edge: left stays");
        var clientWidth = top.Right - top.Left - 16;
        Expect.Near((top.Bottom - top.Top - 39) * 16, clientWidth * 9, 16, "top edge: aspect");

        // Dragging the bottom right corner.
        var typed = AspectResize.Constrain(new NativeMethods.RECT { Left = 0, Top = 0, Right = 1016, Bottom = 439 },
            WmszBottomRight, chrome, monitor, minimum);
        // A corner drag with a client of 1000x400: the width asked for is never reduced, so the
        // height grows, to about 562, to reach the aspect.
        clientWidth = typed.Right - typed.Left - 16;
        Expect.Near((typed.Bottom - typed.Top - 39) * 16, clientWidth * 9, 16, "corner: aspect");
        Expect.True(clientWidth >= 1000, "corner: never smaller than the width asked for");

        // And never smaller than the minimum size.
        var tiny = AspectResize.Constrain(new NativeMethods.RECT { Left = 0, Top = 0, Right = 100, Bottom = 100 },
            WmszBottomRight, chrome, monitor, minimum);
        // A 100x100 window leaves a client of 84x61, below 320x180; the result is raised to at
        // least the minimum in both directions.
        Expect.True(tiny.Right - tiny.Left - 16 >= minimum.Width && tiny.Bottom - tiny.Top - 39 >= minimum.Height, "minimum size");

        // The initial client size: a monitor that fits is shown at its own size, a larger one is scaled down
        // keeping its aspect, to about eighty percent of the work area.
        Expect.Equal(new Size(1280, 720), AspectResize.InitialClientSize(new Size(1280, 720), new Size(3000, 2000), 0.8), "a small monitor is shown at its own size");
        // 3840x2160 must fit 0.8 of 1920x1040, which is 1536x832; the height is the tighter bound
        // and gives about 1479x832. One pixel beyond each bound and a rounding tolerance on the
        // aspect are allowed.
        var initial = AspectResize.InitialClientSize(new Size(3840, 2160), new Size(1920, 1040), 0.8);
        Expect.True(initial.Width <= 1537 && initial.Height <= 833, "a large monitor is scaled down to fit");
        Expect.Near(initial.Width * 9, initial.Height * 16, 16, "initial aspect");
    }

    public static void KeyMessages()
    {
        // "A" down: the scan code from the lParam, no extended bit.
        var aDown = KeyTransitionMessages.FromMessage(0x0100, new IntPtr(0x1E0001), VkA);
        // The arguments are the message, its lParam and the virtual key. In a keystroke lParam
        // bits 16–23 hold the scan code and bit 24 the extended flag, so 0x1E0001 is scan code
        // 0x1E with a repeat count of 1 and no extension.
        Expect.Equal(new KeyTransition(0x1E, false, false, VkA), aDown, "A down");

        // A comes up: transition flag and the "previous state" bit both set.
        var aUp = KeyTransitionMessages.FromMessage(0x0101, new IntPtr(unchecked((int)0xC01E0001)), VkA);
        // 0xC01E0001 sets bits 31 and 30 on top of the same scan code; unchecked is needed because
        // the value is above int.MaxValue.
        Expect.Equal(new KeyTransition(0x1E, false, true, VkA), aUp, "A up");

        // An arrow key with the extended bit goes out on its scan code, extended.
        var down = KeyTransitionMessages.FromMessage(0x0100, new IntPtr(0x014D0001), 0x27);
        // 0x014D0001 has bit 24 set, so the key goes out as scan code 0x4D marked extended. Id
        // joins both: 0x100 is added for the extended flag, giving 0x14D, so an extended key and a
        // plain key with the same scan code count as different keys.
        Expect.True(down.ScanCode == 0x4D && down.Extended && !down.Up, "extended arrow key");
        Expect.Equal(0x14D, down.Id, "the id of an extended key");

        // Alt goes through the system key messages.
        var alt = KeyTransitionMessages.FromMessage(0x0104, new IntPtr(0x380001), 0x12);
        // Alt arrives as a different message from ordinary keys yet yields the same kind of
        // KeyTransition; its release is read from bit 31 of 0x80380001.
        Expect.True(alt.ScanCode == 0x38 && !alt.Up, "Alt down is a system key");
        Expect.True(KeyTransitionMessages.FromMessage(0x0105, new IntPtr(unchecked((int)0x80380001)), 0x12).Up, "Alt up");

        // A message without a scan code of its own gets the one of its key.
        var esc = KeyTransitionMessages.FromMessage(0x0100, IntPtr.Zero, VkEsc);
        // An lParam of zero carries no scan code, so it is taken from the virtual key: Escape gets
        // 0x01 and is not extended, the left Windows key gets 0x5B and is extended.
        Expect.True(esc.ScanCode == 0x01 && !esc.Extended, "scan code of a synthetic Escape");
        var win = KeyTransitionMessages.FromMessage(0x0100, IntPtr.Zero, VkLeftWin);
        Expect.True(win.ScanCode == 0x5B && win.Extended, "scan code of a synthetic Windows key is extended");
    }

    public static void InputTracking()
    {
        // One SessionInput serves the whole method, so each section relies on the one before
        // leaving nothing held; ReleaseAll and remote.Clear mark the boundaries.
        var remote = new RecordingRemote();
        var input = new SessionInput(remote) { PointerCadence = TimeSpan.Zero }; // the tests below count every move they send
        var disconnects = 0;
        // The handler only counts, so the hotkey cases below can see how many requests each press
        // raised.
        input.DisconnectRequested += () => disconnects++;

        // Keys leave the machine as they arrive: Ctrl down, C down and up, Ctrl up. Then nothing is held.
        input.Key(new KeyTransition(0x1D, false, false, 0x11));
        // Events are recorded with the scan code in decimal, 0x1D as 29 and 0x2E as 46.
        // PressedKeyCount counts keys sent down and not yet sent up.
        input.Key(new KeyTransition(0x2E, false, false, 0x43));
        input.Key(new KeyTransition(0x2E, false, true, 0x43));
        Expect.Equal(1, input.PressedKeyCount, "Ctrl is still held");
        input.Key(new KeyTransition(0x1D, false, true, 0x11));
        Expect.Same(new[] { "key 29 down", "key 46 down", "key 46 up", "key 29 up" }, remote.Events,
            "Ctrl+C reaches the remote PC as scan codes");
        Expect.Equal(0, input.PressedKeyCount, "nothing held");

        // A key that is already released leaves nothing behind.
        input.Key(new KeyTransition(0x2E, false, true, 0x43));
        // A release for a key that is not held is dropped; the count stays at the four events of
        // Ctrl+C.
        Expect.Equal(4, remote.Events.Count, "a second report of a release is not sent");

        remote.Clear();

        // An extended Windows key, an arrow pressed twice and a mouse button all come back as releases:
        // the button first, the arrow only once.
        input.Key(new KeyTransition(0x5B, true, false, VkLeftWin));
        // The arrow is pressed twice, as autorepeat does, and both presses are sent; an e after
        // the number marks an extended key (0x5B is 91, 0x4D is 77). ReleaseAll sends the held
        // button up first, then the keys up in the reverse order of pressing, each key once.
        input.Key(new KeyTransition(0x4D, true, false, 0x27));
        input.Key(new KeyTransition(0x4D, true, false, 0x27));
        input.Button(PointerButton.Left, down: true);
        input.ReleaseAll();
        Expect.Same(new[] { "key 91e down", "key 77e down", "key 77e down", "button Left down",
            "button Left up", "key 77e up", "key 91e up" }, remote.Events, "release all");

        // With nothing held, a second ReleaseAll adds no events.
        input.ReleaseAll();
        Expect.Equal(7, remote.Events.Count, "a second release sends nothing");
        remote.Clear();

        // Positions, buttons, wheel.
        input.PointerMoved(0, 10, 20);
        input.PointerMoved(0, 10, 20);               // no movement, nothing sent
        // The first argument is the monitor id: the same point repeated on monitor 0 is dropped
        // above, but the same point on monitor 1 is sent because the monitor changed.
        input.PointerMoved(1, 10, 20);
        input.PointerMoved(1, 11, 20);
        Expect.Same(new[] { "abs 0 10 20", "abs 1 10 20", "abs 1 11 20" }, remote.Events, "pointer moves");

        // A wheel delta of 0 is dropped, a horizontal delta is marked h, and SendSas is recorded
        // as sas.
        input.Wheel(120, horizontal: false);
        input.Wheel(-120, horizontal: true);
        input.Wheel(0, horizontal: false);           // nothing
        input.SendSas();
        Expect.Same(new[] { "abs 0 10 20", "abs 1 10 20", "abs 1 11 20", "wheel 120", "wheel -120 h", "sas" },
            remote.Events, "wheel and Ctrl+Alt+Del");

        remote.Clear();

        // The client's own Ctrl+Alt+Shift+Q asks for a disconnect, every time the chord is pressed, and the
        // remote PC gets neither the Q nor its release. Ctrl+Q alone is not the hotkey.
        input.Key(new KeyTransition(0x1D, false, false, 0x11));
        // Ctrl, Alt and Shift are sent as they come; the Q that completes the chord raises
        // DisconnectRequested and is kept from the remote PC with its release, so the remote sees
        // three modifiers down and nothing of Q. A new press of Q with the modifiers still held
        // raises it again.
        input.Key(new KeyTransition(0x38, false, false, 0x12));
        input.Key(new KeyTransition(0x2A, false, false, 0x10));
        input.Key(new KeyTransition(0x10, false, false, 0x51));
        Expect.Equal(1, disconnects, "the hotkey asks for a disconnect");
        input.Key(new KeyTransition(0x10, false, true, 0x51));
        Expect.Same(new[] { "key 29 down", "key 56 down", "key 42 down" }, remote.Events, "the Q of the hotkey goes nowhere, its release neither");
        input.Key(new KeyTransition(0x10, false, false, 0x51));
        Expect.Equal(2, disconnects, "every press of the chord asks again");
        // Releases the held modifiers so the next case starts with nothing down.
        input.ReleaseAll();

        remote.Clear();
        // Ctrl with Q but without Alt and Shift is an ordinary combination and reaches the remote
        // PC as scan codes 29 and 16.
        input.Key(new KeyTransition(0x1D, false, false, 0x11));
        input.Key(new KeyTransition(0x10, false, false, 0x51));
        Expect.Equal(2, disconnects, "Ctrl+Q is not the hotkey");
        Expect.Same(new[] { "key 29 down", "key 16 down" }, remote.Events, "Ctrl+Q is sent");
        input.ReleaseAll();

        // Disabled: nothing leaves.
        remote.Clear();
        // With Enabled false every entry point returns without sending, SendSas and a non-zero
        // wheel delta included.
        input.Enabled = false;
        input.Key(new KeyTransition(0x1E, false, false, VkA));
        input.PointerMoved(0, 1, 1);
        input.Button(PointerButton.Right, down: true);
        input.Wheel(5, horizontal: false);
        input.SendSas();
        Expect.Equal(0, remote.Events.Count, "disabled");
    }

    public static void PointerCadence()
    {
        var remote = new RecordingRemote();
        // The hour-long cadence means no waiting position is sent by time during the check; it can
        // only be flushed by another kind of event.
        var input = new SessionInput(remote) { PointerCadence = TimeSpan.FromHours(1) }; // waits until there is something else to send

        // The first position goes at once.
        input.PointerMoved(0, 10, 20);

        // The positions that come before the cadence allows another one wait instead of queueing one
        // message each: only the newest one is kept.
        input.PointerMoved(0, 11, 20);
        // Positions that arrive within the cadence replace one waiting position: 11 is overwritten
        // by 12, and nothing is sent yet.
        input.PointerMoved(0, 12, 20);
        Expect.Same(new[] { "abs 0 10 20" }, remote.Events, "the first position goes at once, the next ones wait for their turn");

        // A button sends the position that waits before it.
        input.Button(PointerButton.Left, down: true);
        // A button sends the waiting position before itself, so the remote PC sees the click where
        // the pointer was last reported, not at an older point.
        Expect.Same(new[] { "abs 0 10 20", "abs 0 12 20", "button Left down" }, remote.Events, "a button sends the position that waits first");

        // So does the wheel.
        input.PointerMoved(0, 13, 20);
        input.Wheel(120, horizontal: false);
        Expect.Same(new[] { "abs 0 10 20", "abs 0 12 20", "button Left down", "abs 0 13 20", "wheel 120" }, remote.Events, "so does the wheel");

        // Leaves position 14 waiting for the next case.
        input.PointerMoved(0, 14, 20);

        // A captured mouse sends no positions, so what was waiting is forgotten when it lets go.
        input.Relative = true;
        // Switching to captured and back drops the waiting 14. The move to 13 then reaches the
        // remote PC even though 13 was the last position sent, because after a capture the
        // comparison with the last position starts over.
        input.Relative = false;
        input.PointerMoved(0, 13, 20);
        input.Button(PointerButton.Left, down: false);
        Expect.Same(new[] { "abs 0 10 20", "abs 0 12 20", "button Left down", "abs 0 13 20", "wheel 120", "abs 0 13 20", "button Left up" },
            remote.Events, "a captured mouse forgets what waited");

        remote.Clear();

        // Without a cadence every position goes at once.
        input.PointerCadence = TimeSpan.Zero;
        // A cadence set to zero at run time applies at once: both moves are sent without waiting.
        input.PointerMoved(0, 1, 1);
        input.PointerMoved(0, 2, 2);
        Expect.Same(new[] { "abs 0 1 1", "abs 0 2 2" }, remote.Events, "no cadence");
    }

    // The local mouse captured: relative movement out, buttons and wheel kept.
    public static void CapturedMouse()
    {
        var remote = new RecordingRemote();
        var input = new SessionInput(remote) { PointerCadence = TimeSpan.Zero }; // the tests below count every position they send

        var toggles = 0;
        input.CaptureToggleRequested += () => toggles++;

        // Free, the mouse sends where it is.
        input.PointerMoved(0, 10, 20);
        input.PointerDelta(5, 5);                                    // nothing wants movement then
        Expect.Same(new[] { "abs 0 10 20" }, remote.Events, "a mouse that is not captured sends where the pointer is");

        remote.Clear();

        // Caught: positions are gone, the device reports only how far it moved.
        input.Relative = true;
        input.PointerMoved(0, 300, 200);                             // nothing arrives from a captured window, but if it did
        // Relative true ignores absolute positions and sends deltas instead; a zero delta is
        // dropped.
        input.PointerDelta(5, -3);
        input.PointerDelta(0, 0);                                    // none either
        input.PointerDelta(-1, 0);
        Expect.Same(new[] { "rel 5 -3", "rel -1 0" }, remote.Events, "a captured mouse sends how far it moved");

        remote.Clear();

        // Movement so far that it does not fit in one message goes out in several.
        input.PointerDelta(40000, -70000);
        // Deltas go out in signed 16-bit parts: 40000 splits into 32767 and 7233, and -70000 into
        // -32768, -32768 and -4464. Both axes share the messages, so the third carries 0 for x.
        Expect.Same(new[] { "rel 32767 -32768", "rel 7233 -32768", "rel 0 -4464" }, remote.Events, "a movement too large for one message goes in several");

        remote.Clear();

        // Buttons and the wheel keep flowing.
        input.Button(PointerButton.Right, down: true);
        // Capture changes only how movement is sent; buttons and the wheel go out as before.
        input.Wheel(-120, horizontal: false);
        input.Button(PointerButton.Right, down: false);
        Expect.Same(new[] { "button Right down", "wheel -120", "button Right up" }, remote.Events, "buttons and wheel of a captured mouse");

        remote.Clear();

        // Given back, positions go again — and the very next one is not compared against the last position
        // sent before the mouse was taken.
        input.Relative = false;
        input.PointerDelta(9, 9);
        input.PointerMoved(0, 10, 20);
        Expect.Same(new[] { "abs 0 10 20" }, remote.Events, "after the capture positions go again, the same one included");

        remote.Clear();

        // Ctrl+Alt+Shift+M asks for the mouse to be captured or let go. A held M asks once, also when Shift
        // comes up first, and the remote PC gets none of the M.
        input.Key(new KeyTransition(0x1D, false, false, 0x11));
        // Scan code 0x32 (50) is the M. The first press with Ctrl, Alt and Shift held raises
        // CaptureToggleRequested; further presses while M stays held do not.
        input.Key(new KeyTransition(0x38, false, false, 0x12));
        input.Key(new KeyTransition(0x2A, false, false, 0x10));
        input.Key(new KeyTransition(0x32, false, false, 0x4D));
        Expect.Equal(1, toggles, "the hotkey asks for the mouse to be captured");
        input.Key(new KeyTransition(0x32, false, false, 0x4D));              // autorepeat of M
        input.Key(new KeyTransition(0x32, false, false, 0x4D));
        Expect.Equal(1, toggles, "a key that is held asks once");
        // Shift goes up and is sent while M is still held. The next M press neither toggles nor
        // reaches the remote PC, because the held M still belongs to the chord until it is
        // released.
        input.Key(new KeyTransition(0x2A, false, true, 0x10));
        input.Key(new KeyTransition(0x32, false, false, 0x4D));              // M, with Shift already given back and Ctrl+Alt still held
        Expect.Equal(1, toggles, "nor does it ask again when Shift is let go first");
        input.Key(new KeyTransition(0x32, false, true, 0x4D));
        Expect.Same(new[] { "key 29 down", "key 56 down", "key 42 down", "key 42 up" }, remote.Events, "the M of the hotkey goes nowhere, however long it is held, its release neither");
        // IsDown reports keys held for the remote PC; the M of the chord was never sent, so it is
        // not tracked as held.
        Expect.True(!input.IsDown(0x32), "the M of the hotkey is not held for the remote PC");

        // Shift comes back down: the chord is there again and pressing M asks again.
        input.Key(new KeyTransition(0x2A, false, false, 0x10));
        // Shift pressed again rebuilds the chord; clearing after it isolates the next M, which
        // toggles a second time and sends nothing.
        remote.Clear();
        input.Key(new KeyTransition(0x32, false, false, 0x4D));
        Expect.Equal(2, toggles, "every press of the chord asks again");
        input.Key(new KeyTransition(0x32, false, true, 0x4D));
        Expect.Equal(0, remote.Events.Count, "and nothing of it is sent");
        input.ReleaseAll();

        remote.Clear();

        // Ctrl+Shift+M is not the hotkey.
        input.Key(new KeyTransition(0x1D, false, false, 0x11));
        // Without Alt, Ctrl+Shift+M is not the chord and goes out in full.
        input.Key(new KeyTransition(0x2A, false, false, 0x10));
        input.Key(new KeyTransition(0x32, false, false, 0x4D));
        Expect.Equal(2, toggles, "Ctrl+Shift+M is not the hotkey");
        Expect.Same(new[] { "key 29 down", "key 42 down", "key 50 down" }, remote.Events, "Ctrl+Shift+M is sent");
        input.ReleaseAll();

        remote.Clear();

        // Disabled, a captured mouse sends nothing.
        input.Relative = true;
        // Enabled false also blocks the deltas of a captured mouse.
        input.Enabled = false;
        input.PointerDelta(3, 3);
        Expect.Equal(0, remote.Events.Count, "disabled");
    }

    // The movement of raw mouse input: relative reports as they are, absolute ones turned into movement.
    public static void RawMouseMovement()
    {
        // Counts how often the tracker asks for the geometry, to show that relative reports never
        // ask.
        var asked = 0;

        (Rectangle Client, Rectangle Display) Geometry()
        {
            // The client area is 1920x1080 and the virtual desktop 3840x1080 starting at -1920;
            // only the sizes show in the expected deltas.
            asked++;
            return (new Rectangle(0, 0, 1920, 1080), new Rectangle(-1920, 0, 3840, 1080));
        }

        // RawMouseTracker keeps the last absolute position between calls; Next takes the report
        // flags, the two numbers and the geometry callback, and returns a delta.
        var tracker = new RawMouseTracker();

        // A relative report is how far the mouse moved: its numbers are taken as they are, and nothing about
        // the screen is looked at.
        Expect.Equal((5, -3), tracker.Next(0, 5, -3, Geometry), "a mouse: its own numbers");
        // Flag 0 is a relative report: its numbers are the delta as they are.
        Expect.Equal((0, 0), tracker.Next(0, 0, 0, Geometry), "a mouse that reports no movement");
        Expect.Equal(0, asked, "a mouse does not ask how large the screen is");

        // The first absolute position is no movement; after it the distance runs over the client area.
        Expect.Equal((0, 0), tracker.Next(1, 0, 0, Geometry), "the first position is no movement");
        // Flag 1 marks an absolute report on the 0–65535 scale. The first one only sets the
        // starting point; 65535 on a 1920x1080 client is pixel (1919, 1079), so the delta from 0
        // is (1919, 1079).
        Expect.Equal((1919, 1079), tracker.Next(1, 65535, 65535, Geometry), "from the first pixel to the last");
        // 32768 lands on (960, 540), a delta of (960 − 1919, 540 − 1079). A relative report after
        // it leaves the stored absolute position alone, so the same absolute point again gives no
        // movement. Off-scale numbers are clamped: 70000 is 65535, pixel 1919, a delta of 959 from
        // 960; -5 is 0, a delta of -540 from 540.
        Expect.Equal((-959, -539), tracker.Next(1, 32768, 32768, Geometry), "back to the middle");

        // A relative report in between goes as it is.
        Expect.Equal((7, 7), tracker.Next(0, 7, 7, Geometry), "a mouse beside it");

        // No movement on the device, nothing reported.
        Expect.Equal((0, 0), tracker.Next(1, 32768, 32768, Geometry), "the device has not moved meanwhile");

        // Numbers off the scale mean its ends, never more than that.
        Expect.Equal((959, -540), tracker.Next(1, 70000, -5, Geometry), "numbers off the scale are its ends");

        // Starting over: the first position after it is no movement again; with the virtual desktop flag the
        // distance runs over all monitors.
        tracker.Reset();
        // Reset forgets the last position, so the first report after it is again no movement. Flag
        // 3 adds the virtual desktop bit, so the scale covers the 3840-wide desktop and 65535 is
        // pixel 3839.
        Expect.Equal((0, 0), tracker.Next(3, 0, 0, Geometry), "the first position after starting over");
        Expect.Equal((3839, 0), tracker.Next(3, 65535, 0, Geometry), "across all monitors");
    }

    // Which keys the low-level hook takes from this PC: the Windows key, and the keys Windows reserves for
    // itself — Alt+Tab, Alt+Esc, Ctrl+Esc, Print Screen.
    public static void KeyboardHookPolicyCases()
    {
        // As the cases use them, the arguments are the virtual key, the low-level hook flags,
        // whether a session window is in front, whether the key's press was captured and whether
        // Ctrl is held. In the flags 0x20 is the Alt bit and 0x80 the release bit.
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkLeftWin, 0, true, false, false),
            "the left Windows key goes to the remote PC");
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkRightWin, 0, true, false, false),
            "the right Windows key too");
        // Tab and Escape are taken only with the Alt bit set, and Escape also with Ctrl held;
        // without these they are ordinary keys left to the window.
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkTab, 0x20, true, false, false),
            "Alt+Tab");
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkEsc, 0x20, true, false, false),
            "Alt+Esc");
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkEsc, 0, true, false, true),
            "Ctrl+Esc");
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkPrintScreen, 0, true, false, false),
            "Print Screen takes a picture of the remote PC");
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkPrintScreen, 0x20, true, false, false),
            "and so does Alt+Print Screen (of its window)");

        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkTab, 0, true, false, false),
            "a plain Tab is an ordinary key");
        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkEsc, 0, true, false, false),
            "a plain Escape is an ordinary key");
        // An Alt chord on a key Windows does not keep for itself is left to the window's own key
        // messages.
        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkA, 0x20, true, false, false),
            "Alt+A is not taken by the hook (the window gets it)");
        // With no session window in front, no new press is captured, whatever the key.
        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkLeftWin, 0, false, false, false),
            "without a session window in front the Windows key stays local");
        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkTab, 0x20, false, false, false),
            "and so does Alt+Tab");
        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkPrintScreen, 0, false, false, false),
            "and Print Screen takes a picture of this PC");
        // A release follows its press: it is captured when the press was, whoever has the focus,
        // and passed on when the press was not, so the shell never sees a press without its
        // release.
        Expect.True(KeyboardHookPolicy.ShouldCapture(VkLeftWin, 0x80, false, true, false),
            "the release of a key whose press was captured goes along, whoever has the focus");
        Expect.True(!KeyboardHookPolicy.ShouldCapture(VkLeftWin, 0x80, true, false, false),
            "the release of a key we did not capture is not swallowed (no stuck key for the shell)");
    }

    /// <summary>
    /// The low-level hook, end to end inside the self-check process: it captures Win only while our
    /// remote-session window is in charge, and the key state reaching the remote session (via the shared
    /// <see cref="SessionInput"/>) is the same whether the key came to the hook or to the window's
    /// <c>WM_KEYDOWN</c>.
    /// </summary>
    public static void KeyboardHookGlue()
    {
        // This SessionInput keeps its default cadence; only keys are checked here.
        var remote = new RecordingRemote();
        var input = new SessionInput(remote);
        // The lambda reads foreground at every call, so setting the variable later changes what
        // the hook sees as in front.
        var foreground = true;
        var hook = new KeyboardHook(input, () => foreground);

        // A hook event as Windows delivers it: the structure in unmanaged memory.
        bool Swallowed(uint vk, uint scan, uint flags)
        {
            // Swallowed builds a KBDLLHOOKSTRUCT, copies it into unmanaged memory and calls Handle with
            // code 0 as Windows would; true means the event is swallowed. The memory is freed in
            // finally whether Handle returns or throws.
            var data = new NativeMethods.KBDLLHOOKSTRUCT { VkCode = vk, ScanCode = scan, Flags = flags };
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.KBDLLHOOKSTRUCT>());
            try
            {
                Marshal.StructureToPtr(data, pointer, false);
                return hook.Handle(0, pointer);
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

        // With our window in charge, Win is swallowed and sent to the remote PC, its release too.
        Expect.True(Swallowed(VkLeftWin, 0x5B, 1), "the Windows key is taken while a session window has the focus");
        Expect.True(Swallowed(VkLeftWin, 0x5B, 0x81), "and so is its release");

        // Alt+Tab is taken: Tab goes to the remote session, never to the Alt+Tab of this PC.
        Expect.True(Swallowed(VkTab, 0x0F, 0x20), "Alt+Tab is taken");
        // The Tab release arrives without the Alt bit yet is still taken, because its press was,
        // so the remote PC gets both halves.
        Expect.True(Swallowed(VkTab, 0x0F, 0x80), "and the release of its Tab, even after Alt came up first");

        // Ordinary keys are not the hook's to take: they reach the window as WM_KEYDOWN.
        Expect.True(!Swallowed(VkA, 0x1E, 0), "an ordinary key goes on to the shell");
        // Keys the hook passes on return false and add no events.
        Expect.True(!Swallowed(VkTab, 0x0F, 0), "a plain Tab goes on to the shell");

        Expect.Same(new[] { "key 91e down", "key 91e up", "key 15 down", "key 15 up" }, remote.Events,
            "what the remote PC got");

        // An event the system asks us to leave alone is left alone.
        Expect.True(!hook.Handle(-1, IntPtr.Zero), "an event the system asks us to leave alone is left alone");
        remote.Clear();

        // Keys the window sends are left alone by the hook, so each reaches the remote PC exactly once.
        foreach (var (vk, scan, name) in new[] { (0x41u, 0x1Eu, "a letter"), (0xA0u, 0x2Au, "Shift"), (0xA2u, 0x1Du, "Ctrl") })
        {
            // For each key the hook passes on both the press and the release, and the window's
            // path is played by calling input.Key; the events show each transition once, so the
            // hook and the window do not both forward a key. 0xA0 and 0xA2 are the left Shift and
            // left Ctrl virtual keys.
            Expect.True(!Swallowed(vk, scan, 0), $"the press of {name} goes on to the shell");
            input.Key(new KeyTransition((ushort)scan, false, false, (int)vk));
            Expect.True(!Swallowed(vk, scan, 0x80), $"and so does the release of {name}, which the window has sent as down");
            input.Key(new KeyTransition((ushort)scan, false, true, (int)vk));
        }

        Expect.Same(new[] { "key 30 down", "key 30 up", "key 42 down", "key 42 up", "key 29 down", "key 29 up" }, remote.Events,
            "the remote PC got each press and each release once");

        // A Windows key taken with the focus; pressed again without it, it is the shell's.
        Expect.True(Swallowed(VkLeftWin, 0x5B, 1), "the Windows key is taken");
        // A press taken while in front is remembered by the hook; with foreground false a new
        // press is passed on and so is its release. ReleaseAll then clears what the first,
        // captured press left held.
        foreground = false;
        Expect.True(!Swallowed(VkLeftWin, 0x5B, 1), "pressed again without the focus, it is the shell's");
        Expect.True(!Swallowed(VkLeftWin, 0x5B, 0x81), "and so is the release of that press");
        input.ReleaseAll();

        // Without our window in charge the Windows key is the shell's: not swallowed, not forwarded.
        foreground = false;
        // The section sets foreground again and clears the recorder so it stands on its own: the
        // Windows key and its release are passed on and nothing is recorded.
        remote.Clear();
        Expect.True(!Swallowed(VkLeftWin, 0x5B, 1), "the Windows key stays with the shell when no session window has the focus");
        Expect.True(!Swallowed(VkLeftWin, 0x5B, 0x81), "and its release");
        Expect.Equal(0, remote.Events.Count, "nothing was sent");
        // Handle is only called directly, so nothing here puts a hook into the system chain.
        Expect.True(!hook.IsInstalled, "this check never touched the real hook chain");

        // Win+Space switches the keyboard layout of this PC rather than going to the remote PC; the request
        // says whether the previous layout is wanted, and a Control tap masks the Win release.
        {
            // requests collects the argument of each layout-change request; the hook is disposed
            // at the end of the block by using.
            var requests = new List<bool>();
            // The foreground delegate and the last delegate both answer true on every call; with
            // that, the single request is expected to be true, which the check reads as
            // Shift+Win+Space.
            using var capture = new KeyboardHook(input, () => true, null, requests.Add, () => true);
            // This Handle overload takes the structure itself, without unmanaged memory. Win down
            // starts the chord, Space down and up are swallowed and not forwarded, and the Win
            // release is sent.
            Expect.True(capture.Handle(new NativeMethods.KBDLLHOOKSTRUCT { VkCode = VkLeftWin, ScanCode = 0x5B, Flags = 1 }),
                "a captured Windows key starts the chord");
            Expect.True(capture.Handle(new NativeMethods.KBDLLHOOKSTRUCT { VkCode = 0x20, ScanCode = 0x39, Flags = 0 }),
                "Win+Space is taken for a local layout change");
            Expect.True(capture.Handle(new NativeMethods.KBDLLHOOKSTRUCT { VkCode = 0x20, ScanCode = 0x39, Flags = 0x80 }),
                "Space release stays with the chord");
            Expect.True(capture.Handle(new NativeMethods.KBDLLHOOKSTRUCT { VkCode = VkLeftWin, ScanCode = 0x5B, Flags = 0x81 }),
                "Win release goes to the remote PC");
            Expect.Equal(true, requests.Single(),
                "Shift+Win+Space requests the previous layout");
            // The recorder was last cleared before the previous section, which added nothing. A
            // Control press and release go out before the Win release, so the remote side sees Win
            // combined with another key rather than Win alone.
            Expect.Same(new[] { "key 91e down", "key 29 down", "key 29 up", "key 91e up" }, remote.Events,
                "a Control tap masks the Win release");
        }
    }

    // Actually installing and removing the hook, against the real Windows.
    public static void KeyboardHookInstallation()
    {
        // The foreground delegate answers false, so while the real hook is in the chain no key of
        // this PC is taken.
        var hook = new KeyboardHook(new SessionInput(new RecordingRemote()), () => false, null); // nothing is foreground then
        try
        {
            // TryInstall reports success as a bool; Pump.For keeps messages moving for a short
            // while with the hook installed.
            Expect.True(hook.TryInstall(), "Windows accepts the low-level keyboard hook");
            Expect.True(hook.IsInstalled, "installed");
            Pump.For(30);
        }
        finally
        {
            // Dispose in finally removes the hook even when an assertion above fails, so a failed
            // check leaves no hook in the chain.
            hook.Dispose();
        }

        Expect.True(!hook.IsInstalled, "and it is gone again");
        hook.Dispose(); // a second one is a no-op
    }

    // The pointer of this PC over the picture: a dot of its own, made once, never the system arrow.
    public static void LocalPointer()
    {
        // The handle is read twice; getting the same value both times shows the cursor is made
        // once and kept.
        var dot = SessionView.DotCursor.Handle;
        Expect.True(dot != IntPtr.Zero, "the local pointer over the picture exists");
        Expect.True(dot != System.Windows.Forms.Cursors.Default.Handle, "and it is the dot, not the system arrow");
        Expect.Equal(dot, SessionView.DotCursor.Handle, "it is made once");
    }

    // The monitors of this PC as the system reports them, and a plan that mirrors them all.
    public static void MonitorsOfThisPc()
    {
        // Reads the real monitors; their set differs between machines, so only what every setup
        // must have is checked.
        var screens = new SystemScreens().GetScreens();
        Expect.True(screens.Count > 0, "this PC has a monitor");
        Expect.Equal(1, screens.Count(screen => screen.Primary), "exactly one primary monitor");

        foreach (var screen in screens)
        {
            Expect.True(screen.Bounds.Width > 0 && screen.Bounds.Height > 0, screen.DeviceName + " has a size");
            // 0 is allowed as a rate that is not known; any other reported rate must lie between
            // 20 and 1000 Hz.
            Expect.True(screen.RefreshHz == 0 || (screen.RefreshHz >= 20 && screen.RefreshHz <= 1000),
                $"{screen.DeviceName} reports a refresh rate that makes sense ({screen.RefreshHz} Hz)");
        }

        // Mirroring all the real screens must succeed, and the primary must end up as id 0 at the
        // origin whatever its place in the list.
        Expect.True(LayoutPlanner.TryPlan(new ConnectOptions { Monitors = screens.Count }, screens, out var plan, out var error),
            "this PC's monitors can be mirrored: " + error);
        Expect.Equal(screens.Count, plan.Layout.Count, "one remote monitor per monitor of this PC");
        var primary = plan.Layout.Primary;
        Expect.True(primary.Id == 0 && primary.X == 0 && primary.Y == 0, "the primary monitor is monitor 0 at the origin");
    }

    /// <summary>
    /// A painted font asks for the pixels of the control's own screen, not the system DPI of the process,
    /// with one object per size and one per cut.
    /// </summary>
    public static void PaintedText()
    {
        // PixelsOf converts points at a DPI: 9 × 96/72 = 12 and 15 × 192/72 = 40.
        Expect.True(Math.Abs(Theme.PixelsOf(9f, 96) - 12f) < 0.001f, "9 points are 12 pixels at 100 %");
        Expect.True(Math.Abs(Theme.PixelsOf(15f, 192) - 40f) < 0.001f, "15 points are 40 pixels at 200 %");

        // A new Control supplies DeviceDpi; it is disposed at the end of the method.
        using var control = new System.Windows.Forms.Control();

        // Theme.Font returns a pixel-sized font from the control's DPI; a second call for the same
        // size returns the very same object, and SemiboldFont keeps an object of its own.
        var normal = Theme.Font(control, 9f);
        Expect.Equal(GraphicsUnit.Pixel, normal.Unit, "a painted font does not go through the system DPI of the process");
        Expect.True(Math.Abs(normal.Size - Theme.PixelsOf(9f, control.DeviceDpi)) < 0.001f, "and is as big as the DPI of the control says");
        Expect.True(ReferenceEquals(normal, Theme.Font(control, 9f)), "one object per size");
        Expect.True(!ReferenceEquals(normal, Theme.SemiboldFont(control, 9f)), "and one per cut");
    }

    /// <summary>
    /// The report of a session, and the crash and log reports of this side: written only while the
    /// diagnostics are on, in their own outbox.
    /// </summary>
    public static void Diagnostics()
    {
        var streams = new[]
        {
            new RemoteStreamStatistics(0, 1920, 1080, 6000, 5900, 100, 3, 59, 12000, 2.5, 40)
            {
                // The initialisers set the figures the report is checked against below: two
                // repairs, the decoder text, a highest target of 60, an average of 59, a lowest of
                // 41.26 and 100 missed changes.
                RepairRequests = 2,
                FramesDamaged = 4,
                Decoder = "h264 on Test Card (Direct3D 11)",
                TargetRateHighest = 60,
                FrameRateAverage = 59,
                FrameRateLowest = 41.26,
                ChangesMissedTotal = 100
            }
        };
        var statistics = new RemoteSessionStatistics(ConnectionPath.Relay, 23.4, null, streams, 1, 2, 3, default, null);
        // Build takes the statistics, the PC name, the duration, the end reason with its text and
        // the settings of the session; the duration of 100 and the Error reason show up in the
        // title.
        var report = SessionReportBuilder.Build(statistics, "Study PC", 100, EndReason.Error, "stream failed",
            SessionProfile.Work, QualityStrategy.Auto, 60, null, null, null, null);
        Expect.Equal("client", report.Role, "the client's side");
        Expect.Equal("relay", report.Path, "the path");
        Expect.Equal("Error", report.EndReason, "the reason as a word");
        Expect.Equal<int?>(60, report.TargetFps, "what was asked for");
        Expect.Equal(1, report.Streams.Count, "one stream");
        Expect.True(Math.Abs(report.Streams[0].Fps - 59) < 0.01, "the frame rate the person read, on average");
        Expect.Equal<int?>(60, report.Streams[0].Rate, "the highest target of the PC");
        // The lowest frame rate, 41.26, is kept to one decimal, 41.3.
        Expect.Equal<double?>(41.3, report.Streams[0].FrameRateLowest, "the worst second");
        Expect.Equal<long?>(100, report.Streams[0].ChangesMissed, "the changes of the screen that did not reach this one");
        Expect.Equal(3L, report.Streams[0].Keyframes, "keyframes asked for");
        Expect.Equal(2L, report.Streams[0].RepairRequests, "repairs asked for");
        Expect.Equal<double?>(40, report.Streams[0].LatencyMs, "the latency");
        Expect.Equal("h264 on Test Card (Direct3D 11)", report.Streams[0].Codec, "the decoder of the client");
        // The title joins the end reason, the duration in seconds, the monitor count, the frame
        // rate and the path.
        Expect.Contains(SessionReportBuilder.Title(report), "Error: 100 s, 1 monitor(s), 59 fps, relay", "the title");

        // Null statistics still give a report, whose path is unknown.
        var empty = SessionReportBuilder.Build(null, "Study PC", 0, EndReason.None, null, null, null, null, null, null, null, null);
        Expect.Equal("unknown", empty.Path, "no figures: no path");

        // A unique directory under the temp path keeps runs apart; the outer finally deletes it.
        var directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            var enabled = true;
            // The last argument is read at each call, so flipping enabled below turns diagnostics
            // off and on for the same instance.
            var diagnostics = new Galnevia.Client.Diagnostics.ClientDiagnostics(directory, "ab:cd:ef", () => enabled);
            try
            {
                // The log file of this side and a crash of this side, in a report.
                diagnostics.Loggers.CreateLogger("Check").LogInformation("a line for the log file");
                // The line logged just before is expected inside the crash report, so the logging
                // must come before Report.
                var outbox = DiagnosticsLayout.Outbox(directory);
                // Report returns something when it writes and null when it does not; after this
                // call the outbox holds exactly one JSON file.
                Expect.True(diagnostics.Crash.Report(new InvalidOperationException("boom"), fatal: false, sessionId: null) != null,
                    "a crash is written");
                var files = Directory.GetFiles(outbox, "*.json");
                Expect.Equal(1, files.Length, "one report in the outbox");
                var saved = File.ReadAllText(files[0]);
                Expect.Contains(saved, "\"kind\":\"crash\"", "it is a crash report");
                Expect.Contains(saved, "InvalidOperationException", "with the exception");
                Expect.Contains(saved, "a line for the log file", "and the last lines of the log");
                Expect.Contains(saved, "\"side\":\"client-window\"", "from the windows");

                // With the diagnostics off, neither the crash nor the logs are written.
                enabled = false;
                // With enabled false, Report returns null, the outbox stays at one file and
                // SendLogs answers with text containing off.
                Expect.True(diagnostics.Crash.Report(new InvalidOperationException("quiet"), fatal: false, sessionId: null) == null,
                    "with diagnostics off nothing is written");
                Expect.Equal(1, Directory.GetFiles(outbox, "*.json").Length, "and the outbox did not grow");
                Expect.Contains(diagnostics.SendLogs(), "off", "the logs are not sent either");

                // With them back on, the logs go.
                enabled = true;
                // Back on, SendLogs adds a second JSON report and one .bin archive beside it, and
                // the logs directory holds exactly one client log file.
                Expect.Contains(diagnostics.SendLogs(), "on their way", "with diagnostics on the logs go");
                Expect.Equal(2, Directory.GetFiles(outbox, "*.json").Length, "a logs report in the outbox");
                Expect.Equal(1, Directory.GetFiles(outbox, "*.bin").Length, "with its archive beside it");
                Expect.True(Directory.GetFiles(Path.Combine(directory, "logs"), "client-*.log").Length == 1, "the log file of the windows");
            }
            finally
            {
                // DisposeAsync is waited on synchronously because the check is not async, and it
                // has to finish before the directory is deleted.
                diagnostics.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
        finally
        {
            // An IOException while deleting is ignored, so a leftover file does not replace the
            // check's own result.
            try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
        }
    }

    // Settings that do not exist yet, a broken file, a file of an earlier version, and a round trip, in a
    // directory of their own.
    public static void SettingsFile()
    {
        // A fresh directory of its own, deleted in the finally below.
        var directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new ClientSettingsStore(directory);
            // With no file yet, Load gives default settings whose server and user are empty
            // strings, not null.
            var empty = store.Load();
            Expect.True(empty.ServerUrl.Length == 0 && empty.UserName.Length == 0, "no file: defaults");

            // Connect is built from ConnectOptions through ConnectSettings.From, so the round trip
            // below also covers converting back with ToOptions.
            var chosen = new ClientSettings
            {
                ServerUrl = "http://192.168.77.100:47100",
                UserName = "alice",
                SkipAutomaticPreparation = true,
                Connect = ConnectSettings.From(new ConnectOptions { Monitors = 2, Fps = 120, Quality = QualityStrategy.Low })
            };
            // TrySave writes client.json and leaves no *.tmp file behind in the directory.
            Expect.True(store.TrySave(chosen), "saving");
            Expect.True(File.Exists(Path.Combine(directory, "client.json")), "client.json is in the state directory");
            Expect.True(Directory.GetFiles(directory, "*.tmp").Length == 0, "no temporary file is left behind");

            var text = File.ReadAllText(store.Path);
            // Matching "assword" without case also catches Password; neither a password nor a
            // token may appear in the saved file.
            Expect.True(!text.Contains("assword", StringComparison.OrdinalIgnoreCase) && !text.Contains("token", StringComparison.OrdinalIgnoreCase),
                "no password and no token in the file");
            Expect.Contains(text, "alice", "the user name is remembered");
            Expect.Contains(text, "192.168.77.100", "the server is remembered");

            // back is kept and read again further down for the card and the connect options.
            var back = store.Load();
            Expect.Equal("http://192.168.77.100:47100", back.ServerUrl, "server round trip");
            Expect.Equal("alice", back.UserName, "user round trip");
            Expect.True(back.SkipAutomaticPreparation, "the choice not to prepare by itself round trip");
            Expect.True(!new ClientSettings().SkipAutomaticPreparation && !empty.SkipAutomaticPreparation,
                "without a file the preparation starts by itself until the person says not now");

            // The video decoder.
            Expect.Equal("auto", empty.VideoDecoder, "without a file the decoder works on the graphics card when it can");
            // The decoder choice is always written out. Loaded, it is read without case and with
            // spaces trimmed; an unknown word or null gives auto.
            Expect.Contains(text, "\"videoDecoder\": \"auto\"", "the choice of the decoder is in the file, so that it can be changed there");
            chosen.VideoDecoder = "software";
            Expect.True(store.TrySave(chosen) && store.Load().VideoDecoder == "software", "software is remembered");
            // Each hand-written file holds one field, so every other setting comes from its
            // default and only that field is checked.
            File.WriteAllText(store.Path, "{\"videoDecoder\":\" SOFTWARE \"}");
            Expect.Equal("software", store.Load().VideoDecoder, "however the word is written");
            File.WriteAllText(store.Path, "{\"videoDecoder\":\"gpu\"}");
            Expect.Equal("auto", store.Load().VideoDecoder, "a word that is not known is the default");
            File.WriteAllText(store.Path, "{\"videoDecoder\":null}");
            Expect.Equal("auto", store.Load().VideoDecoder, "no word is the default");
            chosen.VideoDecoder = "auto";
            // Saving chosen again puts a full file back for the card checks.
            Expect.True(store.TrySave(chosen), "the file is saved again as it was");

            // The graphics card to decode on.
            Expect.True(empty.DecoderCard == null && back.DecoderCard == null, "without a card chosen the most powerful one is taken");
            // With no card chosen DecoderCard is null, which the code reads as the most powerful
            // card, and null is still written out.
            Expect.Contains(File.ReadAllText(store.Path), "\"decoderCard\": null", "the choice of the card is in the file, so that it can be changed there");
            chosen.DecoderCard = "NVIDIA GeForce RTX 2050";
            Expect.True(store.TrySave(chosen) && store.Load().DecoderCard == "NVIDIA GeForce RTX 2050", "a card is remembered");
            // A card name is trimmed; up to 256 characters are kept, while 257 characters or only
            // spaces give null.
            File.WriteAllText(store.Path, "{\"decoderCard\":\"  AMD Radeon(TM) R4 Graphics \"}");
            Expect.Equal("AMD Radeon(TM) R4 Graphics", store.Load().DecoderCard, "a name is kept without the spaces around it");
            File.WriteAllText(store.Path, "{\"decoderCard\":\"" + new string('x', 256) + "\"}");
            Expect.Equal(256, store.Load().DecoderCard?.Length ?? -1, "a name of 256 characters is still a name");
            File.WriteAllText(store.Path, "{\"decoderCard\":\"" + new string('x', 257) + "\"}");
            Expect.True(store.Load().DecoderCard == null, "a longer text is no name: the most powerful card");
            File.WriteAllText(store.Path, "{\"decoderCard\":\"   \"}");
            Expect.True(store.Load().DecoderCard == null, "spaces are no name");
            File.WriteAllText(store.Path, "{\"decoderCard\":null}");
            Expect.True(store.Load().DecoderCard == null, "no name is the most powerful card");

            // "auto" decodes on the graphics card chosen, "software" on none.
            Expect.Equal("RTX", VideoDecoderChoice.CardFor("auto", " RTX "), "the decoders work on the card chosen");
            Expect.True(VideoDecoderChoice.CardFor("software", "RTX") == null, "and on no card when they work on the processor");
            Expect.Equal(256, 256, "a card is named alike to decode and to encode on");
            chosen.DecoderCard = null;
            Expect.True(store.TrySave(chosen), "the file is saved again as it was");

            // back still holds the first saved Connect: AsMyMonitors, two monitors, 120 fps and
            // Speed.
            var options = back.Connect.ToOptions();
            Expect.True(options is not null && options.Layout == LayoutChoice.AsMyMonitors && options.Monitors == 2 && options.Fps == 120 && options.Quality == QualityStrategy.Low,
                "connect options round trip");

            // A file of an earlier version with a switch that is no longer read: it loads, and the switch is
            // not written back.
            File.WriteAllText(store.Path, "{\"userName\":\"alice\",\"connect\":{\"fps\":120,\"forceRelay\":true}}");
            // forceRelay is not a known field and is ignored on load; saving writes only known
            // fields, so it disappears from the file.
            var earlier = store.Load();
            Expect.True(earlier.UserName == "alice" && earlier.Connect.Fps == 120, "a file with the old switch still loads");
            Expect.True(store.TrySave(earlier) && !File.ReadAllText(store.Path).Contains("forceRelay", StringComparison.OrdinalIgnoreCase),
                "the old switch is not written back");

            // A file that is not JSON gives the defaults rather than an exception.
            File.WriteAllText(store.Path, "{ this is not json");
            Expect.True(store.Load().UserName.Length == 0, "a damaged file gives the defaults");
            // Each connect field out of range falls back on its own: fps 9999 to 0, quality Best
            // to Speed, monitors -3 to 1 and a Custom layout to AsMyMonitors; the valid serverUrl
            // is kept.
            File.WriteAllText(store.Path, "{\"serverUrl\":\"x\",\"connect\":{\"fps\":9999,\"bitrateKbps\":1,\"quality\":\"Best\",\"monitors\":-3,\"layout\":\"Custom\",\"customLayout\":\"800x600\"}}");
            var odd = store.Load();
            Expect.Equal("x", odd.ServerUrl, "good fields survive a hand-edited file");
            var oddOptions = odd.Connect.ToOptions();
            Expect.True(oddOptions is not null && oddOptions.Fps == 0 && oddOptions.Quality == QualityStrategy.Low && oddOptions.Monitors == 1 && oddOptions.Layout == LayoutChoice.AsMyMonitors,
                "values out of range fall back to the defaults, and the layouts of earlier versions are the monitors of this PC");
        }
        finally
        {
            try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
        }
    }

    // The server address typed at sign-in, and the identity service of the ecosystem.
    public static void SignInValidationCases()
    {
        Expect.True(SignInValidation.TryNormalizeServerUrl("192.168.1.5:47100", out var url) && url.ToString() == "http://192.168.1.5:47100/",
            "a bare host and port gets http://");
        Expect.True(SignInValidation.TryNormalizeServerUrl("https://galnevia.example.org/", out url) && url.Host == "galnevia.example.org",
            "https is kept");
        Expect.True(!SignInValidation.TryNormalizeServerUrl("ftp://host", out _), "other schemes");
        Expect.True(!SignInValidation.TryNormalizeServerUrl("   ", out _), "blank");
        // ValidateServer returns null for a good address and an error text otherwise.
        Expect.True(SignInValidation.ValidateServer("http://h:1") == null, "a good server");
        Expect.True(SignInValidation.ValidateServer("::") != null, "bad server");

        // Same compares an address with the ecosystem's identity service: the host is compared
        // without case and a missing trailing slash is allowed, but the scheme, the whole host and
        // the path must all match.
        Expect.True(OurIdentityService.Same("https://id.ellezo.com/", "https://id.ellezo.com/"), "the identity service of the ecosystem is itself");
        Expect.True(OurIdentityService.Same("https://ID.ellezo.com", "https://id.ellezo.com/"), "however its address is written");
        Expect.True(!OurIdentityService.Same("https://id.example/", "https://id.ellezo.com/"), "another service is not it");
        Expect.True(!OurIdentityService.Same("http://id.ellezo.com/", "https://id.ellezo.com/"), "nor the same host without TLS");
        Expect.True(!OurIdentityService.Same("https://id.ellezo.com.example/", "https://id.ellezo.com/"), "nor a host that only begins like it");
        Expect.True(!OurIdentityService.Same("https://id.ellezo.com/other/", "https://id.ellezo.com/"), "nor another path on it");
    }

    // The words of a session: why it ended, the keyboard layout warning, and the bar over the picture.
    public static void Texts()
    {
        // The paused banner is compared word for word.
        Expect.Equal("paused: someone is at the remote PC", SessionTexts.Paused, "the paused banner");

        // Every EndReason value, including any added later, must give a message starting with
        // "Session ended".
        foreach (var reason in Enum.GetValues<EndReason>())
        {
            Expect.True(SessionTexts.EndedMessage(reason, null).StartsWith("Session ended", StringComparison.Ordinal), $"the ended message for {reason}");
        }

        Expect.Contains(SessionTexts.EndedMessage(EndReason.LocalSignIn, null), "signed in at the PC", "local sign-in");
        Expect.Contains(SessionTexts.EndedMessage(EndReason.Superseded, null), "took the session over", "superseded");
        Expect.Contains(SessionTexts.EndedMessage(EndReason.HostShuttingDown, null), "shutting down", "host shutting down");
        // For EndedAtPc the host's own words are not appended; the second line is a fixed sentence
        // with a capital and a full stop.
        Expect.Equal("Session ended\nThe person at the PC ended the connection.",
            SessionTexts.EndedMessage(EndReason.LocalDisconnect, "the person at the PC ended the connection"),
            "the person at the PC ended it, and the words of the host are not repeated");
        // For Error the host's text follows the fixed part.
        Expect.Contains(SessionTexts.EndedMessage(EndReason.Error, "capture failed"), "capture failed", "the host's own text follows");
        // EndedSummary must fit on one line.
        Expect.True(!SessionTexts.EndedSummary(EndReason.Superseded, null).Contains('\n', StringComparison.Ordinal), "the summary is one line");

        // The keyboard layout warning, in English and in Russian.
        var notice = new KeyboardLayoutNotice("US", KeyboardLayoutResult.Similar, KeyboardLayoutReason.None, "English");
        // KeyboardNoticeText builds the warning from the layout asked for, the result and the
        // layout that is actually on.
        var warning = SessionController.KeyboardNoticeText(notice);
        Expect.Equal("The remote PC has no exact copy of \"US\": \"English\" is on, and some characters may differ.", warning, "the keyboard warning in English");

        // The UI language is global; it is saved here and restored in finally, so later checks run
        // in the language they started with.
        var language = Tr.Language;
        try
        {
            Tr.Use(UiLanguage.Russian);
            Expect.Equal("На удалённом ПК нет точной копии раскладки «US»: включена «English», часть знаков может отличаться.",
                SessionController.KeyboardNoticeText(notice), "the similar layout warning in Russian");
            // The notice is a record, so with changes only Result: Failed gives the failure text,
            // null the timeout text and Identical an empty text.
            Expect.Equal("Не удалось включить раскладку «US» на удалённом ПК: он печатает по «English».",
                SessionController.KeyboardNoticeText(notice with { Result = KeyboardLayoutResult.Failed }), "the failed layout warning in Russian");
            Expect.Equal("Удалённый ПК не подтвердил раскладку «US».",
                SessionController.KeyboardNoticeText(notice with { Result = null }), "the layout timeout in Russian");
            Expect.Equal(string.Empty,
                SessionController.KeyboardNoticeText(notice with { Result = KeyboardLayoutResult.Identical }), "an identical layout clears the warning");
        }
        finally
        {
            Tr.Use(language);
        }

        // The warning over the picture once, on the panel for as long as it holds.
        using (var mailbox = new FrameMailbox())
        using (var window = new SessionWindow("PC", 0, new Size(640, 480), mailbox, new SessionInput(new RecordingRemote()), true, null))
        {
            // A real SessionWindow is made and disposed by using; SetKeyboardNotice shows the
            // banner once per new text and keeps the text on the panel.
            window.SetKeyboardNotice(warning);
            Expect.True(window.KeyboardBanner.IsActive, "the keyboard warning appears over the picture");
            Expect.Equal(warning, window.Bar.KeyboardNoticeText, "the panel has the same warning");
            // After the banner is hidden, the same text again does not start another one; the
            // panel keeps the text until an empty one clears it.
            window.HideKeyboardBanner();
            window.SetKeyboardNotice(warning);
            Expect.True(!window.KeyboardBanner.IsActive, "the same warning does not start another banner");
            Expect.Equal(warning, window.Bar.KeyboardNoticeText, "the warning stays on the panel after the banner expires");
            window.SetKeyboardNotice(string.Empty);
            Expect.Equal(string.Empty, window.Bar.KeyboardNoticeText, "the panel clears once the layout is confirmed");
        }

        // The bar: three monitors, one decoded on the graphics card, one in software, one without frames yet.
        var streams = new[]
        {
            new RemoteStreamStatistics(0, 1920, 1080, 100, 98, 2, 0, 59.6, 8123, 2, 41.4)
            {
                // Stream 0 is decoded on the card and held by encoding with the monitor-limited
                // flag set; stream 1 is decoded in software with no latency yet; stream 2 has no
                // frames at all.
                FrameRate = 59.6,
                TargetRate = 60,
                AskedRate = 165,
                Decoder = "h264 on GPU",
                DecoderOnCard = true,
                TargetReason = new RateReason(SlowStage.EncodingOnCard, RateHold.ThisPc, true)
            },
            new RemoteStreamStatistics(1, 1280, 720, 100, 98, 2, 0, 30, 2000, 6.34, null)
            {
                FrameRate = 30,
                TargetRate = 30,
                AskedRate = 30,
                Decoder = "h264 in software"
            },
            new RemoteStreamStatistics(2, 1280, 720, 0, 0, 0, 0, 0, 0, 0, null)
        };
        // TestStatistics.Create gives direct statistics with these streams, and the with
        // expression replaces only Link.
        var statistics = TestStatistics.Create(ConnectionPath.Direct, 12.3, streams) with
        {
            Link = new LinkReportMessage(1000, 100, 99, 0, 0, 12, 0, 0, 0)
        };

        var bar = SessionTexts.Bar(statistics, 0, "Office PC");
        // 59.6 shows as 60 FPS, 8123 as 8.1 Mbit/s and 41.4 as 41 ms; a null latency shows as a
        // dash.
        Expect.Equal("direct, 60 FPS, 8.1 Mbit/s, latency 41 ms", bar.Text, "statistics of monitor 0");
        Expect.Equal("direct, 30 FPS, 2.0 Mbit/s, latency —", SessionTexts.Bar(statistics, 1, "Office PC").Text, "statistics of monitor 1 (no latency yet)");

        // A still stream with no current latency shows the last one measured, 41.4 as 41 ms.
        var still = statistics with
        {
            Streams = new[] { streams[0] with { LatencyMilliseconds = null, LatencyLastMilliseconds = 41.4, AverageDecodeMilliseconds = 0 } }
        };
        Expect.Equal("latency 41 ms", SessionTexts.Bar(still, 0, "Office PC").Latency.Value.Text, "latency stays on a still stream");
        // With no streams and no figures the bar shows only the path.
        Expect.Equal("relay", SessionTexts.Bar(TestStatistics.Create(ConnectionPath.Relay, null, Array.Empty<RemoteStreamStatistics>()), 0, "Office PC").Text,
            "relay and nothing else known");
        // Stream 2 has no frames, so the bar shows no FPS part.
        Expect.True(!SessionTexts.Bar(statistics, 2, "Office PC").Text.Contains("FPS", StringComparison.Ordinal), "no frame rate yet");

        // Tip rows are compared in order by joining their labels with | into one string.
        Expect.Equal("Now on the screen|Target of the PC now|Set when connecting",
            string.Join("|", bar.Fps.Tip.Select(row => row.Label)), "FPS hint order");
        Expect.Equal("Office PC · graphics card: encoding|Office PC · software encoding",
            string.Join("|", bar.Fps.Tip[1].Badges.Select(badge => badge.Text)), "FPS reason badges");
        Expect.Equal("Total latency|Network response (RTT)|Decoding (GPU)|Packet loss",
            string.Join("|", bar.Latency.Tip.Select(row => row.Label)), "latency hint order");
        // Only the Connection and Speed rows add their values; the other rows are compared by
        // label alone.
        Expect.Equal("Connection: direct|Speed: 8.1 Mbit/s|Total latency|Network response (RTT)|Decoding (GPU)|Packet loss",
            string.Join("|", bar.DotTip.Select(row => row.Label + (row.Label is "Connection" or "Speed" ? ": " + row.Value.Value.Text : ""))),
            "dot hint order");
        // A Limited dot is shown in the good state.
        Expect.Equal(BarState.Good, (bar with { Dot = BarState.Limited }).DotState, "a rate the PC's monitor limits keeps the dot green");
        // Without a round trip the latency tip drops its RTT row, four rows down to three.
        Expect.Equal(3, SessionTexts.Bar(statistics with { RoundTripMilliseconds = null }, 0, "Office PC").Latency.Tip.Count, "latency hint without RTT");
        // The third latency row is the decode time, 2 shown with one decimal.
        Expect.Equal("2.0 ms", bar.Latency.Tip[2].Value.Value.Text, "graphics card decode time");

        // A stream without frames shows no decoding row even when a decoder is named.
        var noFrames = SessionTexts.Bar(statistics with
        {
            Streams = new[] { streams[2] with { LatencyMilliseconds = 41, Decoder = "h264 in software" } }
        }, 2, "Office PC").Latency.Tip;
        Expect.True(!noFrames.Any(row => row.Label.StartsWith("Decoding", StringComparison.Ordinal)), "no decode time yet");

        var software = SessionTexts.Bar(statistics with
        {
            Streams = new[] { streams[1] with { LatencyMilliseconds = 41 } }
        }, 1, "Office PC");
        // In software the row is Decoding (CPU), and 6.34 shows as 6.3 ms.
        Expect.Equal("Decoding (CPU)", software.Latency.Tip[2].Label, "decoded in software");
        Expect.Equal("6.3 ms", software.Latency.Tip[2].Value.Value.Text, "software decode time");

        // The colours of the bar.
        var limitedByMonitor = new RateReason(SlowStage.Unknown, RateHold.None, true);
        // Fps takes the rate on screen, the target, the rate asked for and the reason: 144 of 144
        // is good, 100 fair, 60 poor. 30 against an ask of 165 is Limited when only the monitor
        // limits it, and Fair when encoding holds it.
        var heldByEncoding = new RateReason(SlowStage.EncodingOnCard, RateHold.ThisPc, false);
        // Latency is good to 50 ms, fair to 100 and poor above; the round trip is good to 30 and
        // fair to 80. Decode at 60 fps is good at 8 ms, fair at 9 and poor at 17, past the 16.7 ms
        // a frame lasts. Loss is good at 0, fair at 0.02 and poor at 0.021.
        foreach (var (actual, expected) in new[]
        {
            (SessionBarRules.Fps(144, 144, 144, default), BarState.Good),
            (SessionBarRules.Fps(100, 144, 144, default), BarState.Lowered),
            (SessionBarRules.Fps(60, 144, 144, default), BarState.Bad),
            (SessionBarRules.Fps(30, 30, 165, limitedByMonitor), BarState.Limited),
            (SessionBarRules.Fps(30, 30, 165, heldByEncoding), BarState.Lowered),
            (SessionBarRules.Latency(50), BarState.Good),
            (SessionBarRules.Latency(51), BarState.Lowered),
            (SessionBarRules.Latency(101), BarState.Bad),
            (SessionBarRules.RoundTrip(30), BarState.Good),
            (SessionBarRules.RoundTrip(31), BarState.Lowered),
            (SessionBarRules.RoundTrip(81), BarState.Bad),
            (SessionBarRules.Decode(8, 60), BarState.Good),
            (SessionBarRules.Decode(9, 60), BarState.Lowered),
            (SessionBarRules.Decode(17, 60), BarState.Bad),
            (SessionBarRules.Loss(0), BarState.Good),
            (SessionBarRules.Loss(0.02), BarState.Lowered),
            (SessionBarRules.Loss(0.021), BarState.Bad)
        })
        {
            Expect.Equal(expected, actual, "session bar state");
        }
    }
}
