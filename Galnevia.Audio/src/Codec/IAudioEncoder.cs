/*
 * Defines the send-side codec contract, driven one frame at a time by AudioSender, which calls
 * Reset before each packet it marks as a discontinuity.
 */
namespace Galnevia.Audio.Codec;

/// <summary>
/// A stateful Opus encoder for one profile: one frame in, one packet out.
/// </summary>
public interface IAudioEncoder : IDisposable
{
    /// <summary>
    /// Encode expects pcm to hold exactly this profile's frame size.
    /// </summary>
    AudioStreamProfile Profile { get; }

    /// <summary>
    /// Encodes one frame and returns its size. The packet fits into the MTU: when the frame
    /// would not, the bitrate is lowered for that single packet and restored for the next.
    /// </summary>
    /// <param name="pcm">One frame of the profile, interleaved.</param>
    /// <param name="packet">At least 1100 bytes.</param>
    int Encode(ReadOnlySpan<short> pcm, Span<byte> packet);

    /// <summary>
    /// Forgets the history, for the first frame of a session or after a discontinuity. The
    /// frames that follow are decoded regardless of what was encoded before.
    /// </summary>
    void Reset();
}
