/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.System.StationsAndDesktops: the desktop handle, the desktop access rights and the
 * user object information classes, as winuser.h numbers them.
 */
namespace Windows.Win32.System.StationsAndDesktops;

/// <summary>A desktop handle (HDESK).</summary>
public readonly struct HDESK
{
    public readonly nint Value;

    public HDESK(nint value) => Value = value;

    public bool IsNull => Value == 0;
}

/// <summary>The rights asked for when a desktop is opened.</summary>
[Flags]
public enum DESKTOP_ACCESS_FLAGS : uint
{
    DESKTOP_READOBJECTS = 0x00000001,
}

/// <summary>What GetUserObjectInformation reads.</summary>
public enum USER_OBJECT_INFORMATION_INDEX : int
{
    /// <summary>The object's name, as a null-terminated string.</summary>
    UOI_NAME = 2,
}
