namespace Galnevia.Host.Platform.Graphics;

/// <summary>The graphics engine the host of this PC is using most of</summary>
public readonly record struct GpuBusy(double Percent, string Engine);
