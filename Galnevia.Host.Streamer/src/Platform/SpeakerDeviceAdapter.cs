/*
 * Runs one session's sound. SoundCapture pushes the PC's playback into the sink, and an optional
 * OutputMute keeps the followed device muted while the session has it engaged. Start wires up the
 * capture's events, waits for its first look at the devices, and runs the first mute pass on the
 * calling thread. Later passes are asked for by device changes, Resume, capture failure and a
 * retry timer; RequestReconcile runs them one at a time on the thread pool and folds requests that
 * arrive in the meantime into one more pass. Fields shared by these callbacks are read and written
 * under _gate, and a capture failure is kept in _failure: Start throws it while _starting is on,
 * and the Failed handlers get it after that.
 */
using Galnevia.Host.Platform.Audio;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The sound of the host, as the streamer has it: the capture of the PC's playback, and the muting of the
/// PC, for as long as a session has them.
/// </summary>
internal sealed partial class SpeakerDeviceAdapter : ISpeakerDevice, IRedirectedDevice
{
    /// <summary>
    /// Handed over by the backend, which disposes this adapter instead of the devices once the
    /// adapter exists.
    /// </summary>
    private readonly IPlaybackDevices _devices;
    private readonly SoundCapture _capture;
    /// <summary>
    /// Null when MuteOutput is off; every mute step checks for that first.
    /// </summary>
    private readonly OutputMute? _mute;
    private readonly ILogger _logger;
    private readonly SpeakerBackendOptions _options;
    private readonly object _gate = new();

    private Action<DeviceFailure>? _failed;

    /// <summary>A failure that happened before anybody was listening, handed over when they start to.</summary>
    private DeviceFailure? _failure;
    /// <summary>
    /// _working is on while a RunPasses loop is alive, and _again records a pass asked for during
    /// it, so only one loop runs and at most one more pass follows.
    /// </summary>
    private bool _working;
    private bool _again;
    private bool _disposed;

    /// <summary>
    /// On while the device is being started: a capture failure then ends the start instead of being
    /// raised at once. <see cref="Failed"/> holds the failure for whoever starts listening to it.
    /// </summary>
    private bool _starting = true;

    /// <summary>Runs the next pass after one that failed or could not decide.</summary>
    private ITimer? _retry;

    /// <summary>The check could not reach a verdict, so the next one waits for the sound to be quiet - the check wants it to be.</summary>
    private bool _retryNeedsQuiet;
    /// <summary>
    /// Back-off steps since the last pass that needed no retry; a device change and StopRetrying
    /// reset it.
    /// </summary>
    private int _retries;

    public SpeakerDeviceAdapter(
        IPlaybackDevices devices,
        Galnevia.Audio.IPcmSink sink,
        OutputMuteJournal journal,
        ILogger logger,
        SpeakerBackendOptions options,
        SoundCaptureOptions captureOptions,
        OutputMuteOptions muteOptions)
    {
        _devices = devices;
        _logger = logger;
        _options = options;
        _capture = new SoundCapture(devices, sink, captureOptions);

        if (options.MuteOutput)
        {
            // The mute can hold the capture's pushes while it checks the output.
            _mute = new OutputMute(devices, journal, new ToneCheck(devices, options.Check), _capture.HoldPushes, muteOptions);
        }
    }

    /// <summary>
    /// Raised when the capture cannot go on. A failure that happened before a handler was added is handed
    /// to that handler when it is added.
    /// </summary>
    public event Action<DeviceFailure>? Failed
    {
        add
        {
            DeviceFailure? pending = null;
            // The handler is added and the held failure is read under one lock, so a failure
            // raised at the same moment reaches the handler exactly once, either through _failed
            // or here; it is invoked outside the lock.
            lock (_gate)
            {
                _failed += value;
                pending = _failure;
            }

            if (pending is { } failure)
            {
                value?.Invoke(failure);
            }
        }
        remove
        {
            lock (_gate)
            {
                _failed -= value;
            }
        }
    }

