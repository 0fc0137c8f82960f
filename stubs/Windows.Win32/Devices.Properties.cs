/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Devices.Properties:
 * the device property key and the property type that CM_Get_Device_Interface_Property takes, as
 * devpropdef.h declares them.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Devices.Properties;

/// <summary>A device property's key: its format id and its property id within it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DEVPROPKEY
{
    public Guid fmtid;
    public uint pid;
}

/// <summary>The type of a device property's value (DEVPROP_TYPE_*).</summary>
public enum DEVPROPTYPE : uint
{
    DEVPROP_TYPE_EMPTY = 0x00000000,
    /// <summary>A null-terminated UTF-16 string.</summary>
    DEVPROP_TYPE_STRING = 0x00000012,
}
