/*
 * Turns a decoded NV12 picture into a BGRA texture with the Direct3D 11 video processor. Convert
 * first checks the picture's device and format. EnsureProcessor then builds or reuses the
 * enumerator, processor, output texture and output view for the input and output sizes. InputView
 * finds or creates a view on the picture's texture slice, and Configure sends the driver
 * rectangles and colour spaces only when they differ from the last call. Recreating the processor
 * releases every cached view and clears the remembered configuration, so the next Configure
 * describes the stream in full.
 */
using System.Drawing;
using System.Runtime.InteropServices;

using Galnevia.Media;

using SharpGen.Runtime;

using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Galnevia.Client.Rendering;

/// <summary>
/// Converts the NV12 textures that <see cref="Galnevia.Media.VideoTexture"/> describes
/// into BGRA textures the rest of the rendering path can draw.
///
/// `ID3D11VideoContext::VideoProcessorBlt` is that conversion. Driving it is
/// more ceremony than color math: the stream's colour space (BT.601 or BT.709,
/// limited or full range), the crop and the output size are all declared to the
/// driver, so the picture does not depend on what the driver would guess.
/// </summary>
internal sealed class VideoConverter : IDisposable
{
    private readonly GraphicsInstance _graphics;
    private readonly ID3D11VideoDevice _video;
    private readonly ID3D11VideoContext _context;
    /// <summary>
    /// Null when the context lacks the newer interface; Configure then falls back to the older
    /// colour-space calls.
    /// </summary>
    private readonly ID3D11VideoContext1? _context1;

    /// <summary>
    /// The enumerator, processor, output view and Output all belong to the pair _inputSize and
    /// _outputSize, and are rebuilt together when either size changes.
    /// </summary>
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private ID3D11VideoProcessorOutputView? _outputView;
    private Size _inputSize;
    private Size _outputSize;

    private nint _viewsTexture;
    /// <summary>
    /// Keyed by texture pointer and array slice, so each slice of a decoder texture array gets its
    /// own view while the texture stays current.
    /// </summary>
    private readonly Dictionary<(nint, int), ID3D11VideoProcessorInputView> _views = new();
    /// <summary>
    /// Reset to default whenever the processor is recreated, so the first Configure on a new
    /// processor never matches and sends every setting.
    /// </summary>
    private StreamKey _configured;

