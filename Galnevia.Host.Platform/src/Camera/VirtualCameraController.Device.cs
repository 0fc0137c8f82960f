/*
 * Runs the camera's lifecycle. Start opens the shared section, builds one frame converter and NV12
 * buffer per canvas, and starts an MTA thread. That thread runs device startup, creation and
 * start, then blocks until stop is requested. Start waits for that thread's answer with a timeout.
 * Present converts each frame on the caller's thread and publishes it through the section writer.
 * Stop marks the state, drains presentation, signals the thread and either disposes or retires the
 * section. For DirectShow a timer keeps the section's read access matched to the console account.
 */
using System.Diagnostics;
using Galnevia.Media;
using Galnevia.Media.Camera;

namespace Galnevia.Host.Platform.Camera;

public sealed partial class VirtualCameraController
{
    /// <summary>
    /// Without a section this is the type's default value.
    /// </summary>
    public CameraPresentation Presentation => _section?.Writer.Presentation ?? default;

    public bool IsRunning { get { lock (_gate) return _state == State.Running; } }

    /// <summary>The completed take-over section; from inside the host.</summary>
    internal VirtualCameraSection? Section => _section;

    /// <summary>
    /// Creates, starts and registers the camera. <see cref="VirtualCameraStartResult.Ok"/> means Windows
    /// has the camera and started it. On any other result everything created here has already been
    /// released.
    /// </summary>
    public VirtualCameraStartResult Start()
    {
        lock (_lifecycle)
        {
            // Start runs once. A later call returns the stored result, or a failure once Stop has
            // run, so a Running controller answers Ok again.
            if (_state != State.Created)
                return _state == State.Stopped
                    ? new VirtualCameraStartResult(VirtualCameraOutcome.Failed, HResultFail, "the camera was stopped")
                    : _startResult;

            VirtualCameraStartResult result;
            try
            {
                result = StartCore();
            }
            catch (Exception exception)   // Everything that cannot be read off as an hresult
            {
                result = new VirtualCameraStartResult(VirtualCameraOutcome.Failed, HResultFail,
                    exception.GetType().Name + ": " + exception.Message);
            }

            // Release disposes anything already created and signals the device thread if it
            // started, for example after a start timeout.
            if (!result.Succeeded)
                Release(retireOnly: false);

            // Running is set only after the section and converters exist, so Present never sees
            // Running without them.
            lock (_gate)
            {
                _startResult = result;
                _state = result.Succeeded ? State.Running : State.Failed;
            }
            Log($"start: {result}");

            // The timer fires first after one ReaderRefresh and then once every ReaderRefresh. It
            // uses the configured clock when one is given.
            if (result.Succeeded && _options.Kind == VirtualCameraKind.DirectShow
                && _options.ReaderRefresh > TimeSpan.Zero)
            {
                var clock = _options.Clock ?? TimeProvider.System;
                lock (_readerGate)
                    _readerTimer = clock.CreateTimer(_ => RefreshReader(), null,
                        _options.ReaderRefresh, _options.ReaderRefresh);
            }

            return result;
        }
    }

    /// <summary>
    /// Copies a frame into the shared sections; false if the camera is not running (or paused), the
    /// conversion fails or the consumers do not take the bytes.
    /// </summary>
    public bool Present(VideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Counted before any check, so frames refused while paused or stopped also count as
        // offered.
        Interlocked.Increment(ref _offered);

        // Between conversion and publication the writer must not be shut down. Concurrent
        // presentations therefore always take this order: presentation gate, then the
        // controller gate.
        lock (_presentGate)
        {
            VirtualCameraSection? section;
            lock (_gate)
                section = _state == State.Running && !_paused ? _section : null;

            // The converters are checked too, because Release clears them independently of the
            // state.
            if (section is null || _converters is null || _canvases is null)
            {
                Interlocked.Increment(ref _dropped);
                return false;
            }

            var started = Stopwatch.GetTimestamp();
            try
            {
                // Converters and canvases are built from the same canvas list, so index i of each
                // belongs to the same canvas.
                for (var index = 0; index < _converters.Length; index++)
                    _converters[index].Convert(frame, _canvases[index]);
            }
            catch (Exception exception)   // Only at picture errors; the camera stays, the next frame follows
            {
                _lastError = exception.GetType().Name + ": " + exception.Message;
                Interlocked.Increment(ref _failed);
                return false;
            }

            // The non-short-circuit |= offers every canvas even after one has been accepted; the
            // frame counts as published if any canvas took it.
            var published = false;
            for (var index = 0; index < _canvases.Length; index++)
                published |= section.Writer.PublishCanvas(index, _canvases[index]);

            if (!published)
            {
                Interlocked.Increment(ref _dropped);
                return false;
            }
            // The frame is completed and readers are signalled only when at least one canvas was
            // written.
            section.Writer.CompleteFrame();
            section.SignalFrame();

            // The duration is in Stopwatch ticks. All of this runs under _presentGate, so the read
            // and exchange of the longest time do not race another Present.
            var ticks = Stopwatch.GetTimestamp() - started;
            Interlocked.Add(ref _presentTicks, ticks);
            if (ticks > Interlocked.Read(ref _longestPresentTicks))
                Interlocked.Exchange(ref _longestPresentTicks, ticks);
            Interlocked.Increment(ref _published);
            return true;
        }
    }

