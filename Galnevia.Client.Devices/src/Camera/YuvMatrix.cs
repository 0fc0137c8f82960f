/*
 * Selects the YUV/RGB conversion matrix; each member keeps a fixed value.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>The colour matrix used to convert between YUV and RGB.</summary>
internal enum YuvMatrix
{
    Bt601 = 0,
    Bt709 = 1,
    Smpte240M = 2,
    Bt2020 = 3,
}
