/*
 * Upscales a picture with the driver's vendor super-resolution extension through a Direct3D 11
 * video processor. Input is either a retained copy of a decoded NV12 picture or a BGRA texture. A
 * driver probe runs once per graphics device in the background. Its cached result gates every
 * scale call, and the static methods report it as a list of modes or as reasons per extension.
 * CaptureSource copies the latest decoded picture into an owned texture for TryScale, and
 * TryDispatch builds or reuses the processor through EnsureProcessor. A failure for an unchanged
 * configuration is remembered, and Dispose releases the device wrapper only when it is owned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Client.Core;
using Galnevia.Media;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Galnevia.Client.Rendering;
/// <summary>
/// Scales pictures through a vendor video-processor super-resolution extension of the graphics driver.
/// </summary>
internal sealed class VideoVendorScaler : IDisposable
{
    /// <summary>
    /// Keyed weakly by the device object, so an entry lives only as long as that GraphicsInstance.
    /// ExecutionAndPublication makes sure that racing callers start only one probe.
    /// </summary>
    private static readonly ConditionalWeakTable<GraphicsInstance, Lazy<Task<VideoVendorCapability>>> Capabilities = new();
    /// <summary>
    /// Caps the pixel count of both the decoded texture and the output; for example, 3840x2160 is
    /// 8,294,400 pixels and passes, while 16384x1024 is 16,777,216 pixels and fails.
    /// </summary>
    internal const long MaxPixels=16_588_800; private readonly VideoVendorDevice _graphics;
    private readonly bool _ownsGraphics;
    /// <summary>
    /// Holds the shared probe only when built from a GraphicsInstance; the other constructor stores
    /// an already completed, unavailable result.
    /// </summary>
    private readonly Task<VideoVendorCapability> _capability;
    private readonly ID3D11VideoDevice _video;
    private readonly ID3D11VideoContext _context;
    private readonly ID3D11VideoContext1? _context1;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private ID3D11VideoProcessorOutputView? _outputView;
    private ID3D11VideoProcessorInputView? _inputView;
    private ID3D11Texture2D? _output;
    /// <summary>
    /// The scaler owns this NV12 copy. It survives ClearSource, so a later capture of the same size
    /// reuses it.
    /// </summary>
    private ID3D11Texture2D? _capturedNv12;
    private VideoTexture _capturedDescription;
    /// <summary>
    /// A default size means no usable capture, because TryScale only uses the copy when this equals
    /// the requested input size.
    /// </summary>
    private Size _capturedSize;
    /// <summary>
    /// Together with _inputSlice, this identifies which texture and slice the input view was built
    /// for, so the view is rebuilt only when either one changes.
    /// </summary>
    private nint _inputPointer;
    private int _inputSlice;
    private Size _inputSize;
    private Size _outputSize;
    private Size _textureSize;
    private VideoUpscaler _mode;
    private VideoVendorInput _inputParameters;
    private bool _enabled;
    private bool _disposed;
    /// <summary>
    /// Gives the reason BGRA scaling was refused; it is empty after a successful capture.
    /// </summary>
    private string _captureFailure="a new NV12 picture is needed after selecting driver video super-resolution";
    /// <summary>
    /// Holds the error of the last failed configuration, which TryDispatch replays until the size,
    /// mode or parameters change.
    /// </summary>
    private string _failed=string.Empty;
    /// <summary>
    /// Runs the chained constructor first and then replaces its placeholder capability with the
    /// shared probe for this device; the wrapper it creates is owned and disposed here.
    /// </summary>
    internal VideoVendorScaler(GraphicsInstance graphics):this(new VideoVendorDevice(graphics),true)
    {_capability=CapabilityTask(graphics);}

    /// <summary>
    /// The caller keeps the device unless ownsGraphics is true. With the placeholder capability
    /// both TryScale overloads decline, though TryDispatch does not consult capability.
    /// </summary>
    internal VideoVendorScaler(VideoVendorDevice graphics, bool ownsGraphics=false)
    {
        _graphics=graphics??throw new ArgumentNullException(nameof(graphics));
        _ownsGraphics=ownsGraphics;
        _capability=Task.FromResult(new VideoVendorCapability(VideoUpscaler.Linear,false,0,"the driver probe has not qualified this processor",0,0,false,false));
        _video=graphics.Video;
        // Either context may be null. A null _context makes TryDispatch refuse, and a null
        // _context1 selects the legacy colour-space calls.
        _context=((ComObject)graphics.Context).QueryInterfaceOrNull<ID3D11VideoContext>();
        _context1=((ComObject)graphics.Context).QueryInterfaceOrNull<ID3D11VideoContext1>();
    }
    /// <summary>
    /// Returns a one-element list holding the probed mode when it is available, otherwise an empty
    /// list.
    /// </summary>
    internal static async Task<IReadOnlyList<VideoUpscaler>> ProbeAsync(GraphicsInstance graphics)
    {var probe=await CapabilityTask(graphics).ConfigureAwait(false);return probe.Available?new[]{probe.Mode}:Array.Empty<VideoUpscaler>();}

    /// <summary>Reports whether the driver extension is usable and, if not, why. The probe retains its own device handle.</summary>
    internal static Task<VideoVendorCapability> InspectAsync(GraphicsInstance graphics)
    {return CapabilityTask(graphics);}

    /// <summary>Maps each driver extension to the reason it is unavailable; a usable extension is left out.</summary>
    internal static async Task<IReadOnlyDictionary<VideoUpscaler,string>> ProbeReasonsAsync(GraphicsInstance graphics)
    {var probe=await CapabilityTask(graphics).ConfigureAwait(false);var result=new Dictionary<VideoUpscaler,string>{[VideoUpscaler.NvidiaVideoSr]="unsupported_adapter",[VideoUpscaler.IntelVideoSr]="unsupported_adapter"};if(probe.Mode is VideoUpscaler.NvidiaVideoSr or VideoUpscaler.IntelVideoSr)
    {
        // Both extensions start as unsupported_adapter. If the probe reports one of them, it is
        // dropped when available or given the probe's code otherwise. For example, an available
        // AmdFsr leaves only NvidiaTrueHdr in the map.
        if(probe.Available)result.Remove(probe.Mode);else result[probe.Mode]=probe.Code;
    }return result;}
    /// <summary>One probe per graphics device. Later uses reuse its result.</summary>
    private static Task<VideoVendorCapability> CapabilityTask(GraphicsInstance graphics)
    {
        // GetValue creates the Lazy at most once per device, and Value starts StartProbe on first
        // use only.
        return Capabilities.GetValue(graphics,static device => new(()=>StartProbe(device),LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>Runs the driver probe in the background on a separately retained device.</summary>
    private static Task<VideoVendorCapability> StartProbe(GraphicsInstance graphics)
    {try{var owned=new VideoVendorDevice(graphics);return Task.Run(async()=>{using(owned)return await VideoVendorProbe.RunAsync(owned).ConfigureAwait(false);});}catch(Exception exception)when(exception is not OutOfMemoryException){return Task.FromResult(new VideoVendorCapability(VideoUpscaler.Linear,false,0,"the graphics device could not be retained for a driver probe: "+exception.Message,0,0,false,false));}
    }

    /// <summary>
    /// Forgets the capture but keeps the NV12 texture allocated for reuse.
    /// </summary>
    internal void ClearSource()
    {_capturedSize=default;_capturedDescription=default;_captureFailure="a new NV12 picture is needed after selecting driver video super-resolution";}

    internal void CaptureSource(in VideoTexture source,int visibleWidth,int visibleHeight)
    {
        // Cleared first, so any early return or exception below leaves no capture that TryScale
        // would accept.
        _capturedSize=default;
        // Skips capturing only once the probe has finished without an NV12 path; while the probe
        // is still running, capture goes ahead.
        if(_capability.IsCompletedSuccessfully&&!_capability.Result.Nv12Available){_captureFailure=_capability.Result.Reason.Length>0?_capability.Result.Reason:"the driver has no validated NV12 video super-resolution path";return;}
        try{
            if(_disposed||source.Texture==0||source.Kind!=VideoTextureKind.Direct3D11||source.Device!=_graphics.DevicePointer||source.Format!=VideoTextureFormat.Nv12)throw new NotSupportedException("the source is not NV12 on the drawing device");
            // Long arithmetic keeps the crop plus the visible size from overflowing int before it
            // is compared with the texture size.
            if(source.ArraySlice<0||source.CropLeft<0||source.CropTop<0||visibleWidth<=0||visibleHeight<=0||source.CropLeft+(long)visibleWidth>source.TextureWidth||source.CropTop+(long)visibleHeight>source.TextureHeight)throw new NotSupportedException("the decoded picture crop is invalid");
            if(source.TextureWidth<=0||source.TextureHeight<=0||source.TextureWidth>16_384||source.TextureHeight>16_384||(long)source.TextureWidth*source.TextureHeight>MaxPixels)throw new NotSupportedException("the decoded picture exceeds the video super-resolution image budget");
            // The wrapper releases one reference when disposed, so AddRef first keeps the caller's
            // reference count unchanged.
            Marshal.AddRef(source.Texture);
            using var borrowed=new ID3D11Texture2D(source.Texture);
            var description=borrowed.Description;
            // Checks the texture's real description against the fields the caller claimed.
            if(description.Format!=Format.NV12||source.ArraySlice>=description.ArraySize||description.Width!=(uint)source.TextureWidth||description.Height!=(uint)source.TextureHeight)throw new NotSupportedException("the decoded NV12 texture description is invalid");
            // Reallocates the copy only when the decoded texture size changes.
            if(_capturedNv12==null||_capturedNv12.Description.Width!=(uint)source.TextureWidth||_capturedNv12.Description.Height!=(uint)source.TextureHeight)
            {
                _capturedNv12?.Dispose();_capturedNv12=null;
                _capturedNv12=_graphics.Device.CreateTexture2D(Format.NV12,(uint)source.TextureWidth,(uint)source.TextureHeight,1,1,null!,BindFlags.ShaderResource);
            }
            // The subresource index of mip 0 in slice s is s times MipLevels, so slice 2 of a
            // one-mip array copies subresource 2 into subresource 0 of the copy.
            _graphics.Context.CopySubresourceRegion(_capturedNv12,0,0,0,0,borrowed,(uint)source.ArraySlice*description.MipLevels);
            // Points the stored description at the owned copy with slice 0, keeping the source's
            // crop and colour flags.
            _capturedDescription=source with{Texture=_capturedNv12.NativePointer,ArraySlice=0};_capturedSize=new Size(visibleWidth,visibleHeight);_captureFailure=string.Empty;
        }catch(Exception exception)when(exception is not OutOfMemoryException)
        {_captureFailure="the NV12 picture could not be retained for video super-resolution: "+exception.Message;}
    }

    /// <summary>
    /// Refuses, without blocking, while disposed, while the probe runs, or for another vendor's
    /// mode; a removed device throws instead of returning false.
    /// </summary>
    internal bool TryScale(ID3D11Texture2D source,Size input,Size output,VideoUpscaler mode,out ID3D11Texture2D? result,out string reason)
    {
        result=null;
        if(_disposed){reason="the video super-resolution processor is disposed";return false;}
        if(_graphics.IsRemoved)throw new GraphicsDeviceLostException("The video super-resolution device was removed.");
        var capability=_capability;
        if(!capability.IsCompletedSuccessfully){reason="the driver video super-resolution probe is still running";return false;}
        if(!capability.Result.Available||capability.Result.Mode!=mode){reason=!capability.Result.Available?capability.Result.Reason:"the selected video super-resolution extension belongs to another GPU vendor";return false;}
        // A capture whose visible size matches the input wins, and the passed BGRA source is then
        // ignored.
        if(capability.Result.Nv12Available&&_capturedNv12!=null&&_capturedSize==input)return TryScale(_capturedDescription,input.Width,input.Height,output,mode,out result,out reason);
        // Without a BGRA path, the last capture failure explains why nothing could be scaled.
        if(!capability.Result.BgraAvailable){reason=_captureFailure.Length>0?_captureFailure:"driver video super-resolution requires a freshly decoded NV12 picture";return false;}
        return TryDispatch(source,input,output,mode,true,out result,out reason);
    }

    /// <summary>
    /// Scales a decoded NV12 texture directly, wrapping it just for the duration of the dispatch.
    /// </summary>
    internal bool TryScale(in VideoTexture source,int width,int height,Size output,VideoUpscaler mode,out ID3D11Texture2D? result,out string reason)
    {
        result=null;
        if(_disposed){reason="the video super-resolution processor is disposed";return false;}
        if(_graphics.IsRemoved)throw new GraphicsDeviceLostException("The video super-resolution device was removed.");
        var capability=_capability;
        if(!capability.IsCompletedSuccessfully){reason="the driver video super-resolution probe is still running";return false;}
        if(!capability.Result.Available||capability.Result.Mode!=mode||!capability.Result.Nv12Available){reason=!capability.Result.Available?capability.Result.Reason:capability.Result.Mode!=mode?"the selected video super-resolution extension belongs to another GPU vendor":"the driver video super-resolution extension has no validated NV12 input path";return false;}
        if(source.Device!=_graphics.DevicePointer||source.Format!=VideoTextureFormat.Nv12||source.Kind!=VideoTextureKind.Direct3D11||source.Texture==0){reason="the driver video super-resolution input must be NV12 on the drawing device";return false;}
        Marshal.AddRef(source.Texture);
        using var borrowed=new ID3D11Texture2D(source.Texture);
        // Marks the input as NV12 and carries the slice, crop origin and colour flags from the
        // decoded picture.
        return TryDispatch(borrowed,new Size(width,height),output,mode,true,out result,out reason,new(true,source.ArraySlice,source.CropLeft,source.CropTop,source.Bt601,source.FullRange));
    }

    /// <summary>
    /// Default parameters mean a BGRA input at slice 0 with its crop at the origin.
    /// </summary>
    internal bool TryDispatch(ID3D11Texture2D source,Size input,Size output,VideoUpscaler mode,bool enable,out ID3D11Texture2D? result,out string reason,VideoVendorInput parameters=default)
    {
        result=null;reason=string.Empty;
        if(_video==null||_context==null){reason="the device has no D3D11 video processor";return false;}
        if(mode is not(VideoUpscaler.NvidiaVideoSr or VideoUpscaler.IntelVideoSr)){reason="the selected mode is not a driver video super-resolution extension";return false;}
        if(!ValidSize(input,output)){reason="video super-resolution needs a larger output in both axes within the supported image budget";return false;}
        var inputDescription=source.Description;
        var inputFormat=parameters.Nv12?Format.NV12:Format.B8G8R8A8_UNorm;
        // Rejects a format that does not match the parameters, a slice outside the array,
        // multisampled textures, and crops that leave the texture.
        if(inputDescription.Format!=inputFormat||parameters.Slice<0||parameters.Slice>=inputDescription.ArraySize||inputDescription.SampleDescription.Count!=1||parameters.Left<0||parameters.Top<0||(long)parameters.Left+input.Width>inputDescription.Width||(long)parameters.Top+input.Height>inputDescription.Height){reason="the driver video super-resolution input format, slice or crop is invalid";return false;}
        using var device=source.Device;
        if(device.NativePointer!=_graphics.DevicePointer){reason="the video super-resolution input belongs to another Direct3D device";return false;}
        // Replays a stored failure for the same sizes, mode and parameters, so a broken
        // configuration is not rebuilt every frame.
        if(_inputSize==input&&_outputSize==output&&_mode==mode&&_inputParameters==parameters&&_failed.Length>0){reason=_failed;return false;}
        // The enumerator is sized from the full texture, while the crop is applied later through
        // the source rectangle.
        try{EnsureProcessor(input,output,new((int)inputDescription.Width,(int)inputDescription.Height),mode,enable,parameters);if(_inputPointer!=source.NativePointer||_inputSlice!=parameters.Slice)
                {_inputView?.Dispose();_inputView=null;_inputPointer=0;
                    _inputView=_video.CreateVideoProcessorInputView(source,_enumerator!,new()
                    {ViewDimension=VideoProcessorInputViewDimension.Texture2D,Texture2D=new()
                    {MipSlice=0,ArraySlice=(uint)parameters.Slice}});_inputPointer=source.NativePointer;_inputSlice=parameters.Slice;}
            // Only stream 0 is used, and each call writes output frame 0.
            var stream=new VideoProcessorStream{Enable=true,InputSurface=_inputView};
            // The result is the scaler's own output texture, which is replaced when the
            // configuration changes. On failure the processor is released and the configuration
            // recorded, so the next identical call hits the replay check.
            Check(_context.VideoProcessorBlt(_processor!,_outputView,0,[stream]),"VideoProcessorBlt");result=_output;return true;
        }catch(GraphicsDeviceLostException){throw;}catch(Exception exception)when(exception is not OutOfMemoryException)
        {if(_graphics.IsRemoved)throw new GraphicsDeviceLostException("The video super-resolution device was removed.");reason=_failed="driver video super-resolution failed: "+exception.Message;ReleaseProcessor();_inputSize=input;_outputSize=output;_mode=mode;_inputParameters=parameters;return false;}
    }
    /// <summary>
    /// 1280x720 to 2560x1440 is valid, but 1920x1080 to 1920x2160 is not, because both axes must
    /// grow.
    /// </summary>
    internal static bool ValidSize(Size input,Size output)=>input.Width>0&&input.Height>0&&output.Width>input.Width&&output.Height>input.Height&&output.Width<=16_384&&output.Height<=16_384&&(long)output.Width*output.Height<=MaxPixels;
    /// <summary>
    /// Rebuilds everything when any size, mode or parameter differs; otherwise it only toggles the
    /// extension.
    /// </summary>
    private void EnsureProcessor(Size input,Size output,Size textureSize,VideoUpscaler mode,bool enabled,VideoVendorInput parameters)
    {
        if(_processor==null||_inputSize!=input||_outputSize!=output||_textureSize!=textureSize||_mode!=mode||_inputParameters!=parameters)
        {
            // Records the new configuration before building, so a throw below still leaves it in
            // place for the failure replay.
            ReleaseProcessor();_inputSize=input;_outputSize=output;_textureSize=textureSize;_mode=mode;_inputParameters=parameters;_failed=string.Empty;
            _enumerator=_video.CreateVideoProcessorEnumerator(new()
            {InputFrameFormat=VideoFrameFormat.Progressive,
                InputFrameRate=new(60,1),InputWidth=(uint)textureSize.Width,InputHeight=(uint)textureSize.Height,
                OutputFrameRate=new(60,1),OutputWidth=(uint)output.Width,OutputHeight=(uint)output.Height,
                Usage=VideoUsage.PlaybackNormal
            });
            var format=parameters.Nv12?Format.NV12:Format.B8G8R8A8_UNorm;
            // Requires support for the input format as input and for BGRA8 as output.
            if((_enumerator.CheckVideoProcessorFormat(format)&VideoProcessorFormatSupport.Input)==0||(_enumerator.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm)&VideoProcessorFormatSupport.Output)==0)throw new NotSupportedException($"the video processor cannot scale {format} to BGRA8");
            _processor=_video.CreateVideoProcessor(_enumerator,0);
            // RenderTarget is needed for the processor output view, and ShaderResource lets the
            // result be drawn.
            _output=_graphics.Device.CreateTexture2D(Format.B8G8R8A8_UNorm,(uint)output.Width,(uint)output.Height,1,1,null!,BindFlags.RenderTarget|BindFlags.ShaderResource);
            _outputView=_video.CreateVideoProcessorOutputView(_output,_enumerator,new()
            {ViewDimension=VideoProcessorOutputViewDimension.Texture2D,Texture2D=new()
            {MipSlice=0}});
            _context.VideoProcessorSetStreamFrameFormat(_processor,0,VideoFrameFormat.Progressive);
            _context.VideoProcessorSetStreamAutoProcessingMode(_processor,0,false);
            // Selects the visible crop; for example, Left 0, Top 8 and a 1920x1080 input give the
            // rectangle (0,8,1920,1088).
            _context.VideoProcessorSetStreamSourceRect(_processor,0,true,new RawRect(parameters.Left,parameters.Top,parameters.Left+input.Width,parameters.Top+input.Height));
            var target=new RawRect(0,0,output.Width,output.Height);
            _context.VideoProcessorSetStreamDestRect(_processor,0,true,target);
            _context.VideoProcessorSetOutputTargetRect(_processor,true,target);
            _context.VideoProcessorSetOutputAlphaFillMode(_processor,VideoProcessorAlphaFillMode.Opaque,0);
            if(_context1!=null)
            {
                // NV12 picks the BT.601 or BT.709 matrix and full or studio range from the flags,
                // for example full-range BT.601 gives YcbcrFullG22LeftP601; BGRA input is always
                // full-range RGB.
                ColorSpaceType colorSpace=parameters.Nv12?parameters.Bt601?parameters.FullRange?ColorSpaceType.YcbcrFullG22LeftP601:ColorSpaceType.YcbcrStudioG22LeftP601:parameters.FullRange?ColorSpaceType.YcbcrFullG22LeftP709:ColorSpaceType.YcbcrStudioG22LeftP709:ColorSpaceType.RgbFullG22NoneP709;
                _context1.VideoProcessorSetStreamColorSpace1(_processor,0,colorSpace);
                _context1.VideoProcessorSetOutputColorSpace1(_processor,ColorSpaceType.RgbFullG22NoneP709);
                _context1.VideoProcessorSetOutputShaderUsage(_processor,true);
            }
            else
            {
                // Matrix 0 is BT.601 and 1 is BT.709; nominal range 2 is 0-255, used for BGRA or
                // full-range input, and 1 is 16-235.
                var decode=new VideoProcessorColorSpace{Usage=0,RGB_Range=0,YCbCr_Matrix=(uint)(parameters.Bt601?0:1),Nominal_Range=(uint)(!parameters.Nv12||parameters.FullRange?2:1)};
                _context.VideoProcessorSetStreamColorSpace(_processor,0,decode);
                _context.VideoProcessorSetOutputColorSpace(_processor,new(){Usage=0,RGB_Range=0,YCbCr_Matrix=1,Nominal_Range=2});
            }
            // The vendor extension is switched last, on a fully configured processor, and _enabled
            // records its state.
            Check(VideoVendorExtension.Set(_context,_processor,mode,enabled),"enable driver extension");_enabled=enabled;return;
        }
        // A reused processor only has the extension flipped when the requested state differs.
        if(_enabled!=enabled){Check(VideoVendorExtension.Set(_context,_processor,mode,enabled),"toggle driver extension");_enabled=enabled;}
    }

    /// <summary>
    /// Turns a failed HRESULT into GraphicsDeviceLostException when it signals device removal, or
    /// into InvalidOperationException otherwise, with the code in hexadecimal.
    /// </summary>
    private static void Check(Result result,string operation)
    {
        if(!result.Failure)return;
        if(GraphicsDeviceLostException.Says(result))throw new GraphicsDeviceLostException($"{operation} reports a removed video super-resolution device (0x{result.Code:X8}).");
        throw new InvalidOperationException($"{operation} returned 0x{result.Code:X8}");
    }

    /// <summary>
    /// Releases views before the textures and processor they refer to. Resetting _inputPointer
    /// forces a new input view, and the null _processor makes EnsureProcessor rebuild.
    /// </summary>
    private void ReleaseProcessor()
    {_inputView?.Dispose();_inputView=null;_inputPointer=0;_outputView?.Dispose();_outputView=null;_output?.Dispose();_output=null;_processor?.Dispose();_processor=null;_enumerator?.Dispose();_enumerator=null;}
    /// <summary>
    /// Repeated calls do nothing. The captured copy and both contexts are released here, and the
    /// device wrapper only when this scaler owns it.
    /// </summary>
    public void Dispose()
    {
        if(_disposed)return;_disposed=true;ReleaseProcessor();_capturedNv12?.Dispose();_capturedNv12=null;_context1?.Dispose();_context?.Dispose();if(_ownsGraphics)_graphics.Dispose();
    }

}
