/*
 * Turns each microphone request into a running recording device and removes it again. OpenAsync
 * checks the format, reserves the single slot guarded by _gate, and runs Make on a dedicated
 * thread; Make creates the audio system and opens the microphone with this attempt's TryLog and
 * the clean-up journal. A failed open releases the slot, which also ends the clean-up session. It
 * then becomes a DeviceBackendException through CodeOf and ClientText, and for a busy cable
 * _occupants names the programs holding it. A successful open is wrapped in MicrophoneDevice,
 * whose Dispose removes the microphone on another thread and only then frees the slot.
 * _lastFailure keeps the previous failure's signature so a repeat of it logs quietly.
 */
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Audio;
using Galnevia.Host.Platform.Audio.Microphone;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
///   Turns a microphone request of the session into a microphone on this PC and its removal.
///
///   A request brings the format the client records, its name and the feed the client sends. The adapter checks the format against the
///   one this build offers; it never falls back to an approximation of a different format. The microphone stands up a feed on the audio
///   cable of the host and lets it be used as a recording device; removing a microphone puts back what the session changed and throws
///   away the feed and the recording device it made.
/// </summary>
internal sealed class MicrophoneBackendAdapter : IMicrophoneBackend
{
    /// <summary>
    /// The only format OpenAsync accepts: a request in any other format is refused with
    /// ArgumentException, never converted.
    /// </summary>
    private static readonly PcmFormat InputFormat = Galnevia.Audio.AudioStreamProfile.Voice.Format;

    /// <summary>
    /// Called again on every open, in Make, and also handed to the occupant lookup, so each attempt
    /// works with an audio system of its own.
    /// </summary>
    private readonly Func<IMicrophoneAudioSystem> _createSystem;
    private readonly IDriverDeviceReader _devices;
    /// <summary>
    /// Shared by every attempt: its SessionBegins is wired in as BeforeChange for each open, and
    /// Release calls SessionEnded, so the journal brackets each session.
    /// </summary>
    private readonly MicrophoneCleanUp _cleanUp;
    private readonly ILogger _logger;
    private readonly MicrophoneBackendOptions _options;
    private readonly MicrophoneOccupants _occupants;

    /// <summary>
    /// Guards only _inUse; _lastFailure is read and written with Volatile instead of under this
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    private bool _inUse;
    /// <summary>
    /// Kind and message of the last failed open, such as "CableInUse: &lt;message&gt;"; null before
    /// any attempt and after a success.
    /// </summary>
    private string? _lastFailure;

    /// <summary>
    /// Builds its own clean-up from dataDirectory. MakeCleanUp runs before the chained constructor,
    /// so a null createSystem or logger, or a null or empty dataDirectory, throws there first.
    /// </summary>
    internal MicrophoneBackendAdapter(
        Func<IMicrophoneAudioSystem> createSystem,
        IDriverDeviceReader devices,
        string dataDirectory,
        ILogger logger,
        MicrophoneBackendOptions? options = null,
        IProgramCatalog? programs = null,
        IProgramCloser? closer = null)
        : this(
            createSystem,
            devices,
            MakeCleanUp(createSystem, dataDirectory, logger, options),
            logger,
            options,
            programs,
            closer)
    {
    }

    internal MicrophoneBackendAdapter(
        Func<IMicrophoneAudioSystem> createSystem,
        IDriverDeviceReader devices,
        MicrophoneCleanUp cleanUp,
        ILogger logger,
        MicrophoneBackendOptions? options = null,
        IProgramCatalog? programs = null,
        IProgramCloser? closer = null)
    {
        _createSystem = createSystem ?? throw new ArgumentNullException(nameof(createSystem));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _cleanUp = cleanUp ?? throw new ArgumentNullException(nameof(cleanUp));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Null means default options; the same object supplies the cable preference, buffer size,
        // removal wait and Tune hook.
        _options = options ?? new MicrophoneBackendOptions();
        // The program catalog and closer fall back to the real ones; the closer's own lines go to
        // this logger at Information level.
        _occupants = new MicrophoneOccupants(
            createSystem,
            devices,
            _options.CablePreference,
            programs ?? new ProgramCatalog(),
            closer ?? new ProgramCloser(new ProgramCloserOptions { Log = line => _logger.LogInformation("Programs: {Message}", line) }),
            _logger);
    }

