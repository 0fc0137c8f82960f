/*
 * Provides two IWindowSurface implementations. SwapChainSurface gives Direct2D a bitmap over
 * buffer 0 of a two-buffer flip-discard swap chain, and the chain's frame-latency handle paces
 * WaitForFrame. HwndTargetSurface draws through a Direct2D window render target that presents
 * inside EndDraw. Both map a target that must be recreated to DrawEnd.Lost.
 */
using Galnevia.Client.Native;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;
using IDXGISwapChain1 = Vortice.DXGI.IDXGISwapChain1;
using Size = System.Drawing.Size;

namespace Galnevia.Client.Rendering;

/// <summary>The window's picture surface over a flip swap chain driven by Direct2D.</summary>
internal sealed class SwapChainSurface : IWindowSurface
{
    /// <summary>
    /// A Present status that reports a hidden window; EndDraw reports it as Occluded rather than as
    /// a failure.
    /// </summary>
    private const int StatusOccluded = 0x087A0001;

    /// <summary>Whether presentation waits for the vertical blank interval.</summary>
    public bool WaitForVerticalBlank { get; set => field = value; }
    /// <summary>
    /// Kept because ResizeBuffers must get the same waitable-object and tearing flags that the
    /// chain was created with.
    /// </summary>
    private readonly SwapChainFlags _flags;
    private readonly IDXGISwapChain1 _swapChain;
    private readonly ID2D1DeviceContext _context;
    private ID2D1Bitmap1? _backBuffer;
    /// <summary>
    /// A handle owned by the surface; 0 means absent or already closed.
    /// </summary>
    private nint _frameLatency;

    public SwapChainSurface(GraphicsInstance graphics, nint window, Size size,
        bool waitForVerticalBlank)
    {
        Graphics = graphics;
        WaitForVerticalBlank = waitForVerticalBlank;
        _flags = SwapChainFlags.FrameLatencyWaitableObject
            | (graphics.AllowTearing ? SwapChainFlags.AllowTearing : 0);
        // Stretch scaling fills the window with the buffers if their size lags behind the window
        // before Resize runs.
        var description = new SwapChainDescription1
        {
            Width = (uint)size.Width,
            Height = (uint)size.Height,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Vortice.DXGI.Usage.RenderTargetOutput,
            BufferCount = 2,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = Vortice.DXGI.AlphaMode.Ignore,
            Flags = _flags
        };
        _swapChain = graphics.Factory.CreateSwapChainForHwnd(
            graphics.Device, window, description, null, null);
        try
        {
            // IgnoreAll stops DXGI from reacting to window keystrokes such as Alt+Enter.
            graphics.Factory.MakeWindowAssociation(window, WindowAssociationFlags.IgnoreAll);
            using var latency = _swapChain.QueryInterface<IDXGISwapChain2>();
            // At most one frame is queued, and the waitable handle signals when another can be
            // queued.
            latency.MaximumFrameLatency = 1;
            _frameLatency = latency.FrameLatencyWaitableObject;
            _context = graphics.Direct2DDevice.CreateDeviceContext(DeviceContextOptions.None);
            CreateBackBuffer();
        }
        catch
        {
            // _context may be null here if CreateDeviceContext or an earlier step threw.
            _backBuffer?.Dispose();
            _context?.Dispose();
            _swapChain.Dispose();
            CloseFrameLatency();
            throw;
        }
    }

    public ID2D1RenderTarget Target { get => _context; }
    public GraphicsInstance Graphics { get; }

    /// <summary>
    /// The Direct2D target and the bitmap must release the buffer before ResizeBuffers, which fails
    /// while references to the buffers remain. Passing 0 keeps the buffer count.
    /// </summary>
    public void Resize(Size size)
    {
        _context.Target = null;
        _backBuffer?.Dispose();
        _backBuffer = null;
        var result = _swapChain.ResizeBuffers(0, (uint)size.Width, (uint)size.Height,
            0, _flags);
        if (result.Failure)
        {
            // Device-loss codes throw GraphicsDeviceLostException so callers can rebuild the
            // device; other codes throw InvalidOperationException.
            throw GraphicsDeviceLostException.Says(result)
                ? new GraphicsDeviceLostException($"The device was lost while the window was resized (0x{result.Code:X8}).")
                : new InvalidOperationException($"The swap chain could not be resized (0x{result.Code:X8}).");
        }
        CreateBackBuffer();
    }

    /// <summary>
    /// Blocks for up to 100 ms when vsync is on or tearing is unavailable. Otherwise it does a
    /// zero-timeout wait that returns at once. A timeout is ignored, and drawing proceeds.
    /// </summary>
    public void WaitForFrame()
    {
        if (_frameLatency != 0 && (WaitForVerticalBlank || (_flags & SwapChainFlags.AllowTearing) == 0))
        {
            NativeMethods.WaitForSingleObject(_frameLatency, 100);
        }
        else if (_frameLatency != 0)
        {
            NativeMethods.WaitForSingleObject(_frameLatency, 0);
        }
    }

