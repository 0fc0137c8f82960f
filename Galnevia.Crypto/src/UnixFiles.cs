/*
 * Wraps the Unix link call so other code can create a file name atomically. Link picks the Apple
 * or the libc entry point at run time and turns a failure into its errno. LinksUnsupported
 * separates a file system's refusal of links from any other errno.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Galnevia.Crypto;

/// <summary>
/// Hard links through the Unix <c>link(2)</c>, which creates a name atomically and fails when
/// the name is already taken. Apple platforms call it in libSystem, every other Unix in libc.
/// </summary>
[UnsupportedOSPlatform("windows")]
internal static partial class UnixFiles
{
    /// <summary>
    /// A full path on Apple platforms; elsewhere libc is resolved by name.
    /// </summary>
    private const string AppleLibrary = "/usr/lib/libSystem.B.dylib";
    private const string Library = "libc";

    // errno values that Linux and the Apple platforms share.
    public const int EPERM = 1;
    public const int EEXIST = 17;
    public const int EXDEV = 18;
    public const int EMLINK = 31;

    // These errno values differ between Linux and the Apple platforms.
    private static int ENOTSUP => IsApple ? 45 : 95;
    /// <summary>
    /// On Linux ENOTSUP and EOPNOTSUPP are both 95; on the Apple platforms they are 45 and 102.
    /// </summary>
    private static int EOPNOTSUPP => IsApple ? 102 : 95;
    private static bool IsApple => OperatingSystem.IsMacOS() ||
                                   OperatingSystem.IsIOS() ||
                                   OperatingSystem.IsMacCatalyst() ||
                                   OperatingSystem.IsTvOS();


    /// <summary>
    /// Creates <paramref name="newPath"/> as a hard link to <paramref name="oldPath"/>'s file,
    /// returning 0 on success and the errno otherwise.
    /// </summary>
    public static int Link(string oldPath, string newPath)
    {
        // link returns zero on success; on failure the errno is taken from the last P/Invoke
        // error.
        int failure = IsApple ? AppleLink(oldPath, newPath) : LibcLink(oldPath, newPath);
        return failure == 0 ? 0 : Marshal.GetLastPInvokeError();
    }

    /// <summary>
    /// Tells an errno from <see cref="Link"/> that the file system refused the operation outright,
    /// as opposed to losing a race for the name.
    /// </summary>
    public static bool LinksUnsupported(int errno) =>
        errno is EPERM or EXDEV or EMLINK || errno == ENOTSUP || errno == EOPNOTSUPP;

    [LibraryImport(AppleLibrary, EntryPoint = "link", SetLastError = true,
                   StringMarshalling = StringMarshalling.Utf8)]
    private static partial int AppleLink(string oldPath, string newPath);

    [LibraryImport(Library, EntryPoint = "link", SetLastError = true,
                   StringMarshalling = StringMarshalling.Utf8)]
    private static partial int LibcLink(string oldPath, string newPath);
}
