/*
 * Wraps a Concentus Opus decoder so that every call handles exactly one frame of the profile, and
 * decoder errors come back as false or silence instead of exceptions. The decode methods check the
 * frame buffer, then the packet shape, and only then reach the shared Decode helper. Conceal feeds
 * the decoder an empty packet instead. All calls share one decoder state, so they must follow the
 * stream's order.
 */
using Concentus;
using Concentus.Structs;

namespace Galnevia.Audio.Codec;

/// <summary>
/// The <see cref="IOpusDecoder"/> of Concentus with the packet rules of the contract.
/// Wrap it, do not use it directly.
/// </summary>
internal sealed class OpusAudioDecoder : IAudioDecoder
{
    private readonly IOpusDecoder _decoder;
    private readonly int _frameSamples;
    private readonly int _samplesPerChannel;
    private bool _disposed;

    internal OpusAudioDecoder(AudioStreamProfile profile, IOpusDecoder decoder)
    {
        Profile = profile;
        _decoder = decoder;
        _frameSamples = profile.FrameSamples;
        _samplesPerChannel = profile.FrameSamplesPerChannel;
    }

    public AudioStreamProfile Profile { get; }

    public bool TryDecode(ReadOnlySpan<byte> packet, Span<short> pcm)
    {
        Check(pcm);
        // The && short-circuits, so a packet holding several frames or another frame size never
        // reaches the decoder or its state.
        return OpusPacket.IsOneFrame(packet, _samplesPerChannel) && Decode(packet, pcm, false);
    }

    public void Conceal(Span<short> pcm)
    {
        Check(pcm);
        try
        {
            // An empty input makes the Opus decoder run its packet loss concealment. Anything but
            // a full frame, or an exception, falls through to silence.
            if (_decoder.Decode([], pcm, _samplesPerChannel, false) == _samplesPerChannel) return;
        }
        catch (OpusException)
        {
        }

        pcm.Clear();
    }

    public bool HasRedundancy(ReadOnlySpan<byte> packet) => OpusPacket.HasInbandFec(packet);

    public bool TryDecodeRedundant(ReadOnlySpan<byte> nextPacket, Span<short> pcm)
    {
        Check(pcm);
        return OpusPacket.HasInbandFec(nextPacket)
               && OpusPacket.IsOneFrame(nextPacket, _samplesPerChannel)
               && Decode(nextPacket, pcm, true);
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _decoder.ResetState();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _decoder.Dispose();
    }

    private bool Decode(ReadOnlySpan<byte> packet, Span<short> pcm, bool fec)
    {
        try
        {
            return _decoder.Decode(packet, pcm, _samplesPerChannel, fec) == _samplesPerChannel;
        }
        catch (OpusException)
        {
            return false;
        }
    }

    private void Check(Span<short> pcm)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (pcm.Length != _frameSamples)
            throw new ArgumentException($"A frame is {_frameSamples} samples.", nameof(pcm));
    }
}
