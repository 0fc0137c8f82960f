/*
 * Creates one virtual camera per client request and hands it out as a device. A single reservation
 * flag, `_inUse` under `_gate`, is held from `OpenAsync` until that camera's removal is finished.
 * `OpenAsync` reserves the flag, creates a controller and runs its start on a dedicated thread.
 * For on-demand clients it also starts a use watch, then wraps everything in a `CameraDevice`.
 * Every failed open goes through `TakeDown`, which stops the camera on its own thread and then
 * releases the flag. When a stop reports the removal unfinished, the release waits in
 * `WaitUntilGone`, which polls the device count until it reads zero or the longest wait runs out.
 * `CameraDevice` forwards pictures and pause or standby calls to the controller, publishes who
 * uses the camera, and polls the device count on a background thread to raise a single failure.
 */
using Galnevia.Host.Platform.Camera;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Media;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>Makes a virtual camera on this PC that shows the pictures of the client's camera.</summary>
/// <remarks>
///   Only one camera exists at a time: a new one is refused until the earlier one has been removed,
///   or until the longest time kept for its removal is used up.
/// </remarks>
internal sealed class CameraBackendAdapter : ICameraBackend
{
    /// <summary>
    /// Win32 error number whose HResult form, built by `VirtualCameraOutcomes.FromWin32`, is what
    /// `ToException` compares against to report a start that ran out of time as Unavailable rather
    /// than StartupFailed.
    /// </summary>
    private const int ErrorTimeout = 1460;

    /// <summary>
    /// Given to every controller as its own start limit; `OpenAsync` itself stops waiting for a
    /// start only when its token is cancelled.
    /// </summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How long the removal of a camera that could not be used is waited for before the failure is reported.</summary>
    public static readonly TimeSpan FailedStartGrace = TimeSpan.FromSeconds(2);

    /// <summary>How long the device of a camera whose removal did not finish is watched for before the next camera is allowed.</summary>
    public static readonly TimeSpan MaxRemovalWait = TimeSpan.FromSeconds(60);

    /// <summary>How often the devices are looked at, also while the removal is watched for at most <see cref="MaxRemovalWait"/>.</summary>
    public static readonly TimeSpan DefaultWatchInterval = TimeSpan.FromSeconds(5);

    /// <summary>How long naming the programs that use the camera is waited for before the use is published without names.</summary>
    public static readonly TimeSpan NamingWait = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Builds a fresh controller for each open; the adapter never reuses a controller across opens.
    /// </summary>
    private readonly Func<VirtualCameraOptions, VirtualCameraController> _createController;
    /// <summary>
    /// Shared by the removal wait and by every device's watcher: a number is the count of cameras
    /// listed, and null means the count cannot be told and is never read as absence.
    /// </summary>
    private readonly Func<int?> _countPresentCameras;
    private readonly TimeSpan _watchInterval;
    private readonly TimeSpan _failedStartGrace;
    private readonly TimeSpan _maxRemovalWait;
    /// <summary>
    /// Also used by each `CameraDevice` to name the processes that take pictures from the camera.
    /// </summary>
    private readonly CameraUseEnvironment _use;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards only `_inUse`; `Reserve` and `Release` are its only writers.
    /// </summary>
    private readonly object _gate = new();
    private readonly bool _tellsUse;
    /// <summary>
    /// Set by `Reserve` at the start of `OpenAsync` and cleared by `Release` on whichever path ends
    /// that camera: a failed open, `TakeDown`, or `ReleaseAfterRemoval` after the device is
    /// disposed.
    /// </summary>
    private bool _inUse;

    /// <summary>
    /// Production wiring: every open makes a fresh controller of <paramref name="kind"/>, and the
    /// cameras are counted from the device registry every <see cref="DefaultWatchInterval"/>.
    /// </summary>
    public CameraBackendAdapter(ILogger logger, VirtualCameraKind kind = VirtualCameraKind.MediaFoundation)
        : this(options => new VirtualCameraController(options with { Kind = kind }),
            CountPresentCameras, DefaultWatchInterval, logger)
    {
    }

