/*
 * Keeps one editor's device open across changes in Windows. Begin opens a run through a factory
 * and, when no id is remembered, also watches the default device. A run that stops calls back on
 * the engine's thread, and the recovery then runs on the thread pool, where it reopens the run or
 * waits for a default; a change of default moves the run in FollowDefault. Every change of _run,
 * _watch and the flags happens under _gate, and the sentence for the user is raised only after the
 * lock has been left. The first failure the user must act on closes the run and the watch and
 * silences both the recovery and the follow.
 */
using Galnevia.Client.Devices.Audio.Engine;

namespace Galnevia.Client.Devices.Audio.Runs;

/// <summary>
/// The lifetime of the open devices of one editor: the microphone or the sound output that the editor shows
/// currently, reopened when the device in Windows stops and followed when the default device of Windows changes.
/// One controller serves the microphone and the other the sound output, by the direction.
/// </summary>
/// <remarks>
/// <para>
/// The controller implements the device state machine of the audio client: open, render or capture, recover, and
/// when no device remains, fall back to the reason of the failure. Windows stops a stream of its own accord when an
/// endpoint is unplugged or reconfigured: the recovery treats that stop as the end of that run.
/// </para>
/// <para>
/// A run that ends on its own is closed and then reopened. When the endpoint of Windows is gone and the controller
/// follows the default device, the recovery waits for a default device to turn up, for a few attempts: the
/// switching between the devices of Windows shows as such a pause. A run that ends within the minimum run length
/// while its endpoint is still present means that Windows refuses that device for real, and the editor falls back
/// for good: recovering from a stream that Windows itself just stopped again cannot end.
/// </para>
/// </remarks>
internal sealed class EndpointController : IDisposable
{
    /// <summary>Creates one kind of stream over an opened endpoint; every run is built this way.</summary>
    public delegate StreamRun RunFactory(AudioEndpoint endpoint, Action<StreamRun, AudioEngineException?> stopped);

    /// <summary>A stop that comes within this time of the opening, while the same endpoint is still present, means that the endpoint is refused for good.</summary>
    private static readonly TimeSpan MinimumLife = TimeSpan.FromSeconds(2);

    /// <summary>How often the recovery looks for the default device again while Windows has none.</summary>
    private static readonly TimeSpan DefaultWait = TimeSpan.FromMilliseconds(100);

    /// <summary><see cref="DefaultWait"/> attempts, about two seconds, for a device to turn up.</summary>
    private const int DefaultWaits = 20;

    private readonly IAudioEngine _engine;
    private readonly AudioEndpointKind _kind;
    /// <summary>
    /// Null means the controller follows the default device; the constructor refuses the empty
    /// string, so a non-null id always has content.
    /// </summary>
    private readonly string? _endpointId;
    private readonly TimeProvider _time;

    private RunFactory? _factory;
    /// <summary>
    /// Volatile because ActiveEndpoint and ActiveFormat read it without the gate; it is written
    /// only under the gate.
    /// </summary>
    private volatile StreamRun? _run;
    private IDisposable? _watch;
    /// <summary>
    /// True from Begin until Stop, Dispose or a failure; the recovery and the follow do nothing
    /// while it is false.
    /// </summary>
    private bool _wanted;
    private bool _disposed;
    /// <summary>
    /// Set by the first reported failure so that later failures return null and the user sees a
    /// single sentence; Begin clears it.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// A TimeProvider timestamp of the last successful opening, which the recovery uses to measure
    /// how long the run lived.
    /// </summary>
    private long _openedAt;
    /// <summary>
    /// The last name seen for the device, so a failure or ResolveName can still name a device that
    /// Windows no longer lists.
    /// </summary>
    private volatile string? _knownName;
    /// <summary>
    /// Volatile so that LastFailureKind can read it from any thread; Begin clears it.
    /// </summary>
    private volatile AudioEngineException? _lastFailure;

    private readonly object _gate = new();

