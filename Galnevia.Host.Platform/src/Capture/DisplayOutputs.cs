/*
 * Lists the display outputs DXGI offers for capture, over every adapter in DXGI order, numbering
 * them in that order: the index a capturer is opened with. Each output carries the GDI device name
 * it is known by, whether it is attached to the desktop and its rectangle on the desktop.
 */
using Vortice.DXGI;

namespace Galnevia.Host.Platform.Capture;

/// <summary>One output a screen can be captured from.</summary>
/// <param name="Index">Its position over all adapters' outputs, in DXGI order.</param>
/// <param name="DeviceName">The GDI device name, such as <c>\\.\DISPLAY1</c>.</param>
/// <param name="AttachedToDesktop">Whether it is part of the desktop.</param>
/// <param name="Left">Its left edge in desktop coordinates.</param>
/// <param name="Top">Its top edge in desktop coordinates.</param>
/// <param name="Width">Its width in pixels.</param>
/// <param name="Height">Its height in pixels.</param>
public sealed record DisplayOutput(
    int Index,
    string DeviceName,
    bool AttachedToDesktop,
    int Left,
    int Top,
    int Width,
    int Height);

/// <summary>The outputs DXGI offers.</summary>
public static class DisplayOutputs
{
    /// <summary>Every output of every adapter, numbered in DXGI order.</summary>
    /// <exception cref="SharpGen.Runtime.SharpGenException">DXGI cannot be asked.</exception>
    public static IReadOnlyList<DisplayOutput> Enumerate()
    {
        var outputs = new List<DisplayOutput>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Both loops stop at the first index that is not a success, which is how DXGI ends a list.
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            using (adapter)
            {
                for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                {
                    using (output)
                    {
                        var description = output.Description;
                        var bounds = description.DesktopCoordinates;
                        outputs.Add(new DisplayOutput(
                            outputs.Count,
                            description.DeviceName,
                            description.AttachedToDesktop,
                            bounds.Left,
                            bounds.Top,
                            bounds.Right - bounds.Left,
                            bounds.Bottom - bounds.Top));
                    }
                }
            }
        }
        return outputs;
    }
}