    internal CameraBackendAdapter(
        Func<VirtualCameraOptions, VirtualCameraController> createController,
        Func<int?> countPresentCameras,
        TimeSpan watchInterval,
        ILogger logger,
        TimeSpan? failedStartGrace = null,
        TimeSpan? maxRemovalWait = null,
        CameraUseEnvironment? use = null)
    {
        _createController = createController ?? throw new ArgumentNullException(nameof(createController));
        _countPresentCameras = countPresentCameras ?? throw new ArgumentNullException(nameof(countPresentCameras));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Must be positive because it is both the sleep slice of `WaitUntilGone` and the wait of
        // each device's watcher loop; zero would make both poll without pause.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(watchInterval, TimeSpan.Zero);
        _watchInterval = watchInterval;
        _failedStartGrace = failedStartGrace ?? FailedStartGrace;
        _maxRemovalWait = maxRemovalWait ?? MaxRemovalWait;
        // Zero is allowed for both: a zero grace makes `WaitForTakeDownAsync` give up at once
        // unless the removal is already done, and a zero removal wait makes `WaitUntilGone` count
        // once and return.
        ArgumentOutOfRangeException.ThrowIfLessThan(_failedStartGrace, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(_maxRemovalWait, TimeSpan.Zero);

        _use = use ?? new();
        // Probed once here, so `TellsUse` stays fixed for the adapter's lifetime, and a probe that
        // throws counts as false.
        _tellsUse = CanTellUse(_use, _logger);
    }

    /// <summary>Whether this Windows tells which program uses a given camera (see <see cref="ICameraBackend.TellsUse"/>).</summary>
    public bool TellsUse => _tellsUse;

    /// <summary>Whether a camera is reserved, either running or still being removed.</summary>
    internal bool InUse { get { lock (_gate) { return _inUse; } } }

    /// <summary>
    /// On success, the reservation passes to the returned device, which gives it back only through
    /// `Dispose` and `ReleaseAfterRemoval`. On failure, it is released here or after the removal
    /// started here.
    /// </summary>
    public async ValueTask<ICameraDevice> OpenAsync(CameraRequest request, CancellationToken cancellationToken)
    {
        // Checked before `Reserve`, so a call that is already cancelled leaves no reservation
        // behind.
        cancellationToken.ThrowIfCancellationRequested();
        // There is only ever one camera: a second is refused while an earlier one is still there.
        Reserve();
        VirtualCameraController camera;
        Task<VirtualCameraStartResult> starting;
        try
        {
            camera = _createController(new VirtualCameraOptions
            {
                StartTimeout = StartTimeout,
                Log = line => _logger.LogInformation("{Line}", line),
            });

            _logger.LogInformation(
                "Making the camera for '{Name}' (the client sends {Width}x{Height} at {Fps} fps)",
                request.DisplayName, request.Width, request.Height, request.Fps);

            // The start runs on its own thread and is awaited below with the caller's token, so
            // cancelling abandons the wait but never the start itself.
            starting = DedicatedThread.Run("Galnevia camera start", camera.Start);
        }
        catch
        {
            // No start is running yet, so nothing needs to wait: the reservation is freed at once
            // and the error rethrown.
            Release();
            throw;
        }

        VirtualCameraStartResult result;
        try
        {
            // `WaitAsync` throws on cancellation while the start keeps going; the catch hands
            // `starting` to `TakeDown`, whose removal thread waits for that start before stopping
            // the camera.
            result = await starting.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The start may still be running: the camera is taken down once it has finished, and
            // the reservation is released after its removal.
            _ = TakeDown(camera, request.DisplayName, starting);
            throw;
        }

        // The start finished without success. The camera is taken down, but the caller waits only
        // `_failedStartGrace` (2 s by default) before getting its error. The reservation stays
        // held until the removal thread ends.
        if (!result.Succeeded)
        {
            _logger.LogWarning(
                "The camera for '{Name}' could not be made: {Result}", request.DisplayName, result);
            await WaitForTakeDownAsync(TakeDown(camera, request.DisplayName), cancellationToken)
                .ConfigureAwait(false);
            // `ToException` turns the outcome into a `DeviceBackendException` whose code matches
            // the kind of refusal.
            throw ToException(result);
        }

        // Declared outside the try so the catch can hand a watch start that is still running to
        // `LetGoOf`, and so the refusal can be thrown after the take-down.
        Task<CameraUseWatchStart>? watching = null;
        DeviceBackendException? cannotSeeItsUse = null;
        try
        {
            VirtualCameraUseWatch? watch = null;
            // Only on-demand clients get a use watch; other clients get a device whose watch is
            // null, whose `Use` stays None and which never raises `UseChanged`.
            if (request.OnDemand)
            {
                // A client that opens its camera on demand needs to know whether a program takes
                // pictures from this camera, so the camera is refused when that cannot be told.
                watching = DedicatedThread.Run("Galnevia camera use", delegate
                {
                    return _use.Start(line => _logger.LogInformation("{Line}", line));
                });

                // Cancellation here throws into the catch below while the watch start keeps
                // running, which is why the catch passes `watching` on rather than dropping it.
                CameraUseWatchStart started =
                    await watching.WaitAsync(cancellationToken).ConfigureAwait(false);
                watch = started.Watch;
                // A null watch means the watch could not start. The refusal is only built here and
                // thrown after the camera's take-down below, so the catch does not run for it.
                if (watch == null)
                {
                    _logger.LogWarning(
                        "The camera for '{Name}' is not made: Windows does not tell who uses a camera: {Detail} (0x{Code:X8})",
                        request.DisplayName, started.Detail, started.HResult);
                    cannotSeeItsUse = new DeviceBackendException(
                        DeviceFailureCode.ServiceUnavailable,
                        $"this PC cannot tell when its camera is used (0x{started.HResult:X8})");
                }
            }

            if (cannotSeeItsUse == null)
            {
                // From here the device owns the controller, the watch and the reservation; nothing
                // else in `OpenAsync` touches them.
                CameraDevice device = new(this, camera, request.DisplayName, watch);
                _logger.LogInformation(
                    "The camera for '{Name}' is running{Demand}", request.DisplayName,
                    watch == null ? string.Empty : "; the client opens its camera while a program takes pictures from this one");
                return device;
            }
        }
        catch
        {
            // The camera was made and nothing owns it yet: it is taken down, and a watch that
            // still arrives is ended.
            LetGoOf(watching);
            _ = TakeDown(camera, request.DisplayName);
            throw;
        }

        // The camera was made but the client is refused it: it is taken down before the refusal.
        await WaitForTakeDownAsync(TakeDown(camera, request.DisplayName), cancellationToken)
            .ConfigureAwait(false);
        // Reached only when the use watch could not start, so `cannotSeeItsUse` is set by the time
        // it is thrown.
        throw cannotSeeItsUse;
    }

    /// <summary>Ends the watch of an unused camera whenever its start finishes.</summary>
    private static void LetGoOf(Task<CameraUseWatchStart>? watching)
    {
        // Runs whenever the watch start completes, possibly long after `OpenAsync` has thrown. A
        // successful start yields a watch nobody will use, so it is disposed at once on the
        // completing thread.
        watching?.ContinueWith(done =>
        {
            if (done.IsCompletedSuccessfully)
            {
                done.Result.Watch?.Dispose();
                return;
            }
            _ = done.Exception; // observed, so it cannot surface as an unobserved task exception
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Whether this Windows tells who uses a camera, decided once at startup.</summary>
    private static bool CanTellUse(CameraUseEnvironment use, ILogger logger)
    {
        try
        {
            // Any answer other than true, including an exception, leaves `TellsUse` false for
            // good.
            if (use.IsAvailable())
                return true;

            logger.LogWarning("This Windows does not tell who uses a camera: a client that opens its camera only on demand is answered like one that never asked, and keeps its camera closed");
            return false;
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "Whether Windows tells who uses a camera could not be found out; it is taken not to");
            return false;
        }
    }

    /// <summary>
    /// The four named outcomes win regardless of HResult. The timeout test only applies to any
    /// other outcome. For example, AccessDenied with any HResult gives AccessDenied, an unnamed
    /// outcome with the timeout HResult gives ServiceUnavailable, and anything else gives InternalError.
    /// The text always ends with the HResult as eight zero-padded hex digits.
    /// </summary>
    internal static DeviceBackendException ToException(VirtualCameraStartResult result)
    {
        (DeviceFailureCode code, string text) = result.Outcome switch
        {
            VirtualCameraOutcome.UnsupportedSystem =>
                (DeviceFailureCode.UnsupportedSystem, "this version of Windows cannot make a virtual camera"),
            VirtualCameraOutcome.AccessDenied =>
                (DeviceFailureCode.AccessDenied, "Windows refused to make the camera: access denied"),
            VirtualCameraOutcome.SourceNotRegistered =>
                (DeviceFailureCode.NoSuchDevice, "the camera component of Galnevia is not installed on this PC, or not in a safe place"),
            VirtualCameraOutcome.ServiceUnavailable =>
                (DeviceFailureCode.ServiceUnavailable, "the camera service of Windows is not available"),
            _ when result.HResult == VirtualCameraOutcomes.FromWin32(ErrorTimeout) =>
                (DeviceFailureCode.ServiceUnavailable, "Windows did not make the camera in time"),
            _ => (DeviceFailureCode.InternalError, "the camera could not be made"),
        };

        return new DeviceBackendException(code, $"{text} (0x{result.HResult:X8})");
    }

    /// <summary>How many cameras there are right now, or <c>null</c> when that cannot be told.</summary>
    internal static int? CountPresentCameras() =>
        CountPresentCameras(VirtualCameraCleanup.Scan());

    /// <summary>
    ///   How many cameras a device scan found, or <c>null</c> when that cannot be told from it.
    /// </summary>
    /// <remarks>
    ///   A camera that was found is counted even when the scan had problems; no camera is only
    ///   taken for <c>0</c> when the scan had no problems and left nothing undetermined.
    /// </remarks>
    internal static int? CountPresentCameras(CameraDeviceScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // Examples: PresentCount 1 with two problems gives 1; PresentCount 0 with one undetermined
        // device gives null; PresentCount 0 with no problems and nothing undetermined gives 0.
        // Callers end their waits only on 0.
        if (scan.PresentCount > 0)
            return scan.PresentCount;
        if (scan.Problems.Count != 0 || scan.UndeterminedCount != 0)
            return null;
        return 0;
    }

    /// <summary>Takes a camera down and releases it when its device has left the system (or the longest time is used up).</summary>
    private Task<bool> TakeDown(VirtualCameraController controller, string name, Task? starting = null)
    {
        // The removal runs on a thread of its own, like the start; the returned task says when
        // the removal is done and whether it succeeded.
        TaskCompletionSource<bool> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // The removal thread completes `stopped` before `ReleaseWhenGone`, so a caller waiting
            // on `stopped` learns the stop result without being held through the longer wait for
            // the device to leave.
            DedicatedThread.Run<int>("Galnevia camera remove", () =>
            {
                bool removed = false;
                try
                {
                    try { starting?.Wait(); } // a start that has not finished has no device yet
                    catch (AggregateException) { }

                    // False means Windows did not finish the removal, so `ReleaseWhenGone` polls
                    // the device count before releasing.
                    removed = controller.Stop();
                    if (removed)
                        _logger.LogInformation("The camera for '{Name}' that was not made has been removed", name);
                }
                catch (Exception error)
                {
                    // A stop that throws counts as removed, so the reservation is released at once
                    // instead of after up to `_maxRemovalWait`.
                    removed = true;
                    _logger.LogWarning(error, "Removing the camera for '{Name}' that was not made failed", name);
                }
                finally { stopped.TrySetResult(removed); }

                ReleaseWhenGone(removed, name);
                return 0;
            });
        }
        catch
        {
            // No thread for the removal: the camera is disposed here and released at once.
            try { controller.Dispose(); }
            finally
            {
                Release();
                stopped.TrySetResult(false);
            }
        }
        // Completes with true when the stop reported the removal done or threw, otherwise false.
        // It is only ever set by `TrySetResult`, so it never faults.
        return stopped.Task;
    }

    /// <summary>
    ///   Waits, up to a time kept for it, for the removal of an unused camera to finish.
    /// </summary>
    private async Task WaitForTakeDownAsync(Task<bool> stopped, CancellationToken cancellationToken)
    {
        try
        {
            // A timeout after the grace and a cancellation of the caller's token both end the wait
            // quietly. Since `stopped` never faults, no other exception is expected here.
            await stopped.WaitAsync(_failedStartGrace, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is TimeoutException or OperationCanceledException)
        {
            // The removal goes on by itself and releases the camera when it is done.
        }
    }

    private void ReleaseWhenGone(bool removed, string name)
    {
        // `Release` sits in the finally, so the reservation ends however `WaitUntilGone` returns
        // or throws.
        try
        {
            if (!removed)
                WaitUntilGone(name);
        }
        finally
        {
            Release();
        }
    }

    /// <summary>
    ///   Releases a camera that ended once its device has left the system.
    /// </summary>
    private void ReleaseAfterRemoval(bool removed, string name)
    {
        // Called from `Dispose`: a finished removal frees the reservation at once.
        if (removed)
        {
            Release();
            return;
        }

        // The removal did not finish in time: the next start is held off until no camera of
        // Galnevia is listed any more, or until the longest time is used up.  A watcher that could
        // not start falls back to releasing at once, with the failure announced.
        try
        {
            // The wait runs on a thread of its own, so `Dispose` returns without blocking for up
            // to `_maxRemovalWait`.
            DedicatedThread.Run<int>("Galnevia camera wait", () =>
            {
                ReleaseWhenGone(removed: false, name);
                return 0;
            });
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Waiting for the camera for '{Name}' to leave the system failed", name);
            Release();
        }
    }

    /// <summary>Watches, for at most <see cref="_maxRemovalWait"/>, until no camera device of Galnevia is listed any more.</summary>
    private void WaitUntilGone(string name)
    {
        _logger.LogWarning(
            "Windows has not finished removing the camera for '{Name}': the camera stays in use until its device has left the system, {Seconds:0} s at the most",
            name, _maxRemovalWait.TotalSeconds);

        // The count comes first in each round, so a device that is already gone ends the wait
        // without sleeping. With a 60 s limit and a 7 s interval, counts happen at about 0, 7, …,
        // 56 s, then a 4 s sleep and a last count at 60 s, after which `remaining` is zero or less
        // and the wait ends.
        System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            int? present;
            try { present = _countPresentCameras(); }
            catch (Exception error)
            {
                _logger.LogDebug(error, "Looking for the camera for '{Name}' among the devices failed", name);
                // A failed count is treated like null: it is no proof the device left, so the wait
                // goes on.
                present = null;
            }

            // Only an exact zero ends the wait early; null never does.
            if (present == 0)
            {
                _logger.LogInformation(
                    "No camera device of Galnevia is listed any more, {Seconds:0.0} s after the removal was given up on: the camera for '{Name}' counts as gone",
                    waited.Elapsed.TotalSeconds, name);
                return;
            }

            TimeSpan remaining = _maxRemovalWait - waited.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                _logger.LogWarning(
                    "The camera for '{Name}' is still there after {Seconds:0} s: Windows is left to finish, and the next camera is made all the same",
                    name, waited.Elapsed.TotalSeconds);
                return;
            }

            // The sleep is clipped to what is left, so the last count falls close to the limit
            // rather than up to a whole interval past it.
            Thread.Sleep(remaining < _watchInterval ? remaining : _watchInterval);
        }
    }

    private void Reserve()
    {
        lock (_gate)
        {
            // Refused while any reservation is held, whether the earlier camera is still open or
            // being removed.
            if (_inUse)
                throw new DeviceBackendException(
                    DeviceFailureCode.Busy, "the camera of this PC is in use: an earlier one is still being removed");
            _inUse = true;
        }
    }

    private void Release()
    {
        lock (_gate) _inUse = false;
    }

    /// <summary>The virtual camera of the PC, showing the client's pictures, for as long as it is open.</summary>
    private sealed class CameraDevice : ICameraDevice, IRedirectedDevice, IDisposable
    {
        /// <summary>How many pictures in a row the camera may refuse before it counts as broken.</summary>
        /// <remarks>
        ///   Any picture the camera accepts starts the count over.
        /// </remarks>
        internal const int MaxRefusedPictures = 30;

        /// <summary>How many watches must have seen none of the cameras of Galnevia before the camera counts as removed.</summary>
        /// <remarks>
        ///   One look alone would call a camera removed on a single hiccup of the device scan.
        /// </remarks>
        internal const int MissingLooksToFail = 2;

        /// <summary>
        /// How long `Dispose` waits for the watcher thread to end after signalling it.
        /// </summary>
        private static readonly TimeSpan WatcherEndTimeout = TimeSpan.FromSeconds(2);

        private readonly object _stateGate = new();
        private readonly CameraBackendAdapter _owner;
        private readonly VirtualCameraController _controller;
        private readonly VirtualCameraUseWatch? _useWatch;
        private readonly string _name;
        /// <summary>
        /// Used only for the running time logged by `Dispose`.
        /// </summary>
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        private readonly Thread? _watcher;
        /// <summary>
        /// Set by `Dispose`. The watcher waits on it between counts, so it ends as soon as it is
        /// set rather than after a full interval.
        /// </summary>
        private readonly ManualResetEventSlim _endWatch = new();

        /// <summary>
        /// Volatile so `Present` can test it without the lock; it is tested again under
        /// `_stateGate` so only one thread calls `Resume`.
        /// </summary>
        private volatile bool _paused;
        /// <summary>
        /// Counts consecutive refused pictures; reset by an accepted picture, `ShowPaused` and
        /// `Standby`.
        /// </summary>
        private int _refused;
        /// <summary>
        /// 0 while open, 1 once disposed; set only through `Interlocked.Exchange`. Once it is 1,
        /// the entry points return early and `Fail` does nothing.
        /// </summary>
        private int _disposed;

        private readonly object _failureGate = new();
        /// <summary>
        /// The first failure only; later failures are ignored.
        /// </summary>
        private DeviceFailure? _failure;
        /// <summary>
        /// Whether `_failure` has reached any handler. A failure that happens before anyone
        /// subscribes is handed to the first handler added.
        /// </summary>
        private bool _delivered;
        private Action<DeviceFailure>? _handlers;

        // Who uses the camera, as last published.
        private readonly object _useGate = new();
        /// <summary>
        /// Compared by value in `PublishUse`, so an unchanged use raises no event and logs nothing.
        /// </summary>
        private CameraUse _use = CameraUse.None;

        public CameraDevice(
            CameraBackendAdapter owner, VirtualCameraController controller, string name,
            VirtualCameraUseWatch? useWatch = null)
        {
            _owner = owner;
            _controller = controller;
            _name = name;
            _useWatch = useWatch;

            // Handlers are added before the first `PublishUse`. That call runs before any
            // `UseChanged` subscriber can exist, so it only records the starting use and logs it.
            if (useWatch is not null)
            {
                useWatch.Changed += OnUseReported;
                useWatch.Failed += OnUseWatchFailed;
                PublishUse(); // the use found at start is not reported as an event
            }

            // Started last, after every field is set; as a background thread it does not keep the
            // process alive.
            _watcher = new Thread(Watch) { IsBackground = true, Name = "Galnevia camera watch" };
            _watcher.Start();
        }

        public CameraUse Use { get { lock (_useGate) return _use; } }

        public event Action<CameraUse>? UseChanged;

        public event Action<DeviceFailure> Failed
        {
            add
            {
                // A failure that nobody has received goes to this handler alone. It is called
                // after the lock is left, so a handler that disposes the device or subscribes
                // again cannot deadlock.
                DeviceFailure? pending = null;
                lock (_failureGate)
                {
                    _handlers += value;
                    if (_failure is { } failure && !_delivered)
                    {
                        _delivered = true;
                        pending = failure;
                    }
                }
                if (pending is { } failed)
                    Notify(value, failed);
            }
            remove
            {
                lock (_failureGate) _handlers -= value;
            }
        }

        public void Present(VideoFrame frame)
        {
            ArgumentNullException.ThrowIfNull(frame);
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Outside the lock this is only a cheap test; the second test under `_stateGate` keeps
            // two threads from both calling `Resume`.
            if (_paused)
                lock (_stateGate)
                    if (_paused)
                    {
                        _paused = false;
                        _controller.Resume();
                    }

            if (_controller.Present(frame))
            {
                Volatile.Write(ref _refused, 0);
                return;
            }

            // Compared with `==`, so the failure is raised once, at the 30th consecutive refusal.
            // For example, 29 refusals and then one accepted picture start the count over at 0.
            if (Interlocked.Increment(ref _refused) == MaxRefusedPictures
                && Volatile.Read(ref _disposed) == 0)
            {
                Fail(new(DeviceFailureCode.InternalError, "the camera cannot show pictures"));
            }
        }

        public void ShowPaused()
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Pausing under `_stateGate` keeps it from interleaving with the resume in `Present`
            // or `Standby`.
            lock (_stateGate)
            {
                _paused = true;
                _controller.Pause();
            }
            // The count starts over on pause, so refusals before the pause do not add to refusals
            // after it.
            Volatile.Write(ref _refused, 0);
        }

        public void ShowIdle() => Standby(expectPictures: false);

        public void ExpectPictures() => Standby(expectPictures: true);

        private void Standby(bool expectPictures)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            lock (_stateGate)
            {
                if (_paused)
                {
                    _paused = false;
                    _controller.Resume();
                }
                // One call under the same lock as the resume, so the two cannot interleave with a
                // picture arriving on another thread.
                _controller.Standby(expectPictures);
            }
            Volatile.Write(ref _refused, 0);
        }

