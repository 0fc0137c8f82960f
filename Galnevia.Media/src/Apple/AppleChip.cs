/*
 * Reads the Mac's CPU brand string through sysctlbyname once, on the first use of Name, and caches
 * the answer, null included, for the life of the process.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Galnevia.Media.Apple;

/// <summary>
/// sysctlbyname in libSystem, for the name of the Mac's chip.
/// </summary>
internal static partial class AppleChip
{
    /// <summary>The CPU's brand string, or null off the Mac or when it cannot be read.</summary>
    public static string? Name => s_name.Value;

    // No CPU information off the Mac.
    private static unsafe string? Read()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        try
        {
            nuint length = 0;

            // The first call passes no buffer and only learns the length; an answer longer than
            // the 256-byte stack buffer is refused before anything is read.
            if (SysctlByName("machdep.cpu.brand_string", null, &length, null, 0) != 0
                || length == 0
                || length > MaxLength)
            {
                return null;
            }

            byte* buffer = stackalloc byte[MaxLength];

            if (SysctlByName("machdep.cpu.brand_string", buffer, &length, null, 0) != 0)
            {
                return null;
            }

            // Trailing zero bytes within the reported length are trimmed, along with surrounding
            // white space.
            string name = Encoding.UTF8.GetString(buffer, (int)length).TrimEnd('\0').Trim();

            return name.Length == 0 ? null : name;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing library or entry point turns into null; other exceptions pass out to
            // the caller.
            return null;
        }
    }

    [LibraryImport(SystemLibrary, EntryPoint = "sysctlbyname", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int SysctlByName(
        string name,
        byte* value,
        nuint* length,
        void* newValue,
        nuint newLength);

    private static readonly Lazy<string?> s_name = new(Read);

    private const string SystemLibrary = "/usr/lib/libSystem.B.dylib";

    /// <summary>machdep.cpu.brand_string is never near this; a longer answer is not read.</summary>
    private const int MaxLength = 256;
}
