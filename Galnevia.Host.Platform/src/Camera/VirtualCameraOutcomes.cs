/*
 * Maps the HRESULT that opening the camera returns onto a VirtualCameraOutcome, and into text for
 * error dialogs. FromWin32 turns Win32 error numbers into the 0x8007xxxx form. Classify and the
 * Names table both compare against those converted values, so a Win32 error is recognised once
 * wrapped as an HRESULT. Describe prefers the fixed names and falls back to the system message.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Camera;

/// <summary>Named HRESULTs that opening the camera can return.</summary>
public static class VirtualCameraOutcomes
{
    /// <summary>E_ACCESSDENIED.</summary>
    public const int EAccessDenied = unchecked((int)0x80070005);

    /// <summary>E_NOTIMPL.</summary>
    public const int ENotImpl = unchecked((int)0x80004001);

    /// <summary>E_FAIL.</summary>
    public const int EFail = unchecked((int)0x80004005);

    /// <summary>REGDB_E_CLASSNOTREG.</summary>
    public const int RegDbClassNotRegistered = unchecked((int)0x80040154);

    /// <summary>CO_E_DLLNOTFOUND.</summary>
    public const int DllNotFound = unchecked((int)0x800401F8);

    /// <summary>Converts a Win32 error into the HRESULT that COM reports.</summary>
    public static int FromWin32(int error)
    {
        // A positive Win32 code keeps its low 16 bits and gains the failure bit and the Win32
        // facility: 5 becomes (5 & 0xFFFF) | 0x80070000 = 0x80070005, which equals EAccessDenied.
        // Zero and values that are already negative HRESULTs pass through unchanged, so 0 stays a
        // success.
        return error > 0
            ? (error & 0xFFFF) | unchecked((int)0x80070000)
            : error;
    }

    /// <summary>Classifies the HRESULT that the camera returned.</summary>
    public static VirtualCameraOutcome Classify(int hresult)
    {
        // Any value with the sign bit clear counts as success, including non-zero success codes.
        if (hresult >= 0)
        {
            return VirtualCameraOutcome.Ok;
        }

        if (hresult == EAccessDenied)
        {
            return VirtualCameraOutcome.AccessDenied;
        }

        // The groups of codes share no value, so the order of these checks does not change the
        // result.
        if (hresult == RegDbClassNotRegistered
            || hresult == DllNotFound
            || hresult == FromWin32(126))   // ERROR_MOD_NOT_FOUND
        {
            return VirtualCameraOutcome.SourceNotRegistered;
        }

        if (hresult == FromWin32(1058)      // ERROR_SERVICE_DISABLED
            || hresult == FromWin32(1060)   // ERROR_SERVICE_DOES_NOT_EXIST
            || hresult == FromWin32(1062)   // ERROR_SERVICE_NOT_ACTIVE
            || hresult == FromWin32(1053)   // ERROR_SERVICE_REQUEST_TIMEOUT
            || hresult == FromWin32(1722)   // RPC_S_SERVER_UNAVAILABLE
            || hresult == FromWin32(1726))  // RPC_S_CALL_FAILED
        {
            return VirtualCameraOutcome.ServiceUnavailable;
        }

        if (hresult == ENotImpl
            || hresult == FromWin32(127)    // ERROR_PROC_NOT_FOUND
            || hresult == FromWin32(120))   // ERROR_CALL_NOT_IMPLEMENTED
        {
            return VirtualCameraOutcome.UnsupportedSystem;
        }

        // Every other failure lands here, E_FAIL included.
        return VirtualCameraOutcome.Failed;
    }

    /// <summary>Formats an HRESULT for an error dialog.</summary>
    public static string Describe(int hresult)
    {
        // A known code shows its symbolic name, for example 0x80070005 (E_ACCESSDENIED); X8 keeps
        // the leading zeros.
        if (Names.TryGetValue(hresult, out string? name))
        {
            return $"0x{hresult:X8} ({name})";
        }

        // For any other code the runtime's message for that HRESULT is used; an empty or missing
        // message leaves only the hexadecimal code.
        string? description = Marshal.GetExceptionForHR(hresult)?.Message;
        return string.IsNullOrEmpty(description) ? $"0x{hresult:X8}" : $"0x{hresult:X8} ({description})";
    }

    private static readonly Dictionary<int, string> Names = new()
    {
        [EAccessDenied] = "E_ACCESSDENIED",
        [ENotImpl] = "E_NOTIMPL",
        [EFail] = "E_FAIL",
        [RegDbClassNotRegistered] = "REGDB_E_CLASSNOTREG",
        [DllNotFound] = "CO_E_DLLNOTFOUND",
        [FromWin32(126)] = "ERROR_MOD_NOT_FOUND",
        [FromWin32(127)] = "ERROR_PROC_NOT_FOUND",
        [FromWin32(120)] = "ERROR_CALL_NOT_IMPLEMENTED",
        [FromWin32(1053)] = "ERROR_SERVICE_REQUEST_TIMEOUT",
        [FromWin32(1058)] = "ERROR_SERVICE_DISABLED",
        [FromWin32(1060)] = "ERROR_SERVICE_DOES_NOT_EXIST",
        [FromWin32(1062)] = "ERROR_SERVICE_NOT_ACTIVE",
        [FromWin32(1722)] = "RPC_S_SERVER_UNAVAILABLE",
        [FromWin32(1726)] = "RPC_S_CALL_FAILED",
    };
}