    public DrawEnd EndDraw()
    {
        var ended = _context.EndDraw();
        if (ended.Failure)
        {
            // RecreateTarget means the target must be rebuilt, so it is reported as Lost; any
            // other failure throws.
            return ended.Code == ResultCode.RecreateTarget.Code ? DrawEnd.Lost
                : throw new InvalidOperationException($"Direct2D could not draw the picture (0x{ended.Code:X8}).");
        }
        // With vsync the sync interval is 1. Without it the interval is 0, and AllowTearing is
        // passed only if the chain was created with that flag, as DXGI requires.
        var presented = WaitForVerticalBlank
            ? _swapChain.Present(1)
            : _swapChain.Present(0, (_flags & SwapChainFlags.AllowTearing) != 0
                ? PresentFlags.AllowTearing : 0);
        if (presented.Failure)
        {
            return GraphicsDeviceLostException.Says(presented) ? DrawEnd.Lost
                : throw new InvalidOperationException($"The picture could not be presented (0x{presented.Code:X8}).");
        }
        return presented.Code == StatusOccluded ? DrawEnd.Occluded : DrawEnd.Presented;
    }

    /// <summary>
    /// Releases the target before its bitmap and the context before the chain. The shared context
    /// is then flushed so that the released resources are destroyed promptly.
    /// </summary>
    public void Dispose()
    {
        _context.Target = null;
        _backBuffer?.Dispose();
        _backBuffer = null;
        _context.Dispose();
        _swapChain.Dispose();
        CloseFrameLatency();
        Graphics.Context.Flush();
    }

    private void CloseFrameLatency()
    {
        if (_frameLatency != 0)
        {
            NativeMethods.CloseHandle(_frameLatency);
            _frameLatency = 0;
        }
    }

    private void CreateBackBuffer()
    {
        // With flip-discard, buffer 0 is always the current back buffer, so one bitmap is enough
        // until the next resize.
        using var surface = _swapChain.GetBuffer<IDXGISurface>(0);
        var properties = new BitmapProperties1(
            new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm,
                Vortice.DCommon.AlphaMode.Ignore),
            96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw);
        _backBuffer = _context.CreateBitmapFromDxgiSurface(surface, properties);
        _context.Target = _backBuffer;
    }
}

/// <summary>A window drawn through Direct2D to a window render target.</summary>
/// <remarks>The target presents on its own, so it has no GraphicsInstance to share.</remarks>
internal sealed class HwndTargetSurface : IWindowSurface
{
    /// <summary>Whether presentation waits for the vertical blank interval.</summary>
    public bool WaitForVerticalBlank
    {
        get => _waitForVerticalBlank;
        // Assignments are ignored, because vsync is fixed by the present options chosen at
        // creation.
        set { }
    }
    private readonly bool _waitForVerticalBlank;
    private readonly ID2D1Factory _factory;
    private readonly ID2D1HwndRenderTarget _target;

    public HwndTargetSurface(nint window, Size size, bool waitForVerticalBlank)
    {
        _waitForVerticalBlank = waitForVerticalBlank;
        // Each surface owns a single-threaded factory and disposes of it with the target.
        _factory = D2D1.D2D1CreateFactory<ID2D1Factory>(
            FactoryType.SingleThreaded, DebugLevel.None);
        try
        {
            var format = new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm,
                Vortice.DCommon.AlphaMode.Ignore);
            var properties = new RenderTargetProperties(
                RenderTargetType.Default, format, 96, 96,
                RenderTargetUsage.None, FeatureLevel.Default);
            // Immediately presents without waiting for vertical blank.
            var hwndProperties = new HwndRenderTargetProperties
            {
                Hwnd = window,
                PixelSize = new SizeI(size.Width, size.Height),
                PresentOptions = waitForVerticalBlank
                    ? PresentOptions.None
                    : PresentOptions.Immediately
            };
            _target = _factory.CreateHwndRenderTarget(properties, hwndProperties);
        }
        catch
        {
            _factory.Dispose();
            throw;
        }
    }

    public ID2D1RenderTarget Target { get => _target; }
    /// <summary>
    /// Null because this surface creates no GraphicsInstance.
    /// </summary>
    public GraphicsInstance? Graphics => null;

    public void Resize(Size size) => _target.Resize(new SizeI(size.Width, size.Height));

    // Direct2D paces presentation while blocking to wait for vertical blank
    public void WaitForFrame() { }

    public DrawEnd EndDraw()
    {
        var ended = _target.EndDraw();
        if (ended.Failure)
        {
            return ended.Code == ResultCode.RecreateTarget.Code ? DrawEnd.Lost
                : throw new InvalidOperationException($"Direct2D could not present the picture (0x{ended.Code:X8}).");
        }
        // Never reports Occluded, since the window target does not expose that status.
        return DrawEnd.Presented;
    }

    public void Dispose()
    {
        _target.Dispose();
        _factory.Dispose();
    }
}
