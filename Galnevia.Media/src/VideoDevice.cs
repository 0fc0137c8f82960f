namespace Galnevia.Media;

/// <summary>
/// A video device pointer together with its adapter's name and the generation
/// it belongs to.
/// </summary>
public readonly record struct VideoDevice(IntPtr Pointer, string? AdapterName, long Generation);
