/*
 * Upscales a caller-owned GPU texture into an RGBA8 texture that the scaler owns, using compute
 * shaders compiled elsewhere and passed in as a program set. The constructor checks device support
 * first, then creates the shaders, sampler, constant buffer and two coefficient textures. Each
 * Scale call validates sizes, caches a view of the source, and rebuilds the output targets and
 * constants only when the size or mode changes. The Fsr1 path writes a half-float intermediate
 * that the second dispatch reads; the Nis path is a single dispatch using both coefficient
 * textures. All bindings are cleared afterwards so the returned texture can be bound elsewhere.
 */
using System.Drawing;
using Galnevia.Client.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Galnevia.Client.Rendering;

internal sealed class SpatialScaler : IDisposable
{
	internal const int MaximumDimension = 8192;
	/// <summary>
	/// Applies on top of the per-side limit, so a 8192x8192 frame (67,108,864 pixels) is still
	/// rejected.
	/// </summary>
	internal const long MaximumPixels = 16588800;
	private readonly GraphicsInstance _graphics;
	private readonly ID3D11ComputeShader _easu;
	private readonly ID3D11ComputeShader _rcas;
	private readonly ID3D11ComputeShader _nis;
	private readonly ID3D11SamplerState _sampler;
	private readonly ID3D11Buffer _constants;
	private readonly ID3D11Texture2D _scaleCoefficients;
	private readonly ID3D11Texture2D _usmCoefficients;
	private readonly ID3D11ShaderResourceView _scaleView;
	private readonly ID3D11ShaderResourceView _usmView;
	private ID3D11Texture2D? _source;
	private ID3D11ShaderResourceView? _sourceView;
	private ID3D11Texture2D? _intermediate;
	private ID3D11ShaderResourceView? _intermediateView;
	private ID3D11UnorderedAccessView? _intermediateOutput;
	private ID3D11Texture2D? _output;
	private ID3D11UnorderedAccessView? _outputView;
	private Size _inputSize;
	private Size _outputSize;
	private VideoUpscaler _mode;
	/// <summary>
	/// Holds the 112-byte constant buffer contents as 28 32-bit words; FsrConstants and
	/// NisConstants fill it and leave unused words zero.
	/// </summary>
	private readonly uint[] _parameters = new uint[28];