    public EndpointController(IAudioEngine engine, AudioEndpointKind kind, string? endpointId, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // Only the empty string is refused; null is the legal value for following the default.
        if (endpointId is { Length: 0 })
        {
            throw new ArgumentException("An endpoint id is not empty; null stands for the default endpoint.", nameof(endpointId));
        }

        _engine = engine;
        _kind = kind;
        _endpointId = endpointId;
        // Without a TimeProvider the system clock is used; passing one moves MinimumLife, the
        // timestamps and the recovery delays onto that clock.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Raised with the sentence to show when the device failed for good; from Begin on the calling thread, later on a thread pool thread.</summary>
    public event Action<string>? Failed;

    /// <summary>The remembered endpoint id; null when the controller follows the default device.</summary>
    public string? EndpointId => _endpointId;

    /// <summary>The endpoint the run uses right now, if any is present.</summary>
    public AudioEndpoint? ActiveEndpoint => _run?.Endpoint;

    /// <summary>The sample format as text, if a run is present.</summary>
    public string? ActiveFormat => _run?.FormatText;

    /// <summary>Why the last device failed for good, if it did; null while the device led to a run.</summary>
    public AudioFailureKind? LastFailureKind => _lastFailure?.Kind;

    /// <summary>
    /// The name to show for the device: the name Windows shows now if the endpoint can be found, otherwise the one
    /// known from the last run. Safe to read from any thread, including after Dispose.
    /// </summary>
    public string ResolveName(string fallback)
    {
        try
        {
            // Resolve can throw from the engine; any failure falls through to the remembered name.
            if (Resolve() is { } endpoint)
            {
                // Refreshing the remembered name here means that a later failure names the device
                // as Windows last showed it.
                _knownName = endpoint.Name;
                return endpoint.Name;
            }
        }
        catch (Exception)
        {
        }

        // For example, a device that was unplugged after one run still returns its old name, while
        // a controller that never opened or resolved anything returns the fallback.
        return _knownName ?? fallback;
    }

    /// <summary>
    /// Starts the run over the endpoint, and the follow of the default device when the editor asked for whatever
    /// Windows calls the default. Every later change of the device comes from a thread pool thread; a failure there
    /// is reported through <see cref="Failed"/>.
    /// </summary>
    public void Begin(RunFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);

        string? failure;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Closing first means that a second Begin replaces the previous run and watch instead
            // of leaving them open.
            CloseLocked();
            _factory = factory;
            _wanted = true;
            _failed = false;
            _lastFailure = null;

            // The watch comes first; if it fails, the ?? operator is not reached and no run opens.
            // Whichever failure sentence results is kept until the lock has been left.
            failure = WatchLocked() ?? OpenLocked(out _);
        }

