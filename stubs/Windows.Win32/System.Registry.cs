/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.System.Registry:
 * the registry key handle that CM_Open_Device_Interface_Key returns.
 */
namespace Windows.Win32.System.Registry;

/// <summary>An open registry key (HKEY), closed with RegCloseKey.</summary>
public readonly unsafe struct HKEY
{
    public readonly void* Value;

    public HKEY(void* value) => Value = value;
}