    public string JournalPath
    {
        get { return _cleanUp.Journal.Path; }
    }

    internal MicrophoneCleanUp CleanUp
    {
        get { return _cleanUp; }
    }

    internal IOccupantCloser Occupants
    {
        get { return _occupants; }
    }

    /// <summary>One microphone of this PC is in use at a time.</summary>
    internal bool InUse
    {
        get
        {
            lock (_gate)
                return _inUse;
        }
    }

    public async ValueTask<IMicrophoneDevice> OpenAsync(MicrophoneRequest request, CancellationToken cancellationToken)
    {
        // Only Source is checked for null; DisplayName goes into log lines and the device as it
        // is.
        ArgumentNullException.ThrowIfNull(request.Source);
        // Checked before the slot is reserved, so a refused format leaves nothing to release.
        if (request.Format != InputFormat)
            throw new ArgumentException($"The microphone of the client is {InputFormat}, not {request.Format}.", nameof(request));
        // A cancellation here also comes before Reserve and leaves _inUse untouched.
        cancellationToken.ThrowIfCancellationRequested();

        // Throws InUse while a microphone is open or still being removed. From here on, every exit
        // path either calls Release or hands the reservation to the device.
        Reserve();

        string? earlierFailure = Volatile.Read(ref _lastFailure);
        // When the previous attempt failed, this attempt's progress lines are held until its
        // outcome is known; then they are written at a level chosen by whether the failure
        // repeats.
        var lines = new TryLog(_logger, earlierFailure != null);

        GalneviaMicrophone microphone;
        try
        {
            // After a failure the opening line drops to Debug, so reconnecting clients do not fill
            // the log at Information.
            _logger.Log(earlierFailure == null ? LogLevel.Information : LogLevel.Debug,
                "Making the microphone for '{Name}': Windows names the recording device itself, so that name is only used here", request.DisplayName);
            // Make runs through DedicatedThread.Run, off the caller's thread; the await yields the
            // opened microphone or rethrows what Make threw.
            microphone = await DedicatedThread.Run(
                "Galnevia microphone start",
                () => Make(request.Source, lines, cancellationToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the held lines are written at Information, and _lastFailure is left
            // as it was.
            Release();
            lines.Release(LogLevel.Information);
            throw;
        }
        catch (MicrophoneOpenException microphoneFailure)
        {
            Release();
            // For example, kind CableInUse with message "busy" gives "CableInUse: busy". The
            // failure counts as recurring only if this string matches the previous one exactly, so
            // the same kind with a new message logs at Warning again.
            string signature = $"{microphoneFailure.Kind}: {microphoneFailure.Message}";
            bool recurring = string.Equals(earlierFailure, signature, StringComparison.Ordinal);
            // Stored even when recurring, so the next attempt compares against the latest failure.
            Volatile.Write(ref _lastFailure, signature);
            lines.Release(recurring ? LogLevel.Debug : LogLevel.Information);
            _logger.Log(recurring ? LogLevel.Debug : LogLevel.Warning,
                "The microphone for '{Name}' could not be made: {Reason} ({Kind})", request.DisplayName, microphoneFailure.Message, microphoneFailure.Kind);

            // The built DeviceBackendException is what the caller sees; the
            // MicrophoneOpenException travels inside it as the cause.
            throw await FailureOfAsync(microphoneFailure).ConfigureAwait(false);
        }
        catch
        {
            // Any other exception leaves _lastFailure unchanged and is rethrown as it is, after
            // the slot is freed.
            Release();
            lines.Release(LogLevel.Information);
            throw;
        }

        // A success clears the signature, so the next failure is logged at Warning even if it
        // matches an older one.
        Volatile.Write(ref _lastFailure, null);
        lines.Release(LogLevel.Information); // the setup lines before the summary
        // The device takes over the reservation: _inUse stays true until its Dispose reaches
        // Release.
        var device = new MicrophoneDevice(this, microphone, request.DisplayName);
        _logger.LogInformation(
            "The microphone for '{Name}' is running: the feed '{Feed}' plays into the recording device '{Microphone}'",
            request.DisplayName, microphone.Feed.Name, microphone.Microphone.Name);
        return device;
    }

    /// <summary>
    ///   The reason a client shows its operator, with the programs holding a cable busy when the failure names one and the host knows
    ///   who uses it.
    /// </summary>
    private async Task<DeviceBackendException> FailureOfAsync(MicrophoneOpenException failure)
    {
        // The text is built before the branch so both returns carry the same words; the failure's
        // CableKind, when set, names the cable that is switched off.
        string text = ClientText(failure.Kind, _options.CablePreference, failure.CableKind);
        // Only a busy cable that comes with occupancy data leads to naming programs; every other
        // failure returns at once.
        if (failure?.Kind != MicrophoneFailureKind.CableOccupied || failure.Occupancy is null)
            return new DeviceBackendException(CodeOf(failure!.Kind), text, failure);

        DeviceOccupancy? occupancy = null;
        try
        {
            // Naming the programs also runs on a dedicated thread. If it throws, that is only
            // logged, and the exception is returned without occupancy.
            occupancy = await DedicatedThread.Run("Galnevia microphone programs", () => _occupants.Describe(failure)).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "The programs that play into the cable could not be named");
        }

        return new DeviceBackendException(CodeOf(failure.Kind), text, failure, occupancy);
    }

    /// <summary>What each failure of the host is told to the client as.</summary>
    internal static DeviceFailureCode CodeOf(MicrophoneFailureKind kind) => kind switch
    {
        MicrophoneFailureKind.ComponentMissing => DeviceFailureCode.ComponentMissing,
        MicrophoneFailureKind.ServiceUnavailable => DeviceFailureCode.ServiceUnavailable,
        MicrophoneFailureKind.AccessDenied => DeviceFailureCode.AccessDenied,
        MicrophoneFailureKind.CableOccupied => DeviceFailureCode.Occupied,
        MicrophoneFailureKind.CableDisabled => DeviceFailureCode.ServiceUnavailable,
        _ => DeviceFailureCode.ServiceUnavailable
    };

    /// <summary>
    ///   The words one failure of making a microphone is shown to the person with. This text is put in front of the person, so what is
    ///   named is a concept they can act on: the audio driver, which cable.
    /// </summary>
    internal static string ClientText(
        MicrophoneFailureKind kind,
        MicrophoneCablePreference preference = MicrophoneCablePreference.Auto,
        MicrophoneCableKind? cable = null) => kind switch
        {
            MicrophoneFailureKind.ComponentMissing => CableMissingText(preference),
            MicrophoneFailureKind.ServiceUnavailable => "the audio service of the host is not available",
            MicrophoneFailureKind.AccessDenied => "the host refused to make the recording device",
            MicrophoneFailureKind.CableOccupied => "the cable of the microphone is in use by another program",
            MicrophoneFailureKind.CableDisabled => $"{CableName(preference, cable)} is switched off in the sound settings of the remote PC",
            _ => "the recording device of the host could not be made"
        };

    /// <summary>
    ///   Reason that the cable the client asked for is missing from this PC, naming it to the user (this text
    ///   is displayed in the UI).
    /// </summary>
    private static string CableMissingText(MicrophoneCablePreference preference) =>
        preference switch
        {
            MicrophoneCablePreference.Auto => "the audio driver of the host is not available",
            MicrophoneCablePreference.VbCable => $"{MicrophoneCableKinds.ProductName(MicrophoneCableKind.VbCable)} is not available on the host",
            MicrophoneCablePreference.SteamStreamingMicrophone => $"{MicrophoneCableKinds.ProductName(MicrophoneCableKind.SteamStreamingMicrophone)} is not available on the host",
            _ => "the host has no audio cable for a microphone: VB-CABLE is needed there (a build of Galnevia that carries it installs it when that PC is prepared)"
        };

    /// <summary>The cable busy with: the one the busy feed stands for, missing that, the one the client asked for.</summary>
    private static string CableName(MicrophoneCablePreference preference, MicrophoneCableKind? cable) =>
        cable switch
        {
            { } kind => MicrophoneCableKinds.ProductName(kind),
            null => preference switch
            {
                MicrophoneCablePreference.VbCable => MicrophoneCableKinds.ProductName(MicrophoneCableKind.VbCable),
                MicrophoneCablePreference.SteamStreamingMicrophone => MicrophoneCableKinds.ProductName(MicrophoneCableKind.SteamStreamingMicrophone),
                _ => "the cable of the microphone",
            },
        };

    /// <summary>
    /// Runs on the dedicated thread started by OpenAsync. A failure to create the audio system
    /// becomes a MicrophoneOpenException classified by MicrophoneErrors, so OpenAsync maps it like
    /// any other open failure; cancellation passes through unwrapped.
    /// </summary>
    private GalneviaMicrophone Make(IPcmSource source, TryLog lines, CancellationToken cancellationToken)
    {
        IMicrophoneAudioSystem? system;
        try
        {
            system = _createSystem();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new MicrophoneOpenException(
                MicrophoneErrors.Classify(error), "the audio system of this PC cannot be used: " + error.Message, error);
        }

        // The journal and the options, whose BeforeChange is the clean-up's SessionBegins, go into
        // the open so that the session's changes can be put back later.
        return GalneviaMicrophone.Open(system, _devices, _cleanUp.Journal, source, PlatformOptions(lines), cancellationToken);
    }

    private GalneviaMicrophoneOptions PlatformOptions(TryLog lines)
    {
        // Log sends the microphone's progress lines through this attempt's TryLog, so they can be
        // held or written straight away.
        var options = new GalneviaMicrophoneOptions
        {
            MakeDefault = _options.MakeDefault,
            CablePreference = _options.CablePreference,
            BufferMilliseconds = _options.BufferMilliseconds,
            Log = lines.Write,
            BeforeChange = _cleanUp.SessionBegins
        };

        // Tune may adjust or replace the options; a null result falls back to the unadjusted ones.
        return _options.Tune?.Invoke(options) ?? options;
    }

    /// <summary>
    /// Checks the arguments that the first constructor would otherwise pass on unchecked, and keeps
    /// the journal in dataDirectory.
    /// </summary>
    private static MicrophoneCleanUp MakeCleanUp(
        Func<IMicrophoneAudioSystem> createSystem, string dataDirectory, ILogger logger, MicrophoneBackendOptions? options)
    {
        ArgumentNullException.ThrowIfNull(createSystem);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        return new MicrophoneCleanUp(createSystem, MicrophoneJournal.InDirectory(dataDirectory), logger, options);
    }

    private void Reserve()
    {
        // Check and set happen under one lock, so two concurrent opens cannot both pass.
        lock (_gate)
        {
            if (_inUse)
            {
                throw new DeviceBackendException(
                    DeviceFailureCode.Occupied, "the microphone of this PC is in use: an earlier one is still being removed");
            }

            _inUse = true;
        }
    }

    /// <summary>
    /// Runs after every failed open and after each removal ends; SessionEnded is called outside the
    /// lock.
    /// </summary>
    private void Release()
    {
        lock (_gate)
            _inUse = false;

        _cleanUp.SessionEnded();
    }

    /// <summary>
    ///   What a failure of making the microphone is worth writing: a failure that recurs with the same reason next to the one it follows is
    ///   the client's reconnection talking to a host whose change is itself rolled back after the failure, and a line per reconnection on
    ///   top of that would be noise; what counts as the same failure is its kind and its reason. Lines written before the failure is
    ///   recognised are held and told once it is known: repeating the first attempt's progress with the second is noise.
    /// </summary>
    private sealed class TryLog
    {
        private readonly ILogger _logger;
        private readonly object _gate = new();
        /// <summary>
        /// Non-null means lines are buffered; null means they go straight to the logger. Release
        /// swaps it to null, so later writes are immediate.
        /// </summary>
        private List<string>? _held;

        public TryLog(ILogger logger, bool hold)
        {
            _logger = logger;
            // hold is true only when the previous attempt failed.
            _held = hold ? [] : null;
        }

        public void Write(string line)
        {
            lock (_gate)
            {
                if (_held is not null)
                {
                    _held.Add(line);
                    return;
                }
            }

            // Written outside the lock: a line written during Release either lands in the list
            // before the swap or is logged directly.
            _logger.LogInformation("Microphone: {Message}", line);
        }

        /// <summary>
        /// Writes each held line once at the given level; a second call finds null and writes
        /// nothing.
        /// </summary>
        public void Release(LogLevel level)
        {
            List<string>? held;
            lock (_gate)
            {
                held = _held;
                _held = null;
            }

            foreach (string line in held ?? [])
                _logger.Log(level, "Microphone: {Message}", line);
        }
    }

    /// <summary>
    /// The open microphone handed to the session. It turns the microphone's first failure into a
    /// DeviceFailure for subscribers, including one that subscribes only after the failure. Its
    /// Dispose removes the microphone off the caller's thread before freeing the owner's slot.
    /// </summary>
    private sealed class MicrophoneDevice : IMicrophoneDevice, IRedirectedDevice
    {
        private readonly MicrophoneBackendAdapter _owner;
        private readonly GalneviaMicrophone _microphone;
        private readonly string _name;

        private readonly object _failureGate = new();
        /// <summary>
        /// _failure holds only the first failure; _delivered records whether some handler has
        /// received it, so a late subscriber is told at most once.
        /// </summary>
        private DeviceFailure? _failure;
        private bool _delivered;
        private Action<DeviceFailure>? _handlers;

        /// <summary>
        /// 0 while open, 1 after Dispose; switched with Interlocked so the body of Dispose runs
        /// once.
        /// </summary>
        private int _disposed;

        public MicrophoneDevice(MicrophoneBackendAdapter owner, GalneviaMicrophone microphone, string name)
        {
            _owner = owner;
            _microphone = microphone;
            _name = name;
            // Subscribed here and unsubscribed first thing in Dispose.
            _microphone.Failed += OnFailed;
        }

        public event Action<DeviceFailure>? Failed
        {
            add
            {
                DeviceFailure? pending = null;
                lock (_failureGate)
                {
                    _handlers += value;
                    // A failure that arrived while no handler was attached goes to the first
                    // handler added; handlers added after that do not get it.
                    if (_failure is { } failure && !_delivered)
                    {
                        _delivered = true;
                        pending = failure;
                    }
                }

                // Called outside the lock, so a handler that subscribes or unsubscribes cannot
                // deadlock on _failureGate.
                if (pending is { } stored)
                    Notify(value, stored);
            }
            remove
            {
                lock (_failureGate)
                    _handlers -= value;
            }
        }

        public void Flush()
        {
            // After Dispose this does nothing; a failing Flush is logged, never thrown.
            if (Volatile.Read(ref _disposed) != 0)
                return;

            try
            {
                _microphone.Flush();
            }
            catch (Exception error)
            {
                _owner._logger.LogWarning(error, "Flushing the microphone '{Name}' failed", _name);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // Unsubscribed before removal, so the failures raised while the microphone is torn
            // down reach no handler.
            _microphone.Failed -= OnFailed;

            // On a dedicated thread.
            System.Threading.Tasks.Task removed;
            try
            {
                // Release sits in finally, so the slot frees even when removal throws, but only
                // once removal has ended.
                removed = DedicatedThread.Run("Galnevia microphone remove", () =>
                {
                    try
                    {
                        _microphone.Dispose();
                        _owner._logger.LogInformation("The microphone for '{Name}' has been removed", _name);
                    }
                    catch (Exception error)
                    {
                        _owner._logger.LogWarning(error, "Removing the microphone for '{Name}' failed", _name);
                    }
                    finally
                    {
                        _owner.Release();
                    }

                    return 0;
                });
            }
            catch (Exception error)
            {
                // If the thread cannot be started, removal runs here synchronously; an exception
                // from Dispose then propagates after Release.
                _owner._logger.LogWarning(error, "Removing the microphone for '{Name}' on a thread of its own failed; removing it here", _name);
                try
                {
                    _microphone.Dispose();
                }
                finally
                {
                    _owner.Release();
                }

                return;
            }

            // Bounding this wait keeps the close of a connection from waiting for Windows. The microphone is released when its removal
            // on the dedicated thread ends.
            if (!removed.Wait(_owner._options.RemovalWait))
            {
                // Only a warning: the removal task keeps running, and InUse stays true until its
                // finally calls Release, so an open in the meantime fails with InUse.
                _owner._logger.LogWarning(
                    "Windows has not finished taking the microphone for '{Name}' away after {Seconds:0} s: " +
                    "it goes on in the background, and the microphone stays in use until it has",
                    _name, _owner._options.RemovalWait.TotalSeconds);
            }
        }

        private void OnFailed(MicrophoneFailure failure)
        {
            // Built before the lock. For example, CableMissing on a cable that owns its endpoints
            // reads "the audio driver of the host was removed".
            var deviceFailure = new DeviceFailure(CodeOf(failure.Kind), FailureText(failure.Kind));

            Action<DeviceFailure>? handlers;
            lock (_failureGate)
            {
                // Only the first failure counts; later ones are dropped without a log line.
                if (_failure is not null)
                    return;

                _failure = deviceFailure;
                handlers = _handlers;
                // With no handler attached, _delivered stays false, and the add accessor hands
                // this failure to the first subscriber.
                _delivered = handlers is not null;
            }

            _owner._logger.LogError("The microphone for '{Name}' broke: {Text} ({Kind})", _name, failure.Text, failure.Kind);
            Notify(handlers, deviceFailure);
        }

        /// <summary>
        /// Words for a failure after the microphone was running, unlike ClientText, which covers
        /// failing to make it. A missing cable is named by its product unless the cable owns its
        /// endpoints.
        /// </summary>
        private string FailureText(MicrophoneFailureKind kind) => kind switch
        {
            MicrophoneFailureKind.ComponentMissing => _microphone.Cable.OwnsEndpoints ? "the audio driver of the host was removed" : _microphone.Cable.ProductName + " was removed from the host",
            MicrophoneFailureKind.ServiceUnavailable => "the audio service of the host stopped",
            MicrophoneFailureKind.AccessDenied => "the host no longer lets the recording device be used",
            _ => "the recording device of the host stopped working"
        };

        private void Notify(Action<DeviceFailure>? handlers, DeviceFailure failure)
        {
            try
            {
                // On a multicast list, a handler that throws stops the handlers after it; the
                // exception is logged, not rethrown.
                handlers?.Invoke(failure);
            }
            catch (Exception error)
            {
                _owner._logger.LogError(error, "A listener to the failure of the microphone '{Name}' threw", _name);
            }
        }
    }
}