        private void OnUseReported(VirtualCameraUse use) => PublishUse();

        private void OnUseWatchFailed(string detail)
        {
            // The last answer is published once more…
            PublishUse();
            // …and this camera ends, since no further answers about its use will come.
            if (Volatile.Read(ref _disposed) == 0)
                Fail(new(DeviceFailureCode.ServiceUnavailable, "Windows stopped telling whether the camera is used"));
        }

        private void PublishUse() => PublishUse(null, string.Empty);

        private void PublishUse(VirtualCameraUse? named, string names)
        {
            // The names are found outside `_useGate`, and the current use is then read again under
            // it. A change that arrives while names are being found therefore still publishes the
            // newest use.
            VirtualCameraUseWatch? watch = _useWatch;
            if (watch == null || Volatile.Read(ref _disposed) != 0) return;
            VirtualCameraUse seen = named ?? watch.Current;
            CameraUse published;

            // The programs that use the camera are named before the use is published, for a short
            // time at most; when naming takes longer, the use is published without names and
            // published again once the names are known.
            if (named == null && seen.InUse)
            {
                // Naming runs on the thread pool and is waited for at most `NamingWait` (150 ms).
                // If it is slower, the continuation calls this method again with the use it was
                // found for. Since `DescribeQuietly` catches its own errors, `done.Result` yields
                // a name string, possibly empty.
                Task<string> describing = Task.Run(() => DescribeQuietly(seen.ProcessIds));
                if (describing.Wait(NamingWait))
                    names = describing.Result;
                else
                    describing.ContinueWith(
                        done => PublishUse(seen, done.Result),
                        CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }

            lock (_useGate)
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                // If the use has not changed since naming, the new names are taken. Otherwise,
                // names already published are kept while the camera stays in use, and an empty
                // name is used when it was not in use before.
                VirtualCameraUse use = watch.Current;
                // Names are only taken for the use they were found for; otherwise the names
                // already published are kept while the camera stays in use.
                CameraUse next = !use.InUse
                    ? CameraUse.None
                    : new CameraUse(
                        true, use.Equals(seen) && names.Length > 0 ? names : _use.InUse ? _use.By : string.Empty);
                // Equal to what was last published, so no log and no event.
                if (next == _use) return;
                _use = next;
                published = next;
            }

            _owner._logger.LogInformation(
                "Camera '{Name}': {Use}", _name,
                published.InUse
                    ? (published.By.Length == 0 ? "a program" : published.By) + " takes pictures from it"
                    : "nobody takes pictures from it");
            try
            {
                // Raised outside `_useGate`, so a listener may read `Use` without deadlocking; a
                // listener that throws is logged and does not reach the watch.
                UseChanged?.Invoke(published);
            }
            catch (Exception error)
            {
                _owner._logger.LogError(error, "A listener to the use of the camera '{Name}' threw", _name);
            }
        }

