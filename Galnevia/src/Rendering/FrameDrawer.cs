/*
 * Turns each incoming frame into a Direct2D bitmap, optionally enlarges it on the GPU, and draws
 * it fitted into the window. A frame may arrive as a GPU texture or as BGRA pixels in memory.
 * Upload stores the frame as the current source and marks preparation stale. Prepare then either
 * picks an upscaler and runs it under the device's multithread lock, or records why none ran, and
 * publishes a VideoProcessingSnapshot. Draw only puts the bitmap Prepare chose onto the target.
 * Background capability checks bump a readiness version and raise ProcessingReady so the caller
 * prepares again. ReleaseTargetResources must run whenever the render target is replaced.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Galnevia.Client.Core;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct2D1.D2D1;
using D3D11 = Vortice.Direct3D11;
using FvVideoFrame = Galnevia.Media.VideoFrame;
using Size = System.Drawing.Size;

namespace Galnevia.Client.Rendering;

/// <summary>Uploads one frame into a Direct2D bitmap on that window's device and draws it fitted.</summary>
[SupportedOSPlatform("windows")]
internal sealed class FrameDrawer : IDisposable
{
    /// <summary>
    /// Opaque black, cleared behind the picture so letterbox bars are black.
    /// </summary>
    static readonly Vortice.Mathematics.Color4 Background = new(0, 0, 0, 1);

    /// <summary>
    /// Null means no Direct3D device: only the in-memory Direct2D path and linear scaling are
    /// available.
    /// </summary>
    readonly GraphicsInstance? _graphics;
    ID2D1Bitmap? _bitmap;
    SizeI _bitmapSize;
    VideoConverter? _converter;
    ID2D1Bitmap1? _convertedBitmap;           // wraps _convertedOf
    D3D11.ID3D11Texture2D? _convertedOf;
    D3D11.ID3D11Texture2D? _softwareTexture;  // for BGRA frames, which are uploaded rather than converted

    // The frame that is drawn: kept as the texture it arrived as until the scaler has run on it.
    D3D11.ID3D11Texture2D? _sourceTexture;
    ID2D1Bitmap1? _scaledBitmap;              // wraps _scaledOf
    D3D11.ID3D11Texture2D? _scaledOf;
    nint _scaledPointer;
    ID2D1Bitmap? _drawn;                      // what Draw puts on the screen: either of the above
    SpatialScaler? _scaler;
    VideoVendorScaler? _vendor;
    bool _vendorCreationFailed;
    AmfVideoScaler? _amf;
    /// <summary>
    /// An int rather than a bool so it can be set and read with Volatile from the background
    /// inspection continuation.
    /// </summary>
    int _disposed;
    /// <summary>
    /// Bumped from other threads whenever a backend's availability may have changed; Prepare
    /// compares it with _preparedReadyVersion to know its cached result is stale.
    /// </summary>
    long _readyVersion;
    long _preparedReadyVersion;
    GpuProcessingTimer? _timer;
    bool _timingUnavailable;
    /// <summary>
    /// Together with _failure, remembers a mode that threw so it is not retried every frame; Auto
    /// here means no failed mode, since Prepare never uses Auto as the intended mode.
    /// </summary>
    VideoUpscaler _failedMode;
    string _failure = string.Empty;
    /// <summary>
    /// Consulted only in Auto mode to stop upscaling once GPU timings exceed what it allows.
    /// </summary>
    readonly SpatialProcessingBudget _budget = new();
    VideoUpscaler _preparedMode;
    Size _preparedSize;
    Size _preparedInputSize;
    long _preparedNumber;
    bool _prepared;

    /// <summary>
    /// Passing no graphics instance limits the drawer to bitmaps created by the target itself.
    /// </summary>
    public FrameDrawer(GraphicsInstance? graphics = null) => _graphics = graphics;

    /// <summary>What the viewer asked for. Shaders need <see cref="GraphicsInstance"/>; a frame drawn without one still draws.</summary>
    public VideoUpscaler Upscaler { get; set; } = VideoUpscaler.Linear;

    /// <summary>
    /// True once any frame has been uploaded, until the target resources are released.
    /// </summary>
    public bool HasPicture => _current is not null;
    public Size FrameSize => _frameSize;
    public long LastNumber { get; private set; }
    public VideoProcessingSnapshot? VideoProcessing { get; private set; }
    public event Action? ProcessingReady;

    /// <summary>
    /// Driver modes need the source texture captured at upload time, not just at Prepare.
    /// </summary>
    static bool IsDriverMode(VideoUpscaler mode)
        => mode is VideoUpscaler.NvidiaVideoSr or VideoUpscaler.IntelVideoSr;

    VideoVendorScaler? Vendor()
    {
        // A failed creation is not retried until ReleaseTargetResources clears the flag.
        if (_vendor is not null || _vendorCreationFailed)
            return _vendor;
        if (_graphics is null)
            return null;
        try
        {
            _vendor = new VideoVendorScaler(_graphics);
            // The weak reference keeps a pending inspection from holding the drawer alive.
            var weak = new WeakReference<FrameDrawer>(this);
            // The continuation runs on whichever thread completes the inspection, or a pool
            // thread, so ProcessingReady may be raised off the UI thread.
            VideoVendorScaler.InspectAsync(_graphics).ContinueWith(task =>
            {
                // Reading Exception marks a faulted inspection as observed; the drawer is notified
                // either way so Prepare re-evaluates availability.
                _ = task.Exception;
                if (weak.TryGetTarget(out var drawer))
                    drawer.NotifyReady();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        catch (Exception reason) when (reason is not OutOfMemoryException)
        {
            _vendorCreationFailed = true;
        }
        return _vendor;
    }

    void NotifyReady()
    {
        // Background notifications that arrive after Dispose are ignored.
        if (Volatile.Read(ref _disposed) != 0)
            return;
        // Incremented before the event so a handler that calls Prepare already sees the new
        // version.
        Interlocked.Increment(ref _readyVersion);
        try
        {
            // An ObjectDisposedException thrown by a handler is swallowed.
            ProcessingReady?.Invoke();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    AmfVideoScaler? Amf()
    {
        if (_amf is null && _graphics is not null)
        {
            // Created lazily; its capability changes feed NotifyReady like the driver inspection,
            // and ReleaseTargetResources unsubscribes before disposing it.
            _amf = new AmfVideoScaler(_graphics);
            _amf.CapabilityChanged += NotifyReady;
        }
        return _amf;
    }

    Size _frameSize, _monitorSize;
    ID2D1Bitmap? _current;

    unsafe bool UploadTexture(ID2D1RenderTarget target, in FrameLease frame, FvVideoFrame texture)
    {
        // GPU frames need the device context of this drawer's own device; an in-memory target
        // cannot draw them.
        if (_graphics is null || target is not ID2D1DeviceContext context)
            throw new InvalidOperationException(
                "A picture on the graphics card can only be drawn by a Direct2D device context of the device it is on; this target draws into memory.");
        var textureOwner = texture.Texture;
        // A texture from another device returns false without changing state, so the caller can
        // handle the frame another way.
        if (textureOwner.Device != _graphics.DevicePointer)
            return false;
        _converter ??= new VideoConverter(_graphics);

        // Driver modes capture the raw texture here, under the multithread lock guarding the
        // shared immediate context; other modes clear any capture left from an earlier frame.
        if (IsDriverMode(Upscaler) && Vendor() is {} driver)
        {
            using var sync = _graphics.Context.QueryInterface<D3D11.ID3D11Multithread>();
            sync.Enter();
            try
            {
                driver.CaptureSource(textureOwner, texture.Width, texture.Height);
            }
            finally
            {
                sync.Leave();
            }
        }
        else
            _vendor?.ClearSource();

        // The converted texture becomes the source; SetSource rebuilds its bitmap only when a
        // different texture object comes back.
        var raw = _converter.Convert(textureOwner, texture.Width, texture.Height);
        SetSource(context, raw);
        _frameSize = new Size(texture.Width, texture.Height);
        SetMonitorSize(frame);
        LastNumber = frame.Number;
        // Forces the next Prepare to run again even if sizes and mode are unchanged.
        _prepared = false;
        return true;
    }

    public bool Upload(ID2D1RenderTarget target, in FrameLease frame)
    {
        if (frame.Texture is { } texture)
            return UploadTexture(target, frame, texture);

        var size = new SizeI(frame.Width, frame.Height);
        // Memory frames are never captured by the driver modes, so any captured texture is
        // dropped.
        _vendor?.ClearSource();
        if (_graphics is not null && target is ID2D1DeviceContext context)
        {
            // A device owns each bitmap, so a device-local target copies into a texture of its own device.
            if (_softwareTexture is null || _softwareTexture.Description.Width != frame.Width || _softwareTexture.Description.Height != frame.Height)
            {
                _softwareTexture?.Dispose();
                _softwareTexture = _graphics.Device.CreateTexture2D(
                    Format.B8G8R8A8_UNorm, (uint)frame.Width, (uint)frame.Height,
                    1, 1, null, D3D11.BindFlags.ShaderResource);
            }
            // Copies the pixels row by row using the frame's stride, so padded rows are handled.
            _graphics.Context.UpdateSubresource(_softwareTexture, 0, null, frame.Address, (uint)frame.Stride, 0);
            SetSource(context, _softwareTexture);
            _frameSize = new Size(frame.Width, frame.Height);
            SetMonitorSize(frame);
            LastNumber = frame.Number;
            _prepared = false;
            return true;
        }

        // Path for targets without a device context or drawers without graphics: a plain Direct2D
        // bitmap, recreated only on a size change.
        if (_bitmap is null || _bitmapSize != size)
        {
            _bitmap?.Dispose();
            var properties = new BitmapProperties(new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore), 96, 96);
            _bitmap = target.CreateBitmap(size, properties);
            _bitmapSize = size;
        }
        _bitmap.CopyFromMemory(frame.Address, (uint)frame.Stride);
        _current = _bitmap;
        _frameSize = new Size(frame.Width, frame.Height);
        SetMonitorSize(frame);
        LastNumber = frame.Number;
        // With no source texture, Prepare reports graphics-device-unavailable and draws this
        // bitmap with linear scaling.
        _sourceTexture = null;
        _prepared = false;
        return true;
    }

    /// <summary>Letterboxing follows the source monitor when the frame reports one, otherwise the frame.</summary>
    void SetMonitorSize(in FrameLease frame)
        => _monitorSize = new Size(
            frame.MonitorWidth > 0 ? frame.MonitorWidth : frame.Width,
            frame.MonitorHeight > 0 ? frame.MonitorHeight : frame.Height);

    void SetSource(ID2D1DeviceContext context, D3D11.ID3D11Texture2D source)
    {
        // The Direct2D bitmap wrapping a texture is reused while the same texture object comes
        // back, which avoids creating one per frame.
        if (!ReferenceEquals(source, _convertedOf))
        {
            _convertedBitmap?.Dispose();   // before the texture it wraps, or a second release chases a freed one
            using var surface = source.QueryInterface<IDXGISurface>();
            var properties = new BitmapProperties1(
                new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore),
                96, 96, BitmapOptions.None);
            _convertedBitmap = context.CreateBitmapFromDxgiSurface(surface, properties);
            _convertedOf = source;
        }
        _current = _convertedBitmap;
        // Kept separately from _current because the scalers read the texture, not the bitmap.
        _sourceTexture = source;
    }

    /// <summary>
    /// Runs the scaler so the frame is at its final size before it is drawn, and records what processing was used in
    /// <see cref="VideoProcessing"/>.
    /// </summary>
    public void Prepare(ID2D1RenderTarget target, Size targetPixels)
    {
        if (_current is null)
            return;
        // The rectangle the picture occupies: the monitor that was encoded, fitted into the target.
        var rectangle = Galnevia.Client.Input.FrameFit.Fit(targetPixels, _monitorSize);
        // Output is the fitted picture size in pixels, which decides whether enlargement is needed
        // at all.
        var output = rectangle.Size;

        // A snapshot that reported warming-up is refreshed once shader warm-up finishes, even if
        // nothing else changed.
        var downloadRefresh = VideoProcessing?.Reason == "warming-up" && SpatialShaders.Warmup().IsCompleted;
        var readyVersion = Interlocked.Read(ref _readyVersion);
        // Nothing that affects the result has changed, so the last snapshot and chosen bitmap
        // still hold.
        if (_prepared && _preparedNumber == LastNumber && _preparedSize == output && _preparedMode == Upscaler
            && _preparedReadyVersion == readyVersion && !downloadRefresh)
            return;
        // Values outside the enum are treated as Off.
        var requested = Enum.IsDefined(Upscaler) ? Upscaler : VideoUpscaler.Linear;
        // A new mode discards the scaler, scaled bitmap, timer, budget and any remembered failure
        // from the old mode.
        if (_preparedMode != requested)
        {
            _failure = string.Empty;
            _failedMode = VideoUpscaler.Auto;
            ReleaseProcessing();
            ResetBudget();
        }
        else if (_preparedSize != output || _preparedInputSize != _frameSize)
        {
            // New sizes drop the timer and budget so timings from the old sizes don't count, and
            // give a failed mode another try.
            _timer?.Dispose(); _timer = null;
            ResetBudget();
            _failure = string.Empty; _failedMode = VideoUpscaler.Auto;
        }

        _drawn = _current;
        // Auto resolves to the shader upscaler; only the budget check below treats Auto
        // differently.
        var intendedMode = requested == VideoUpscaler.Auto ? VideoUpscaler.Fsr1 : requested;
        var skip = string.Empty;
        double? durationMs = null, measured = null;
        // The first matching condition names the skip reason. Example: a 1280x720 frame fitted to
        // 1920x1080 passes the size checks, while 1920x720 counts as downscale because one side
        // does not grow. When the shader programs are not ready, TryGet writes its own reason into
        // skip.
        if (output == _frameSize)
            skip = "native-size";
        else if (output.Width <= _frameSize.Width || output.Height <= _frameSize.Height)
            skip = "downscale";
        else if (intendedMode == VideoUpscaler.Linear)
            skip = "disabled";
        else if (_graphics is null || _sourceTexture is null || target is not ID2D1DeviceContext)
            skip = "graphics-device-unavailable";
        else if (intendedMode is not (VideoUpscaler.Fsr1 or VideoUpscaler.Nis or VideoUpscaler.AmfVideoSr)
                 && !IsDriverMode(intendedMode))
            skip = "backend-unavailable";
        else if (SpatialScaler.SizeProblem(_frameSize, output, intendedMode) is { Length: > 0 } unsupported)
            skip = unsupported;
        else if (_failedMode == intendedMode && _failure.Length > 0)
            skip = _failure;
        else if (requested == VideoUpscaler.Auto && _budget.Exceeded)
            skip = "gpu-budget";
        else if (intendedMode is VideoUpscaler.Fsr1 or VideoUpscaler.Nis
                 && !SpatialShaders.TryGet(out _, out skip))
            ;
        else
        {
            try
            {
                // Backends are created lazily, only once a frame actually needs one.
                if (intendedMode is VideoUpscaler.Fsr1 or VideoUpscaler.Nis)
                {
                    SpatialShaders.TryGet(out var programs, out var _);
                    _scaler ??= new SpatialScaler(_graphics, programs!);
                }
                else if (intendedMode == VideoUpscaler.AmfVideoSr)
                    Amf();
                else
                    Vendor();

                // Timing starts only when the backend is usable: the shader modes always, the AMF
                // mode when it reports no problem, the driver modes once inspection has succeeded
                // and found them available.
                var vendorManaged = intendedMode == VideoUpscaler.AmfVideoSr
                    ? _amf?.Status.Length == 0
                    : IsDriverMode(intendedMode)
                        ? VideoVendorScaler.InspectAsync(_graphics) is { IsCompletedSuccessfully: true } inspection
                          && inspection.Result.Available
                        : true;
                // A timer that ever failed is not recreated for the rest of this drawer's life.
                if (vendorManaged && !_timingUnavailable && _timer is null)
                {
                    try
                    {
                        _timer = new GpuProcessingTimer(_graphics);
                        // Only Auto feeds GPU timings into the budget, because only Auto falls
                        // back when it is exceeded.
                        if (requested == VideoUpscaler.Auto)
                            _timer.SampleCompleted += _budget.ObserveCompleted;
                    }
                    catch (Exception reason) when (reason is not OutOfMemoryException)
                    {
                        _timingUnavailable = true;
                    }
                }
                // The lock spans timing and scaling so no other thread uses the immediate context
                // between the timestamp queries.
                using var sync = _graphics.Context.QueryInterface<D3D11.ID3D11Multithread>();
                D3D11.ID3D11Texture2D? produced = null;
                sync.Enter();
                try
                {
                    var started = System.Diagnostics.Stopwatch.GetTimestamp();
                    BeginTiming();
                    try
                    {
                        // Checked again because BeginTiming may have just reported completed
                        // samples to the budget.
                        if (requested == VideoUpscaler.Auto && _budget.Exceeded)
                            skip = "gpu-budget";
                        else if (intendedMode is VideoUpscaler.Fsr1 or VideoUpscaler.Nis)
                            produced = _scaler!.Scale(_sourceTexture, _frameSize, output, intendedMode);
                        else if (intendedMode == VideoUpscaler.AmfVideoSr && _amf is { } amf)
                            amf.TryScale(_sourceTexture, _frameSize, output, out produced, out skip);
                        else if (_vendor is { } vendor)
                            vendor.TryScale(_sourceTexture, _frameSize, output, intendedMode, out produced, out skip);
                        else
                            skip = "vendor-device-unavailable";
                    }
                    finally
                    {
                        // A sample from a frame that produced nothing is still read back later but
                        // never reported.
                        EndTiming(keepSample: produced is not null);
                    }
                    durationMs = produced is null ? null : System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                    // The timer never waits for the GPU, so this is the latest confirmed interval,
                    // normally from an earlier frame.
                    measured = produced is null ? null : _timer?.LastMilliseconds;
                }
                finally
                {
                    sync.Leave();
                }
                if (produced is not null)
                {
                    // Wraps the scaler's output; when a scaler returns the same texture each frame
                    // the bitmap is reused.
                    SetScaled((ID2D1DeviceContext)target, produced);
                    _drawn = _scaledBitmap;
                }
            }
            catch (Exception reason) when (reason is not OutOfMemoryException)
            {
                // The source survives; draw it. The graphics card was removed: let the surface rebuild on it.
                if (_graphics.IsRemoved)
                    throw new GraphicsDeviceLostException("The device was lost while processing video.");
                // The failure is remembered against this mode so later frames skip it until the
                // mode or sizes change.
                _failure = "processing-failed";
                _failedMode = intendedMode;
                skip = _failure;
                ReleaseProcessing();
                _drawn = _current;
                durationMs = null;
                measured = null;
            }
        }

        // The scaler ran only if the scaled bitmap is what will be drawn; every other case reports
        // Off with no timings.
        var active = ReferenceEquals(_drawn, _scaledBitmap) && _scaledBitmap is not null;
        if (!active)
        {
            intendedMode = VideoUpscaler.Linear;
            durationMs = null;
            measured = null;
            // Releasing here frees the scaled bitmap and timer whenever processing is not in use.
            ReleaseProcessing();
        }
        // Without a scaler the label names the linear path, which depends on whether a Direct3D
        // device exists.
        VideoProcessing = new VideoProcessingSnapshot(
            requested,
            intendedMode,
            active ? Backend(intendedMode) : _graphics is null ? "Direct2D linear" : "D3D11 linear",
            skip,
            _frameSize.Width, _frameSize.Height, output.Width, output.Height,
            durationMs, measured)
        {
            Version = !active ? string.Empty : intendedMode switch
            {
                VideoUpscaler.AmfVideoSr => "AMF-1.5.3/57ee0cf",
                VideoUpscaler.Nis => "1.0.3/35e13ba",
                VideoUpscaler.Fsr1 => "1.20210629/a21ffb8",
                _ => "driver-extension",
            },
            Adapter = _graphics?.AdapterName ?? string.Empty,
            DeviceGeneration = _graphics?.Generation,
            GpuTimingScope = measured is null ? null : "spatial-processing",
        };
        // These fields are the cache key tested at the start of Prepare.
        _preparedNumber = LastNumber;
        _preparedMode = requested;
        _preparedSize = output;
        _preparedInputSize = _frameSize;
        _prepared = true;
        _preparedReadyVersion = readyVersion;
    }

    /// <summary>
    /// Human-readable backend names for the snapshot; anything else falls back to the linear label.
    /// </summary>
    static string Backend(VideoUpscaler mode) => mode switch
    {
        VideoUpscaler.Fsr1 => "FSR 1 EASU+RCAS",
        VideoUpscaler.Nis => "NVIDIA Image Scaling",
        VideoUpscaler.NvidiaVideoSr => "NVIDIA RTX Video Super Resolution",
        VideoUpscaler.IntelVideoSr => "Intel Video Super Resolution",
        VideoUpscaler.AmfVideoSr => "AMD AMF Video Super Resolution",
        _ => "D3D11 linear",
    };

    void SetScaled(ID2D1DeviceContext context, D3D11.ID3D11Texture2D texture)
    {
        // Compared by native pointer, since the scaler may hand back a new wrapper around the same
        // texture.
        if (_scaledBitmap is not null && texture.NativePointer == _scaledPointer)
            return;
        // The old bitmap is released before the texture it wrapped is replaced.
        _scaledBitmap?.Dispose();
        using var surface = texture.QueryInterface<IDXGISurface>();
        _scaledBitmap = context.CreateBitmapFromDxgiSurface(surface, new(
            new(texture.Description.Format, Vortice.DCommon.AlphaMode.Ignore), 96, 96, BitmapOptions.None));
        _scaledOf = texture;
        _scaledPointer = texture.NativePointer;
    }

    /// <summary>Draws the current frame fitted, aspect-correct, into the given pixel size.</summary>
    public void Draw(ID2D1RenderTarget target, Size targetPixels)
    {
        target.Clear(Background);
        if (_current is null)
            return;
        var rectangle = Galnevia.Client.Input.FrameFit.Fit(targetPixels, _monitorSize);
        // An empty fit leaves only the black clear.
        if (rectangle.IsEmpty)
            return;
        var destination = new Vortice.RawRectF(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
        // Nearest-neighbour is used when pixels map one to one, either a native-size frame or a
        // scaled bitmap already at output size; otherwise Direct2D scales linearly.
        target.DrawBitmap(_drawn ?? _current, destination, 1f,
            rectangle.Size == _frameSize || (_scaledBitmap is not null && ReferenceEquals(_drawn, _scaledBitmap))
                ? BitmapInterpolationMode.NearestNeighbor
                : BitmapInterpolationMode.Linear,
            null);
    }

    /// <summary>Drops everything tied to the current render target.</summary>
    public void ReleaseTargetResources()
    {
        // Cleared first so no later Draw touches bitmaps that are about to be disposed.
        _current = _drawn = null;
        ReleaseProcessing();
        _bitmap?.Dispose();
        _bitmap = null;
        _bitmapSize = default;
        _convertedBitmap?.Dispose();
        _convertedBitmap = null;
        _convertedOf = null;
        _sourceTexture = null;
        _softwareTexture?.Dispose();
        _softwareTexture = null;
        _prepared = false;
        // Failures and budget are forgotten so a new target starts fresh.
        _failure = string.Empty;
        _failedMode = VideoUpscaler.Auto;
        ResetBudget();
        VideoProcessing = null;
        // The vendor scaler is disposed and may be created again on the next driver-mode frame.
        _vendor?.Dispose();
        _vendor = null;
        _vendorCreationFailed = false;
        if (_amf is not null)
        {
            // Unsubscribed before disposing so its events no longer reach this drawer.
            _amf.CapabilityChanged -= NotifyReady;
            _amf.Dispose();
            _amf = null;
        }
    }

    void ReleaseProcessing()
    {
        _scaledBitmap?.Dispose();
        _scaledBitmap = null;
        _scaledOf = null;
        _scaledPointer = 0;
        _scaler?.Dispose();
        _scaler = null;
        _timer?.Dispose(); _timer = null;
    }

    void ResetBudget()
    {
        _budget.Reset();
    }

    void BeginTiming()
    {
        // A failed Begin or End disables timing instead of failing the frame; if Begin declines a
        // sample, End does nothing.
        try { _timer?.Begin(); }
        catch (Exception reason) when (reason is not OutOfMemoryException) { DisableTiming(); }
    }

    void EndTiming(bool keepSample)
    {
        try { _timer?.End(keepSample); }
        catch (Exception reason) when (reason is not OutOfMemoryException) { DisableTiming(); }
    }

    void DisableTiming()
    {
        _timer?.Dispose();
        _timer = null;
        _timingUnavailable = true;
    }

    public void Dispose()
    {
        // Set first so background notifications stop before resources are released.
        Volatile.Write(ref _disposed, 1);
        // Dropping subscribers means no handler runs after disposal.
        ProcessingReady = null;
        ReleaseTargetResources();
        _converter?.Dispose();
        _converter = null;
    }
}