        // The event is raised after the lock is left, so handlers run without holding _gate.
        Raise(failure);
    }

    /// <summary>Stops the run for good, without minding in which state it is; further changes of the device of Windows change nothing.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _wanted = false;
            // The flag is cleared before the run closes, so a recovery that is already queued
            // finds _wanted false and ends without effect.
            CloseLocked();
        }
    }

    /// <summary>Ends the follow and the run for good; the editor calls this at closing.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Unlike Stop, Dispose also makes any later Begin throw ObjectDisposedException.
            _disposed = true;
            _wanted = false;
            CloseLocked();
        }
    }

    private string? WatchLocked()
    {
        // A remembered id means a fixed device, so there is no default to follow.
        if (_endpointId is not null)
        {
            return null;
        }

        try
        {
            // From here on, OnDefaultChanged may be called on a sound-system thread; it only
            // queues FollowDefault.
            _watch = _engine.WatchDefault(_kind, OnDefaultChanged);
            return null;
        }
        catch (Exception exception)
        {
            return FailLocked(exception);
        }
    }

    /// <summary>Opens the run over the current endpoint; the answer names why a device could not be found, so that the idle text can separate a lost device from any other failure.</summary>
    private string? OpenLocked(out bool opened)
    {
        AudioEndpoint? endpoint;
        try
        {
            // A throwing engine is reported with the classification of its own exception rather
            // than as a missing device.
            endpoint = Resolve();
        }
        catch (Exception exception)
        {
            opened = false;
            return FailLocked(exception);
        }

        return OpenLocked(endpoint, out opened);
    }

    /// <summary>
    /// Opens the run over an endpoint: the one Windows calls the default when the editor asked for the default,
    /// otherwise the one behind the remembered id.
    /// </summary>
    private string? OpenLocked(AudioEndpoint? endpoint, out bool opened)
    {
        opened = false;
        if (endpoint is null)
        {
            // A controller that follows the default and finds none reads as having no device at
            // all, while a remembered id that is gone reads as not found; the text words the two
            // differently.
            var kind = _endpointId is null ? AudioFailureKind.NoEndpoint : AudioFailureKind.NotFound;
            return FailLocked(new AudioEngineException(kind, "there is no such endpoint"));
        }

        // The check comes before the open, so the failure names the privacy switch, with the
        // engine's text as the detail.
        var block = MicrophoneBlock();
        if (block is not null)
        {
            return FailLocked(
                new AudioEngineException(
                    AudioFailureKind.AccessDenied, "a privacy switch of Windows is off", detail: block),
                endpoint.Name);
        }

        StreamRun run;
        try
        {
            // The factory opens the stream within this call, so a failure to open surfaces here
            // and is classified by FailLocked.
            run = _factory!.Invoke(endpoint, OnRunStopped);
        }
        catch (Exception exception)
        {
            return FailLocked(exception, endpoint.Name);
        }

        _run = run;
        // The timestamp is taken after the open has returned, so MinimumLife counts from the end
        // of the opening.
        _openedAt = _time.GetTimestamp();
        _knownName = endpoint.Name;
        opened = true;
        return null;
    }

    /// <summary>The privacy switch of Windows that keeps the microphone from the application, if this controller serves a microphone and one is off.</summary>
    private string? MicrophoneBlock()
    {
        // A sound output has no privacy switch to check.
        if (_kind != AudioEndpointKind.Capture)
        {
            return null;
        }

        try
        {
            return _engine.GetMicrophoneBlock();
        }
        catch (Exception)
        {
            // An error while asking counts as no block, so the open is still tried.
            return null;
        }
    }

    private AudioEndpoint? Resolve()
    {
        var endpoint = _endpointId is null ? _engine.GetDefaultEndpoint(_kind) : _engine.FindEndpoint(_endpointId);
        // An id that now resolves to the other direction counts as absent; for example, a
        // remembered microphone id that FindEndpoint returns as a Playback endpoint resolves to
        // null.
        if (endpoint is null || endpoint.Kind != _kind)
        {
            return null;
        }

        return endpoint;
    }

    /// <summary>Resolves without a failure surfacing at the recovery or the follow; a failure reads as no endpoint.</summary>
    private AudioEndpoint? TryResolve()
    {
        try
        {
            return Resolve();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Ends the follow for good after a failure the user has to act on; later stops of the run are no longer
    /// looked at. Returns the sentence to report, or null when a failure has been reported before: the
    /// recovery and the follow race against each other, and only the first failure may arrive.
    /// </summary>
    private string? FailLocked(Exception exception, string? name = null)
    {
        // Every failure ends the wish for the device and closes the run and the watch, even when
        // its sentence is suppressed as a repeat.
        _wanted = false;
        CloseLocked();
        if (_failed)
        {
            return null;
        }

        _failed = true;
        // From keeps an AudioEngineException as it is and classifies any other exception by its
        // HResult.
        var failure = AudioEngineException.From(exception);
        _lastFailure = failure;
        // Without a name given, the last known one is used, so a device that is already gone can
        // still be named.
        return AudioFailureText.Describe(failure, _kind, name ?? _knownName);
    }

    /// <summary>Takes the run away and then the endpoint watcher.</summary>
    private void CloseLocked()
    {
        // The fields are cleared before the objects are closed, and any exception from the watch
        // is swallowed, so CloseLocked always leaves both fields null.
        var run = _run;
        _run = null;

        var watch = _watch;
        _watch = null;

        // Close sets the run's closed flag first, so a stop that the engine reports for this run
        // afterwards never reaches OnRunStopped.
        run?.Close();
        try
        {
            watch?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Passes a failure on to <see cref="Failed"/>; callable from any thread.</summary>
    private void Raise(string? failure)
    {
        if (failure is null)
        {
            return;
        }

        // Each handler is called on its own with its exception swallowed, so one throwing handler
        // does not keep the sentence from the others.
        foreach (Action<string> handler in Failed?.GetInvocationList() ?? [])
        {
            try
            {
                handler(failure);
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnRunStopped(StreamRun run, AudioEngineException? error)
    {
        // The recovery takes _gate and may wait between attempts, so it runs on the thread pool
        // rather than on the engine's callback thread.
        _ = Task.Run(() => RecoverAsync(run, error));
    }

    /// <summary>
    /// Takes a stopped run back to life, possibly over a new endpoint. The first pass deals with the run that
    /// ended; while the default device of Windows is gone, later passes look for one again, for a limited number
    /// of attempts. A stop for any other reason than a lost device is reported as a failure.
    /// </summary>
    private async Task RecoverAsync(StreamRun run, AudioEngineException? error)
    {
        try
        {
            // The attempt counter counts passes: 0 deals with the ended run, and 1 up to
            // DefaultWaits look for a default again.
            var attempt = 0;
            while (true)
            {
                switch (RecoverStep(run, error, attempt, out var failure))
                {
                    // the device of Windows is gone: look again when a default device has turned up, instead of
                    // failing for good after the very first pause
                    case Step.Wait:
                        // The delay runs on the controller's TimeProvider, so the waits follow the
                        // same clock as MinimumLife.
                        await Task.Delay(DefaultWait, _time).ConfigureAwait(false);
                        attempt++;
                        break;
                    case Step.Done:
                        Raise(failure);
                        return;
                }
            }
        }
        catch (Exception exception)
        {
            // An unexpected exception becomes a failure only while the controller still wants the
            // device.
            Raise(FailUnexpected(exception));
        }
    }

    /// <summary>
    /// One pass of the recovery, under the gate because the follow can open a run meanwhile: <see cref="Step.Done" />
    /// with the failure to report, if any, or <see cref="Step.Wait" /> when the pass has to wait for a default device.
    /// </summary>
    private Step RecoverStep(StreamRun run, AudioEngineException? error, int attempt, out string? failure)
    {
        failure = null;
        lock (_gate)
        {
            // A Stop, Dispose or earlier failure that happened while the recovery waited ends it
            // quietly.
            if (!_wanted || _disposed)
            {
                return Step.Done;
            }

            // The first pass deals with the ended run unless the controller has already closed or replaced it;
            // later passes stop as soon as another run has been opened meanwhile.
            if (attempt == 0)
            {
                if (!ReferenceEquals(_run, run))
                {
                    return Step.Done;
                }

                // The ended run is cleared and closed under the gate, so its stream is disposed
                // and it is no longer the active run.
                _run = null;
                run.Close();
            }
            else if (_run is not null)
            {
                return Step.Done;
            }

            // Only a lost device is recovered from; any other stop is reported as a failure.
            switch (error.Kind)
            {
                // The endpoint is present: a stop of the same endpoint soon after its opening means that Windows
                // refuses it, otherwise the run is reopened.
                case AudioFailureKind.Unplugged:
                    // The device is present again, or Windows now names a different default.
                    if (TryResolve() is { } present)
                    {
                        // Example: a run opened at time t that stops at t + 1.5 s on the same id
                        // is a quick end and fails for good, while one that stops at t + 3 s, or
                        // that now resolves to another id, is reopened. Only the first pass can
                        // count as a quick end.
                        var quickEnd = attempt == 0 && present.Id == run.Endpoint.Id
                            && _time.GetElapsedTime(_openedAt) < MinimumLife;
                        failure = quickEnd ? FailLocked(error, run.Endpoint.Name) : OpenLocked(present, out _);
                        return Step.Done;
                    }

                    // no endpoint at all: a controller that follows the default device waits for Windows to name one
                    if (_endpointId is null && attempt < DefaultWaits)
                    {
                        // Only a controller that follows the default waits; a remembered device
                        // that is gone fails on the first pass.
                        return Step.Wait;
                    }

                    // After DefaultWaits passes without a default, the failure becomes NoEndpoint;
                    // a remembered device reports the stop it received.
                    failure = _endpointId is null
                        ? FailLocked(new AudioEngineException(AudioFailureKind.NoEndpoint, "no default endpoint is left"))
                        : FailLocked(error, run.Endpoint.Name);
                    return Step.Done;

                default:
                    // Any other kind, such as InUse or a fault raised by a run's conversion, is
                    // not retried.
                    failure = FailLocked(error, run.Endpoint.Name);
                    return Step.Done;
            }
        }
    }

    /// <summary>Windows changed the default device; a follow of the default moves the run to it.</summary>
    private void OnDefaultChanged()
    {
        // Queued to the thread pool because the watcher calls on a sound-system thread and
        // FollowDefault takes _gate.
        _ = Task.Run(FollowDefault);
    }

    /// <summary>
    /// Moves a run that follows the default device to the device Windows calls the default now; a run that already
    /// uses that device stays as it is.
    /// </summary>
    private void FollowDefault()
    {
        string? failure;
        try
        {
            lock (_gate)
            {
                // Nothing is followed after Stop, Dispose or a failure, nor for a remembered
                // device.
                if (!_wanted || _disposed || _endpointId is not null)
                {
                    return;
                }

                var endpoint = TryResolve();
                if (endpoint is null)
                {
                    // With no default at this moment, the current run, if any, is left as it is.
                    return;
                }

                if (_run is { } current)
                {
                    // A repeated notification for the default already in use does not reopen the
                    // stream.
                    if (endpoint.Id == current.Endpoint.Id)
                    {
                        return;
                    }

                    // the run over the former default device is closed before the new one opens
                    _run = null;
                    // The closing happens before the new open, so the two streams are never open
                    // together, and closing also keeps this run's stop from reaching the recovery.
                    current.Close();
                }

                // A failure to open the new default is reported through FailLocked and ends the
                // follow.
                failure = OpenLocked(endpoint, out _);
            }
        }
        catch (Exception exception)
        {
            failure = FailUnexpected(exception);
        }

        Raise(failure);
    }

    /// <summary>The handler's sentence for a failure of its own: nothing is reported while the controller is closing or has already reported one.</summary>
    private string? FailUnexpected(Exception exception)
    {
        lock (_gate)
        {
            // Even when the controller is wanted, FailLocked still returns null if a failure has
            // already been reported.
            return _wanted && !_disposed ? FailLocked(exception, _knownName) : null;
        }
    }

    /// <summary>
    /// Done ends the recovery, and Wait makes RecoverAsync delay and try again with the attempt
    /// counter one higher.
    /// </summary>
    private enum Step
    {
        Done,
        Wait,
    }
}