        private string DescribeQuietly(IReadOnlyList<uint> processIds)
        {
            try
            {
                return _owner._use.Describe(processIds);
            }
            catch (Exception error)
            {
                _owner._logger.LogDebug(error, "The programs that use the camera '{Name}' could not be named", _name);
                return string.Empty;
            }
        }

        public void Dispose()
        {
            // Only the first call goes on; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            VirtualCameraUseWatch? watch = _useWatch;
            if (watch != null)
            {
                // Handlers are removed before the watch is disposed, so no use report arrives
                // while the device is being torn down.
                watch.Changed -= OnUseReported;
                watch.Failed -= OnUseWatchFailed;
                watch.Dispose();
            }

            _endWatch.Set();
            // The watcher itself may be the thread disposing the device, when a failure handler
            // called from `Watch` disposes it; joining itself would block for the whole timeout,
            // so that join is skipped.
            if (!ReferenceEquals(_watcher, Thread.CurrentThread) && !_watcher!.Join(WatcherEndTimeout))
                _owner._logger.LogWarning("The watch of the camera '{Name}' did not end in time and is left behind", _name);

            // The reservation is released only after the camera was removed, or has left the
            // system, and also when the removal throws.
            bool removed = true;
            // Starts true, so a stop that throws releases the reservation at once instead of
            // starting the wait for the device to leave.
            try
            {
                removed = _controller.Stop();
                VirtualCameraStatistics statistics = _controller.Statistics();
                _owner._logger.LogInformation(
                    "Camera '{Name}' {Outcome} after {Seconds:0} s: {Offered} pictures offered, {Published} published, {Dropped} dropped, {Failed} that could not be converted",
                    _name, removed ? "removed" : "NOT removed in time (Windows is left to finish)",
                    (DateTime.UtcNow - _startedUtc).TotalSeconds, statistics.FramesOffered, statistics.FramesPublished,
                    statistics.FramesDropped, statistics.FramesFailed);
            }
            catch (Exception error)
            {
                _owner._logger.LogWarning(error, "Removing the camera '{Name}' failed", _name);
            }
            finally
            {
                _owner.ReleaseAfterRemoval(removed, _name);
            }
        }

