/*
 * Optional capabilities layered on IVideoEncoder: changing the bitrate in place, taking I420
 * frames directly, and taking frames on textures the encoder owns.
 */
namespace Galnevia.Media;

/// <summary>
/// What an encoder that changes its bitrate without being rebuilt can do.
/// </summary>
/// <remarks>
/// The session tells an adjustable one by <c>is</c>; one without the method is
/// unchanged either way, so the method is the whole API.
/// </remarks>
public interface IAdjustableVideoEncoder : IVideoEncoder
{
    /// <summary>
    /// Moves the bitrate without a rebuild. False keeps the current one.
    /// </summary>
    bool TrySetBitrate(int bitrateKbps, int bufferKbits);
}

/// <summary>
/// An encoder that takes I420 directly.
/// </summary>
public interface II420VideoEncoder : IVideoEncoder
{
    /// <summary>
    /// False once the encoder has found the I420 path unavailable.
    /// </summary>
    bool AcceptsI420 { get; }

    EncodedAccessUnit? EncodeI420(I420VideoFrame frame, bool forceKeyframe);
}

/// <summary>
/// An encoder that takes frames on textures of its own device.
/// </summary>
public interface ITextureVideoEncoder : IVideoEncoder
{
    nint TextureDevice { get; }

    (nint Texture, int Index) NextTexture();

    /// <summary>
    /// Only a timestamp and a keyframe flag are passed; the picture itself travels on the encoder's
    /// textures, not as an argument.
    /// </summary>
    EncodedAccessUnit? EncodeTexture(long captureTimestampMicros, bool forceKeyframe);
}
