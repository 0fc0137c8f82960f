/*
 * Feeds a render stream of the engine from a PCM source. Open creates the run and hands it to the
 * engine as the source, OnOpened builds a converter from the source format to the endpoint format,
 * and every OnFill asks that converter to fill the engine's buffer. Played samples go back to the
 * source when it is also an ISpeakerPlaybackObserver, and a failure while filling faults the run
 * through StreamRun, which reports it to the controller.
 */
using Galnevia.Audio;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Audio.Conversion;
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Client.Devices.Audio.Runs;

/// <summary>
/// One run of a sound output: the source delivers PCM in its own format and the converter turns it into the
/// format of the sound output of Windows whenever it asks for data.
/// </summary>
internal sealed class RenderRun : StreamRun, IRenderSource
{
    private readonly PcmFormat _format;
    private readonly IPcmSource _source;

    private RenderConverter? _converter;  // written once, on the thread that opens the run

    private RenderRun(
        AudioEndpoint endpoint,
        PcmFormat format,
        IPcmSource source,
        Action<StreamRun, AudioEngineException?> stopped)
        : base(endpoint, stopped)
    {
        _format = format;
        _source = source;
    }

    /// <summary>Same contract as <see cref="CaptureRun.Open" />: a failure to open comes out of this very call.</summary>
    public static RenderRun Open(
        IAudioEngine engine,
        AudioEndpoint endpoint,
        PcmFormat format,
        IPcmSource source,
        Action<StreamRun, AudioEngineException?> stopped)
    {
        var run = new RenderRun(endpoint, format, source, stopped);
        // The run is passed to OpenRender before Attach, so callbacks may start before the stream
        // is stored; Attach disposes the stream at once if the run was closed in the meantime.
        run.Attach(engine.OpenRender(endpoint.Id, run));
        return run;
    }

    #region IRenderSource

    void IRenderSource.OnOpened(EndpointFormat format)
    {
        _converter = new RenderConverter(_format, format, _source);
        FormatText = format.ToString();
    }

    /// <summary>
    /// A closed or faulted run, or a source that does not observe playback, answers Guid.Empty, so
    /// no samples are paired with a dead run.
    /// </summary>
    Guid IRenderSource.PlaybackPair => Closed || Faulted ? Guid.Empty : (_source as ISpeakerPlaybackObserver)?.PlaybackPair ?? Guid.Empty;

    void IRenderSource.OnPlayed(Guid pair, ReadOnlySpan<short> samples)
    {
        if (!Closed && !Faulted)
        {
            (_source as ISpeakerPlaybackObserver)?.Played(pair, samples);
        }
    }

    void IRenderSource.OnFill(Span<byte> frames)
    {
        if (Closed || Faulted)
        {
            // The buffer has to be filled completely, so a dead run writes silence instead of
            // leaving stale bytes in it.
            frames.Clear();
            return;
        }

        try
        {
            _converter!.Fill(frames);
        }
        catch (Exception exception)
        {
            // Silence is written before the fault, so the buffer that failed plays nothing.
            frames.Clear();
            Fault(
                new AudioEngineException(
                    AudioFailureKind.Other, "the sound could not be played: " + exception.Message, exception));
        }
    }

    void IRenderSource.OnStopped(AudioEngineException? error)
    {
        Ended(error);
    }

    #endregion
}
