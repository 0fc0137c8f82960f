/*
 * Self-checks for the picture pipeline. Each check publishes test patterns made by
 * TestPatterns.Quadrants into a FrameMailbox and then either reads pixels back from an off-screen
 * surface or runs the message loop with Pump.Until until the window's view reports the picture
 * drawn. Failures surface as exceptions from Expect, Pump or ExpectColor. WindowDrawing and
 * WindowDrawingTheOldWay share DrawIntoAWindow and differ only in whether the shared graphics
 * device was turned off first; every window is prepared and given handles without being shown.
 */
using System.Diagnostics;
using System.Drawing;
using Galnevia.Client.Rendering;
using Galnevia.Client.UI;

namespace Galnevia.Client.SelfCheck;

/// <summary>Checks of the rendering pipeline: the mailbox, the drawing and the window.</summary>
internal static class RenderChecks
{
    /// <summary>
    /// Checks that the mailbox copies pictures on publish, lends one picture at a time, keeps only
    /// the newest and counts the pictures it replaced unseen.
    /// </summary>
    public static void Mailbox()
    {
        using var mailbox = new FrameMailbox();
        // The first argument of TryAcquire is the number the caller already has: later on, 3 is
        // refused for picture 3 while 0 gets it again.
        Expect.True(!mailbox.TryAcquire(0, out _), "an empty mailbox gives nothing");

        // A stride of 300 is wider than 64 × 4 = 256, so each row carries 44 padding bytes; the
        // lease must keep the stride, not recompute it.
        var first = TestPatterns.Quadrants(64, 32, 300);
        mailbox.Publish(first, 64, 32, 300, captureMicros: 1111);
        // If the mailbox kept a reference instead of a copy, the pixel checks below would read
        // zeros.
        Array.Clear(first);  // the mailbox must have copied the pixels

        Expect.True(mailbox.TryAcquire(0, out var lease), "the first picture");
        Expect.Equal(1L, lease.Number, "numbered from 1");
        Expect.Equal(64, lease.Width, "width");
        Expect.Equal(32, lease.Height, "height");
        Expect.Equal(300, lease.Stride, "stride");
        Expect.Equal(1111L, lease.CaptureMicros, "capture time travels with the picture");
        // Pixels are in B, G, R, A order, so byte 2 is the red of pixel (0,0).
        Expect.Equal(TestPatterns.TopLeft.Item3, lease.Pixels[2], "red channel of the first pixel");
        // Row 31 starts at 31 × 300 = 9300, column 63 adds 252, and +1 selects green: byte 9553.
        Expect.Equal(TestPatterns.BottomRight.Item2, lease.Pixels[31 * 300 + 63 * 4 + 1], "green channel of the last pixel");

        // The lease from above has not been disposed yet.
        Expect.True(!mailbox.TryAcquire(0, out _), "only one picture is lent at a time");
        var second = new byte[300 * 32];
        Array.Fill(second, (byte)255);
        mailbox.Publish(second, 64, 32, 300, captureMicros: 2222);
        // These two publishes get numbers 2 and 3; number 2 is replaced before anyone acquires it,
        // which is the one drop counted below.
        mailbox.Publish(second, 64, 32, 300, captureMicros: 3333);  // the renderer does not look in between
        // Publishing while a picture is lent must not write into the lent buffer.
        Expect.Equal(TestPatterns.TopLeft.Item3, lease.Pixels[2], "the lent picture is intact");

        // Disposing the lease returns it; until then TryAcquire keeps failing.
        lease.Dispose();
        Expect.True(mailbox.TryAcquire(1, out var newest), "the newest picture");
        Expect.Equal(3L, newest.Number, "the newest wins");
        Expect.Equal(3333L, newest.CaptureMicros, "its capture time");
        newest.Dispose();
        Expect.Equal(3L, mailbox.Published, "published");
        Expect.Equal(1L, mailbox.Dropped, "the picture in between was dropped");
        Expect.True(!mailbox.TryAcquire(3, out _), "the same picture is not handed out twice");

        // Asking with 0 again hands out picture 3 even though it was already given out, which a
        // renderer needs after losing its surface.
        Expect.True(mailbox.TryAcquire(0, out var again), "a renderer that lost its surface can ask for the newest again");
        again.Dispose();

        // A picture whose pixels do not add up must never be published.
        mailbox.Publish(new byte[10], 64, 32, 64 * 4, 0);                  // shorter than the picture
        // 10 bytes cannot hold 32 rows of 256 bytes, and a width of 0 holds no pixels; neither
        // publish may raise the count.
        mailbox.Publish(new byte[1000], 0, 32, 256, 0);                    // nothing in it
        Expect.Equal(3L, mailbox.Published, "pictures that do not add up are ignored");
    }

