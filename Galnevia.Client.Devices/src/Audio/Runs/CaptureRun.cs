/*
 * Connects a capture stream of the engine to a PCM sink. Open builds the run, the engine calls
 * OnOpened once to build the converter, then OnData for every packet, and OnStopped when the
 * stream dies, which StreamRun turns into a report to the stopped handler. A failure while
 * converting faults the run instead of escaping onto the engine's thread.
 */
using Galnevia.Audio;
using Galnevia.Client.Devices.Audio.Conversion;
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Client.Devices.Audio.Runs;

/// <summary>
/// One run of a microphone: the packets of the endpoint are converted and handed to the sink.
/// </summary>
/// <remarks>
/// A failure while passing the sound on faults the run, and the handler hears about it once. Close and the end of
/// stream may arrive from any thread; one of them ends the run, the rest change nothing.
/// </remarks>
internal sealed class CaptureRun : StreamRun, ICaptureReceiver
{
    private readonly IPcmSink _sink;

    private CaptureConverter? _converter;  // written once, on the thread that opens the run

    private CaptureRun(
        AudioEndpoint endpoint,
        IPcmSink sink,
        Action<StreamRun, AudioEngineException?> stopped)
        : base(endpoint, stopped)
    {
        _sink = sink;
    }

    /// <summary>
    /// Opens the endpoint and gives the stream into the care of the run; a failure to open comes out of this very
    /// call. A sound output is opened as a loopback capture.
    /// </summary>
    public static CaptureRun Open(
        IAudioEngine engine, AudioEndpoint endpoint, IPcmSink sink, Action<StreamRun, AudioEngineException?> stopped)
    {
        var run = new CaptureRun(endpoint, sink, stopped);
        // The run is handed to the engine as its receiver before the stream exists; Attach then
        // stores the stream, or disposes it at once if the run was closed in the meantime.
        run.Attach(engine.OpenCapture(endpoint.Id, endpoint.Kind == AudioEndpointKind.Playback, run));
        return run;
    }

    #region ICaptureReceiver

    void ICaptureReceiver.OnOpened(EndpointFormat format)
    {
        _converter = new CaptureConverter(format);
        FormatText = format.ToString();
    }

    void ICaptureReceiver.OnData(ReadOnlySpan<byte> frames)
    {
        // Packets that arrive after Close or a fault are dropped, so the sink never receives sound
        // from a dead run.
        if (Closed || Faulted || frames.IsEmpty)
        {
            return;
        }

        try
        {
            // The null-forgiving operator relies on the engine calling OnOpened before the first
            // OnData.
            _converter!.Convert(frames, _sink);
        }
        catch (Exception exception)
        {
            Fault(new AudioEngineException(
                AudioFailureKind.Other, "the sound could not be passed on: " + exception.Message, exception));
        }
    }

    void ICaptureReceiver.OnStopped(AudioEngineException? error)
    {
        Ended(error);
    }

    #endregion
}
