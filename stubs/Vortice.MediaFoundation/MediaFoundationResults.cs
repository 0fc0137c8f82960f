/*
 * Stand-in for the Vortice.MediaFoundation package: the failure codes of Media Foundation
 * (mferror.h) and of Win32 that this stand-in reports, and how it reports them: as a
 * SharpGenException carrying the code, the way the generated bindings do.
 */
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// The HRESULTs this stand-in fails with.
/// </summary>
internal static class MediaFoundationResults
{
    /// <summary><c>MF_E_PLATFORM_NOT_INITIALIZED</c>: <c>MFStartup</c> was not called.</summary>
    public static readonly Result PlatformNotInitialized = new(unchecked((int)0xC00D36B0));

    /// <summary><c>MF_E_INVALIDSTREAMNUMBER</c>: the source has no such stream.</summary>
    public static readonly Result InvalidStreamNumber = new(unchecked((int)0xC00D36B3));

    /// <summary><c>MF_E_INVALIDTYPE</c>: the attribute holds a value of another type.</summary>
    public static readonly Result InvalidType = new(unchecked((int)0xC00D36BD));

    /// <summary><c>MF_E_ATTRIBUTENOTFOUND</c>: the attribute is not set.</summary>
    public static readonly Result AttributeNotFound = new(unchecked((int)0xC00D36E6));

    /// <summary><c>MF_E_SHUTDOWN</c>: the object was shut down.</summary>
    public static readonly Result Shutdown = new(unchecked((int)0xC00D3E85));

    /// <summary><c>HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND)</c>: the symbolic link opens no device.</summary>
    public static readonly Result FileNotFound = new(unchecked((int)0x80070002));

    /// <summary>
    /// Throws <paramref name="result"/> as the bindings do.
    /// </summary>
    public static SharpGenException Failure(Result result, string message) =>
        new(result, message, null!);
}