    /// <summary>The picture reaches the surface the user sees, scaled, the right way round, with black bars.</summary>
    public static void OffscreenDrawing()
    {
        using var mailbox = new FrameMailbox();
        // A 320 × 180 picture with tight rows (stride 1280) and capture time 1.
        mailbox.Publish(TestPatterns.Quadrants(320, 180, 320 * 4), 320, 180, 320 * 4, 1);

        // A 16:10 window, taller than the picture: black bars above and below.
        var image = OffscreenSurface.Render(mailbox, new Size(640, 400));
        // Scale is min(640/320, 400/180) = 2, so the picture is 640 × 360 with 20-pixel bars at
        // rows 0–19 and 380–399; the sampled points sit in the middle of each part.
        Expect.Equal(640, image.Width, "surface width");
        Expect.Equal(400, image.Height, "surface height");
        ExpectColor(image, 320, 5, Black, "bar above the picture");
        ExpectColor(image, 320, 394, Black, "bar below the picture");
        ExpectColor(image, 80, 60, TestPatterns.TopLeft, "top left quadrant");
        ExpectColor(image, 560, 60, TestPatterns.TopRight, "top right quadrant");
        ExpectColor(image, 80, 340, TestPatterns.BottomLeft, "bottom left quadrant");
        ExpectColor(image, 560, 340, TestPatterns.BottomRight, "bottom right quadrant");
        // The surface must not inherit a transparent alpha from the source.
        Expect.Equal<byte>(255, image.PixelAt(80, 60).A, "the picture is opaque");

        // A portrait window: black bars above and below.
        image = OffscreenSurface.Render(mailbox, new Size(320, 400));
        // Scale is min(320/320, 400/180) = 1, so the picture keeps its size and sits at rows
        // 110–289; row 10 is bar and row 150 is the top half.
        ExpectColor(image, 160, 10, Black, "portrait: bar above");
        ExpectColor(image, 40, 150, TestPatterns.TopLeft, "portrait: top left quadrant (scale 1)");
        ExpectColor(image, 280, 150, TestPatterns.TopRight, "portrait: top right quadrant");

        // A picture that is itself narrow: bars on the left and the right.
        using var narrow = new FrameMailbox();
        // At scale min(400/100, 200/200) = 1 the 100-pixel-wide picture is centred at columns
        // 150–249, leaving 150-pixel bars on each side.
        narrow.Publish(TestPatterns.Quadrants(100, 200, 400), 100, 200, 400, 1);
        image = OffscreenSurface.Render(narrow, new Size(400, 200));
        ExpectColor(image, 20, 100, Black, "pillarbox: bar on the left");
        ExpectColor(image, 380, 100, Black, "pillarbox: bar on the right");
        ExpectColor(image, 160, 50, TestPatterns.TopLeft, "pillarbox: top left quadrant");
        ExpectColor(image, 240, 150, TestPatterns.BottomRight, "pillarbox: bottom right quadrant");
    }

    /// <summary>A window: created hidden, resized, put into full screen and back.</summary>
    public static void WindowDrawing() => DrawIntoAWindow(oldWay: false);

