/*
 * Wraps a Concentus Opus encoder that is set up from the profile and always returns a packet of 1
 * to 1100 bytes, or throws. Encode first tries the configured bitrate. When the frame does not
 * fit, EncodeReduced lowers the bitrate for that one frame and restores it afterwards. Configure
 * is the single place that turns the profile into encoder settings, so both the constructor and
 * Reset end by calling it.
 */
using Concentus;
using Concentus.Enums;

namespace Galnevia.Audio.Codec;

/// <summary>
/// The <see cref="IOpusEncoder"/> of Concentus with the settings of the contract.
/// Wrap it, do not use it directly.
/// </summary>
internal sealed class OpusAudioEncoder : IAudioEncoder
{
    /// <summary>
    /// With a 64000 bit/s profile the retries run at 32000, 16000 and 8000. With 10000 they run at
    /// 6000 three times, because the floor stops the halving.
    /// </summary>
    private const int FallbackSteps = 3;
    private const int MinFallbackBitrate = 6000;

    private readonly IOpusEncoder _encoder;
    private readonly int _frameSamples;
    private readonly int _samplesPerChannel;
    private bool _disposed;

    internal OpusAudioEncoder(AudioStreamProfile profile, IOpusEncoder encoder)
    {
        Profile = profile;
        _encoder = encoder;
        _frameSamples = profile.FrameSamples;
        _samplesPerChannel = profile.FrameSamplesPerChannel;
        Configure();
    }

    public AudioStreamProfile Profile { get; }

    /// <summary>
    /// How many frames could not fit into the MTU and were repaired by lowering the bitrate
    /// of a single packet. This is supposed to be 0.
    /// </summary>
    internal long ReducedFrames { get; private set; }

    public int Encode(ReadOnlySpan<short> pcm, Span<byte> packet)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (pcm.Length != _frameSamples)
            throw new ArgumentException($"A frame is {_frameSamples} samples.", nameof(pcm));
        if (packet.Length < 1100)
            throw new ArgumentException($"The packet buffer must hold {1100} bytes.", nameof(packet));

        // Encoding into exactly 1100 bytes makes the encoder itself refuse anything larger, even
        // when the caller's buffer is bigger.
        var limit = packet[..1100];
        var encoded = TryEncode(pcm, limit);
        return encoded > 0 ? encoded : EncodeReduced(pcm, limit);
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _encoder.ResetState();
        Configure();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _encoder.Dispose();
    }

    /// <summary>
    /// The part of the "Opus encoder" that states what we want, so that <see cref="Reset"/> can
    /// undo whatever adaptation has done through the rest of the surface.
    /// </summary>
    private void Configure()
    {
        _encoder.Bitrate = Profile.BitrateBps;
        _encoder.Complexity = Profile.Complexity;
        _encoder.UseVBR = true;
        _encoder.UseConstrainedVBR = Profile.ConstrainedVbr;
        _encoder.UseInbandFEC = Profile.InbandFec;
        _encoder.PacketLossPercent = Profile.ExpectedLossPercent;
        _encoder.UseDTX = false;
        _encoder.SignalType = Profile.Application == CodecApplication.Voice
            ? OpusSignal.OPUS_SIGNAL_VOICE
            : OpusSignal.OPUS_SIGNAL_MUSIC;
        _encoder.LSBDepth = 16;
    }

    /// <summary>
    /// Returns the packet size, or -1 when it did not fit into <c>limit</c>.
    /// </summary>
    private int TryEncode(ReadOnlySpan<short> pcm, Span<byte> limit)
    {
        int encoded;
        try
        {
            // Only an OPUS_BUFFER_TOO_SMALL error leads to the lower-bitrate retries. Every other
            // encoder error is rethrown as an AudioCodecException.
            encoded = _encoder.Encode(pcm, _samplesPerChannel, limit, limit.Length);
        }
        catch (OpusException ex) when (ex.OpusErrorCode == OpusError.OPUS_BUFFER_TOO_SMALL)
        {
            return -1;
        }
        catch (OpusException ex)
        {
            throw new AudioCodecException("The Opus encoder failed: " + ex.Message, ex);
        }

        // A size outside 1 to 1100 is treated like an overflow and sent to the fallback instead of
        // being returned.
        return encoded is >= 1 and <= 1100 ? encoded : -1;
    }

    private int EncodeReduced(ReadOnlySpan<short> pcm, Span<byte> limit)
    {
        int encoded = -1;
        int bitrate = Profile.BitrateBps;
        try
        {
            for (int steps = 0; steps < FallbackSteps && encoded < 0; steps++)
            {
                bitrate = Math.Max(MinFallbackBitrate, bitrate / 2);
                _encoder.Bitrate = bitrate;
                encoded = TryEncode(pcm, limit);
            }
        }
        finally
        {
            // The finally restores the profile bitrate even when a retry throws, so the next frame
            // starts at the full rate.
            _encoder.Bitrate = Profile.BitrateBps;
        }

        if (encoded < 0)
            throw new AudioCodecException($"A frame did not fit into {1100} bytes, not even at {bitrate} bit/s.");

        // This is counted only when a reduced attempt produced a packet. A frame that never fits
        // throws before reaching it.
        ReducedFrames++;
        return encoded;
    }
}