    /// <summary>
    /// Freezes the take-over on the last frame, or on the standard picture while nothing has been
    /// delivered yet.
    /// </summary>
    public void Pause() { lock (_gate) { _paused = true; _section?.Writer.Pause(); } }

    /// <summary>Delivers frames again after a <see cref="Pause"/>.</summary>
    public void Resume() { lock (_gate) { _paused = false; _section?.Writer.Resume(); } }

    /// <summary>
    /// Switches the take-over to hold the standard picture, for example for the time a scene takes
    /// from one source to the next. Does nothing while the camera is not running or paused.
    /// </summary>
    /// <param name="expectPictures">Whether the closed picture says "a switch in progress" or "no camera right now".</param>
    public void Standby(bool expectPictures)
    {
        // The paused flag is read under the same gate as Pause, so a standby request cannot
        // override a pause.
        lock (_gate)
            if (_state == State.Running && !_paused)
                _section?.Writer.ShowStandby(expectPictures);
    }

    /// <summary>
    /// Stops the device thread, lets the camera vanish and releases the section; idempotent. If the
    /// removal cannot be confirmed in time, the section is retired instead of disposed.
    /// </summary>
    public bool Stop()
    {
        lock (_lifecycle)
        {
            // Repeated calls return the first call's removal result.
            if (_state == State.Stopped) return _removed;
            var wasRunning = _state == State.Running;

            lock (_gate) _state = State.Stopped;   // Present and pause return false from now on
            // A timer callback already running sees the null timer in RefreshReader and returns
            // without granting access.
            lock (_readerGate)
                { _readerTimer?.Dispose(); _readerTimer = null; }
            lock (_presentGate) { }                // Publication is not shut down mid-write

            _section?.Writer.ShowNoSignal();   // While the device thread winds down, a silent camera says why

            // When no device thread was ever started there is nothing to remove, so this counts as
            // removed.
            var removed = true;
            if (_thread is not null)
            {
                _stopRequested.Set();
                // The wait is bounded by StopTimeout; false means the device thread is still
                // running, and the section is then only retired.
                removed = _threadFinished.Wait(_options.StopTimeout);
            }
            _removed = removed;
            Release(retireOnly: !removed);

            if (wasRunning) Log("stop: camera " + (removed ? "removed" : "NOT removed in time"));
            return removed;
        }
    }

    /// <summary>
    /// Dispose ignores whether the removal was confirmed.
    /// </summary>
    public void Dispose() => Stop();

