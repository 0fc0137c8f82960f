/*
 * This PC's monitors as Windows reports them now: each screen's device name, place, primary flag,
 * refresh rate (from its current display mode), scale (from its effective DPI) and physical size
 * (from its device context, in millimetres, when the monitor names one). A value Windows will not
 * give is left at its default: 0 Hz, 100 percent, no size.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galnevia.Client.Layout;

/// <summary>The monitors of this PC, read from Windows on every call.</summary>
internal sealed class SystemScreens : ILocalScreens
{
    /// <summary>The DPI Windows counts as 100 percent.</summary>
    private const int BaseDpi = 96;
    private const int EnumCurrentSettings = -1;
    private const int MonitorDefaultToNearest = 2;
    private const int EffectiveDpi = 0;
    private const int HorizontalSize = 4, VerticalSize = 6;

    /// <summary>The part of DEVMODEW a display mode is read through.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion;
        public ushort DriverVersion;
        public ushort Size;
        public ushort DriverExtra;
        public uint Fields;
        public int PositionX;
        public int PositionY;
        public uint DisplayOrientation;
        public uint DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel;
        public uint PelsWidth;
        public uint PelsHeight;
        public uint DisplayFlags;
        public uint DisplayFrequency;
        public uint IcmMethod;
        public uint IcmIntent;
        public uint MediaType;
        public uint DitherType;
        public uint Reserved1;
        public uint Reserved2;
        public uint PanningWidth;
        public uint PanningHeight;
    }

    /// <inheritdoc />
    public IReadOnlyList<LocalScreen> GetScreens()
        => [.. Screen.AllScreens.Select(screen => new LocalScreen(
            screen.DeviceName,
            screen.Bounds,
            RefreshOf(screen.DeviceName),
            screen.Primary,
            ScaleOf(screen.Bounds),
            SizeOf(screen.DeviceName, screen.Bounds)))];

    /// <summary>The current refresh rate in Hz, or 0 when Windows does not say.</summary>
    private static int RefreshOf(string device)
    {
        var mode = new DisplayMode { Size = (ushort)Marshal.SizeOf<DisplayMode>() };
        return EnumDisplaySettings(device, EnumCurrentSettings, ref mode) && mode.DisplayFrequency > 1
            ? (int)mode.DisplayFrequency
            : 0;
    }

    /// <summary>The display scale in percent, from the effective DPI of the monitor under the screen's middle.</summary>
    private static int ScaleOf(Rectangle bounds)
    {
        var monitor = MonitorFromPoint(new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2), MonitorDefaultToNearest);
        return monitor != nint.Zero && GetDpiForMonitor(monitor, EffectiveDpi, out var dpi, out _) == 0 && dpi > 0
            ? (int)Math.Round(dpi * 100.0 / BaseDpi)
            : 100;
    }

    /// <summary>The physical size the monitor names, or null when it names none.</summary>
    private static ScreenSize? SizeOf(string device, Rectangle bounds)
    {
        var context = CreateDC("DISPLAY", device, null, nint.Zero);
        if (context == nint.Zero)
        {
            return null;
        }

        try
        {
            int width = GetDeviceCaps(context, HorizontalSize), height = GetDeviceCaps(context, VerticalSize);
            return width > 0 && height > 0
                ? new ScreenSize(width, height, bounds.Width, bounds.Height, BuiltIn: false)
                : null;
        }
        finally
        {
            DeleteDC(context);
        }
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DisplayMode settings);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point point, int flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode)]
    private static extern nint CreateDC(string driver, string device, string? output, nint mode);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint context, int index);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint context);
}
