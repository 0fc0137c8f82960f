/*
 * Binds GDI's GetDeviceCaps in gdi32.dll through a source-generated LibraryImport and names the
 * capability indexes a printer's device context is queried with. Each index goes unchanged as the
 * second argument, and the capability comes back as an int.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Client.Devices.Printing.Native;

/// <summary>
/// <c>GetDeviceCaps</c> and the indexes read from a printer's device context.
/// </summary>
internal static partial class Gdi32
{
    public const int HorizontalResolution = 8;

    public const int VerticalResolution = 10;

    /// <summary>
    /// Device pixels per logical inch along the width, which turns the device-unit sizes and
    /// offsets into inches.
    /// </summary>
    public const int LogicalPixelsX = 88;

    public const int LogicalPixelsY = 90;

    /// <summary>Physical page width, in device units.</summary>
    public const int PhysicalWidth = 110;

    /// <summary>Physical page height, in device units.</summary>
    public const int PhysicalHeight = 111;

    /// <summary>Left edge of the printable area from the page's left, in device units.</summary>
    public const int PhysicalOffsetX = 112;

    /// <summary>Top edge of the printable area from the page's top, in device units.</summary>
    public const int PhysicalOffsetY = 113;

    /// <summary>Reads one device capability.</summary>
    [LibraryImport("gdi32.dll")]
    public static partial int GetDeviceCaps(nint deviceContext, int index);
}
