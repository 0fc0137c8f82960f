/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the cfgmgr32.dll functions:
 * P/Invoke declarations of the Configuration Manager devnode, device interface and removal calls,
 * with the out overload of CM_Locate_DevNode that callers use. They report through CONFIGRET, not
 * the last error. Off Windows the DLL is absent and each call throws DllNotFoundException.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.Properties;
using Windows.Win32.Foundation;
using Windows.Win32.System.Registry;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    private const string Cfgmgr32 = "CFGMGR32.dll";

    [DllImport(Cfgmgr32, ExactSpelling = true, EntryPoint = "CM_Locate_DevNodeW")]
    public static extern CONFIGRET CM_Locate_DevNode(uint* pdnDevInst, PWSTR pDeviceID, CM_LOCATE_DEVNODE_FLAGS ulFlags);

    public static CONFIGRET CM_Locate_DevNode(out uint pdnDevInst, PWSTR pDeviceID, CM_LOCATE_DEVNODE_FLAGS ulFlags)
    {
        uint devInst;
        CONFIGRET result = CM_Locate_DevNode(&devInst, pDeviceID, ulFlags);
        pdnDevInst = devInst;
        return result;
    }

    [DllImport(Cfgmgr32, ExactSpelling = true, EntryPoint = "CM_Query_And_Remove_SubTreeW")]
    public static extern CONFIGRET CM_Query_And_Remove_SubTree(uint dnAncestor, PNP_VETO_TYPE* pVetoType, PWSTR pszVetoName, uint ulNameLength, uint ulFlags);

    [DllImport(Cfgmgr32, ExactSpelling = true)]
    public static extern CONFIGRET CM_Uninstall_DevNode(uint dnDevInst, uint ulFlags);

    [DllImport(Cfgmgr32, ExactSpelling = true, EntryPoint = "CM_Get_Device_Interface_List_SizeW")]
    public static extern CONFIGRET CM_Get_Device_Interface_List_Size(uint* pulLen, Guid* InterfaceClassGuid, PWSTR pDeviceID, CM_GET_DEVICE_INTERFACE_LIST_FLAGS ulFlags);

    [DllImport(Cfgmgr32, ExactSpelling = true, EntryPoint = "CM_Get_Device_Interface_ListW")]
    public static extern CONFIGRET CM_Get_Device_Interface_List(Guid* InterfaceClassGuid, PWSTR pDeviceID, PZZWSTR Buffer, uint BufferLen, CM_GET_DEVICE_INTERFACE_LIST_FLAGS ulFlags);

    [DllImport(Cfgmgr32, ExactSpelling = true, EntryPoint = "CM_Open_Device_Interface_KeyW")]
    public static extern CONFIGRET CM_Open_Device_Interface_Key(PCWSTR pszDeviceInterface, uint samDesired, uint Disposition, HKEY* phkDeviceInterface, uint ulFlags);

    [DllImport(Cfgmgr32, ExactSpelling = true, EntryPoint = "CM_Get_Device_Interface_PropertyW")]
    public static extern CONFIGRET CM_Get_Device_Interface_Property(PCWSTR pszDeviceInterface, DEVPROPKEY* PropertyKey, DEVPROPTYPE* PropertyType, byte* PropertyBuffer, uint* PropertyBufferSize, uint ulFlags);
}
