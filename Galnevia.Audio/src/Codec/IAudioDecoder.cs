/*
 * Defines the receive-side codec contract, under which each slot of the stream gets exactly one
 * frame from TryDecode, TryDecodeRedundant or Conceal. For a lost packet followed by one with
 * redundancy, TryDecodeRedundant on the following packet fills the lost slot, then TryDecode
 * decodes that same packet. Otherwise the lost slot gets Conceal. A false from either decode
 * method is a loss for that slot and is answered with Conceal.
 */
namespace Galnevia.Audio.Codec;

/// <summary>
/// A stateful Opus decoder. Packets must be handed over in the order they were sent; what to
/// do about the ones that disappear is the methods below.
/// </summary>
public interface IAudioDecoder : IDisposable
{
    /// <summary>
    /// The frame size of this profile is the length every pcm buffer must have.
    /// </summary>
    AudioStreamProfile Profile { get; }

    /// <summary>
    /// Decodes one packet that carries exactly one frame of the profile. A packet that is not
    /// there, does not decode, or carries something that is not a frame is a loss, answered
    /// with <see cref="Conceal"/>.
    /// </summary>
    /// <param name="packet">One packet as it was sent.</param>
    /// <param name="pcm">One frame of the profile, interleaved.</param>
    bool TryDecode(ReadOnlySpan<byte> packet, Span<short> pcm);

    /// <summary>
    /// Fills the frame for a lost packet that nothing can repair, with the decoder's own loss
    /// model. When the decoder fails, the frame is silence.
    /// </summary>
    void Conceal(Span<short> pcm);

    /// <summary>
    /// True when <paramref name="packet"/> carries a low-bitrate copy of the previous frame,
    /// which is what makes <see cref="TryDecodeRedundant"/> worth calling.
    /// </summary>
    bool HasRedundancy(ReadOnlySpan<byte> packet);

    /// <summary>
    /// Recovers the frame that came before <paramref name="nextPacket"/> from the redundancy
    /// it carries, so it must be called instead of <see cref="Conceal"/> for that slot and
    /// before <see cref="TryDecode"/> is given <paramref name="nextPacket"/>.
    /// </summary>
    bool TryDecodeRedundant(ReadOnlySpan<byte> nextPacket, Span<short> pcm);

    /// <summary>
    /// Forgets everything, for example when the peer resets its sequence or loss was too long
    /// for concealment to be honest.
    /// </summary>
    void Reset();
}
