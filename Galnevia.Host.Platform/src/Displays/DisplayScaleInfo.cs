namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// One target's DPI scale as Windows itself reports it, in percent: the current
/// value, the recommended one and the largest one allowed.
/// </summary>
public sealed record DisplayScaleInfo(int Current, int Recommended, int Maximum);
