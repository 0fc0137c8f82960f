/*
 * Runs one background thread per window that turns pictures from a FrameMailbox into presented
 * frames. The UI side only sets fields and signals _wake: Resize packs the size, RequestRepaint
 * and the mailbox's FrameReady raise the wake, and the upscaler is swapped atomically. On each
 * wake Run checks the size and visibility and keeps a surface that matches the shared card,
 * dropping it when the card is replaced. It then takes the newest picture, uploads it through a
 * FrameDrawer, draws and presents, and records timings in RenderTimes and counts in a
 * VideoProcessingSnapshot. Failures drop the surface and retry; ten in a row end the thread and
 * raise Failed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galnevia.Client.Core;
using Galnevia.Client.Native;
using Vortice.Direct2D1;
using Drawing = System.Drawing;

namespace Galnevia.Client.Rendering;

/// <summary>
/// The picture of one window: a thread of its own draws the newest picture of a mailbox, through
/// a swap chain on the shared card or, without one, a render target on the window itself.
/// </summary>
internal sealed class HwndRenderer : IDisposable
{
    /// <summary>
    /// Failures in a row before this renderer gives up and reports <see cref="Failed"/>.
    /// </summary>
    private const int MaxConsecutiveFailures = 10;

    private readonly nint _window;
    private readonly FrameMailbox _mailbox;
    private readonly bool _waitForVerticalBlank;
    private readonly Thread _thread;
    /// <summary>
    /// Auto-reset, so several signals that arrive before the thread waits lead to a single pass of
    /// the loop.
    /// </summary>
    private readonly AutoResetEvent _wake = new(initialState: false);

    /// <summary>Size packed as width<<32 | height, so that reads and writes are single atomic loads.</summary>
    private long _size;
    private long _framesDrawn;
    private long _lastNumber;
    /// <summary>
    /// Starts true so that the first pass draws even without a new picture.
    /// </summary>
    private volatile bool _repaint = true;
    private volatile bool _stop;
    private int _started;
    private int _disposed;
    /// <summary>
    /// Kept as an int so that Interlocked and Volatile can read and swap it from any thread.
    /// </summary>
    private int _upscaler;

    /// <summary>Set once the shader warm-up has been started for this renderer.</summary>
    private int _warmupObserved;

    /// <summary>Which kind of surface the window presents through.</summary>
    private volatile string _surface = string.Empty;

    public event Action<string>? Failed;

    /// <summary>
    /// Raised with the picture's own size when it changes.
    /// </summary>
    public event Action<Drawing.Size>? PictureSizeChanged;

    public HwndRenderer(
        nint window,
        Drawing.Size clientSize,
        FrameMailbox mailbox,
        bool waitForVerticalBlank,
        VideoUpscaler upscaler = VideoUpscaler.Linear)
    {
        ArgumentNullException.ThrowIfNull(mailbox);
        _window = window;
        _mailbox = mailbox;
        _waitForVerticalBlank = waitForVerticalBlank;
        // An undefined value, such as a cast from an unknown number, becomes Off.
        _upscaler = Enum.IsDefined(upscaler) ? (int)upscaler : (int)VideoUpscaler.Linear;

        // Start compiling the spatial shaders early, so that the first frame does not wait for them.
        ObserveShaderWarmup();

        // The packed size is set before the thread exists; the thread only runs once Start is
        // called.
        Resize(clientSize);
        // A background thread does not keep the process alive once the windows are closed.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Galnevia render",
            Priority = ThreadPriority.AboveNormal
        };
    }

    public long FramesDrawn => Interlocked.Read(ref _framesDrawn);

    /// <summary>"swap chain" or "window target": how the window presents; empty before the first surface.</summary>
    public string Surface => _surface;

    /// <summary>
    /// The spatial upscaling the window applies to its pictures; values that are not defined fall
    /// back to off. A change starts the shader warm-up where needed and draws again.
    /// </summary>
    public VideoUpscaler Upscaler
    {
        get => (VideoUpscaler)Volatile.Read(ref _upscaler);
        set
        {
            var wanted = Enum.IsDefined(value) ? value : VideoUpscaler.Linear;
            // Exchange returns the old value; setting the value already in force does nothing, so
            // neither a warm-up nor a repaint is asked for.
            if (Interlocked.Exchange(ref _upscaler, (int)wanted) == (int)wanted)
                return;
            ObserveShaderWarmup();
            RequestRepaint();
        }
    }

    /// <summary>
    /// The latest state of the video processing, with the numbers of pictures that were
    /// processed, bypassed or fell back.
    /// </summary>
    public VideoProcessingSnapshot VideoProcessing => Volatile.Read(ref _videoProcessing);

    private void ObserveShaderWarmup()
    {
        // Only upscalers that use compiled shaders need a warm-up, and only once.
        if (Upscaler is not (VideoUpscaler.Auto or VideoUpscaler.Fsr1 or VideoUpscaler.Nis) ||
            Interlocked.Exchange(ref _warmupObserved, 1) != 0)
            return;
        // Asks for one more draw once the compile ends, whether it succeeded or not, on a
        // thread-pool thread.
        SpatialShaders.Warmup().ContinueWith(task =>
        {
            // A failed warm-up is observed and ignored; a stopped renderer asks for nothing.
            _ = task.Exception;
            if (_stop)
                return;
            try
            {
                // The catch covers a repaint after Dispose, when _wake is already disposed and Set
                // throws ObjectDisposedException.
                RequestRepaint();
            }
            catch (ObjectDisposedException)
            {
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    private VideoProcessingSnapshot _videoProcessing;

    /// <summary>
    /// Number of the most recent picture uploaded for drawing.
    /// </summary>
    public long LastNumber => Interlocked.Read(ref _lastNumber);

    public void Start()
    {
        // A second Start does nothing; the thread can only be started once.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        // Subscribed before the thread starts and followed by a Set, so the first pass runs at
        // once.
        _mailbox.FrameReady += OnFrameReady;
        _thread.Start();
        _wake.Set();
    }

    /// <summary>
    /// The window's client size; the surface follows on the render thread.
    /// </summary>
    public void Resize(Drawing.Size clientSize)
    {
        // Negative sizes become 0. A size of 1920×1080 packs to 1920<<32 | 1080, and the uint cast
        // keeps the height's sign bits out of the width.
        Interlocked.Exchange(ref _size,
            ((long)Math.Max(0, clientSize.Width) << 32) | (uint)Math.Max(0, clientSize.Height));
        // _repaint is set before the wake, so the woken thread sees it.
        _repaint = true;
        _wake.Set();
    }

    /// <summary>
    /// Draw again even when no new picture arrived.
    /// </summary>
    public void RequestRepaint()
    {
        _repaint = true;
        _wake.Set();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // _stop is set before the wake so that the loop, once woken, sees it and leaves.
        _stop = true;
        _mailbox.FrameReady -= OnFrameReady;
        // The mailbox is told nobody watches any more, since the loop that sets Watched is ending.
        _mailbox.Watched = false;
        _wake.Set();
        // The join is skipped on the render thread itself, for example when a Failed handler
        // disposes the renderer, because waiting for itself would hang; otherwise it waits at most
        // three seconds.
        if (Volatile.Read(ref _started) != 0 && !ReferenceEquals(Thread.CurrentThread, _thread))
            _thread.Join(TimeSpan.FromSeconds(3));
        // After this, Set throws ObjectDisposedException, which the repaint callbacks catch.
        _wake.Dispose();
    }

    private void OnFrameReady() => _wake.Set();

    private Drawing.Size CurrentSize()
    {
        var packed = Interlocked.Read(ref _size);
        // Reverses the packing in Resize: the high 32 bits are the width and the low 32 bits the
        // height.
        return new Drawing.Size((int)(packed >> 32), (int)(packed & 0xFFFFFFFF));
    }

    /// <summary>
    /// The render loop: keeps a surface for the current card and size, uploads new pictures and
    /// draws them, and gives up after too many failures in a row.
    /// </summary>
    private void Run()
    {
        // The lease is reused across passes; TryAcquire fills it.
        var timing = default(FrameLease);
        // A drawer without a card, until the first surface replaces it.
        var drawer = new FrameDrawer(null);
        IWindowSurface? surface = null;
        var surfaceSize = Drawing.Size.Empty;
        // Fed by Uploaded and Finished below and reset with every new surface; it reports sizes
        // through ReportPictureSize.
        var presentation = new WindowPresentation(_mailbox, ReportPictureSize);
        // Number of the last picture taken from the mailbox; zero, as after a new surface, lets
        // the current picture be taken again.
        long drawnNumber = 0;
        // Whether the last present found the window covered; while true, the mailbox is not marked
        // as watched.
        var occluded = false;

        // Failures in a row; reaching the limit gives up on this window
        var consecutiveFailures = 0;
        // The drawer picture number last counted, so repaints of the same picture are not counted
        // twice.
        long countedNumber = 0;
        long processedPictures = 0;
        long bypassedPictures = 0;
        long fallbacks = 0;

        string? givenUp = null;
        try
        {
            while (!_stop)
            {
                // The 250 ms timeout makes the loop recheck size, visibility and the card even
                // when nothing signals it.
                _wake.WaitOne(250);
                if (_stop)
                    break;

                try
                {
                    var size = CurrentSize();
                    if (size.Width <= 0 || size.Height <= 0)
                    {
                        // Nothing to show; being minimized does not stop the mailbox from taking pictures
                        _mailbox.Watched = false;
                        continue;
                    }

                    // Watched follows whether the window can be seen: it is false after an
                    // occluded present, while the window is hidden, or while its root window is
                    // minimized.
                    _mailbox.Watched = !occluded && WindowShowing();

                    // A surface on a card that is no longer current, after a preference change or
                    // a loss reported elsewhere, is dropped and remade on the new card below.
                    if (surface is not null &&
                        surface.Graphics is { } surfaceGraphics &&
                        !GraphicsDevice.Shared.IsCurrent(surfaceGraphics))
                    {
                        DropSurface(ref surface, drawer);
                    }

                    // Create the surface when there is none, or resize it when the size changed
                    if (surface is null)
                    {
                        // CreateSurface may return a window target, whose Graphics is null; that
                        // decides the text of Surface.
                        surface = CreateSurface(size);
                        _surface = surface.Graphics is null ? "window target" : "swap chain";
                        // The old drawer is disposed and a new one is built for this surface's
                        // card. Setting drawnNumber to 0 and resetting the presentation make the
                        // current picture upload again onto it.
                        drawer.Dispose();
                        drawer = new FrameDrawer(surface.Graphics);
                        drawer.ProcessingReady += OptionalProcessingReady;
                        surfaceSize = size;
                        drawnNumber = 0;
                        presentation.Reset();
                        _repaint = true;
                    }
                    else if (size != surfaceSize)
                    {
                        surface.Resize(size);
                        surfaceSize = size;
                        _repaint = true;
                    }

                    // Presents do not wait for vertical blank while the mailbox wants pictures
                    // shown at once.
                    surface.WaitForVerticalBlank = _waitForVerticalBlank && !_mailbox.ShowAtOnce;
                    // WaitForFrame is called only when a draw is likely: a repaint is due or a
                    // newer picture was published.
                    if (_repaint || _mailbox.Published != drawnNumber)
                        surface.WaitForFrame();

                    // Upload the newest picture, if one arrived since the last one
                    var changedPicture = false;
                    // Set before uploading and again before preparing, each time from the latest
                    // value of Upscaler.
                    drawer.Upscaler = Upscaler;
                    // The time from here to drawStart, covering the acquire and upload, goes to
                    // RenderTimes as the upload time.
                    var validationStart = Stopwatch.GetTimestamp();
                    if (_mailbox.TryAcquire(drawnNumber, out timing))
                    {
                        using (timing)
                        {
                            // A picture on a texture needs a surface on a card
                            if (!timing.IsTexture || surface.Graphics is not null)
                                changedPicture = drawer.Upload(surface.Target, timing);
                            // drawnNumber advances even when the picture was not uploaded, for
                            // example a texture picture while the window draws through its own
                            // target, so the Published check above stops asking for a frame for
                            // it.
                            drawnNumber = timing.Number;
                            if (changedPicture)
                            {
                                // _lastNumber and the presentation only learn of pictures that
                                // really changed what the drawer holds.
                                Interlocked.Exchange(ref _lastNumber, timing.Number);
                                presentation.Uploaded(in timing);
                            }
                        }
                    }

                    // With nothing new and no repaint asked for, the window keeps its last
                    // presented frame.
                    if (!changedPicture && !_repaint)
                        continue;
                    // Cleared before drawing, so a repaint requested during the draw survives to
                    // the next pass.
                    _repaint = false;

                    var drawStart = Stopwatch.GetTimestamp();
                    drawer.Upscaler = Upscaler;
                    drawer.Prepare(surface.Target, surfaceSize);
                    surface.Target.BeginDraw();
                    drawer.Draw(surface.Target, surfaceSize);

                    var ended = surface.EndDraw();
                    // The draw time runs from drawStart through EndDraw, which includes the
                    // present.
                    RenderTimes.Note(drawStart - validationStart, Stopwatch.GetTimestamp() - drawStart);
                    if (ended == DrawEnd.Lost)
                    {
                        // Only a removed card is reported; a lost surface on a working card is
                        // simply made again.
                        var wentMissing = surface.Graphics;
                        if (wentMissing is not null && wentMissing.IsRemoved)
                            GraphicsDevice.Shared.ReportLost(wentMissing);
                        // The surface no longer works; a new one is made next time round.
                        DropSurface(ref surface, drawer);
                        _repaint = true;
                        continue;
                    }

                    // Only a draw that did not end Lost resets the run of failures; a Lost end
                    // neither resets it nor adds to it.
                    consecutiveFailures = 0;

                    // Count what happened to each new picture the drawer processed.
                    var processing = drawer.VideoProcessing;
                    if (processing is not null)
                    {
                        // Each drawer picture is counted once, while repaints of the same picture
                        // only publish the snapshot again.
                        if (drawer.LastNumber != countedNumber)
                        {
                            countedNumber = drawer.LastNumber;
                            if (processing.Active != VideoUpscaler.Linear)
                                processedPictures++;
                            else if (processing.Reason is "disabled" or "native-size" or "downscale")
                                bypassedPictures++;
                            else
                                fallbacks++;
                        }
                        // The snapshot is published whole, with the running totals, so readers on
                        // other threads never see one half updated.
                        Volatile.Write(ref _videoProcessing, processing with
                        {
                            ProcessedFrames = processedPictures,
                            BypassedFrames = bypassedPictures,
                            Fallbacks = fallbacks
                        });
                    }
                    Interlocked.Increment(ref _framesDrawn);
                    // An occluded present stops the mailbox from being marked as watched on the
                    // next pass.
                    occluded = ended == DrawEnd.Occluded;
                    presentation.Finished(ended, !occluded && WindowShowing());
                }
                catch (Exception exception) when (!_stop)
                {
                    // Errors raised while stopping skip this handler and reach the outer catch,
                    // which records nothing once _stop is set.
                    var graphics = surface?.Graphics;
                    // The card is reported only when the exception type or its removed state shows
                    // that it is gone; other errors just remake the surface.
                    if (graphics is not null && (exception is GraphicsDeviceLostException || graphics.IsRemoved))
                        GraphicsDevice.Shared.ReportLost(graphics);
                    DropSurface(ref surface, drawer);
                    // Ten failures in a row, with 100 ms sleeps between them, end the thread with
                    // the last message; any completed draw resets the count.
                    if (++consecutiveFailures >= MaxConsecutiveFailures)
                    {
                        givenUp = exception.Message;
                        break;
                    }
                    _repaint = true;
                    Thread.Sleep(100);
                }
            }
        }
        catch (Exception exception)
        {
            if (!_stop)
                givenUp = exception.Message;
        }
        finally
        {
            // The drawer and surface are released before Failed is raised, so a handler finds the
            // window's resources already let go.
            drawer.Dispose();
            DropSurface(ref surface, null);
        }

        if (givenUp is not null)
        {
            try
            {
                // Raised on the render thread; exceptions from handlers are swallowed so the
                // thread ends quietly.
                Failed?.Invoke(givenUp);
            }
            catch
            {
            }
        }
    }

    private void OptionalProcessingReady()
    {
        // Drawer callbacks after Dispose are ignored, and a race with Dispose is covered by the
        // catch.
        if (_stop)
            return;
        try
        {
            RequestRepaint();
        }
        catch (ObjectDisposedException)
        {
        }
    }
    private static void DropSurface(ref IWindowSurface? surface, FrameDrawer? drawer)
    {
        // Release what the drawer made for the old target before the surface goes.
        drawer?.ReleaseTargetResources();
        // The reference is cleared before disposing, so even a throwing Dispose leaves the caller
        // without the old surface.
        var current = surface;
        surface = null;
        try
        {
            current?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The surface this window presents into: a swap chain on the shared card while there is one,
    /// a render target on the window itself otherwise.
    /// </summary>
    private IWindowSurface CreateSurface(Drawing.Size size)
    {
        // Current may make the card here, or return null while it is turned off or soon after a
        // failed attempt; then the window target is used.
        var graphics = GraphicsDevice.Shared.Current;
        if (graphics is not null)
        {
            try
            {
                return new SwapChainSurface(graphics, _window, size, _waitForVerticalBlank);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A removed card is reported and the failure passed on; otherwise decoding is
                // turned off and the window draws through its own target.
                if (graphics.IsRemoved)
                {
                    GraphicsDevice.Shared.ReportLost(graphics);
                    // Rethrown so that the loop's handler counts the failure and tries again, by
                    // which time a new card can be made.
                    throw;
                }
                GraphicsDevice.Shared.DisableDecoding(
                    "a window could not take a swap chain of the graphics device: " + exception.Message);
            }
        }

        // Also reached when the swap chain failed on a working card.
        return new HwndTargetSurface(_window, size, _waitForVerticalBlank);
    }

    private void ReportPictureSize(Drawing.Size size)
    {
        try
        {
            PictureSizeChanged?.Invoke(size);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the top-level window for being minimized, since the renderer's window may be a child.
    /// </summary>
    private bool WindowShowing() =>
        NativeMethods.IsWindowVisible(_window) &&
        !NativeMethods.IsIconic(NativeMethods.GetAncestor(_window, NativeMethods.GA_ROOT));
}
