/*
 * The monitors of this PC as Windows reports them now: each screen's device name, place and
 * primary flag from Windows Forms, its refresh rate from the current display mode, and its scale
 * from the monitor's DPI. The physical size is not read here; the planner takes none as unknown.
 */
using System.Runtime.InteropServices;
using Galnevia.Client.Layout;

namespace Galnevia.Client;

/// <summary>This PC's monitors, read again on every call.</summary>
internal sealed class SystemScreens : ILocalScreens
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int MDT_EFFECTIVE_DPI = 0;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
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

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int mode, ref DEVMODE devMode);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT point, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    /// <inheritdoc />
    public IReadOnlyList<LocalScreen> GetScreens()
        => Screen.AllScreens
            .Select(screen => new LocalScreen(screen.DeviceName, screen.Bounds, RefreshOf(screen.DeviceName), screen.Primary, ScaleOf(screen)))
            .ToList();

    /// <summary>The refresh rate of the screen's current mode; 0 when Windows does not say (a rate of 1 means the hardware's default).</summary>
    private static int RefreshOf(string deviceName)
    {
        var mode = new DEVMODE { Size = (ushort)Marshal.SizeOf<DEVMODE>() };
        return EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode) && mode.DisplayFrequency > 1
            ? (int)mode.DisplayFrequency
            : 0;
    }

    /// <summary>The screen's scale in percent, from its effective DPI; 100 when it cannot be read.</summary>
    private static int ScaleOf(Screen screen)
    {
        try
        {
            var centre = new POINT { X = screen.Bounds.Left + screen.Bounds.Width / 2, Y = screen.Bounds.Top + screen.Bounds.Height / 2 };
            var monitor = MonitorFromPoint(centre, MONITOR_DEFAULTTONEAREST);
            return GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 && dpi > 0
                ? (int)Math.Round(dpi * 100.0 / 96)
                : 100;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return 100;
        }
    }
}
