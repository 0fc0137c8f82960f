/*
 * The graphics card went away under the renderer: the driver was updated or reset, the card hung,
 * or it was removed. What was made on the device is gone with it; the renderer answers by building
 * a new device and surface, where any other failure stops it.
 */
using SharpGen.Runtime;

namespace Galnevia.Client.Rendering;

/// <summary>The Direct3D device was lost and everything made on it must be made again.</summary>
internal sealed class GraphicsDeviceLostException : Exception
{
    private const int DeviceRemoved = unchecked((int)0x887A0005);
    private const int DeviceHung = unchecked((int)0x887A0006);
    private const int DeviceReset = unchecked((int)0x887A0007);
    private const int DriverInternalError = unchecked((int)0x887A0020);

    public GraphicsDeviceLostException(string message)
        : base(message)
    {
    }

    /// <summary>Whether a failed call's result is one of the codes DXGI reports a lost device with.</summary>
    public static bool Says(Result result)
        => result.Code is DeviceRemoved or DeviceHung or DeviceReset or DriverInternalError;
}
