/*
 * Played receives a pair Guid and samples; the internal SpeakerPcmObserver delegate has the same
 * signature.
 */
namespace Galnevia.Client.Core.Devices;

internal delegate void SpeakerPcmObserver(Guid pair, ReadOnlySpan<short> samples);

public interface ISpeakerPlaybackObserver
{
    Guid PlaybackPair { get; }
    void Played(Guid pair, ReadOnlySpan<short> samples);
}
