/*
 * Describes one of the host's monitors as the host announces it to the directory and the directory
 * lists it to clients: its size, refresh rate, place on the desktop and whether it is the primary.
 * The JSON names follow the serializer's naming policy.
 */
namespace Galnevia.Protocol;

/// <summary>One monitor of a host, as announced at sign-in and in each change of its monitors.</summary>
/// <param name="Width">The width in pixels.</param>
/// <param name="Height">The height in pixels.</param>
/// <param name="RefreshHz">The refresh rate in whole hertz.</param>
/// <param name="X">The left edge on the virtual desktop.</param>
/// <param name="Y">The top edge on the virtual desktop.</param>
/// <param name="Primary">True for the primary monitor.</param>
public sealed record HostMonitor(int Width, int Height, int RefreshHz, int X, int Y, bool Primary);
