/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.System.Power:
 * the power status GetSystemPowerStatus fills.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Power;

/// <summary>The power source and the battery.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SYSTEM_POWER_STATUS
{
    /// <summary>0 offline, 1 online, 255 unknown.</summary>
    public byte ACLineStatus;
    public byte BatteryFlag;
    /// <summary>0 to 100, or 255 when unknown.</summary>
    public byte BatteryLifePercent;
    public byte SystemStatusFlag;
    public uint BatteryLifeTime;
    public uint BatteryFullLifeTime;
}
