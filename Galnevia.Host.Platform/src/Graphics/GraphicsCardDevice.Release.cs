/*
 * Gives back one reference of a raw COM pointer through IUnknown::Release, the third entry of
 * every COM vtable.
 */
namespace Galnevia.Host.Platform.Graphics;

public sealed partial class GraphicsCardDevice
{
    /// <summary>IUnknown::Release's place in the vtable, after QueryInterface and AddRef.</summary>
    private const int ReleaseSlot = 2;

    /// <summary>Releases one reference to <paramref name="instance"/>; returns the count left.</summary>
    private static unsafe uint Release(nint instance)
        => ((delegate* unmanaged[Stdcall]<nint, uint>)Entry(instance, ReleaseSlot))(instance);
}
