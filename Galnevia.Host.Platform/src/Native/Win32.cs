/*
 * Wraps the last platform error code and its system message, together with the failing API's name,
 * in a Win32Exception; it must be called right after the failed call, before another call replaces
 * the error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Native;

/// <summary>
/// Common helpers for the FFI wrappers.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// A <see cref="Win32Exception"/> describing the last error the operating system recorded, naming
    /// the API that failed.
    /// </summary>
    public static Win32Exception LastError(string what)
    {
        int error = Marshal.GetLastPInvokeError();
        return new Win32Exception(error, $"{what} failed: {new Win32Exception(error).Message} (error {error})");
    }
}
