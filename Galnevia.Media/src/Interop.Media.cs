/*
 * Enumerations shared by the media code; several fix their numeric values explicitly.
 */
namespace Galnevia.Media;

public enum VideoTextureFormat
{
	Nv12 = 1,
}

public enum VideoTextureKind
{
	Direct3D11 = 0,
	CoreVideo = 1,
}

public enum VideoRateControl
{
	Constant = 0,
	Ceiling = 1,
	Auto = 2,
}

/// <summary>
/// These are bit flags stored in a ushort, so members combine: Slices | IntraRefresh is 3, and None
/// is 0.
/// </summary>
[Flags]
public enum StreamDumpFlags : ushort
{
	None = 0,
	Slices = 1 << 0,
	IntraRefresh = 1 << 1,
}
