namespace Galnevia.Host.Platform.Displays;

/// <summary>What one virtual monitor should be: a slot number, and a size and refresh rate to open it at.</summary>
public readonly record struct VirtualMonitorRequest(int Id, int Width, int Height, int RefreshHz);
