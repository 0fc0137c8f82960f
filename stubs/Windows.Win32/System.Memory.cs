/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for Windows.Win32.System.Memory:
 * the page protection CreateFileMapping takes, the view access MapViewOfFile asks for and the view
 * address it returns, as winnt.h and memoryapi.h number them.
 */
namespace Windows.Win32.System.Memory;

/// <summary>The protection of a section's pages.</summary>
[Flags]
public enum PAGE_PROTECTION_FLAGS : uint
{
    PAGE_READWRITE = 0x04,
}

/// <summary>The access a view of a section is mapped with.</summary>
[Flags]
public enum FILE_MAP : uint
{
    FILE_MAP_WRITE = 0x0002,
    FILE_MAP_READ = 0x0004,
}

/// <summary>The address a view is mapped at.</summary>
public readonly unsafe struct MEMORY_MAPPED_VIEW_ADDRESS
{
    public readonly void* Value;

    public MEMORY_MAPPED_VIEW_ADDRESS(void* value) => Value = value;

    public bool IsNull => Value == null;
}
