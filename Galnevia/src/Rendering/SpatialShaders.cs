/*
 * Compiles the embedded compute shader sources and extracts two coefficient tables, once per
 * process, on a background task. Sources are read from manifest resources and their quoted
 * includes are inlined recursively before compiling through the system D3DCompile export. Callers
 * start the work with Warmup and poll with TryGet, which never blocks. The Fsr1 source is compiled
 * twice with different pass defines; the Nis source gets fixed configuration defines.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Galnevia.Client.Rendering;

internal static partial class SpatialShaders
{
	/// <summary>
	/// Lazy ensures the compile task is started at most once, and every caller shares the same task
	/// and its result or fault.
	/// </summary>
	private static readonly Lazy<Task<ProgramSet>> Programs=new(static()=>Task.Run(Compile));
	internal sealed record ProgramSet(byte[] Easu,byte[] Rcas,byte[] Nis,float[] ScaleCoefficients,float[] UsmCoefficients);

	internal static Task<ProgramSet> Warmup()=>Programs.Value;

	[System.Runtime.InteropServices.DllImport("d3dcompiler_47.dll",EntryPoint="D3DCompile",ExactSpelling=true,CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
	[System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
	private static extern int D3DCompile(nint source,nuint sourceSize,string? sourceName,nint defines,nint include,string entrypoint,
		string target,uint flags1,uint flags2,out nint code,out nint errors);

	internal static bool TryGet(out ProgramSet? programs,out string reason)
	{
		var task=Warmup();
		programs=task.IsCompletedSuccessfully?task.Result:null;
		// A faulted task reports a compiler failure, an unfinished one reports warming-up, and a
		// successful one leaves the reason empty.
		reason=task.IsFaulted?"shader-compiler-unavailable":programs is null?"warming-up":string.Empty;
		// Reading Exception marks a failure as observed, so it is not raised later as an
		// unobserved task exception.
		_=task.Exception;
		return programs is not null;
	}

	private static ProgramSet Compile()
	{
		string fsr=Expand("Fsr1.Upscale.hlsl");
		string nis="#define NIS_BLOCK_WIDTH 32\n#define NIS_BLOCK_HEIGHT 24\n#define NIS_THREAD_GROUP_SIZE 256\n"
			+"#define NIS_USE_HALF_PRECISION 0\n#define NIS_VIEWPORT_SUPPORT 1\n#define NIS_CLAMP_OUTPUT 1\n"+Expand("Nis.NIS_Main.hlsl");
		string table=Read("Nis.NIS_Config.h");
		return new(Compile("#define EASU_PASS 1\n"+fsr,"Main"),Compile("#define RCAS_PASS 1\n"+fsr,"Main"),
			Compile(nis,"main"),Coefficients(table,"coef_scale"),Coefficients(table,"coef_usm"));
	}

	private static string Read(string name)
	{
		using var stream=typeof(SpatialShaders).Assembly.GetManifestResourceStream("Galnevia.Client.Rendering.Shaders."+name)
			?? throw new InvalidOperationException("An embedded spatial shader is missing.");
		using var reader=new StreamReader(stream,Encoding.UTF8,true);return reader.ReadToEnd();
	}

	private static string Expand(string name,int depth=0)
	{
		if(depth>8)throw new InvalidOperationException("The embedded shader include depth was exceeded.");
		// Include paths are resolved in the same resource folder as the top-level file, chosen by
		// its prefix.
		string folder=name.StartsWith("Fsr1.",StringComparison.Ordinal)?"Fsr1.":"Nis.";
		// Each include line is replaced by the fully expanded text of the named file; nesting
		// deeper than eight levels throws instead of recursing without end.
		return IncludePattern().Replace(Read(name),match=>Expand(folder+match.Groups[1].Value,depth+1));
	}

	/// <summary>
	/// Takes the text between the opening brace and the closing "};" of the named table and parses
	/// every decimal literal with an f suffix. Exactly 512 values are required, which fill the 2x64
	/// RGBA float texture.
	/// </summary>
	internal static float[] Coefficients(string source,string table)
	{
		int start=source.IndexOf("constexpr float "+table+"[",StringComparison.Ordinal);
		if(start<0)throw new InvalidOperationException("The spatial coefficient table is missing.");
		start=source.IndexOf('{',start);int end=source.IndexOf("};",start,StringComparison.Ordinal);
		var matches=FloatPattern().Matches(source[start..end]);
		if(matches.Count!=512)throw new InvalidOperationException("The spatial coefficient table has an unexpected size.");
		// The trailing "f" is dropped before parsing, and the invariant culture keeps "." as the
		// decimal separator.
		return matches.Select(match=>float.Parse(match.Value.AsSpan(0,match.Length-1),System.Globalization.CultureInfo.InvariantCulture)).ToArray();
	}
	[GeneratedRegex("^[ \\t]*#include[ \\t]+\"([^\"]+)\"",RegexOptions.Multiline)] private static partial Regex IncludePattern();
	[GeneratedRegex(@"-?\d+\.\d+f")] private static partial Regex FloatPattern();

	private static unsafe byte[] Compile(string source,string entry)
	{
		byte[] bytes=Encoding.UTF8.GetBytes(source);nint code=0,errors=0;
		try
		{
			fixed(byte* pointer=bytes)
			{
				int result=D3DCompile((nint)pointer,(nuint)bytes.Length,null,0,0,entry,"cs_5_0",1<<15,0,out code,out errors);
				if(result<0)
				{
					// The error text is cut to at most 2048 bytes.
					string? message=errors==0?string.Empty:System.Runtime.InteropServices.Marshal.PtrToStringUTF8(BlobPointer(errors),(int)Math.Min(BlobSize(errors),2048));
					throw new InvalidOperationException($"The spatial shader compiler failed (0x{result:X8}): {message}");
				}
			}
			// The checked cast throws instead of wrapping if the blob size does not fit in int.
			var output=new byte[checked((int)BlobSize(code))];
			System.Runtime.InteropServices.Marshal.Copy(BlobPointer(code),output,0,output.Length);
			return output;
		}
		finally
		{
			// Both blobs are released in every path, including a compiler failure or a failed
			// copy.
			if(errors!=0)System.Runtime.InteropServices.Marshal.Release(errors);
			if(code!=0)System.Runtime.InteropServices.Marshal.Release(code);
		}
	}
}
