/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.Storage.FileSystem:
 * the share modes, creation dispositions and attributes that CreateFile takes.
 */
namespace Windows.Win32.Storage.FileSystem;

/// <summary>What other openers may do while the handle is open.</summary>
[Flags]
public enum FILE_SHARE_MODE : uint
{
    FILE_SHARE_READ = 0x00000001,
    FILE_SHARE_WRITE = 0x00000002,
}

/// <summary>What CreateFile does when the file exists or does not.</summary>
public enum FILE_CREATION_DISPOSITION : uint
{
    OPEN_EXISTING = 3,
}

/// <summary>CreateFile's attributes and flags.</summary>
[Flags]
public enum FILE_FLAGS_AND_ATTRIBUTES : uint
{
    FILE_ATTRIBUTE_NORMAL = 0x00000080,
}
