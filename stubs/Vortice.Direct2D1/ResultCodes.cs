/*
 * Stand-in for the Vortice.Direct2D1 package: Direct2D's failure codes (d2derr.h). The renderer
 * reads D2DERR_RECREATE_TARGET as ResultCode.RecreateTarget in files that also import
 * Vortice.DXGI, whose ResultCode class the served package already declares; so the Direct2D code
 * is added to that class as a static extension member rather than declared as a second
 * ResultCode, which would make the name ambiguous there.
 */
using SharpGen.Runtime;

namespace Vortice.Direct2D1;

/// <summary>
/// Direct2D's result codes, on <see cref="Vortice.DXGI.ResultCode"/>.
/// </summary>
public static class ResultCodeExtensions
{
    extension(Vortice.DXGI.ResultCode)
    {
        /// <summary><c>D2DERR_RECREATE_TARGET</c>: the target's device was lost, and the target must be made again.</summary>
        public static Result RecreateTarget => Direct2DResults.RecreateTarget;
    }
}

/// <summary>
/// The HRESULTs this stand-in fails with.
/// </summary>
internal static class Direct2DResults
{
    /// <summary><c>D2DERR_WRONG_STATE</c>: the call came outside BeginDraw and EndDraw, or with nothing to draw on.</summary>
    public static readonly Result WrongState = new(unchecked((int)0x88990001));

    /// <summary><c>D2DERR_NO_HARDWARE_DEVICE</c>: no graphics card or display is there to draw with.</summary>
    public static readonly Result NoHardwareDevice = new(unchecked((int)0x8899000B));

    /// <summary><c>D2DERR_RECREATE_TARGET</c>.</summary>
    public static readonly Result RecreateTarget = new(unchecked((int)0x8899000C));

    /// <summary><c>D2DERR_UNSUPPORTED_PIXEL_FORMAT</c>, which is WIC's <c>WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT</c>.</summary>
    public static readonly Result UnsupportedPixelFormat = new(unchecked((int)0x88982F80));

    public static SharpGenException Failure(Result result, string message) => new(result, message, null!);

    /// <summary>
    /// The failure of anything that needs a graphics card or a window to present to.
    /// </summary>
    public static SharpGenException NoHardware(string what) =>
        Failure(NoHardwareDevice, $"{what} needs a graphics card or a display, and this stand-in for Direct2D has neither.");
}