    public void Start(CancellationToken cancellationToken)
    {
        _capture.DeviceChanged += OnDeviceChanged;
        _capture.Failed += OnCaptureFailed;

        // Cancelling during the start lets the mute go; the registration ends when Start returns.
        using var _ = cancellationToken.Register(() => _mute?.SetEngaged(false));

        _capture.Start();
        // Running out of time only logs, and the start goes on with whatever device the capture
        // has by then, which may be none.
        if (!_capture.FirstLook.Wait(_options.FirstLookTimeout, cancellationToken))
        {
            _logger.LogWarning(
                "The sound capture has not looked at the devices yet; the session goes on without waiting");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A failure the capture reported during its first look ends the start here, before the
        // mute is engaged.
        if (Failure() is { } unusable)
        {
            throw new DeviceBackendException(unusable.Code, unusable.Text);
        }

        OutputMuteReport? report = null;
        if (_mute is not null)
        {
            // The device is set before the mute is engaged so the first pass targets the capture's
            // device; the pass runs on this thread.
            _mute.SetDevice(_capture.Current);
            _mute.SetEngaged(true);
            report = _mute.Reconcile();
            AfterPass(report);
        }

        cancellationToken.ThrowIfCancellationRequested();

        DeviceFailure? failure;
        // _starting is turned off under the same lock OnCaptureFailed uses. A failure therefore
        // either lands before and is thrown here, or lands after and goes to the Failed handlers;
        // after a failure, _starting stays on.
        lock (_gate)
        {
            failure = _failure;
            if (failure is null)
            {
                _starting = false;
            }
        }

        if (failure is not null)
        {
            // The capture failed while the mute was being set up; the start fails with it.
            throw new DeviceBackendException(failure.Value.Code, failure.Value.Text);
        }

        // For example, a pass made for device A while the capture moved to B: OnDeviceChanged
        // skipped the pass because _starting was on, so this is where the pass for B is asked for.
        // An Unsupported outcome also leads to another pass.
        if (report is not null && !WasMadeForTheDeviceThatIsFollowed(report))
        {
            // The device changed while the first pass ran; another pass follows the current one.
            RequestReconcile();
        }
    }

    /// <summary>
    /// Whether the pass was made for the device that the capture has by now.
    /// </summary>
    private bool WasMadeForTheDeviceThatIsFollowed(OutputMuteReport report)
        => report.Outcome is not OutputMuteOutcome.Unsupported
           && string.Equals(report.Target?.Id, _capture.Current?.Id, StringComparison.Ordinal);

    public void Pause()
    {
        if (IsDisposed())
        {
            return;
        }

        _capture.Pause();

        if (_mute is null)
        {
            return;
        }

        _mute.SetEngaged(false);
        // The back-off of the muting does not carry into the pause.
        StopRetrying();

        // A pause gives the outputs their sound back. It waits a moment for the pass; a pass that takes
        // longer carries on, and only its failure is logged.
        var back = Task.Run(_mute.Reconcile);
        try
        {
            // The task has completed when Wait returns true, so Result does not block; a pass that
            // faulted within the wait surfaces as AggregateException.
            if (back.Wait(_options.PauseUnmuteWait))
            {
                AfterPass(back.Result);
                return;
            }
        }
        catch (AggregateException error)
        {
            _logger.LogWarning(
                error.InnerException ?? error,
                "Giving the output its sound back failed");
            return;
        }

        _logger.LogWarning(
            "Windows has not given the output its sound back yet; it is given back as soon as it answers");

        // Once the wait has run out, only a later fault is logged; a pass that ends well is not
        // handed to AfterPass.
        back.ContinueWith(
            task => _logger.LogWarning(task.Exception, "Giving the output its sound back failed"),
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }

    public void Resume()
    {
        if (IsDisposed())
        {
            return;
        }

        _capture.Resume();

        // While a failure is held the mute stays let go, as OnCaptureFailed left it.
        if (_mute is null || Failure() is not null)
        {
            return;
        }

        // The mute is taken up again, and a pass brings the outputs in line with it.
        _mute.SetEngaged(true);
        RequestReconcile();
    }

    private void OnDeviceChanged(PlaybackEndpoint? device)
    {
        if (_mute is null)
        {
            return;
        }

        // Followed even while the device is being started, since a changed device is not reported once
        // more; the pass for it waits until the start is over.
        _mute.SetDevice(device);

        lock (_gate)
        {
            // A new device starts the back-off over.
            _retries = 0;
            if (_starting)
            {
                return;
            }
        }

        RequestReconcile();
    }

    private void OnCaptureFailed(SoundCaptureFailure failure)
    {
        // Maps failures as the backend's ToBackendException does, except that an unknown kind
        // becomes Unsupported instead of being passed through.
        var code = failure.Kind switch
        {
            SoundCaptureFailureKind.NoDefaultDevice => DeviceFailureCode.NoSuchDevice,
            SoundCaptureFailureKind.AccessDenied => DeviceFailureCode.AccessDenied,
            SoundCaptureFailureKind.ServiceUnavailable => DeviceFailureCode.InternalError,
            _ => DeviceFailureCode.UnsupportedSystem,
        };

        _logger.LogError("The sound capture cannot go on ({Kind}): {Text}", failure.Kind, failure.Text);

        var device = new DeviceFailure(code, failure.Text);

        Action<DeviceFailure>? failed;
        lock (_gate)
        {
            // Only the first failure is kept and raised; later ones are logged and then dropped.
            if (_failure is not null)
            {
                return;
            }

            _failure = device;
            // While the device is starting, no handler is called: Start throws instead, and a
            // handler added later still gets the failure through the add accessor.
            failed = _starting ? null : _failed;
        }

        // The mute is let go with the capture, so the outputs get their sound back.
        if (_mute is not null)
        {
            _mute.SetEngaged(false);
            RequestReconcile();
        }

        failed?.Invoke(device);
    }

    private DeviceFailure? Failure()
    {
        lock (_gate)
        {
            return _failure;
        }
    }

    private bool IsDisposed()
    {
        lock (_gate)
        {
            return _disposed;
        }
    }

    private void RequestReconcile()
    {
        if (_mute is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_working)
            {
                _again = true;
                return;
            }

            _working = true;
        }

        // Always in another thread: a pass talks to the audio system, and the callers of this are the
        // audio system's own - the device change of the capture, above everything.
        Task.Run(RunPasses);
    }

    private void RunPasses()
    {
        while (true)
        {
            try
            {
                // The null-forgiving _mute is non-null here because RequestReconcile returns
                // before starting a loop when _mute is null. A throwing pass is logged and does
                // not end the loop, so _working is reset.
                AfterPass(_mute!.Reconcile());
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "A pass of the output mute failed");
            }

            // _again is checked and _working cleared under the same lock as RequestReconcile's
            // check, so a request is either folded into this loop or starts a new one.
            lock (_gate)
            {
                if (!_again)
                {
                    // No pass was asked for while this one ran.
                    _working = false;
                    return;
                }

                _again = false;
            }
        }
    }