	internal SpatialScaler(GraphicsInstance graphics, SpatialShaders.ProgramSet programs)
	{
		_graphics=graphics;
		// Support is checked before anything is created, so an unsupported device fails with
		// NotSupportedException and never reaches the catch below.
		string problem=CapabilityProblem(graphics);
		if(problem.Length>0)throw new NotSupportedException(problem);
		try
		{
			_easu=graphics.Device.CreateComputeShader(programs.Easu);
			_rcas=graphics.Device.CreateComputeShader(programs.Rcas);
			_nis=graphics.Device.CreateComputeShader(programs.Nis);
			_sampler=graphics.Device.CreateSamplerState(new SamplerDescription
			{
				Filter=Filter.MinMagLinearMipPoint,
				AddressU=TextureAddressMode.Clamp,
				AddressV=TextureAddressMode.Clamp,
				AddressW=TextureAddressMode.Clamp,
				MaxLOD=float.MaxValue
			});
			// 112 bytes matches the 28 words in _parameters.
			_constants=graphics.Device.CreateBuffer(112,BindFlags.ConstantBuffer,ResourceUsage.Default,CpuAccessFlags.None);
			_scaleCoefficients=CoefficientTexture(programs.ScaleCoefficients);
			_usmCoefficients=CoefficientTexture(programs.UsmCoefficients);
			_scaleView=graphics.Device.CreateShaderResourceView(_scaleCoefficients);
			_usmView=graphics.Device.CreateShaderResourceView(_usmCoefficients);
		}
		catch
		{
			// Fields not yet assigned are null, and Dispose uses null-conditional calls, so it
			// releases only what was created before the failure.
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// Returns an empty string when the device is usable, otherwise a short code for the first
	/// missing capability. The source format needs sampling only, while the RGBA8 output and the
	/// 16-bit float intermediate must also be writable as typed UAVs.
	/// </summary>
	internal static string CapabilityProblem(GraphicsInstance graphics)
	{
		if(!graphics.IsHardware)return "hardware-device-unavailable";
		if(graphics.Device.FeatureLevel<FeatureLevel.Level_11_0)return "shader-model-5-unavailable";
		const FormatSupport comput=FormatSupport.Texture2D|FormatSupport.ShaderSample;
		const FormatSupport comput_and_output=comput|FormatSupport.TypedUnorderedAccessView;
		if((graphics.Device.CheckFormatSupport(Format.B8G8R8A8_UNorm)&comput)!=comput)return "bgra-sampling-unavailable";
		if((graphics.Device.CheckFormatSupport(Format.R8G8B8A8_UNorm)&comput_and_output)!=comput_and_output)return "rgba-uav-unavailable";
		if((graphics.Device.CheckFormatSupport(Format.R16G16B16A16_Float)&comput_and_output)!=comput_and_output)return "float-uav-unavailable";
		return string.Empty;
	}

	/// <summary>
	/// Returns an empty string when the sizes are acceptable. Products are computed in long so
	/// large sides cannot overflow int. The Nis limit applies only to enlargement: 960 to 1920
	/// passes, 960 to 1921 returns "nis-scale-over-2x", and any downscale passes.
	/// </summary>
	internal static string SizeProblem(Size input,Size output,VideoUpscaler mode)
	{
		if(input.Width<=0||input.Height<=0||output.Width<=0||output.Height<=0)return "empty-size";
		if(input.Width>MaximumDimension||input.Height>MaximumDimension||output.Width>MaximumDimension||output.Height>MaximumDimension||
			(long)input.Width*input.Height>MaximumPixels||(long)output.Width*output.Height>MaximumPixels)return "processing-size-limit";
		if(mode==VideoUpscaler.Nis&&(input.Width*2L<output.Width||input.Height*2L<output.Height))return "nis-scale-over-2x";
		return string.Empty;
	}

	/// <summary>
	/// The returned texture belongs to the scaler and is reused by later calls with the same sizes
	/// and mode, so it is overwritten each time and must not be disposed by the caller.
	/// </summary>
	internal ID3D11Texture2D Scale(ID3D11Texture2D source,Size input,Size output,VideoUpscaler mode)
	{
		string problem=SizeProblem(input,output,mode);
		if(problem.Length>0)throw new NotSupportedException(problem);
		if(mode is not(VideoUpscaler.Fsr1 or VideoUpscaler.Nis))throw new ArgumentOutOfRangeException(nameof(mode));
		EnsureSource(source);
		EnsureOutput(input,output,mode);
		var context=_graphics.Context;
		context.CSSetConstantBuffer(0,_constants);
		context.CSSetSampler(0,_sampler);
		try
		{
			if(mode==VideoUpscaler.Fsr1)
			{
				// Groups are 8x8 threads, rounded up so partial tiles are covered: 1920 wide gives
				// 240 groups and 1921 gives 241.
				Pass(_easu,_sourceView!,_intermediateOutput!,((uint)output.Width+7)/8,((uint)output.Height+7)/8);
				Pass(_rcas,_intermediateView!,_outputView!,((uint)output.Width+7)/8,((uint)output.Height+7)/8);
			}
			else
			{
				context.CSSetShaderResource(1,_scaleView);
				context.CSSetShaderResource(2,_usmView);
				// Each group covers a 32x24 block, matching the block defines the Nis program is
				// compiled with; 1920x1080 gives 60x45 groups.
				Pass(_nis,_sourceView!,_outputView!,((uint)output.Width+31)/32,((uint)output.Height+23)/24);
			}
		}
		finally
		{
			// Unbinding every slot leaves the output free to be used as a shader input by later
			// rendering, because D3D11 does not allow a resource to be bound for reading and
			// writing at once.
			context.CSSetShaderResource(0,null);context.CSSetShaderResource(1,null);context.CSSetShaderResource(2,null);
			context.CSSetUnorderedAccessView(0,null);context.CSSetConstantBuffer(0,null);context.CSSetSampler(0,null);context.CSSetShader(null);
		}
		return _output!;
	}

	private void Pass(ID3D11ComputeShader shader,ID3D11ShaderResourceView source,ID3D11UnorderedAccessView target,uint groupsX,uint groupsY)
	{
		var context=_graphics.Context;
		// Release the previous pass explicitly before using its output as this pass's input.
		context.CSSetShaderResource(0,null);context.CSSetUnorderedAccessView(0,null);
		context.CSSetShaderResource(0,source);context.CSSetUnorderedAccessView(0,target);context.CSSetShader(shader);
		context.Dispatch(groupsX,groupsY,1);
		// Unbinding after the dispatch means the target is not left bound as a UAV when the next
		// step reads it.
		context.CSSetShaderResource(0,null);context.CSSetUnorderedAccessView(0,null);
	}

	private void EnsureSource(ID3D11Texture2D source)
	{
		// The view is cached by object identity, so passing the same texture each frame creates no
		// new view; the source itself is never disposed here.
		if(ReferenceEquals(source,_source))return;
		_sourceView?.Dispose();_sourceView=_graphics.Device.CreateShaderResourceView(source);_source=source;
	}

	private void EnsureOutput(Size input,Size output,VideoUpscaler mode)
	{
		// Constants are uploaded only while rebuilding, so they stay in the buffer for every later
		// call with the same sizes and mode.
		if(_output is not null&&_inputSize==input&&_outputSize==output&&_mode==mode)return;
		ReleaseOutput();
		try
		{
			_output=_graphics.Device.CreateTexture2D(Format.R8G8B8A8_UNorm,(uint)output.Width,(uint)output.Height,1,1,null,
				BindFlags.ShaderResource|BindFlags.UnorderedAccess);
			_outputView=_graphics.Device.CreateUnorderedAccessView(_output);
			if(mode==VideoUpscaler.Fsr1)
			{
				_intermediate=_graphics.Device.CreateTexture2D(Format.R16G16B16A16_Float,(uint)output.Width,(uint)output.Height,1,1,null,
					BindFlags.ShaderResource|BindFlags.UnorderedAccess);
				_intermediateView=_graphics.Device.CreateShaderResourceView(_intermediate);
				_intermediateOutput=_graphics.Device.CreateUnorderedAccessView(_intermediate);
				FsrConstants(input,output,_parameters);
			}
			else NisConstants(input,output,_parameters);
			_graphics.Context.UpdateSubresource(_parameters,_constants);
			_inputSize=input;_outputSize=output;_mode=mode;
		}
		catch
		{
			// ReleaseOutput resets the stored sizes, so after a failed rebuild the next call tries
			// again instead of using half-built targets.
			ReleaseOutput();throw;
		}
	}

	/// <summary>
	/// Words 0 to 16 hold float bits, 17 holds the half-precision form of word 16 in both halves,
	/// and 20 and 21 hold the output size; everything else stays zero. For 1280 to 1920 wide, word
	/// 0 is about 0.6667 and word 2 is 0.5*1280/1920-0.5, about -0.1667. The span needs at least 22
	/// entries.
	/// </summary>
	internal static void FsrConstants(Size input,Size output,Span<uint> result)
	{
		result.Clear();
		float inputWidth=1f/input.Width,inputHeight=1f/input.Height;
		float[] values={
			(float)input.Width/output.Width,(float)input.Height/output.Height,.5f*input.Width/output.Width-.5f,.5f*input.Height/output.Height-.5f,
			inputWidth,inputHeight,inputWidth,-inputHeight,-inputWidth,2*inputHeight,inputWidth,2*inputHeight,0,4*inputHeight,0,0,MathF.Pow(2,-.2f)
		};
		for(int i=0;i<values.Length;i++)result[i]=BitConverter.SingleToUInt32Bits(values[i]);
		ushort sharpness=BitConverter.HalfToUInt16Bits((Half)values[16]);
		result[17]=sharpness|((uint)sharpness<<16);
		result[20]=(uint)output.Width;result[21]=(uint)output.Height;
	}

	/// <summary>
	/// Words 0 to 11 are fixed values, 12 to 17 are scale ratios and reciprocals of output and
	/// input sizes, 20 and 21 hold the input size and 24 and 25 the output size. The span needs at
	/// least 26 entries.
	/// </summary>
	internal static void NisConstants(Size input,Size output,Span<uint> result)
	{
		result.Clear();
		float[] values={2.2011719f,1/16f,2f,1/8f,1f,1/255f,.45f,20/9f,.4f,1.2f,.14f,.36f,
			(float)input.Width/output.Width,(float)input.Height/output.Height,1f/output.Width,1f/output.Height,1f/input.Width,1f/input.Height};
		for(int i=0;i<values.Length;i++)result[i]=BitConverter.SingleToUInt32Bits(values[i]);
		result[20]=(uint)input.Width;result[21]=(uint)input.Height;result[24]=(uint)output.Width;result[25]=(uint)output.Height;
	}

	private unsafe ID3D11Texture2D CoefficientTexture(float[] values)
	{
		// Pinning keeps the pointer valid while the immutable texture copies its initial data.
		fixed(float* pinned=values)
		{
			var description=new Texture2DDescription(Format.R32G32B32A32_Float,2,64,1,1,BindFlags.ShaderResource,ResourceUsage.Immutable,CpuAccessFlags.None);
			// Each row is 2 texels of four floats, 2*16 = 32 bytes; 64 rows give 512 floats, the
			// count that Coefficients enforces.
			var data=new SubresourceData((nint)pinned,2*16);
			return _graphics.Device.CreateTexture2D(description,[data]);
		}
	}

	private void ReleaseOutput()
	{
		_outputView?.Dispose();_outputView=null;_output?.Dispose();_output=null;
		_intermediateOutput?.Dispose();_intermediateOutput=null;_intermediateView?.Dispose();_intermediateView=null;
		_intermediate?.Dispose();_intermediate=null;_inputSize=default;_outputSize=default;
	}

	public void Dispose()
	{
		ReleaseOutput();_sourceView?.Dispose();_sourceView=null;_source=null;
		_scaleView?.Dispose();_usmView?.Dispose();_scaleCoefficients?.Dispose();_usmCoefficients?.Dispose();
		_constants?.Dispose();_sampler?.Dispose();_easu?.Dispose();_rcas?.Dispose();_nis?.Dispose();
	}
}