    /// <summary>The window that is shown at once: the newest picture reaches the screen, with and without waiting for the refresh.</summary>
    public static void WindowShowingAtOnce()
    {
        // Same window setup as DrawIntoAWindow, but this check measures how quickly the newest
        // picture is drawn in each presentation mode.
        using var mailbox = new FrameMailbox();
        using var window = new SessionWindow("self-check", 0, new Size(320, 180), mailbox,
            new Input.SessionInput(new RecordingRemote()), waitForVerticalBlank: true);
        window.PrepareWindowed(new Rectangle(0, 0, 1920, 1040), 0);
        window.CreateHandles();
        Expect.True(window.View.HasRenderer, "the view starts its renderer with its window");
        Expect.True(!window.Visible, "the window was not shown");

        var picture = TestPatterns.Quadrants(320, 180, 320 * 4);
        // Running true, false, true checks switching the mode in both directions on the same
        // window.
        foreach (var showAtOnce in new[] { true, false, true })
        {
            var timer = Stopwatch.StartNew();
            mailbox.ShowAtOnce = showAtOnce;
            // Each capture time is Published + 1, so every picture carries a distinct, rising
            // value; earlier ones may be dropped, but the last must be drawn.
            for (var i = 0; i < 30; i++)
                mailbox.Publish(picture, 320, 180, 320 * 4, captureMicros: mailbox.Published + 1);

            // The wait gets whatever remains of the five-second budget after publishing; Math.Max
            // keeps the timeout from going negative.
            Pump.Until(() => window.View.LastDrawnNumber == mailbox.Published,
                showAtOnce ? "the newest picture drawn at once" : "the newest picture drawn with the refresh",
                Math.Max(0, 5000 - (int)timer.ElapsedMilliseconds));
            // Measured on the same timer, so publishing time counts against the budget too.
            Expect.True(timer.ElapsedMilliseconds <= 5000, "the newest picture was drawn within five seconds");
        }

        Notes.Add($"the window was drawn through {window.View.RendererSurface}");
        // Tearing is only reported when the window actually draws through a swap chain.
        if (window.View.RendererSurface == "swap chain")
        {
            var card = GraphicsDevice.Shared.Current;
            if (card is not null)
                Notes.Add($"tearing is {(card.AllowTearing ? "allowed" : "not allowed")}");
        }
    }

    /// <summary>With the shared graphics device turned off the window still shows its pictures, the old way.</summary>
    public static void WindowDrawingTheOldWay()
    {
        // Held in a using, so it is disposed after DrawIntoAWindow returns, even when an
        // expectation throws.
        using var off = GraphicsDevice.Shared.TurnOff("the self-check draws the old way");
        DrawIntoAWindow(oldWay: true);
    }

