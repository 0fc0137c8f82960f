/*
 * Holds what capture and render runs share: the endpoint, the open stream and two flags that
 * decide who hears about the end. Close is the owner's way out and stays silent. Ended and Fault
 * are the ways the stream or the run itself ends; they call the stopped handler only while neither
 * flag is set, and Fault sets its own flag before calling. The controller passes its OnRunStopped
 * as that handler.
 */
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Client.Devices.Audio.Runs;

/// <summary>
/// One open device of one direction together with its stream: the common part of a capture run and a render run.
/// </summary>
internal abstract class StreamRun : IDisposable
{
    private readonly Action<StreamRun, AudioEngineException?> _stopped;

    /// <summary>
    /// Volatile because the flags are set on one thread and read on the engine's callback threads.
    /// </summary>
    private volatile bool _closed;
    private volatile bool _faulted;
    private IAudioStream? _stream;

    protected StreamRun(AudioEndpoint endpoint, Action<StreamRun, AudioEngineException?> stopped)
    {
        Endpoint = endpoint;
        _stopped = stopped;
    }

    /// <summary>The endpoint of Windows that the run uses.</summary>
    public AudioEndpoint Endpoint { get; }

    /// <summary>The format of the opened endpoint as text; null until the stream has opened.</summary>
    public string? FormatText { get; protected set; }

    /// <summary>True once the run has been closed; every later frame is dropped by the derived run.</summary>
    protected bool Closed => _closed;

    /// <summary>True once the run has failed on its own; the handler has been informed, the run is dead for good.</summary>
    protected bool Faulted => _faulted;

    /// <summary>
    /// Gives the opened stream into the care of the run; a run that has already been closed disposes the stream
    /// at once, on this thread. Called once, by the code that has opened it.
    /// </summary>
    protected void Attach(IAudioStream stream)
    {
        // If Close ran between the open and this point, the closed flag is already set and the
        // stream is disposed here, so it does not stay open.
        _stream = stream;
        if (_closed)
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Ends the run because of a stop the Windows thread has delivered. Only the first of the things that end a run
    /// informs the handler; a run that has been closed, or faulted already, keeps silent.
    /// </summary>
    protected void Ended(AudioEngineException? error)
    {
        // Ended sets no flag itself; the controller closes the run as the first step of its
        // recovery, which silences later stops.
        if (!_closed && !_faulted)
        {
            _stopped(this, error);
        }
    }

    /// <summary>
    /// Drops the run because of a failure of its own, independent of the stream: the run is dead for good, and the
    /// handler hears about it once, like any other stop.
    /// </summary>
    protected void Fault(AudioEngineException error)
    {
        if (!_closed && !_faulted)
        {
            // The flag is set before the handler runs, so frames that arrive meanwhile are dropped
            // by the derived run.
            _faulted = true;
            _stopped(this, error);
        }
    }

    /// <summary>
    /// Stops the run: the stream gives back everything it owns, later frames go nowhere. The handler hears nothing
    /// about it.
    /// </summary>
    public void Close()
    {
        _closed = true;
        // Exchange hands the stream to only one caller, so a second Close finds null, and an
        // exception from disposing is swallowed.
        var stream = Interlocked.Exchange(ref _stream, null);
        try
        {
            stream?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        Close();
    }
}
