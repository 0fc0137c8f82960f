/*
 * Stand-in for the Vortice.Direct2D1 package: the enums of Direct2D that the renderer names, with
 * the values of Windows' d2d1.h and d2d1_1.h.
 */
namespace Vortice.Direct2D1;

/// <summary><c>D2D1_FACTORY_TYPE</c>: whether a factory's objects may be used from several threads.</summary>
public enum FactoryType
{
    SingleThreaded = 0,
    MultiThreaded = 1,
}

/// <summary><c>D2D1_DEBUG_LEVEL</c>: how much the debug layer reports.</summary>
public enum DebugLevel
{
    None = 0,
}

/// <summary><c>D2D1_DEVICE_CONTEXT_OPTIONS</c>.</summary>
[Flags]
public enum DeviceContextOptions
{
    None = 0,
}

/// <summary><c>D2D1_BITMAP_OPTIONS</c>: what a bitmap may be used for.</summary>
[Flags]
public enum BitmapOptions
{
    None = 0,
    Target = 0x1,
    CannotDraw = 0x2,
}

/// <summary><c>D2D1_BITMAP_INTERPOLATION_MODE</c>: how a bitmap is sampled when it is drawn scaled.</summary>
public enum BitmapInterpolationMode
{
    NearestNeighbor = 0,
    Linear = 1,
}

/// <summary><c>D2D1_RENDER_TARGET_TYPE</c>: whether a target draws on the graphics card or in software.</summary>
public enum RenderTargetType
{
    Default = 0,
    Software = 1,
}

/// <summary><c>D2D1_RENDER_TARGET_USAGE</c>.</summary>
[Flags]
public enum RenderTargetUsage
{
    None = 0,
}

/// <summary><c>D2D1_FEATURE_LEVEL</c>: the least Direct3D level a target needs.</summary>
public enum FeatureLevel
{
    Default = 0,
}

/// <summary><c>D2D1_PRESENT_OPTIONS</c>: how a window target presents.</summary>
[Flags]
public enum PresentOptions
{
    None = 0,
    Immediately = 0x2,
}
