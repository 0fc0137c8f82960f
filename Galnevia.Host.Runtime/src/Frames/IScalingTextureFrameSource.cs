/*
 * Texture frame source that can be asked to scale its textures, reporting success as a bool.
 */
namespace Galnevia.Host.Runtime.Frames;

public interface IScalingTextureFrameSource : ITextureFrameSource
{
    bool TryScaleTextures(int width, int height);
}
