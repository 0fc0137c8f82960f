/*
 * Wraps an encoder with a sequence counter and a discontinuity flag. Every packet gets the next
 * sequence, and any session start, pause or caller-reported gap resets the encoder first.
 */
using Galnevia.Audio.Codec;

namespace Galnevia.Audio.Capture;

/// <summary>
/// Turns a sequence of frames into a sequence of <see cref="SentPacket"/>, one call to
/// <see cref="Encode"/> per frame. It owns no thread and no clock, so one global sender shared by
/// many peers only needs these calls serialized.
/// </summary>
public sealed class AudioSender
{
    private readonly IAudioEncoder _encoder;
    /// <summary>
    /// Starts true so that the very first Encode resets the encoder.
    /// </summary>
    private bool _discontinuity = true;

    public AudioSender(IAudioEncoder encoder, uint firstSequence = 0)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        _encoder = encoder;
        NextSequence = firstSequence;
    }

    public AudioStreamProfile Profile => _encoder.Profile;

    /// <summary>
    /// The sequence the next packet will be sent on.
    /// </summary>
    public uint NextSequence { get; private set; }

    /// <summary>
    /// True until the first packet of the stream is encoded, and again after
    /// <see cref="Pause"/>, so that the session always starts with a frame that can be decoded
    /// from its own bytes alone.
    /// </summary>
    public bool StartsAfresh => _discontinuity;

    /// <summary>
    /// Encodes one frame. <paramref name="gapBefore"/> marks a discontinuity the caller knows
    /// about, for example because its <see cref="PcmFrameCutter"/> overwrote audio.
    /// </summary>
    public SentPacket Encode(ReadOnlySpan<short> frame, Span<byte> packet, bool gapBefore = false)
    {
        // After Pause, or with gapBefore true, the next packet is sent with Discontinuity set,
        // from an encoder that has forgotten the earlier frames.
        bool discontinuity = _discontinuity | gapBefore;
        if (discontinuity)
            _encoder.Reset();

        // If Encode throws, the sequence does not advance and the pending flag stays as it was.
        int length = _encoder.Encode(frame, packet);
        var result = new SentPacket(NextSequence, discontinuity, length);
        // The sequence is read before the increment, so the first packet carries firstSequence.
        NextSequence++;
        _discontinuity = false;
        return result;
    }

    /// <summary>
    /// Marks a gap in the source, for example because the capture device stopped between frames.
    /// </summary>
    public void Pause() => _discontinuity = true;
}
