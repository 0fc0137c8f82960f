namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// A Windows keyboard layout's handle, with what is known about how it was loaded.
/// </summary>
/// <param name="Hkl">The layout's handle.</param>
/// <param name="Klid">The layout's identifier.</param>
/// <param name="IsCopy">Whether the layout is a copy of another one.</param>
/// <param name="LoadedByUs">Whether the layout was loaded by this process.</param>
/// <param name="FallbackKlid">The identifier of the layout to fall back to.</param>
internal sealed record WindowsKeyboardHandle(nint Hkl, string Klid, bool IsCopy, bool LoadedByUs = false, string? FallbackKlid = null);
