/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Devices.Display:
 * the display configuration paths and modes, the device-info packet header and the source, target
 * and adapter name packets, with the query flags, mode kinds, topologies and packet kinds. The
 * structures are laid out as wingdi.h declares them (a path is 72 bytes, a mode 64), since Windows
 * fills and reads them in place.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

/// <summary>Which paths QueryDisplayConfig returns, and how.</summary>
[Flags]
public enum QUERY_DISPLAY_CONFIG_FLAGS : uint
{
    QDC_ALL_PATHS = 0x00000001,
    QDC_ONLY_ACTIVE_PATHS = 0x00000002,
    QDC_DATABASE_CURRENT = 0x00000004,
    /// <summary>Source infos carry a clone group and a source mode index instead of one mode index.</summary>
    QDC_VIRTUAL_MODE_AWARE = 0x00000010,
}

/// <summary>The display topology of the current database.</summary>
public enum DISPLAYCONFIG_TOPOLOGY_ID : int
{
    DISPLAYCONFIG_TOPOLOGY_INTERNAL = 0x00000001,
    DISPLAYCONFIG_TOPOLOGY_CLONE = 0x00000002,
    DISPLAYCONFIG_TOPOLOGY_EXTEND = 0x00000004,
    DISPLAYCONFIG_TOPOLOGY_EXTERNAL = 0x00000008,
}

/// <summary>Which member of a mode's union is filled.</summary>
public enum DISPLAYCONFIG_MODE_INFO_TYPE : int
{
    DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1,
    DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2,
    DISPLAYCONFIG_MODE_INFO_TYPE_DESKTOP_IMAGE = 3,
}

/// <summary>
/// The kind of a device-info packet. Windows also answers kinds it does not document, which
/// callers pass as negative values.
/// </summary>
public enum DISPLAYCONFIG_DEVICE_INFO_TYPE : int
{
    DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
    DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
    DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4,
}

/// <summary>A frequency as numerator over denominator.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_RATIONAL
{
    public uint Numerator;
    public uint Denominator;
}

/// <summary>A size in pixels.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_2DREGION
{
    public uint cx;
    public uint cy;
}

/// <summary>One path from a source (a desktop surface) to a target (a monitor output).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_PATH_INFO
{
    public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
    public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
    /// <summary>DISPLAYCONFIG_PATH_ACTIVE (1) marks a path in use.</summary>
    public uint flags;
}

/// <summary>A path's source: its adapter, id and mode index.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_PATH_SOURCE_INFO
{
    public LUID adapterId;
    public uint id;
    public SourceModeUnion Anonymous;
    public uint statusFlags;

    /// <summary>One mode index, or with QDC_VIRTUAL_MODE_AWARE a clone group and a mode index.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct SourceModeUnion
    {
        [FieldOffset(0)]
        public uint modeInfoIdx;

        [FieldOffset(0)]
        public CloneGroupBits Anonymous;
    }

    /// <summary>Two 16-bit fields: the clone group in the low half, the source mode index in the high.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CloneGroupBits
    {
        public uint _bitfield;

        public readonly ushort cloneGroupId => (ushort)(_bitfield & 0xFFFF);

        public readonly ushort sourceModeInfoIdx => (ushort)(_bitfield >> 16);
    }
}

/// <summary>A path's target: its adapter, id, mode index, output and refresh rate.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_PATH_TARGET_INFO
{
    public LUID adapterId;
    public uint id;
    public TargetModeUnion Anonymous;
    /// <summary>DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.</summary>
    public uint outputTechnology;
    /// <summary>DISPLAYCONFIG_ROTATION.</summary>
    public uint rotation;
    /// <summary>DISPLAYCONFIG_SCALING.</summary>
    public uint scaling;
    public DISPLAYCONFIG_RATIONAL refreshRate;
    /// <summary>DISPLAYCONFIG_SCANLINE_ORDERING.</summary>
    public uint scanLineOrdering;
    public BOOL targetAvailable;
    public uint statusFlags;

    /// <summary>The target's mode index (with QDC_VIRTUAL_MODE_AWARE, two 16-bit indexes in the same word).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TargetModeUnion
    {
        public uint modeInfoIdx;
    }
}

/// <summary>One source or target mode that paths point at by index.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_MODE_INFO
{
    public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
    public uint id;
    public LUID adapterId;
    public ModeUnion Anonymous;

    /// <summary>The target or source mode, as infoType says; 48 bytes, the target mode's size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ModeUnion
    {
        [FieldOffset(0)]
        public DISPLAYCONFIG_TARGET_MODE targetMode;

        [FieldOffset(0)]
        public DISPLAYCONFIG_SOURCE_MODE sourceMode;
    }
}

/// <summary>A target mode: the video signal sent to the monitor.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_TARGET_MODE
{
    public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
}

/// <summary>A video signal's timing.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
{
    public ulong pixelRate;
    public DISPLAYCONFIG_RATIONAL hSyncFreq;
    public DISPLAYCONFIG_RATIONAL vSyncFreq;
    public DISPLAYCONFIG_2DREGION activeSize;
    public DISPLAYCONFIG_2DREGION totalSize;
    /// <summary>The video standard (low 16 bits) and the vertical sync divider, as one word.</summary>
    public uint videoStandard;
    public uint scanLineOrdering;
}

/// <summary>A source mode: the desktop surface's size, pixel format and place.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_SOURCE_MODE
{
    public uint width;
    public uint height;
    /// <summary>DISPLAYCONFIG_PIXELFORMAT.</summary>
    public uint pixelFormat;
    /// <summary>The surface's top-left in desktop coordinates.</summary>
    public POINTL position;
}

/// <summary>The header every device-info packet starts with.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
{
    public DISPLAYCONFIG_DEVICE_INFO_TYPE type;
    /// <summary>The size of the whole packet, header included.</summary>
    public uint size;
    public LUID adapterId;
    /// <summary>The source or target id the packet is about.</summary>
    public uint id;
}

/// <summary>A source's GDI device name, such as \\.\DISPLAY1.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    public CharArray32 viewGdiDeviceName;
}

/// <summary>A target's monitor names and output technology.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    /// <summary>DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS.</summary>
    public uint flags;
    /// <summary>DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.</summary>
    public uint outputTechnology;
    public ushort edidManufactureId;
    public ushort edidProductCodeId;
    public uint connectorInstance;
    public CharArray64 monitorFriendlyDeviceName;
    public CharArray128 monitorDevicePath;
}

/// <summary>An adapter's device path.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DISPLAYCONFIG_ADAPTER_NAME
{
    public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    public CharArray128 adapterDevicePath;
}