        private void Watch()
        {
            // The device is missed only after it has been listed once, so a camera that is slow to
            // appear is not reported as removed. With a 5 s interval, a camera that was seen and
            // then counts zero twice in a row fails after about 10 s.
            bool seenPresent = false;
            int missing = 0;
            while (!_endWatch.Wait(_owner._watchInterval))
            {
                int? present;
                try { present = _owner._countPresentCameras(); }
                catch (Exception error)
                {
                    _owner._logger.LogDebug(error, "Looking for the camera '{Name}' among the devices failed", _name);
                    continue;
                }
                // A null or failed count is skipped without touching `missing`, so it neither
                // resets nor adds to the zeros counted so far.
                if (present is not { } count)
                    continue;

                if (count > 0)
                {
                    seenPresent = true;
                    missing = 0;
                    continue;
                }

                if (!seenPresent)
                    continue; // not listed yet: a camera is only missed after it was seen once

                // The watcher ends after reporting the failure; no further counts are made.
                if (++missing >= MissingLooksToFail)
                {
                    Fail(new(DeviceFailureCode.ServiceUnavailable, "Windows has removed the camera"));
                    return;
                }
            }
        }

        private void Fail(DeviceFailure failure)
        {
            Action<DeviceFailure>? handlers;
            lock (_failureGate)
            {
                // No failure is raised after `Dispose` has begun, and only the first one is kept.
                if (_failure is not null || Volatile.Read(ref _disposed) != 0)
                    return;
                _failure = failure;
                handlers = _handlers;
                // True when there were handlers at failure time, so a later subscriber is not
                // handed it again.
                _delivered = handlers is not null;
            }

            _owner._logger.LogWarning(
                "The camera '{Name}' broke: {Text} ({Code})", _name, failure.Text, failure.Code);
            Notify(handlers, failure);
        }

        /// <remarks>Never called with a lock held.</remarks>
        private void Notify(Action<DeviceFailure>? handlers, DeviceFailure failure)
        {
            // The exception from a handler is logged and not rethrown, so neither the watcher
            // thread nor the caller of `Present` is ended by it.
            try { handlers?.Invoke(failure); }
            catch (Exception error)
            {
                _owner._logger.LogError(error, "A listener to the failure of the camera '{Name}' threw", _name);
            }
        }
    }
}
