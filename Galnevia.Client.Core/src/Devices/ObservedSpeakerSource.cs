/*
 * Wraps a PCM source so reads pass straight through, while sound the device reports as played goes
 * on to an observer. The current pair is read afresh from the delegate on each call. A source
 * moved to another pair, or left with the empty pair, therefore stops forwarding at once.
 */
using System;
using Galnevia.Audio;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   A host's sound entering a device, with what the device reports as played passed on
///   to an observer, but only for the playback pair this source currently belongs to.
/// </summary>
internal sealed class ObservedSpeakerSource : IPcmSource, ISpeakerPlaybackObserver
{
    private readonly IPcmSource _source;
    private readonly Func<Guid> _pairId;
    private readonly SpeakerPcmObserver _observer;

    public ObservedSpeakerSource(IPcmSource source, Func<Guid> pairId, SpeakerPcmObserver observer)
    {
        _source = source;
        _pairId = pairId;
        _observer = observer;
    }

    public PcmFormat Format => _source.Format;

    public void Read(Span<short> samples) => _source.Read(samples);

    public Guid PlaybackPair => _pairId();

    /// <summary>
    ///   Passes on played sound that belongs to the current, non-empty playback pair.
    /// </summary>
    public void Played(Guid pair, ReadOnlySpan<short> samples)
    {
        try
        {
            // A report tagged with the empty pair is never forwarded, even when the current pair
            // is empty too.
            if (pair != Guid.Empty && pair == PlaybackPair)
                _observer(pair, samples);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // A failing observer must not fail a playback already in progress.
        }
    }
}
