/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.Devices.DeviceAndDriverInstallation: the Configuration Manager result codes, the
 * removal veto kinds and the interface-list and devnode-location flags that the cfgmgr32 calls take,
 * with the values cfgmgr32.h gives them.
 */
namespace Windows.Win32.Devices.DeviceAndDriverInstallation;

/// <summary>A Configuration Manager result (CR_*).</summary>
public enum CONFIGRET : uint
{
    CR_SUCCESS = 0x00,
    CR_DEFAULT = 0x01,
    CR_OUT_OF_MEMORY = 0x02,
    CR_INVALID_POINTER = 0x03,
    CR_INVALID_FLAG = 0x04,
    CR_INVALID_DEVNODE = 0x05,
    CR_INVALID_RES_DES = 0x06,
    CR_INVALID_LOG_CONF = 0x07,
    CR_INVALID_ARBITRATOR = 0x08,
    CR_INVALID_NODELIST = 0x09,
    CR_DEVNODE_HAS_REQS = 0x0A,
    CR_INVALID_RESOURCEID = 0x0B,
    CR_DLVXD_NOT_FOUND = 0x0C,
    CR_NO_SUCH_DEVNODE = 0x0D,
    CR_NO_MORE_LOG_CONF = 0x0E,
    CR_NO_MORE_RES_DES = 0x0F,
    CR_ALREADY_SUCH_DEVNODE = 0x10,
    CR_INVALID_RANGE_LIST = 0x11,
    CR_INVALID_RANGE = 0x12,
    CR_FAILURE = 0x13,
    CR_NO_SUCH_LOGICAL_DEV = 0x14,
    CR_CREATE_BLOCKED = 0x15,
    CR_NOT_SYSTEM_VM = 0x16,
    CR_REMOVE_VETOED = 0x17,
    CR_APM_VETOED = 0x18,
    CR_INVALID_LOAD_TYPE = 0x19,
    CR_BUFFER_SMALL = 0x1A,
    CR_NO_ARBITRATOR = 0x1B,
    CR_NO_REGISTRY_HANDLE = 0x1C,
    CR_REGISTRY_ERROR = 0x1D,
    CR_INVALID_DEVICE_ID = 0x1E,
    CR_INVALID_DATA = 0x1F,
    CR_INVALID_API = 0x20,
    CR_DEVLOADER_NOT_READY = 0x21,
    CR_NEED_RESTART = 0x22,
    CR_NO_MORE_HW_PROFILES = 0x23,
    CR_DEVICE_NOT_THERE = 0x24,
    CR_NO_SUCH_VALUE = 0x25,
    CR_WRONG_TYPE = 0x26,
    CR_INVALID_PRIORITY = 0x27,
    CR_NOT_DISABLEABLE = 0x28,
    CR_FREE_RESOURCES = 0x29,
    CR_QUERY_VETOED = 0x2A,
    CR_CANT_SHARE_IRQ = 0x2B,
    CR_NO_DEPENDENT = 0x2C,
    CR_SAME_RESOURCES = 0x2D,
    CR_NO_SUCH_REGISTRY_KEY = 0x2E,
    CR_INVALID_MACHINENAME = 0x2F,
    CR_REMOTE_COMM_FAILURE = 0x30,
    CR_MACHINE_UNAVAILABLE = 0x31,
    CR_NO_CM_SERVICES = 0x32,
    CR_ACCESS_DENIED = 0x33,
    CR_CALL_NOT_IMPLEMENTED = 0x34,
    CR_INVALID_PROPERTY = 0x35,
    CR_DEVICE_INTERFACE_ACTIVE = 0x36,
    CR_NO_SUCH_DEVICE_INTERFACE = 0x37,
    CR_INVALID_REFERENCE_STRING = 0x38,
    CR_INVALID_CONFLICT_LIST = 0x39,
    CR_INVALID_INDEX = 0x3A,
    CR_INVALID_STRUCTURE_SIZE = 0x3B,
}

/// <summary>What kind of component vetoed a device removal.</summary>
public enum PNP_VETO_TYPE : int
{
    PNP_VetoTypeUnknown = 0,
    PNP_VetoLegacyDevice = 1,
    PNP_VetoPendingClose = 2,
    PNP_VetoWindowsApp = 3,
    PNP_VetoWindowsService = 4,
    PNP_VetoOutstandingOpen = 5,
    PNP_VetoDevice = 6,
    PNP_VetoDriver = 7,
    PNP_VetoIllegalDeviceRequest = 8,
    PNP_VetoInsufficientPower = 9,
    PNP_VetoNonDisableable = 10,
    PNP_VetoLegacyDriver = 11,
    PNP_VetoInsufficientRights = 12,
    PNP_VetoAlreadyRemoved = 13,
}

/// <summary>Which interfaces a device interface list holds.</summary>
public enum CM_GET_DEVICE_INTERFACE_LIST_FLAGS : uint
{
    /// <summary>Only the interfaces that are enabled now.</summary>
    CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0x00000000,
    /// <summary>Also those of devices that are not present.</summary>
    CM_GET_DEVICE_INTERFACE_LIST_ALL_DEVICES = 0x00000001,
}

/// <summary>Which devnodes CM_Locate_DevNode finds.</summary>
public enum CM_LOCATE_DEVNODE_FLAGS : uint
{
    /// <summary>Only a devnode that is present.</summary>
    CM_LOCATE_DEVNODE_NORMAL = 0x00000000,
    /// <summary>Also a devnode that is remembered but not present.</summary>
    CM_LOCATE_DEVNODE_PHANTOM = 0x00000001,
}