    public VirtualCameraStatistics Statistics()
    {
        // Average time is total ticks divided by published frames; for example 30 ms over 10
        // frames gives 3 ms, and zero frames give 0 instead of a division by zero. The counters
        // are read one by one, not as a single atomic set.
        var presented = Interlocked.Read(ref _published);
        // The section is read once, so both heartbeat values come from the same instance even if
        // Stop clears the field meanwhile.
        var section = _section;
        return new VirtualCameraStatistics(
            Interlocked.Read(ref _offered), presented,
            Interlocked.Read(ref _dropped), Interlocked.Read(ref _failed),
            presented == 0 ? 0 : Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _presentTicks)).TotalMilliseconds / presented,
            Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _longestPresentTicks)).TotalMilliseconds,
            HeartbeatTicks: section?.HeartbeatTicks ?? 0,
            LongestHeartbeatGapMilliseconds: section?.LongestHeartbeatGap.TotalMilliseconds ?? 0,
            LastError: _lastError);
    }

    private VirtualCameraStartResult StartCore()
    {
        // Continuations run asynchronously, so SetResult on the device thread never runs waiting
        // code on that thread.
        var ready = new TaskCompletionSource<VirtualCameraStartResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var device = _deviceFactory();
        // Once this is true, the device thread owns the device and disposes it; before that, the
        // finally block here disposes it.
        var handedOver = false;
        try
        {
            // A host that does not hold the registration gets a clear answer before anything else
            // is created.
            if (device.Precheck() is { } missing)
                return missing;

            // For DirectShow the section is opened for the account signed in at the console.
            var forDirectShow = _options.Kind == VirtualCameraKind.DirectShow;
            // Stays null for Media Foundation, or when the console account cannot be determined.
            string? reader = null;
            if (forDirectShow)
            {
                reader = AskReader();
                lock (_readerGate) _reader = reader;
            }
            var sectionResult = VirtualCameraSection.Open(new VirtualCameraSectionOptions
            {
                UseSessionNamespace = _options.UseSessionNamespace,
                Clock = _options.Clock,
                ForDirectShow = forDirectShow,
                ReaderSid = reader
            });
            var section = sectionResult.Section;
            // A zero Win32 error is replaced by 1 before conversion, so the failure is not
            // reported with zero.
            if (section is null)
                return sectionResult.Failure == VirtualCameraSectionFailure.AccessDenied
                    ? new VirtualCameraStartResult(VirtualCameraOutcome.AccessDenied, HResultAccessDenied, sectionResult.Message)
                    : new VirtualCameraStartResult(VirtualCameraOutcome.Failed,
                        VirtualCameraOutcomes.FromWin32(sectionResult.Win32Error != 0 ? sectionResult.Win32Error : 1), sectionResult.Message);
            // A missing frame event does not stop the start; it is only logged.
            Log(sectionResult.Message + (section.HasFrameEvent ? "" : "; no frame event: " + section.EventProblem));

            // The section becomes visible under _gate, and a Pause made before Start is applied to
            // its writer here.
            lock (_gate)
            {
                _section = section;
                // A pause requested before the start is kept
                if (_paused) section.Writer.Pause();
            }

            // A converter and an NV12 buffer for each canvas of the take-over section; frames are
            // converted on the caller's thread.
            lock (_presentGate)
            {
                _converters = CameraSectionLayout.Canvases.Select(canvas => new CameraFrameConverter(canvas)).ToArray();
                _canvases = CameraSectionLayout.Canvases.Select(canvas => new byte[canvas.Nv12Bytes]).ToArray();
            }

            // A background thread does not keep the process alive if Stop is never called.
            var thread = new Thread(() => DeviceThread(device, ready))
            {
                IsBackground = true,
                Name = "Galnevia virtual camera"
            };
            thread.SetApartmentState(ApartmentState.MTA);
            // Stored before the thread starts, so Stop and Release know there is a thread to
            // signal and wait for.
            _thread = thread;
            handedOver = true;
            thread.Start();

            // After a timeout the stop signal lets the device thread, once it reaches its wait, go
            // on at once to remove the camera. Start then calls Release because the result is a
            // failure.
            if (!ready.Task.Wait(_options.StartTimeout))
            {
                // The device thread may run on afterwards and remove the camera.
                _stopRequested.Set();
                return new VirtualCameraStartResult(VirtualCameraOutcome.Failed,
                    VirtualCameraOutcomes.FromWin32(ErrorTimeout),
                    $"Windows did not answer within {_options.StartTimeout.TotalSeconds:0} s");
            }
            // Does not block: the wait above has already seen the task complete.
            return ready.Task.Result;
        }
        finally
        {
            // Covers the early returns for the precheck or section failures, and any exception
            // before the thread takes the device.
            if (!handedOver) device.Dispose();
        }
    }

    private void DeviceThread(IVirtualCameraDevice device, TaskCompletionSource<VirtualCameraStartResult> ready)
    {
        // Only a created camera is removed; startup alone needs no removal.
        var created = false;
        try
        {
            var hr = device.Startup();
            // Each failed step reports its result and returns, and the finally block still
            // releases the device and signals completion.
            if (hr < 0) { ready.SetResult(VirtualCameraStartResult.FromHResult(hr, "starting Media Foundation")); return; }

            hr = device.Create(FriendlyName, VirtualCameraRegistration.SourceClassIdText);
            if (hr < 0) { ready.SetResult(VirtualCameraStartResult.FromHResult(hr, "MFCreateVirtualCamera")); return; }
            created = true;

            hr = device.Start();
            if (hr < 0) { ready.SetResult(VirtualCameraStartResult.FromHResult(hr, "starting the virtual camera")); return; }

            // Start gets its answer here, while the thread keeps running and holding the device.
            ready.SetResult(VirtualCameraStartResult.Ok);

            // The device is kept until Stop; until then Windows keeps asking for frames
            _stopRequested.Wait();
        }
        catch (Exception exception)
        {
            // TrySetResult, because the result may already have been set, and a second SetResult
            // would throw.
            ready.TrySetResult(new VirtualCameraStartResult(VirtualCameraOutcome.Failed, HResultFail,
                exception.GetType().Name + ": " + exception.Message));
        }
        finally
        {
            // Remove before Shutdown, so that no new process finds the source anew.
            if (created) RemoveCamera(device);

            // Release failures are logged and not thrown, so the completion signal is always set,
            // and it is set only after the release.
            try { device.Dispose(); }
            catch (Exception exception) { Log("releasing Media Foundation failed: " + exception.Message); }
            _threadFinished.Set();
        }
    }

    /// <summary>
    /// Remove comes before Shutdown; if Remove throws, Shutdown is skipped and only the exception
    /// is logged.
    /// </summary>
    private void RemoveCamera(IVirtualCameraDevice device)
    {
        try
        {
            Log("remove: " + VirtualCameraOutcomes.Describe(device.Remove()));
            Log("shutdown: " + VirtualCameraOutcomes.Describe(device.Shutdown()));
        }
        catch (Exception exception)
        {
            Log("removing the camera failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// The account the take-over section is opened for: the account signed in on the console. Returns
    /// null if the account cannot be told.
    /// </summary>
    private string? AskReader()
    {
        // A reader source from the options takes precedence over CameraReader.OfThisSession; any
        // exception from it yields null.
        try { return (_options.ReaderSource ?? CameraReader.OfThisSession)(); }
        catch (Exception exception)
        {
            Log("the account at the console cannot be told: " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Checks who is signed in at the console and, if that changed, hands the section's read access
    /// to them.
    /// </summary>
    private void RefreshReader()
    {
        // The account is looked up outside the lock, so a slow lookup does not hold up Stop's
        // timer disposal.
        var account = AskReader();
        lock (_readerGate)
        {
            // A null timer means Stop has run. Equal accounts, including both null, mean nothing
            // to change.
            if (_readerTimer is null || string.Equals(account, _reader, StringComparison.Ordinal)) return;

            VirtualCameraSection? section;
            lock (_gate) section = _state == State.Running ? _section : null;
            if (section is null) return;

            // The remembered reader changes only on success, so a failed grant is tried again at
            // the next tick.
            if (section.GrantReader(account, out var error))
            {
                Log(account is null ? "reader: nobody at the console, the section is closed to programs"
                                    : "reader: " + account + " may read the section");
                _reader = account;
            }
            else
            {
                Log($"reader: the access list of the section could not be changed (error {error})");
            }
        }
    }

    private void Release(bool retireOnly)
    {
        VirtualCameraSection? section;
        // The field is cleared under _gate first, so Present, Standby and the reader refresh see
        // no section before it is disposed.
        lock (_gate) { section = _section; _section = null; }
        if (section is not null)
        {
            if (retireOnly) section.Retire();
            else section.Dispose();
        }
        // The converters are cleared under _presentGate, so no Present that is converting a frame
        // uses a disposed converter.
        lock (_presentGate)
        {
            var converters = _converters;
            _converters = null;
            _canvases = null;
            if (converters is not null)
                foreach (var converter in converters) converter.Dispose();
        }
        // Wakes a device thread that is still waiting, so it removes the camera; a thread that has
        // already finished is left alone.
        if (_thread is not null && !_threadFinished.IsSet) _stopRequested.Set();
    }
}

/// <summary>
/// The result of <see cref="VirtualCameraController.Start"/>: an outcome that decides the user message,
/// with the underlying hresult insofar as one exists.
/// </summary>
public readonly record struct VirtualCameraStartResult(VirtualCameraOutcome Outcome, int HResult, string Message)
{
    /// <summary>
    /// The only successful result; its hresult is zero.
    /// </summary>
    public static VirtualCameraStartResult Ok { get; } = new(VirtualCameraOutcome.Ok, 0, "the camera is running");

    public bool Succeeded => Outcome == VirtualCameraOutcome.Ok;

    /// <summary>
    /// The message reads as the step name followed by the description of its hresult.
    /// </summary>
    public static VirtualCameraStartResult FromHResult(int hresult, string what) =>
        new(VirtualCameraOutcomes.Classify(hresult), hresult, what + ": " + VirtualCameraOutcomes.Describe(hresult));

    /// <summary>
    /// The hresult is shown as eight hex digits, so Ok prints as "Ok (0x00000000): the camera is
    /// running".
    /// </summary>
    public override string ToString() => $"{Outcome} (0x{HResult:X8}): {Message}";
}
