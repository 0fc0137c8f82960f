/*
 * Holds the Direct3D 11 device, context and optional video interfaces obtained from a graphics
 * instance, and releases all three together.
 */
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Galnevia.Client.Rendering;

internal sealed class VideoVendorDevice : IDisposable
{
    internal VideoVendorDevice(GraphicsInstance graphics)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        ID3D11VideoDevice? video = null;
        // If a query throws, the interfaces already obtained are released in reverse order and the
        // exception is rethrown, so none are left held.
        try
        {
            device = ((ComObject)graphics.Device).QueryInterface<ID3D11Device>();
            context = ((ComObject)graphics.Context).QueryInterface<ID3D11DeviceContext>();
            // Gives null instead of throwing when the device has no video interface, so callers
            // must check Video before use.
            video = ((ComObject)device).QueryInterfaceOrNull<ID3D11VideoDevice>();
            Device = device;
            Context = context;
            Video = video;
            IsHardware = graphics.IsHardware;
        }
        catch
        {
            video?.Dispose();
            context?.Dispose();
            device?.Dispose();
            throw;
        }
    }

    internal ID3D11Device Device { get; }
    internal ID3D11DeviceContext Context { get; }
    internal ID3D11VideoDevice? Video { get; }
    internal bool IsHardware { get; }
    internal nint DevicePointer => ((CppObject)Device).NativePointer;
    internal bool IsRemoved => Device.DeviceRemovedReason.Failure;

    /// <summary>
    /// Releases in the reverse order of acquisition; Video may be null.
    /// </summary>
    public void Dispose()
    {
        Video?.Dispose();
        Context.Dispose();
        Device.Dispose();
    }
}