    public VideoConverter(GraphicsInstance graphics)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        _graphics = graphics;
        _video = graphics.Video ?? throw new NotSupportedException("The graphics card has no video device.");
        // QueryInterface throws when the context has no video interface; the newer interface is
        // optional, so its query returns null instead.
        _context = ((ComObject)graphics.Context).QueryInterface<ID3D11VideoContext>();
        _context1 = ((ComObject)graphics.Context).QueryInterfaceOrNull<ID3D11VideoContext1>();
    }

    /// <summary>The most input views kept at once; past this the views are simply recreated.</summary>
    private const int MaxViews = 64;

    /// <summary>The converted picture, for drawing.</summary>
    public ID3D11Texture2D? Output { get; private set; }

    /// <summary>
    /// Converts <paramref name="source"/>, which must be on this device, to RGBA
    /// at the given size. The returned texture stays valid until the next
    /// conversion or until the converter is disposed.
    /// </summary>
    public ID3D11Texture2D Convert(in VideoTexture source, int width, int height)
    {
        if (source.Device != _graphics.DevicePointer)
        {
            throw new InvalidOperationException("The picture is on another Direct3D device than the one it is drawn with.");
        }

        if (source.Format != VideoTextureFormat.Nv12)
        {
            throw new NotSupportedException($"The video processor is set up for NV12, not {source.Format}.");
        }

        // The processor must exist before InputView runs, because views are created against its
        // enumerator, and recreating it disposes every cached view.
        EnsureProcessor(new Size(source.TextureWidth, source.TextureHeight), new Size(width, height));
        ID3D11VideoProcessorInputView view = InputView(in source);

        // `Configure` only tells the driver what changed - it assumes the
        // processor keeps the state it was given.
        Configure(new StreamKey(source.Bt601, source.FullRange, source.CropLeft, source.CropTop, width, height));

        VideoProcessorStream stream = new()
        {
            Enable = true,
            InputSurface = view,
        };

        // A single stream at index 0 is blitted into _outputView, so Output holds the converted
        // picture when this returns.
        Result result = _context.VideoProcessorBlt(_processor!, _outputView!, 0, new[] { stream });
        if (result.Failure)
        {
            throw GraphicsDeviceLostException.Says(result)
                ? new GraphicsDeviceLostException($"The video processor reports that the device is lost (0x{result.Code:X8}).")
                : new InvalidOperationException($"The video processor could not convert the picture (0x{result.Code:X8}).");
        }

        // Output is replaced whenever the sizes change, so a caller must not hold the returned
        // texture past the next Convert.
        return Output!;
    }

    public void Dispose()
    {
        // Views, output and processor are released first, since they were created from the video
        // device; _video is not disposed here because it is taken from graphics.
        Release();
        _context1?.Dispose();
        _context.Dispose();
    }

    /// <summary>
    /// The view onto the picture's texture array element, one per array
    /// element and texture, kept for as long as the texture is current - a new
    /// view every frame would be built every frame too.
    /// </summary>
    private ID3D11VideoProcessorInputView InputView(in VideoTexture source)
    {
        // Views are dropped wholesale when another texture arrives or the cache is full. For
        // example, a decoder array of 20 slices fills 20 entries and stays under 64, so nothing is
        // rebuilt from frame to frame.
        if (_viewsTexture != source.Texture || _views.Count >= MaxViews)
        {
            DisposeViews();
            _viewsTexture = source.Texture;
        }

        if (_views.TryGetValue((source.Texture, source.ArraySlice), out ID3D11VideoProcessorInputView? existing))
        {
            return existing;
        }

        // `AddRef` adopts our reference into the view; without it disposing the
        // texture wrapper would release the FFmpeg texture out from under it.
        Marshal.AddRef(source.Texture);
        using ID3D11Texture2D texture = new(source.Texture);
        VideoProcessorInputViewDescription description = new()
        {
            FourCC = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = (uint)source.ArraySlice },
        };
        ID3D11VideoProcessorInputView view = _video.CreateVideoProcessorInputView(texture, _enumerator!, description);
        _views[(source.Texture, source.ArraySlice)] = view;
        return view;
    }

    /// <summary>Makes sure the processor is for these sizes; it is recreated when they change.</summary>
    private void EnsureProcessor(Size input, Size output)
    {
        // Both sizes must match; a change in the decoded texture size or in the requested output
        // size rebuilds everything.
        if (_processor is not null && _inputSize == input && _outputSize == output)
        {
            return;
        }

        Release();

        // Describes the whole input texture and the requested output size; OptimalSpeed asks the
        // enumerator for the faster processing path.
        VideoProcessorContentDescription content = new()
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = (uint)input.Width,
            InputHeight = (uint)input.Height,
            OutputFrameRate = new Rational(60, 1),
            OutputWidth = (uint)output.Width,
            OutputHeight = (uint)output.Height,
            Usage = VideoUsage.OptimalSpeed,
        };

        _enumerator = _video.CreateVideoProcessorEnumerator(content);
        _processor = _video.CreateVideoProcessor(_enumerator, 0);

        // The texture the engine draws; no shared handle, because the client
        // shell draws with the same device that decodes.
        Output = _graphics.Device.CreateTexture2D(
            Format.B8G8R8A8_UNorm,
            (uint)output.Width,
            (uint)output.Height,
            arraySize: 1,
            mipLevels: 1,
            initialData: null,
            BindFlags.ShaderResource | BindFlags.RenderTarget,
            ResourceOptionFlags.None);

        VideoProcessorOutputViewDescription outputViewDescription = new()
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        };
        _outputView = _video.CreateVideoProcessorOutputView(Output, _enumerator, outputViewDescription);

        _inputSize = input;
        _outputSize = output;
        // Cleared so Configure sends every setting to the new processor rather than assuming the
        // old one's state.
        _configured = default;
    }

    /// <summary>Declares the rectangles and both colour spaces, only when they changed.</summary>
    private void Configure(StreamKey key)
    {
        if (key == _configured)
        {
            return;
        }

        // Example: Left 0, Top 8, Width 1920, Height 1080 gives crop (0, 8, 1920, 1088) and target
        // (0, 0, 1920, 1080). The crop has the same size as the output, so the picture is shifted
        // by the crop offset, not scaled.
        RawRect crop = new(key.Left, key.Top, key.Left + key.Width, key.Top + key.Height);
        RawRect target = new(0, 0, key.Width, key.Height);

        // Say plainly what the texture holds; a driver that is told nothing
        // decides the colour space for itself.
        _context.VideoProcessorSetStreamFrameFormat(_processor!, 0, VideoFrameFormat.Progressive);
        // Turning auto processing off keeps the driver from applying its own enhancements to the
        // stream.
        _context.VideoProcessorSetStreamAutoProcessingMode(_processor!, 0, false);
        _context.VideoProcessorSetStreamSourceRect(_processor!, 0, true, crop);
        _context.VideoProcessorSetStreamDestRect(_processor!, 0, true, target);
        _context.VideoProcessorSetOutputTargetRect(_processor!, true, target);
        // Opaque fill makes every pixel of the BGRA output fully opaque.
        _context.VideoProcessorSetOutputAlphaFillMode(_processor!, VideoProcessorAlphaFillMode.Opaque, 0);

        if (_context1 is not null)
        {
            // All four choices keep gamma 2.2 and left chroma siting and differ only in matrix and
            // in studio or full range; the output is always full-range RGB with BT.709 primaries.
            ColorSpaceType stream = key.Bt601
                ? (key.FullRange ? ColorSpaceType.YcbcrFullG22LeftP601 : ColorSpaceType.YcbcrStudioG22LeftP601)
                : (key.FullRange ? ColorSpaceType.YcbcrFullG22LeftP709 : ColorSpaceType.YcbcrStudioG22LeftP709);
            _context1.VideoProcessorSetStreamColorSpace1(_processor!, 0, stream);
            _context1.VideoProcessorSetOutputColorSpace1(_processor!, ColorSpaceType.RgbFullG22NoneP709);
        }
        else
        {
            // Same choice through the older bitfields: matrix 0 for BT.601 and 1 for BT.709,
            // nominal range 2 for full and 1 for limited, with the output fixed at matrix 1 and
            // range 2.
            _context.VideoProcessorSetStreamColorSpace(_processor!, 0, new VideoProcessorColorSpace
            {
                Usage = 0,
                RGB_Range = 0,
                YCbCr_Matrix = key.Bt601 ? 0u : 1u,
                YCbCr_xvYCC = 0,
                Nominal_Range = key.FullRange ? 2u : 1u,
            });
            _context.VideoProcessorSetOutputColorSpace(_processor!, new VideoProcessorColorSpace
            {
                Usage = 0,
                RGB_Range = 0,
                YCbCr_Matrix = 1,
                YCbCr_xvYCC = 0,
                Nominal_Range = 2,
            });
        }

        // Remembered so the next call with an identical key returns at once.
        _configured = key;
    }

    /// <summary>The colour spaces and rectangles the driver was last told, so an unchanged picture is only described once.</summary>
    private readonly record struct StreamKey(bool Bt601, bool FullRange, int Left, int Top, int Width, int Height);

    private void DisposeViews()
    {
        foreach (ID3D11VideoProcessorInputView view in _views.Values)
        {
            view.Dispose();
        }

        _views.Clear();
        // Resetting the pointer means InputView treats the next picture as a new texture.
        _viewsTexture = 0;
    }

    private void Release()
    {
        // Views go first because they were made against the enumerator released below; sizes and
        // key are reset so the next Convert rebuilds and reconfigures from scratch.
        DisposeViews();
        _outputView?.Dispose();
        _outputView = null;
        Output?.Dispose();
        Output = null;
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _inputSize = default;
        _outputSize = default;
        _configured = default;
    }
}