    /// <summary>
    /// Drives one hidden window through its first picture, a publish burst, a resize and a
    /// full-screen round trip. Each step waits for FramesDrawn to pass a value read before the
    /// step, so only a fresh draw counts.
    /// </summary>
    private static void DrawIntoAWindow(bool oldWay)
    {
        using var mailbox = new FrameMailbox();
        using var window = new SessionWindow("self-check", 0, new Size(320, 180), mailbox,
            new Input.SessionInput(new RecordingRemote()), waitForVerticalBlank: true);
        window.PrepareWindowed(new Rectangle(0, 0, 1920, 1040), 0);
        window.CreateHandles();
        Expect.True(window.View.HasRenderer, "the view starts its renderer with its window");
        Expect.True(!window.Visible, "the window was not shown");

        var picture = TestPatterns.Quadrants(320, 180, 320 * 4);
        mailbox.Publish(picture, 320, 180, 320 * 4, captureMicros: 1);
        Pump.Until(() => window.View.FramesDrawn > 0, "the first picture drawn by Direct2D into the window");
        // Presentation reporting and stall watching apply only to windows that are shown.
        Expect.True(!mailbox.Presentation().HasValue, "a hidden test window does not report a picture as presented");
        Expect.True(!mailbox.Watched, "a hidden test window is not watched for presentation stalls");
        if (oldWay)
            Expect.Equal("window target", window.View.RendererSurface,
                "without the shared device the window is shown the old way");
        else
        {
            var card = GraphicsDevice.Shared.Current;
            // A swap chain is required only with a hardware card; otherwise the surface used is
            // noted rather than failed.
            if (card is not null && card.IsHardware)
                Expect.Equal("swap chain", window.View.RendererSurface,
                    "the window is shown through a swap chain of the shared device");
            else
                Notes.Add($"no graphics card here: the window was drawn through {window.View.RendererSurface}");
        }

        // Publishing is immediate: it never waits for the screen. Much bigger pictures than the
        // window holds, many times over: the decoder must not be the one that waits.
        var big = TestPatterns.Quadrants(1280, 720, 1280 * 4);
        // Each picture is 1280 × 720 × 4 = 3,686,400 bytes, so 100 publishes copy about 369 MB
        // within the 2.5-second limit.
        var timer = Stopwatch.StartNew();
        for (var i = 0; i < 100; i++)
            mailbox.Publish(big, 1280, 720, 1280 * 4, captureMicros: 100 + i);
        timer.Stop();
        Expect.True(timer.ElapsedMilliseconds < 2500, $"publishing 100 pictures took {timer.ElapsedMilliseconds} ms: the decoder must not wait for the screen");

        Pump.Until(() => window.View.LastDrawnNumber == mailbox.Published, "the newest picture reaches the screen");

        // Resizing makes the renderer draw again.
        var before = window.View.FramesDrawn;
        // FramesDrawn is read before the resize so that any draw it causes is seen.
        window.ClientSize = new Size(500, 300);
        Pump.Until(() => window.View.FramesDrawn > before, "a redraw after the window was resized");

        // Full screen recreates the window and the renderer with it: the view must get a new
        // one and the window must draw again.
        window.ToggleFullScreen();
        Expect.True(window.IsFullScreen, "full screen on");
        // The old renderer went away with the recreated window, so the count is read only once the
        // new one exists.
        Pump.Until(() => window.View.HasRenderer, "the renderer after the window was recreated");
        before = window.View.FramesDrawn;
        // A new picture with its own capture time gives the new renderer something to draw.
        mailbox.Publish(picture, 320, 180, 320 * 4, captureMicros: 999);
        Pump.Until(() => window.View.FramesDrawn > before, "a picture drawn after the switch to full screen");

        window.ToggleFullScreen();
        Expect.True(!window.IsFullScreen, "full screen off");
        before = window.View.FramesDrawn;
        mailbox.Publish(picture, 320, 180, 320 * 4, captureMicros: 1000);
        Pump.Until(() => window.View.FramesDrawn > before, "a picture drawn after the switch back to a window");
    }

    /// <summary>
    /// Stored in B, G, R order to match PixelAt.
    /// </summary>
    private static readonly (byte B, byte G, byte R) Black = (0, 0, 0);

    /// <summary>
    /// Allows each colour channel to differ by up to 3 from the expected value, but alpha must be
    /// exactly 255; the exception message gives the position and both colours.
    /// </summary>
    private static void ExpectColor(OffscreenImage image, int x, int y, (byte B, byte G, byte R) expected, string what)
    {
        // A few values off is allowed.
        var (b, g, r, a) = image.PixelAt(x, y);
        if (Math.Abs(b - expected.B) > 3 || Math.Abs(g - expected.G) > 3 || Math.Abs(r - expected.R) > 3 || a != 255)
            throw new SelfCheckException(
                $"{what}: at ({x},{y}) expected B{expected.B} G{expected.G} R{expected.R} A255, got B{b} G{g} R{r} A{a}");
    }
}