    /// <summary>
    /// Schedules the next pass after one that failed or could not tell whether the output can be muted,
    /// backing off each time, and logs what the pass left behind.
    /// </summary>
    private void AfterPass(OutputMuteReport report)
    {
        // Failed uses the failure delay and cap, Untaken with an Inconclusive verdict uses the
        // inconclusive ones, and anything else gets a default tuple whose Option is null, which
        // stops the timer.
        var retry = report.Outcome switch
        {
            OutputMuteOutcome.Failed => (Option: (TimeSpan?)_options.MuteRetryAfterFailure, Cap: _options.MuteRetryMaxAfterFailure),
            OutputMuteOutcome.Untaken when report.Verdict is MuteVerdict.Inconclusive
                => (Option: (TimeSpan?)_options.MuteRetryAfterInconclusive, Cap: _options.MuteRetryMaxAfterInconclusive),
            _ => default((TimeSpan? Option, TimeSpan Cap)),
        };

        TimeSpan? delay = null;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (retry.Option is { } initial)
            {
                // Backing off as this goes on, up to the cap.
                var wait = initial * Math.Pow(2, Math.Min(_retries++, 16));
                delay = wait > retry.Cap ? retry.Cap : wait;
                // Only an inconclusive check waits for quiet; a failed mute is tried again as soon
                // as the timer is due.
                _retryNeedsQuiet = report.Outcome is OutputMuteOutcome.Untaken;

                // Created once, disarmed, and then re-armed with Change for every later retry.
                _retry ??= TimeProvider.System.CreateTimer(OnRetryDue, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _retry.Change(delay.Value, Timeout.InfiniteTimeSpan);
            }
            else
            {
                _retries = 0;
                _retry?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        if (report.Outcome is OutputMuteOutcome.Failed)
        {
            _logger.LogWarning(
                "The PC could not be muted for the session: {Detail}; trying again in {Wait}",
                report.Detail, delay);
        }
        else if (delay is { } wait)
        {
            _logger.LogInformation(
                "The PC is not muted, the check could not tell whether it can be: {Detail}; checking again when it is quiet, in {Wait} at the earliest",
                report.Detail, wait);
        }

        if (report.Pending.Count > 0)
        {
            // They stay in the journal for a later pass or the next start.
            _logger.LogWarning(
                "{Count} output(s) could not be given their sound back and stay written down: {Outputs}",
                report.Pending.Count, string.Join(", ", report.Pending.Select(record => $"'{record.Name}'")));
        }
    }

    private void OnRetryDue(object? state)
    {
        bool quiet;
        lock (_gate)
        {
            // A running loop reports through AfterPass, which arms the timer again if needed, so
            // this firing is dropped.
            if (_disposed || _failure is not null || _working)
            {
                return;
            }

            quiet = _retryNeedsQuiet;
        }

        // A check needs the sound to have been quiet for a while; until it has, the retry is put off.
        if (quiet && _capture.SinceLastPush < _options.QuietBeforeCheck)
        {
            lock (_gate)
            {
                if (!_disposed)
                {
                    _retry?.Change(_options.QuietBeforeCheck, Timeout.InfiniteTimeSpan);
                }
            }

            return;
        }

        RequestReconcile();
    }

    private void StopRetrying()
    {
        lock (_gate)
        {
            _retries = 0;
            _retry?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs one step of the clean-up and logs its failure instead of passing it on.
    /// </summary>
    private void Quietly(Action step, string what)
    {
        try
        {
            step();
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "{What} failed", what);
        }
    }
}
