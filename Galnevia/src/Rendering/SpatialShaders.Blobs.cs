/*
 * Reads the two compiled blobs D3DCompile hands back (ID3DBlob): the methods are called through
 * the object's table of functions, GetBufferPointer in slot 3 and GetBufferSize in slot 4, after
 * QueryInterface, AddRef and Release.
 */
namespace Galnevia.Client.Rendering;

internal static partial class SpatialShaders
{
	/// <summary>Where the blob's bytes are.</summary>
	private static unsafe nint BlobPointer(nint blob)
		=> ((delegate* unmanaged[Stdcall]<nint, nint>)(*(nint**)blob)[3])(blob);

	/// <summary>How many bytes the blob holds.</summary>
	private static unsafe nuint BlobSize(nint blob)
		=> ((delegate* unmanaged[Stdcall]<nint, nuint>)(*(nint**)blob)[4])(blob);
}
