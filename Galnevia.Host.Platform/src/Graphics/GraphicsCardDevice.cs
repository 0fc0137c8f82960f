/*
 * Owns a Direct3D 11 device and its context as raw COM pointers, and exposes only the card's name.
 * The private constructor takes over both references. Dispose releases the context before the
 * device and zeroes each field, so a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Graphics;

/// <summary>
/// A hardware D3D11 device on one card's adapter, held as raw COM pointers.
/// </summary>
public sealed partial class GraphicsCardDevice : IDisposable
{
    public const uint Nvidia = 0x10DE;
    public const uint Intel = 0x8086;
    public const uint Amd = 0x1002;

    private nint _device;
    private nint _context;

    [DllImport("dxgi.dll")]
    private static extern unsafe int CreateDXGIFactory1(Guid* id, nint* factory);

    [DllImport("d3d11.dll")]
    private static extern unsafe int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags, int* featureLevels,
        uint featureLevelCount, uint sdkVersion, nint* device, int* featureLevel, nint* context);

    private GraphicsCardDevice(nint device, nint context, string name)
    {
        _device = device;
        _context = context;
        Name = name;
    }

    public string Name { get; }

    public void Dispose()
    {
        if (_context != 0)
        {
            Release(_context);
            _context = 0;
        }
        if (_device != 0)
        {
            Release(_device);
            _device = 0;
        }
    }

    /// <summary>
    /// Reads a COM vtable slot: the object's first pointer-sized field points to the table, and the
    /// entry at index is that method's function pointer.
    /// </summary>
    private static unsafe nint Entry(nint instance, int index) => ((nint*)*(nint*)instance)[index];
}
