/*
 * Defines what every encoder backend exposes: its name, its nominal and coded dimensions, and
 * Encode, which turns one VideoFrame into an EncodedAccessUnit and can force a keyframe.
 */
namespace Galnevia.Media;

/// <summary>
/// The encoder contract every backend satisfies.
/// </summary>
public interface IVideoEncoder : IDisposable
{
    string EncoderName { get; }
    int Width { get; }
    int Height { get; }
    int CodedWidth { get; }
    int CodedHeight { get; }

    /// <summary>
    /// Encodes <paramref name="frame"/>. <paramref name="forceKeyframe"/>
    /// requests a self-contained access unit. Null when the encoder gave nothing for this picture yet.
    /// </summary>
    EncodedAccessUnit? Encode(VideoFrame frame, bool forceKeyframe);

    int FrameWidth => Width;
    int FrameHeight => Height;
    int IntraRefreshPeriod => 0;
}
