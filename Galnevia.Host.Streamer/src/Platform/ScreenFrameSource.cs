/*
 * Captures one monitor for a remote-viewing stream and hands each picture out as a card texture,
 * as I420 prepared on the card, or as BGRA in memory. Every frame call goes through Capture, which
 * turns failures into retries within a failure window, then through FollowOutput and FollowSize,
 * which react to the capture's changed counters and changed size. The first-picture state
 * (_openedAt, _pictured, _toldNoPicture, _initialRecoveryTried) drives NoPicture, which wakes the
 * monitors and can swap Desktop Duplication for GDI with its first picture waiting in
 * _pendingFrame. ReplaceCapturer is the one place besides that swap that exchanges _capturer,
 * carrying over the pointer setting, texture scaling and accumulated wait time.
 */
using System.ComponentModel;
using System.Diagnostics;
using Galnevia.Diagnostics;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Capture;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Platform.Input;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Frames;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using SharpGen.Runtime;
using CapturedFrame = Galnevia.Host.Platform.Capture.CapturedFrame;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>Gives a captured screen as frames.</summary>
/// <remarks>
/// The source captures through DXGI Desktop Duplication, or through GDI where that is not possible. When the
/// capture is recreated or lost, the source looks up the display again and, when it moved to another output,
/// opens the capture there.
/// </remarks>
internal sealed class ScreenFrameSource : IScalingTextureFrameSource, IPreparedI420FrameSource, IPointerAwareFrameSource,
    ICaptureWitness, IPresentationFrameSource, ICaptureWaitClock, IScreenChangeSource, IDiagnosticFrameSource
{
    /// <summary>The oldest a captured screen may be when the protocol sends it.</summary>
    private const long MaxFrameAgeMicros = 1_000_000;

    /// <summary>
    /// Fixed identity of the stream and the display it follows; _deviceName and _outputIndex below
    /// record where that display was last found, and FollowOutput compares a fresh lookup against
    /// them.
    /// </summary>
    private readonly byte _monitorId;
    private readonly VirtualDisplay _display;
    private readonly ILogger _logger;
    private string _deviceName;
    private int _outputIndex;
    private IScreenCapturer _capturer;
    /// <summary>
    /// Wait time of capturers already disposed, so Waited keeps growing across replacements instead
    /// of restarting at zero.
    /// </summary>
    private TimeSpan _retiredWait;
    /// <summary>
    /// Baselines of the capture's Recreations and Losses counters; FollowOutput looks the display
    /// up again only when a counter differs from these.
    /// </summary>
    private int _recreations;
    private int _losses;
    private static readonly TimeSpan FailureTolerance = TimeSpan.FromSeconds(2.0);
    private static readonly TimeSpan FailurePause = TimeSpan.FromMilliseconds(20.0);
    /// <summary>
    /// The window reads time as Stopwatch.GetElapsedTime(0), elapsed time since timestamp zero, so
    /// it measures on the same monotonic clock as the rest of this class.
    /// </summary>
    private readonly CaptureFailureWindow _failures = new(FailureTolerance, () => Stopwatch.GetElapsedTime(0));
    /// <summary>
    /// Set after an unsendable pointer shape has been reported, so the refusal is logged and
    /// answered with the arrow only once until a sendable shape arrives.
    /// </summary>
    private bool _shapeRefused;
    private bool _drawPointer = true;

    /// <summary>After this long without a first picture, the monitors of the PC are woken and the wait is logged.</summary>
    internal TimeSpan NoPictureAfter
    {
        get;
        init;
    } = TimeSpan.FromSeconds(3);

    /// <summary>After this long without a first picture from Desktop Duplication, the same display is captured through GDI.</summary>
    internal TimeSpan InitialRecoveryAfter
    {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>Steps the mouse on every physical display; injectable so tests do not touch the hardware.</summary>
    internal Func<bool> WakeDisplays
    {
        get;
        init;
    } = DisplayWake.Nudge;

    /// <summary>
    /// Start of the wait for the first picture; ReplaceCapturer resets it, so NoPictureAfter and
    /// InitialRecoveryAfter count from the latest capture opened.
    /// </summary>
    private long _openedAt = Stopwatch.GetTimestamp();
    private bool _pictured;
    private bool _toldNoPicture;
    private bool _initialRecoveryTried;

    /// <summary>A replacement capture with its first picture, used only while <see cref="StillValid"/> holds.</summary>
    internal sealed record RecoveredCapture(
        IScreenCapturer Capturer,
        CapturedFrame Frame,
        Func<bool> StillValid);

    /// <summary>
    /// Set only by NoPicture after a successful recovery and consumed by the next WaitForFrame,
    /// which clears it before use so the frame is delivered at most once.
    /// </summary>
    private RecoveredCapture? _pendingFrame;

    internal ScreenFrameSource(byte monitorId, VirtualDisplay display, string deviceName,
        int outputIndex, IScreenCapturer capturer, ILogger logger)
    {
        _monitorId = monitorId;
        _display = display;
        _deviceName = deviceName;
        _outputIndex = outputIndex;
        _capturer = capturer;
        _logger = logger;
        // The counters start at the capturer's current values, so changes from before this source
        // existed do not trigger a relocation on the first frame.
        _recreations = capturer.Recreations;
        _losses = capturer.Losses;
        Width = capturer.Width;
        Height = capturer.Height;
    }

    /// <inheritdoc/>
    public int Width
    {
        get;
        private set;
    }

    /// <inheritdoc/>
    public int Height
    {
        get;
        private set;
    }

    /// <inheritdoc/>
    public CaptureFacts Facts
    {
        get
        {
            // The capturer is read once, so all three counts come from the same capturer even if a
            // frame call replaces it meanwhile.
            IScreenCapturer current = _capturer;
            return new CaptureFacts(current.Updates, current.Recreations, current.Losses);
        }
    }

    /// <inheritdoc/>
    public DiagnosticSourceIdentity? DiagnosticSource
    {
        get
        {
            IScreenCapturer current = _capturer;
            string? desktop = current switch
            {
                DxgiDuplicationCapturer duplication => duplication.Desktop,
                GdiScreenCapturer gdi => gdi.Desktop,
                _ => null
            };
            return DiagnosticIdentity(current, desktop, CaptureFailing);
        }
    }

    internal static DiagnosticSourceIdentity? DiagnosticIdentity(IScreenCapturer capturer, string? desktop,
        bool failing)
    {
        // Identity is given only for the Default desktop and only while captures are not failing;
        // any other desktop name, including null for capturers of other kinds, yields null.
        if (failing || !string.Equals(desktop, "Default", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new DiagnosticSourceIdentity(capturer, capturer.Recreations, capturer.Losses);
    }

    /// <inheritdoc/>
    public string Condition => _capturer.Condition;

    /// <inheritdoc/>
    public TimeSpan Waited => _retiredWait + _capturer.WaitTime;

    /// <inheritdoc/>
    public ScreenChangeCount? ScreenChanges
    {
        get
        {
            return _capturer is DxgiDuplicationCapturer duplication
                ? new ScreenChangeCount(duplication.PresentedFrames, duplication)
                : null;
        }
    }

    /// <inheritdoc/>
    public bool CaptureFailing => _failures.Failing;

    private DxgiDuplicationCapturer? _presentationOwner;
    private object _presentationIdentity = new();

    /// <inheritdoc/>
    public PresentationSourceSnapshot? Presentation
    {
        get
        {
            // Presentation counts are offered only from Duplication on the Default desktop and not
            // while protected content is masked out.
            if (_capturer is not DxgiDuplicationCapturer duplication
                || !string.Equals(duplication.Desktop, "Default", StringComparison.OrdinalIgnoreCase)
                || duplication.ProtectedContentMaskedOut)
            {
                return null;
            }
            // A new identity object is made whenever the Duplication instance changes, so a
            // consumer comparing identities can tell that the presented-frame count restarted with
            // another capturer.
            if (!ReferenceEquals(_presentationOwner, duplication))
            {
                _presentationOwner = duplication;
                _presentationIdentity = new object();
            }
            return new PresentationSourceSnapshot(
                duplication.PresentedFrames,
                _presentationIdentity,
                duplication.Recreations);
        }
    }

    /// <summary>Supplies the complete capture selected after an initial Duplication failure.</summary>
    internal Func<RecoveredCapture?>? InitialRecovery { get; init; }

    /// <inheritdoc/>
    public IntPtr TextureDevice
    {
        get
        {
            return _capturer is ITextureScreenCapturer textures ? textures.Device : 0;
        }
    }

    /// <summary>The PCI vendor id of the card that runs the duplicated output, or 0 when it is not known.</summary>
    public uint CardVendorId
    {
        get
        {
            // Only Desktop Duplication names its adapter; GDI capture and an empty name give 0.
            string? adapterName = (_capturer as DxgiDuplicationCapturer)?.AdapterName;
            if (adapterName == null || adapterName.Length <= 0)
            {
                return 0u;
            }
            return VendorOfCard(adapterName);
        }
    }

    private uint VendorOfCard(string adapterName)
    {
        try
        {
            // Any lookup failure other than cancellation is logged at debug level and answered
            // with 0, so an unknown vendor never stops the stream.
            return GraphicsCards.Named(GraphicsCards.Enumerate(), adapterName)?.VendorId ?? 0u;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug("The maker of the card {Card} could not be found ({Error})", adapterName, ex.Message);
            return 0u;
        }
    }

    private int _scaledWidth;
    private int _scaledHeight;

    /// <summary>The size the textures are scaled to on the card, or zeros when they are not scaled.</summary>
    internal (int Width, int Height) ScaledTextures => (_scaledWidth, _scaledHeight);

    /// <inheritdoc/>
    public bool TryScaleTextures(int width, int height)
    {
        if (_capturer is not ITextureScreenCapturer textures)
        {
            // Without card textures nothing can be scaled, so only a request for the native size
            // succeeds.
            return width == Width && height == Height;
        }
        bool ok;
        try
        {
            ok = textures.TryScaleTextures(width, height);
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidOperationException)
        {
            _logger.LogWarning("Monitor {Id}: the pictures cannot be scaled on the card ({Error})", _monitorId, ex.Message);
            return false;
        }
        if (ok)
        {
            // Zeros mean no scaling is in force: with a 2560x1440 capture, 1280x720 is stored as
            // is, while a request for 2560x1440 stores 0x0.
            bool back = width == Width && height == Height;
            _scaledWidth = back ? 0 : width;
            _scaledHeight = back ? 0 : height;
        }
        return ok;
    }

    /// <inheritdoc/>
    public TextureFrame? WaitForTexture(TimeSpan timeout, IntPtr texture, int subresource, bool repeat)
    {
        if (_capturer is not ITextureScreenCapturer onCard)
        {
            return null;
        }
        // Negative or oversized timeouts are clamped into the int range the capturer takes; 2.5 ms
        // becomes 2.
        int timeoutMs = (int)Math.Clamp(timeout.TotalMilliseconds, 0, int.MaxValue);
        long stamp = 0;
        // The acquire call does not settle the failure window by itself; success is counted only
        // once a fresh picture arrives or the wait ends without a repeat, while a repeat settles
        // it through its own call. A null result means a tolerated failure, after which no frame
        // is given.
        if (Capture(() => onCard.TryAcquireTexture(timeoutMs, texture, subresource, out stamp), settles: false) is not { } fresh)
        {
            return null;
        }
        // FollowOutput runs first because it may replace the capturer, and FollowSize must then
        // read the new one; the non-short-circuit | makes sure FollowSize runs even when the
        // output moved, and either change drops the texture.
        bool moved = FollowOutput();
        if (FollowSize() | moved)
        {
            return null;
        }
        if (fresh)
        {
            Settled();
            Pictured();
            // The stamp is compared with QpcMicros, so it is read as QPC time in microseconds; at
            // QPC 5_000_000 with a stamp of 4_990_000 the age is 10_000 and the frame is dated 10
            // ms before now. The clamp keeps the age between 0 and one second.
            long age = Math.Clamp(QpcMicros() - stamp, 0, MaxFrameAgeMicros);
            return new TextureFrame(HostClock.NowMicros - age, true);
        }
        // While no first picture has come, a timeout feeds NoPicture; when it has switched to GDI
        // no repeat is made on the old texture path.
        if (NoPicture())
        {
            return null;
        }
        if (!repeat)
        {
            Settled();
            return null;
        }
        // A repeat reuses the last picture and is dated now with its changed flag false.
        if (Capture(() => onCard.TryRepeatTexture(texture, subresource), settles: true) is not true)
        {
            return null;
        }
        return new TextureFrame(HostClock.NowMicros, false);
    }

    /// <inheritdoc/>
    public bool TryPrepareI420(int width, int height)
    {
        // The prepared size must be positive, even and no larger than the capture; 1920x1080 is
        // accepted, 1919x1080 is refused.
        if (width <= 0 || height <= 0 || width > Width || height > Height
            || (width & 1) != 0 || (height & 1) != 0)
        {
            return false;
        }
        _preparedWidth = width;
        _preparedHeight = height;
        // The capture is remembered even when it then refuses, so WaitForPreparedFrame retries
        // only after the capturer, its recreations or its device change, not on every frame.
        RememberPreparedCapture();
        if (_capturer is not IPreparedI420ScreenCapturer prepared)
        {
            return false;
        }
        try
        {
            if (!prepared.TryPrepareI420(width, height))
            {
                ReportI420Refusal();
                return false;
            }
        }
        catch (Exception ex) when (ex is SharpGenException or InvalidOperationException or NotSupportedException)
        {
            _logger.LogInformation("Monitor {Id}: GPU preparation is unavailable ({Error}); the pictures continue as BGRA",
                _monitorId, ex.Message);
            return false;
        }
        // Remembered again after success because the texture device may differ from the one seen
        // before preparing.
        RememberPreparedCapture();
        ReportI420Refusal();
        return true;
    }

    private string? _lastI420Refusal;
    private IntPtr _lastI420RefusalDevice;

    /// <summary>Says once per reason and device why the card refuses to prepare I420.</summary>
    private void ReportI420Refusal()
    {
        // Clearing the remembered reason when none is reported lets a later refusal for the same
        // reason be logged again.
        string? why = (_capturer as DxgiDuplicationCapturer)?.I420Refusal;
        if (why == null)
        {
            _lastI420Refusal = null;
            return;
        }
        IntPtr device = TextureDevice;
        // Same reason on the same device is logged only once; the same reason on a new device is
        // logged again.
        if (why == _lastI420Refusal && device == _lastI420RefusalDevice)
        {
            return;
        }
        _lastI420Refusal = why;
        _lastI420RefusalDevice = device;
        _logger.LogInformation("Monitor {Id}: GPU I420 preparation is unavailable ({Reason}); the pictures continue as BGRA",
            _monitorId, why);
    }

    private int _preparedWidth;
    private int _preparedHeight;
    private IScreenCapturer? _preparedCapturer;
    private int _preparedRecreations;
    private IntPtr _preparedDevice;

    /// <summary>Remembers which capture the pictures are prepared for, so that after a recreation they are prepared again.</summary>
    private void RememberPreparedCapture()
    {
        _preparedCapturer = _capturer;
        _preparedRecreations = _capturer.Recreations;
        _preparedDevice = TextureDevice;
    }

    /// <inheritdoc/>
    public PreparedI420Frame? WaitForPreparedFrame(System.TimeSpan timeout, bool repeat)
    {
        // A waiting recovered frame, or a capturer that cannot prepare, goes through the BGRA path
        // and is wrapped as a prepared frame holding BGRA.
        if (_pendingFrame != null || _capturer is not IPreparedI420ScreenCapturer preparing)
        {
            return WaitForFrame(timeout) is { } fallback
                ? new PreparedI420Frame(fallback.Frame, fallback.Changed)
                : null;
        }
        // A remembered size that no longer fits the capture after a shrink is not prepared again.
        if (_preparedWidth != 0 && _preparedWidth <= Width && _preparedHeight <= Height)
        {
            if (!ReferenceEquals(_preparedCapturer, _capturer)
                || _preparedRecreations != _capturer.Recreations
                || _preparedDevice != TextureDevice)
            {
                TryPrepareI420(_preparedWidth, _preparedHeight);
            }
        }
        int timeoutMs = (int)Math.Clamp(timeout.TotalMilliseconds, 0, int.MaxValue);
        CapturedI420Frame i420 = default;
        CapturedFrame bgra = default;
        // As in WaitForTexture, the acquire does not settle the failure window; both outputs start
        // empty, and the capturer fills at most one of them.
        if (Capture(() => preparing.TryAcquirePreparedFrame(timeoutMs, out i420, out bgra), settles: false) is not { } fresh)
        {
            return null;
        }
        bool moved = FollowOutput();
        bool resized = FollowSize();
        ReportI420Refusal();
        if (moved)
        {
            return null;
        }
        if (fresh)
        {
            Settled();
            Pictured();
            // After a resize an I420 picture is dropped because it was prepared for the old size;
            // a BGRA picture still goes on, and Picture checks its size.
            return resized && i420.Data != null
                ? null
                : WrapPrepared(i420, bgra, true);
        }
        if (NoPicture())
        {
            return null;
        }
        // On a resize no repeat is made, since the previous picture has the old size.
        if (!repeat || resized)
        {
            Settled();
            return null;
        }
        // The repeat call uses the default settles: true, so a working repeat clears a failing
        // window.
        bool repeated = Capture(() => preparing.TryRepeatPreparedFrame(ref i420, ref bgra)) is true;
        ReportI420Refusal();
        return repeated ? WrapPrepared(i420, bgra, false) : null;
    }

    private PreparedI420Frame WrapPrepared(CapturedI420Frame i420, CapturedFrame bgra, bool changed)
    {
        // A prepared picture carries exactly one of I420 or BGRA; both or neither is an error of
        // the capturer.
        if (i420.Data != null)
        {
            if (bgra.Data != null)
            {
                throw new FrameSourceException($"Capturing monitor {_monitorId} returned both I420 and BGRA for one picture.");
            }
            if (i420.Width != _preparedWidth || i420.Height != _preparedHeight)
            {
                throw new FrameSourceException($"Capturing monitor {_monitorId} prepared {i420.Width}x{i420.Height} instead of {_preparedWidth}x{_preparedHeight}.");
            }
            // Repeated pictures get age 0 and are dated now; changed ones get their clamped QPC
            // age as in WaitForTexture.
            long age = changed ? Math.Clamp(QpcMicros() - i420.TimestampMicros, 0, MaxFrameAgeMicros) : 0;
            return new PreparedI420Frame(new I420VideoFrame(i420.Data, i420.Width, i420.Height,
                i420.YStride, i420.ChromaStride, HostClock.NowMicros - age), changed);
        }
        if (bgra.Data == null)
        {
            throw new FrameSourceException($"Capturing monitor {_monitorId} returned an empty prepared picture.");
        }
        return new PreparedI420Frame(Picture(bgra, changed), changed);
    }

    /// <inheritdoc/>
    public Galnevia.Host.Runtime.Frames.CapturedFrame? WaitForFrame(TimeSpan timeout)
    {
        int timeoutMs = (int)Math.Clamp(timeout.TotalMilliseconds, 0, int.MaxValue);
        CapturedFrame screen = default;
        // The pending frame is taken and cleared at once, so it is used at most once even when it
        // is no longer valid.
        RecoveredCapture? replacement = _pendingFrame;
        _pendingFrame = null;
        bool? fresh;
        // A recovered first frame is used only while its capture still matches the desktop and
        // display; otherwise a normal acquire is made.
        if (replacement is not null && replacement.StillValid())
        {
            screen = replacement.Frame;
            fresh = true;
        }
        else
        {
            replacement = null;
            fresh = Capture(() => AcquireFrame(timeoutMs, out screen));
        }
        if (fresh is not { } acquired)
        {
            return null;
        }
        // Even without a picture, output and size changes are followed and NoPicture advances the
        // first-picture timer; a recovery it starts is delivered through _pendingFrame on the next
        // call.
        if (!acquired)
        {
            FollowOutput();
            FollowSize();
            NoPicture();
            return null;
        }
        // A moved output means the picture came from the capture just replaced, so it is dropped.
        if (FollowOutput())
        {
            FollowSize();
            return null;
        }
        FollowSize();
        // After FollowSize the cached size equals the capturer's, so a picture of another size is
        // reported as an error rather than streamed.
        if (screen.Width != Width || screen.Height != Height)
        {
            throw new FrameSourceException(
                $"Capturing monitor {_monitorId} gave a picture of {screen.Width}x{screen.Height} while the capture is set up for {Width}x{Height}.");
        }
        VideoFrame frame = Picture(screen, changed: true);
        // Validity is checked again after the picture is wrapped; if the desktop or display
        // changed meanwhile, the frame is disposed and nothing is given.
        if (replacement is not null && !replacement.StillValid())
        {
            frame.Dispose();
            return null;
        }
        Pictured();
        return new Galnevia.Host.Runtime.Frames.CapturedFrame(frame, true);
    }

    private bool AcquireFrame(int timeoutMs, out CapturedFrame frame)
    {
        try
        {
            // A physical display that moved or changed mode under GDI is opened again where it is
            // now found, and the call reports no picture; when it cannot be found, the filter
            // fails and the exception goes on to Capture as a failure.
            return _capturer.TryAcquireFrame(timeoutMs, out frame);
        }
        catch (PhysicalGdiTargetChangedException) when (TryLocate(_display, out string deviceName, out int index, out _))
        {
            ReplaceCapturer(OpenGdiCapturer(_display, deviceName, index), deviceName, index);
            frame = default;
            return false;
        }
    }

    private VideoFrame Picture(CapturedFrame screen, bool changed)
    {
        if (screen.Width != Width || screen.Height != Height)
        {
            throw new FrameSourceException(
                $"Capturing monitor {_monitorId} gave a picture of {screen.Width}x{screen.Height} while the capture is set up for {Width}x{Height}.");
        }
        // Pictures that are not lent are copied into a pooled frame; lent ones are wrapped through
        // VideoFrame.Borrow with their stride and bands.
        if (!screen.Lent)
        {
            return CopyBgra(screen, changed);
        }
        long age = changed ? Math.Clamp(QpcMicros() - screen.TimestampMicros, 0, MaxFrameAgeMicros) : 0;
        return VideoFrame.Borrow(screen.Data, screen.Width, screen.Height, screen.Stride,
            HostClock.NowMicros - age, screen.Bands);
    }

    private VideoFrame CopyBgra(CapturedFrame screen, bool changed)
    {
        long age = changed ? Math.Clamp(QpcMicros() - screen.TimestampMicros, 0, MaxFrameAgeMicros) : 0;
        VideoFrame copy = VideoFramePool.Shared.Rent(Width, Height, HostClock.NowMicros - age);
        try
        {
            // Only the visible bytes of each row are copied, skipping stride padding: at width
            // 1920 each row copies 7680 bytes while source and target strides may be larger.
            int rowBytes = Width * 4;
            Span<byte> source = screen.Data.AsSpan();
            Span<byte> target = copy.Pixels;
            for (int y = 0; y < Height; y++)
            {
                source.Slice(y * screen.Stride, rowBytes)
                    .CopyTo(target.Slice(y * copy.Stride, rowBytes));
            }
            return copy;
        }
        catch
        {
            // A failed copy disposes the rented frame before rethrowing, so it is not lost.
            copy.Dispose();
            throw;
        }
    }

    /// <inheritdoc/>
    public bool DrawPointer
    {
        get
        {
            return _drawPointer;
        }
        set
        {
            // The value is kept here as well, so every replacement capturer is given the same
            // setting.
            _drawPointer = value;
            _capturer.DrawPointer = value;
        }
    }

    /// <summary>Takes the shape of the pointer when it changed since the last frame.</summary>
    /// <remarks>
    /// A shape that cannot be sent is reported once and the client keeps its own arrow; the position keeps
    /// coming, so pointing still happens.
    /// </remarks>
    public bool TryTakePointerShape(out PointerShapeMessage shape)
    {
        shape = PointerShapeMessage.Arrow;
        // Without a changed shape the arrow stays in the out value and false tells the caller
        // there is nothing to send.
        if (!_capturer.TryTakePointerShape(out PointerShape raw))
        {
            return false;
        }
        // A sendable shape clears the refusal flag, so a later unsendable shape is reported again.
        if (TryConvert(raw, out shape))
        {
            _shapeRefused = false;
            return true;
        }
        if (_shapeRefused)
        {
            return false;
        }
        // The first unsendable shape returns true with the arrow, so the client switches to its
        // own arrow; repeats of unsendable shapes then return false.
        _shapeRefused = true;
        _logger.LogInformation("Monitor {Id}: the pointer has a shape of {Width}x{Height} (kind {Kind}), which is not sent; the client shows its own arrow",
            _monitorId, raw.Width, raw.Height, raw.Kind);
        shape = PointerShapeMessage.Arrow;
        return true;
    }

    /// <summary>Turns the pointer of the capture into the state the protocol sends.</summary>
    /// <remarks>
    /// A shape of an unknown kind, or one larger than the message allows, is refused so that the client keeps
    /// its own arrow.
    /// </remarks>
    internal static bool TryConvert(PointerShape raw, out PointerShapeMessage shape)
    {
        shape = PointerShapeMessage.Arrow;
        const int monochrome = 1;
        const int color = 2;
        const int maskedColor = 4;
        // The numbered kinds map the capture's raw kind values to the protocol kinds; any other
        // value becomes None and is refused.
        PointerShapeKind kind = raw.Kind switch
        {
            monochrome => PointerShapeKind.Monochrome,
            color => PointerShapeKind.Color,
            maskedColor => PointerShapeKind.MaskedColor,
            _ => PointerShapeKind.None
        };
        if (kind == PointerShapeKind.None || raw.Width < 1 || raw.Height < 1 || raw.Pitch < 1)
        {
            return false;
        }
        long length = (long)raw.Pitch * raw.Height;
        // The pixel data must hold Pitch times Height bytes, stay within the message limit, and be
        // at most 256 by 256: a 32x32 color shape with pitch 128 needs 4096 bytes.
        if (length > raw.Pixels.Length || length > 49152
            || raw.Width > 256 || raw.Height > 256)
        {
            return false;
        }
        // A monochrome shape stacks two masks in its height, so its visible rows are half: at
        // height 64 the hot spot Y is clamped to 0..31.
        int rows = kind == PointerShapeKind.Monochrome ? raw.Height / 2 : raw.Height;
        ushort hotX = (ushort)Math.Clamp(raw.HotX, 0, raw.Width - 1);
        ushort hotY = (ushort)Math.Clamp(raw.HotY, 0, Math.Max(0, rows - 1));
        // Longer pixel buffers are cut to exactly Pitch times Height bytes; an exact buffer is
        // passed without a copy.
        byte[] pixels = raw.Pixels.Length == length ? raw.Pixels : raw.Pixels[..(int)length];
        var message = new PointerShapeMessage(kind, (ushort)raw.Width, (ushort)raw.Height,
            hotX, hotY, (ushort)raw.Pitch, pixels);
        // The built message gets the final say; a shape it does not accept is refused like the
        // others.
        if (!message.IsWellFormed)
        {
            return false;
        }
        shape = message;
        return true;
    }

    internal static bool TryLocate(VirtualDisplay display, out string deviceName, out int outputIndex,
        out string problem)
    {
        deviceName = string.Empty;
        outputIndex = -1;
        DisplayTarget target;
        IReadOnlyList<DisplayOutput> outputs;
        try
        {
            // The display is found by adapter LUID and target id, must be active with a GDI device
            // name, and only then are the capture outputs listed.
            target = DisplayConfig.Find(display.AdapterLuid, display.TargetId)!;
            if (target == null)
            {
                problem = $"display target {display.TargetId} is not connected";
                return false;
            }
            if (!target.Active || target.GdiDeviceName.Length == 0)
            {
                problem = $"display target {display.TargetId} is not active";
                return false;
            }
            outputs = DisplayOutputs.Enumerate();
        }
        catch (Exception ex) when (ex is Win32Exception or SharpGenException)
        {
            problem = ex.Message;
            return false;
        }
        // The output index is the position of the output carrying that GDI device name; no match
        // means the display has no capture output now.
        int? located = OutputSelection.FindIndex(outputs, target.GdiDeviceName);
        if (located is not int index)
        {
            problem = $"no capture output is called {target.GdiDeviceName}";
            return false;
        }
        deviceName = target.GdiDeviceName;
        outputIndex = index;
        problem = string.Empty;
        return true;
    }

    /// <summary>Opens the capture of one screen: the fast one first, and GDI when that is not possible.</summary>
    internal static IScreenCapturer OpenCapturer(int outputIndex, ILogger logger, byte monitorId,
        string expectedDeviceName, VirtualDisplay display,
        Func<IScreenCapturer>? openDuplication = null, Func<IScreenCapturer>? openGdi = null)
    {
        // Rotated displays skip Desktop Duplication and go to GDI directly.
        if (!display.Rotated)
        {
            try
            {
                // The open delegates let tests supply capturers; a Duplication failure of the
                // caught kinds is logged and falls through to GDI.
                return openDuplication?.Invoke() ?? new DxgiDuplicationCapturer(outputIndex, expectedDeviceName);
            }
            catch (Exception ex) when (ex is SharpGenException or InvalidOperationException or Win32Exception)
            {
                logger.LogWarning("Monitor {Id}: Desktop Duplication is not available ({Error}); capturing through GDI", monitorId, ex.Message);
            }
        }
        try
        {
            // A GDI failure ends opening with a FrameSourceException that keeps the original as
            // its inner exception.
            return openGdi?.Invoke() ?? OpenGdiCapturer(display, expectedDeviceName, outputIndex);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            throw new FrameSourceException($"Monitor {monitorId} cannot be captured: {ex.Message}", ex);
        }
    }

    private static GdiScreenCapturer OpenGdiCapturer(VirtualDisplay display, string deviceName, int outputIndex)
    {
        string kind = display.Physical ? "physical display" : "virtual display";
        // The target found now is kept as the expected state; the validation below compares every
        // later lookup against it.
        DisplayTarget expected = DisplayConfig.Find(display.AdapterLuid, display.TargetId)
            ?? throw new InvalidOperationException($"the requested {kind} is no longer connected");
        // The GDI capture is opened only while the named device still shows this display with the
        // expected virtual or physical kind.
        if (!MatchesGdiOutput(expected, deviceName, display.Physical))
        {
            throw new InvalidOperationException($"the requested {kind} is no longer the active capture source");
        }
        return new GdiScreenCapturer(outputIndex, deviceName)
        {
            ValidateCapture = () =>
            {
                // Each validation requires the console session and a readable input desktop first,
                // then compares the current target with the one seen at opening.
                RequireRecoveryDesktop();
                DisplayTarget? current = DisplayConfig.Find(display.AdapterLuid, display.TargetId);
                if (!MatchesGdiTarget(expected, current, display.Physical))
                {
                    // A physical display still active on the same connector but moved or remoded
                    // throws the dedicated exception, which AcquireFrame answers by reopening GDI;
                    // every other mismatch is a plain failure counted by Capture.
                    if (display.Physical && current is { Active: true, IsVirtual: false }
                        && SameConnector(expected, current))
                    {
                        throw new PhysicalGdiTargetChangedException();
                    }
                    throw new InvalidOperationException($"the captured {kind} was detached, moved or changed its source or mode");
                }
            }
        };
    }

    private sealed class PhysicalGdiTargetChangedException : InvalidOperationException
    {
        public PhysicalGdiTargetChangedException()
            : base("the physical display moved or changed its source or mode")
        {
        }
    }

    /// <summary>Checks every property that would make a streamed frame describe a different display mode.</summary>
    internal static bool MatchesGdiTarget(DisplayTarget expected, DisplayTarget? current,
        bool physical = false)
    {
        // A null target never matches; position and size must be identical, so moving the display
        // by one pixel counts as a change.
        return current != null
            && MatchesGdiOutput(current, expected.GdiDeviceName, physical)
            && SameConnector(expected, current)
            && current.SourceId == expected.SourceId
            && current.X == expected.X
            && current.Y == expected.Y
            && current.Width == expected.Width
            && current.Height == expected.Height;
    }

    private static bool MatchesGdiOutput(DisplayTarget target, string deviceName, bool physical)
    {
        // The virtual flag must be the opposite of physical, so a physical display never matches a
        // virtual target of the same name.
        return target.Active
            && target.IsVirtual == !physical
            && string.Equals(target.GdiDeviceName, deviceName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameConnector(DisplayTarget expected, DisplayTarget current)
    {
        // Adapter, target id and monitor device path together name the connector, with the path
        // compared ignoring case.
        return current.AdapterLuid == expected.AdapterLuid
            && current.TargetId == expected.TargetId
            && string.Equals(current.MonitorDevicePath, expected.MonitorDevicePath,
                StringComparison.OrdinalIgnoreCase);
    }

    private static long QpcMicros()
    {
        // Converts QPC ticks to microseconds: at 10_000_000 ticks per second, 20_000_000 ticks
        // give 2_000_000 µs.
        return Galnevia.Audio.AudioClock.NowMicros();
    }

    /// <summary>Tells the failure window that a call succeeded, and says so when capture works again.</summary>
    private void Settled()
    {
        // The window reports when a call succeeds after a failing period, so recovery is logged
        // once rather than on every success.
        if (_failures.OnSuccess())
        {
            _logger.LogInformation("Monitor {Id}: capture works again", _monitorId);
        }
    }

    /// <summary>Marks the first picture, and says how long it took when it came late.</summary>
    private void Pictured()
    {
        // Only the first picture counts; the late-arrival message appears only when the no-picture
        // warning was logged before.
        if (_pictured)
        {
            return;
        }
        _pictured = true;
        if (_toldNoPicture)
        {
            _logger.LogInformation("Monitor {Id}: the first picture came {Seconds:F1} s after the capture opened",
                _monitorId, Stopwatch.GetElapsedTime(_openedAt).TotalSeconds);
        }
    }

    /// <summary>Asks the monitors of the PC to wake when a graphics server has delivered no picture for a while.</summary>
    /// <returns>True when the streamed screen must be redone through another graphics server.</returns>
    private bool NoPicture()
    {
        if (_pictured)
        {
            return false;
        }
        // Time since the current capture opened; the thresholds use the same start for both the
        // warning and the recovery.
        TimeSpan waited = Stopwatch.GetElapsedTime(_openedAt);
        // The wake and warning happen once per capture: with the default three seconds, a call at
        // 3.2 s wakes the monitors and later calls skip this.
        if (!_toldNoPicture && waited >= NoPictureAfter)
        {
            _toldNoPicture = true;
            bool stepped;
            try
            {
                // Failures of the wake of the caught kinds only change the wording of the log
                // line.
                stepped = WakeDisplays();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                stepped = false;
            }
            _logger.LogWarning("Monitor {Id}: no picture {Seconds:F1} s after the capture opened ({Condition}); {Wake}",
                _monitorId, waited.TotalSeconds, _capturer.Condition,
                stepped
                    ? "the monitors of the PC are woken with a step of the mouse"
                    : "the step of the mouse that would wake the monitors of the PC was not taken");
        }
        // GDI has no further fallback, so a GDI capture without a first picture after
        // InitialRecoveryAfter ends the stream; after a recovery to GDI the flag is set and this
        // does not fire.
        if (!_initialRecoveryTried && waited >= InitialRecoveryAfter && _capturer.Kind == "gdi")
        {
            throw new FrameSourceException(
                $"Monitor {_monitorId}: GDI has delivered no first picture after {waited.TotalSeconds:F1} s ({_capturer.Condition}).");
        }
        // Recovery happens only once per capture, only after InitialRecoveryAfter, and only from
        // Desktop Duplication.
        if (_initialRecoveryTried || waited < InitialRecoveryAfter || _capturer.Kind != "dxgi-duplication")
        {
            return false;
        }
        _initialRecoveryTried = true;
        string kind = _display.Physical ? "physical monitor" : "virtual monitor";
        _logger.LogWarning("Monitor {Id}: Desktop Duplication has delivered no first picture after {Seconds:F1} s ({Condition}); trying GDI for the same {MonitorKind}",
            _monitorId, waited.TotalSeconds, _capturer.Condition, kind);
        try
        {
            RecoveredCapture replacement = InitialRecovery?.Invoke()
                ?? RecoverInitialThroughGdi();
            // The swap mirrors ReplaceCapturer but keeps the first-picture state, so the pending
            // frame's delivery marks the first picture and the elapsed time in the log still
            // counts from the Duplication open.
            replacement.Capturer.DrawPointer = _drawPointer;
            _retiredWait += _capturer.WaitTime;
            _capturer.Dispose();
            _capturer = replacement.Capturer;
            _recreations = _capturer.Recreations;
            _losses = _capturer.Losses;
            Width = _capturer.Width;
            Height = _capturer.Height;
            // Scaling is dropped because the GDI capture does not keep card textures.
            _scaledWidth = 0;
            _scaledHeight = 0;
            // The recovered first frame waits for the next WaitForFrame; returning true tells the
            // texture and prepared paths to give nothing now.
            _pendingFrame = replacement;
            _logger.LogInformation(
                "Monitor {Id}: GDI delivered the first picture for {Device}, {Width}x{Height} ({Contents}); the stream continues through memory",
                _monitorId, _deviceName, Width, Height, DescribeContents(replacement.Frame));
            return true;
        }
        catch (Exception ex) when (ex is not FrameSourceException)
        {
            // Any failure other than a FrameSourceException becomes a FrameSourceException, so the
            // stream stops instead of retrying.
            throw new FrameSourceException(
                $"Monitor {_monitorId} has no first picture from Desktop Duplication, and capture of the same {kind} through GDI failed: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Opens GDI for the same display on the same input desktop, takes its first picture, and checks that
    /// neither the desktop nor the display changed while GDI opened.
    /// </summary>
    private RecoveredCapture RecoverInitialThroughGdi()
    {
        CapturedFrame first = default;
        // The input desktop is noted before opening, so a desktop switch during the open can be
        // detected afterwards.
        string desktop = RequireRecoveryDesktop();
        if (!TryLocate(_display, out string deviceName, out int outputIndex, out string located))
        {
            throw new InvalidOperationException(located);
        }
        DisplayTarget expected = DisplayConfig.Find(_display.AdapterLuid, _display.TargetId)
            ?? throw new InvalidOperationException(_display.Physical
                ? "the physical display is no longer connected"
                : "the virtual display is no longer connected");
        var replacement = OpenGdiCapturer(_display, deviceName, outputIndex);
        replacement.DrawPointer = _drawPointer;
        try
        {
            // The first picture must come within 750 ms; otherwise the recovery fails.
            if (!replacement.TryAcquireFrame(750, out first))
            {
                throw new InvalidOperationException("GDI delivered no picture within 750 ms");
            }
            string kind = _display.Physical ? "physical display" : "virtual display";
            // The session and input desktop are read again and must match both the noted name and
            // the capturer's own desktop, and the display must still resolve to the same device.
            if (RequireRecoveryDesktop() != desktop || replacement.Desktop != desktop
                || !TryLocate(_display, out string confirmedDevice, out _, out _)
                || !string.Equals(confirmedDevice, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"the console, input desktop or {kind} changed while GDI captured its first picture");
            }
            DisplayTarget? confirmedTarget = DisplayConfig.Find(_display.AdapterLuid, _display.TargetId);
            // Source, position and size of the target, and the size of the first picture, must all
            // equal the state seen before opening.
            if (confirmedTarget == null || confirmedTarget.SourceId != expected.SourceId
                || confirmedTarget.X != expected.X || confirmedTarget.Y != expected.Y
                || confirmedTarget.Width != expected.Width || confirmedTarget.Height != expected.Height
                || first.Width != expected.Width || first.Height != expected.Height)
            {
                throw new InvalidOperationException($"the console, input desktop or {kind} changed while GDI captured its first picture");
            }
            _deviceName = deviceName;
            _outputIndex = outputIndex;
            // StillValid repeats the capture's validation and desktop check each time it is asked,
            // and answers false instead of throwing.
            return new RecoveredCapture(
                replacement,
                first,
                () =>
                {
                    try
                    {
                        replacement.ValidateCapture?.Invoke();
                        return RequireRecoveryDesktop() == desktop && replacement.Desktop == desktop;
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                    {
                        return false;
                    }
                });
        }
        catch
        {
            // Any failure disposes the GDI capturer before rethrowing, so a rejected recovery
            // never keeps it open.
            replacement.Dispose();
            throw;
        }
    }

    private static string DescribeContents(CapturedFrame frame)
    {
        // Counts pixels with any nonzero blue, green or red byte, ignoring the fourth byte: a
        // 1920x1080 picture reports n of 2073600.
        int visible = 0;
        for (int y = 0; y < frame.Height; y++)
        {
            for (int x = 0; x < frame.Width; x++)
            {
                int offset = y * frame.Stride + x * 4;
                if ((frame.Data[offset] | frame.Data[offset + 1] | frame.Data[offset + 2]) != 0)
                {
                    visible++;
                }
            }
        }
        return $"{visible} of {frame.Width * frame.Height} pixels are not black";
    }

    private static string RequireRecoveryDesktop()
    {
        // The process must run in the active console session, and the current input desktop must
        // be readable; the returned name lets callers detect a switch.
        if (ConsoleSession.ActiveSessionId != ConsoleSession.CurrentProcessSessionId)
        {
            throw new InvalidOperationException("this capture no longer belongs to the console session");
        }
        return Galnevia.Host.Platform.Sessions.InputDesktop.CurrentName()
            ?? throw new InvalidOperationException("the current input desktop cannot be verified");
    }

    /// <summary>Switches to a new capture and starts waiting for its first picture again.</summary>
    private void ReplaceCapturer(IScreenCapturer replacement, string deviceName, int index)
    {
        replacement.DrawPointer = _drawPointer;
        _retiredWait += _capturer.WaitTime;
        _capturer.Dispose();
        _capturer = replacement;
        // Card scaling is carried over only when the new capture keeps the old size; otherwise the
        // old scale would not apply and is not tried.
        if (_scaledWidth != 0 && replacement.Width == Width && replacement.Height == Height)
        {
            if (replacement is not ITextureScreenCapturer scales || !scales.TryScaleTextures(_scaledWidth, _scaledHeight))
            {
                _logger.LogWarning("Monitor {Id}: the capture of the new output does not scale the pictures on the card", _monitorId);
                _scaledWidth = 0;
                _scaledHeight = 0;
            }
        }
        _recreations = replacement.Recreations;
        _losses = replacement.Losses;
        _outputIndex = index;
        _deviceName = deviceName;
        // The first-picture state restarts so the new capture gets its own wake, warning and
        // recovery; a pending recovered frame from the old capture is dropped.
        _openedAt = Stopwatch.GetTimestamp();
        _pictured = false;
        _toldNoPicture = false;
        _initialRecoveryTried = false;
        _pendingFrame = null;
    }

    /// <summary>Calls the capture, and gives up when the graphics server keeps failing for too long a time.</summary>
    private bool? Capture(Func<bool> call, bool settles = true)
    {
        bool fresh;
        try
        {
            // Returns null for a tolerated failure, otherwise the call's own result: true for a
            // fresh picture, false for none.
            fresh = call();
        }
        catch (Exception ex) when (ex is SharpGenException or Win32Exception or InvalidOperationException)
        {
            // Only the failure that starts a failing period is logged, so a two-second outage
            // gives one warning.
            bool first = !_failures.Failing;
            // OnFailure returning false ends the retries with a FrameSourceException; the window
            // is built with a two-second tolerance.
            if (!_failures.OnFailure())
            {
                throw new FrameSourceException($"Capturing monitor {_monitorId} keeps failing: {ex.Message}", ex);
            }
            if (first)
            {
                _logger.LogWarning("Monitor {Id}: a capture call failed ({Error}); trying again", _monitorId, ex.Message);
            }
            // The short pause keeps a failing call from being retried in a tight loop.
            Thread.Sleep(FailurePause);
            return null;
        }
        catch (Exception ex) when (ex is not FrameSourceException)
        {
            // Unexpected exceptions are wrapped so callers see only FrameSourceException; those
            // already of that type pass through unwrapped.
            throw new FrameSourceException($"Capturing monitor {_monitorId} failed: {ex.Message}", ex);
        }
        if (settles)
        {
            Settled();
        }
        return fresh;
    }

    /// <summary>Notices a different resolution of the scanned-out mode, taken once per frame.</summary>
    private bool FollowSize()
    {
        // The capturer's size is the truth; the cached Width and Height follow it, and a change
        // resets scaling made for the old size.
        int width = _capturer.Width;
        int height = _capturer.Height;
        if (width == Width && height == Height)
        {
            return false;
        }
        _logger.LogInformation("Monitor {Id}: the resolution changed from {OldWidth}x{OldHeight} to {Width}x{Height}",
            _monitorId, Width, Height, width, height);
        Width = width;
        Height = height;
        _scaledWidth = 0;
        _scaledHeight = 0;
        return true;
    }

    /// <summary>Notices a recreated or lost capture, and sets the capture up again when the display moved to another output.</summary>
    private bool FollowOutput()
    {
        // Unchanged counters mean nothing to follow; changed ones are stored first, so a failed
        // lookup is not retried until the counters change again.
        int recreations = _capturer.Recreations;
        int losses = _capturer.Losses;
        if (recreations == _recreations && losses == _losses)
        {
            return false;
        }
        _recreations = recreations;
        _losses = losses;
        // When the display cannot be located the current capture is kept and the frame goes on.
        if (!TryLocate(_display, out string deviceName, out int index, out _))
        {
            return false;
        }
        // Same index and device name, compared ignoring case, means the recreation stayed on the
        // same output.
        if (index == _outputIndex && string.Equals(deviceName, _deviceName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        _logger.LogWarning("Monitor {Id} moved from capture output {Old} ({OldName}) to {New} ({NewName})",
            _monitorId, _outputIndex, _deviceName, index, deviceName);
        // The capture is opened anew at the found output, Duplication first unless rotated, and
        // replaces the current one.
        ReplaceCapturer(OpenCapturer(index, _logger, _monitorId, deviceName, _display), deviceName, index);
        return true;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only the current capturer is disposed; earlier ones were disposed when they were
        // replaced.
        _capturer.Dispose();
    }
}
