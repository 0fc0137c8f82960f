/*
 * The configuration manager calls PnpDriverDeviceReader makes, with plain integers for device
 * nodes and CONFIGRET results: locating a node (through PInvoke's CM_Locate_DevNode), and, declared
 * here from cfgmgr32.h, reading its status and a registry property, and listing the device
 * instance ids under an enumerator.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;

namespace Galnevia.Host.Platform.Audio.Microphone;

internal static unsafe class ConfigManagerNative
{
    private const string CfgMgr32 = "cfgmgr32.dll";

    public static uint LocateDevNode(out uint devInst, string deviceId, uint flags)
    {
        fixed (char* id = deviceId)
        {
            return (uint)PInvoke.CM_Locate_DevNode(out devInst, id, (CM_LOCATE_DEVNODE_FLAGS)flags);
        }
    }

    [DllImport(CfgMgr32, EntryPoint = "CM_Get_DevNode_Status", ExactSpelling = true)]
    public static extern uint GetDevNodeStatus(out uint status, out uint problemNumber, uint devInst, uint flags);

    [DllImport(CfgMgr32, EntryPoint = "CM_Get_Device_ID_List_SizeW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint GetDeviceIdListSize(out uint length, string filter, uint flags);

    [DllImport(CfgMgr32, EntryPoint = "CM_Get_Device_ID_ListW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint GetDeviceIdList(string filter, char* buffer, uint length, uint flags);

    [DllImport(CfgMgr32, EntryPoint = "CM_Get_DevNode_Registry_PropertyW", ExactSpelling = true)]
    public static extern uint GetDevNodeRegistryProperty(uint devInst, uint property, out uint registryDataType,
        byte* buffer, ref uint length, uint flags);
}
