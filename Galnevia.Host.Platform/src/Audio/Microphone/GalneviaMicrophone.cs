/*
 * Plays a program's audio into a virtual cable's playback ("feed") endpoint so that the cable's
 * recording endpoint acts as a microphone, then watches both endpoints until the microphone is
 * disposed. Open chains the steps: it reads the driver status, picks a cable, falls back to
 * another free cable when the preferred one is occupied, and builds the endpoint switch. It then
 * switches the endpoints on, starts the feed player, checks the cable again and starts a watch
 * thread. A failure is recorded only once, from the watch thread or the player, and is passed to
 * handlers of Failed. Dispose stops the watch and the player, gives the journal's changes back and
 * releases the audio system, in that order.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The microphone Galnevia makes: its sound is played into the cable's feed endpoint, and that
/// endpoint's input is the cable's microphone.
/// </summary>
/// <remarks>
/// <para>The choices changed on the endpoints are written down in the journal and given back
/// when the microphone is closed.</para>
/// <para>A cable that another application already plays into is refused rather than mixed
/// with.</para>
/// <para>The endpoints are read again when the system announces a change and every
/// <see cref="GalneviaMicrophoneOptions.WatchInterval"/>: when they are gone or switched off,
/// the microphone is broken and <see cref="Failed"/> is raised.</para>
/// </remarks>
public sealed class GalneviaMicrophone : IDisposable
{
    /// <summary>How much misbehaviour after the microphone was stopped counts as the source
    /// having hung and had to be dropped.</summary>
    public static readonly TimeSpan FlushLimit = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// An error code from opening the feed stream. FeedFailure compares COMException.ErrorCode
    /// against it to tell a cable taken by someone else apart from other failures.
    /// </summary>
    private const int AudioClientDeviceInUse = unchecked((int)0x8889000A);

    /// <summary>
    /// Owned by the microphone. It is released last in Dispose because the player and the switch
    /// use it.
    /// </summary>
    private readonly IMicrophoneAudioSystem _system;
    private readonly MicrophoneEndpointSwitch _switch;
    private readonly GalneviaMicrophoneOptions _options;

    /// <summary>
    /// Set once, by Dispose. Index 1 of the watch loop's wait handles, so it ends the loop.
    /// </summary>
    private readonly ManualResetEventSlim _endWatch = new(false);
    /// <summary>
    /// Set by the system's Changed event so the watch looks right away instead of waiting for the
    /// next interval.
    /// </summary>
    private readonly AutoResetEvent _changed = new(false);
    /// <summary>
    /// Guards _handlers, _failure and _delivered, so recording a failure and adding a handler
    /// cannot both miss telling someone.
    /// </summary>
    private readonly object _failureGate = new();

    private FeedPlayer? _player;
    private Thread? _watcher;
    /// <summary>
    /// Holds 0 while open and 1 once disposed. It is swapped with Interlocked so that Dispose runs
    /// its steps only once.
    /// </summary>
    private int _disposed;
    private MicrophoneFailure? _failure;
    /// <summary>
    /// True once some handler has been given the recorded failure. A handler added later is told
    /// only while this is false.
    /// </summary>
    private bool _delivered;
    private Action<MicrophoneFailure>? _handlers;

    private GalneviaMicrophone(IMicrophoneAudioSystem system, MicrophoneEndpointSwitch switched, MicrophoneCable cable,
        GalneviaMicrophoneOptions options)
    {
        _system = system;
        _switch = switched;
        Cable = cable;
        _options = options;
    }

    /// <summary>The cable the microphone is made of.</summary>
    public MicrophoneCable Cable { get; }

    /// <summary>The endpoint the sound is played into.</summary>
    public AudioEndpointInfo Feed => Cable.Feed;

    /// <summary>The endpoint that is the microphone.</summary>
    public AudioEndpointInfo Microphone => Cable.Microphone;

    /// <summary>Raised once, when the microphone breaks on its own: the feed or the
    /// microphone endpoint is gone or switched off, or the player failed. Calls made while
    /// handling it may find the microphone closed already. A handler added after the failure
    /// is told of it when nobody was told before.</summary>
    public event Action<MicrophoneFailure>? Failed
    {
        // A handler added after a failure is still subscribed for the record, but only the first
        // such handler is told, and only if nobody was told when the failure happened.
        add
        {
            MicrophoneFailure failure = default;
            bool notify = false;

            lock (_failureGate)
            {
                _handlers += value;

                if (_failure is { } recorded)
                {
                    failure = recorded;
                    if (!_delivered)
                    {
                        _delivered = true;
                        notify = true;
                    }
                }
            }

            // Runs outside the lock so that a handler that disposes the microphone or blocks does
            // not hold _failureGate against other threads.
            if (notify)
                Notify(value, failure);
        }
        remove
        {
            // Removing a handler never takes back a failure that has already been delivered.
            lock (_failureGate)
                _handlers -= value;
        }
    }

    /// <summary>
    /// Opens the microphone: finds a free cable, switches its endpoints on and plays the
    /// source into its feed.
    /// </summary>
    /// <param name="system">The audio system. Owned; disposed whenever opening fails.</param>
    /// <param name="devices">The driver's own endpoints, which speak for it.</param>
    /// <param name="journal">Where the changes are written down until they are given back.</param>
    /// <param name="source">The audio itself.</param>
    /// <param name="options">How it is done; the defaults when left out.</param>
    /// <param name="cancellationToken">Cancels opening; the changes are taken back and nothing
    /// is left open.</param>
    /// <exception cref="MicrophoneOpenException">A cable or endpoint of Galnevia is missing,
    /// switched off or occupied, or the feed cannot be played into.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was
    /// cancelled during opening.</exception>
    public static GalneviaMicrophone Open(IMicrophoneAudioSystem system, IDriverDeviceReader devices,
        MicrophoneJournal journal, IPcmSource source, GalneviaMicrophoneOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(source);

        // Each call without options gets a fresh instance carrying the defaults.
        options ??= new GalneviaMicrophoneOptions();

        GalneviaMicrophone? microphone = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The endpoints are read once here, and every later choice of cable, including the
            // fallbacks in FreeCable, comes from this one snapshot.
            MicrophoneDriverStatus status = MicrophoneDriverStatus.Collect(system, devices);
            MicrophoneCableFinding found = status.FindCable(options.CablePreference);

            foreach (string warning in found.Warnings)
                Say(options, warning);

            // No microphone exists yet, so the catch below disposes the system directly.
            if (!found.IsFound)
                throw new MicrophoneOpenException(KindOf(found.Problem, status), found.Reason!, null, cableKind: found.ProblemKind);

            MicrophoneCable cable = found.Cable!;
            // Only cables whose endpoints are not owned by the driver are checked for other
            // programs playing into them. A cable that owns its endpoints skips the check here and
            // again after the stream opens.
            if (!cable.OwnsEndpoints)
                cable = FreeCable(system, status, cable, options);

            if (!cable.OwnsEndpoints)
            {
                Say(options, $"the microphone is carried by {cable.ProductName}: the sound is played into '{cable.Feed.Name}' and comes out of '{cable.Microphone.Name}'");
                // Extra playback endpoints of the same product that are on are reported because
                // anything played into them would also come out of the microphone.
                if (cable.OtherFeeds is { Count: > 0 } others)
                {
                    Say(options, $"{cable.ProductName} has {others.Count} more playback endpoint(s) that are on ({string.Join(", ", others.Select(other => "'" + other.Name + "'"))}): " +
                        "what plays into any of them comes out of the microphone too, so they are looked at for programs as the feed is");
                }
            }

            var endpointSwitch = new MicrophoneEndpointSwitch(system, journal, new MicrophoneSwitchOptions
            {
                MakeDefault = options.MakeDefault,
                StateTimeout = options.StateTimeout,
                PollInterval = options.PollInterval,
                Clock = options.Clock,
                Log = options.Log,
            });

            // The microphone is created before anything is changed, so any failure from here on
            // goes through Dispose, which restores what the journal recorded.
            microphone = new GalneviaMicrophone(system, endpointSwitch, cable, options);

            options.BeforeChange?.Invoke();

            // The cable's format is settled before the endpoints are switched on. A non-null
            // result is only a note to log, not a failure.
            string? agreement = MicrophoneCableFormat.Agree(system, cable);
            if (agreement is not null)
                Say(options, agreement);

            // Records each endpoint change in the journal before making it. With MakeDefault set,
            // the cable also becomes the recording default.
            endpointSwitch.SwitchOn(cable, cancellationToken);

            microphone.StartPlaying(source, cancellationToken);

            // another program may have taken the cable between the first look and the
            // opening of the stream
            if (!cable.OwnsEndpoints)
                RequireFree(system, cable, "once the stream is open", options);

            // The watch starts only after everything has succeeded, so a failed open never leaves
            // a thread or an event subscription behind.
            microphone.StartWatching();

            return microphone;
        }
        catch
        {
            // Exactly one owner disposes the system: the microphone, through its Dispose, when it
            // exists, and the system directly otherwise.
            if (microphone is not null)
                microphone.Dispose();
            else
                system.Dispose();

            // Rethrown unchanged, so cancellation surfaces as OperationCanceledException and
            // refusals as MicrophoneOpenException.
            throw;
        }
    }

    /// <summary>
    /// Returns the given cable when it is free. Otherwise, only when the preference is
    /// GalneviaDriver and the refusal was for occupancy, it tries the VB-CABLE and then the Steam
    /// Streaming Microphone cable from the same status.
    /// </summary>
    private static MicrophoneCable FreeCable(IMicrophoneAudioSystem system, MicrophoneDriverStatus status,
        MicrophoneCable cable, GalneviaMicrophoneOptions options)
    {
        try
        {
            RequireFree(system, cable, "before anything is changed", options);
            return cable;
        }
        catch (MicrophoneOpenException refused) when (
            options.CablePreference == MicrophoneCablePreference.GalneviaDriver &&
            refused.Kind == MicrophoneFailureKind.CableOccupied)
        {
            // the preferred cable is occupied: another kind of cable that is free is taken
            // instead
            foreach (MicrophoneCablePreference other in new[] { MicrophoneCablePreference.VbCable, MicrophoneCablePreference.SteamStreamingMicrophone })
            {
                // A candidate is skipped when that kind was not found, or when it is the same kind
                // as the occupied cable.
                MicrophoneCable? more = status.FindCable(other).Cable;
                if (more is null || more.Kind == cable.Kind)
                    continue;

                // A candidate that is also occupied is passed over silently. Any other refusal
                // from its check, such as an unreadable occupancy, escapes and ends the open.
                try
                {
                    RequireFree(system, more, "before anything is changed", options);
                    Say(options, $"{cable.ProductName} is occupied; the microphone uses the free {more.ProductName} instead");
                    return more;
                }
                catch (MicrophoneOpenException stillRefused) when (stillRefused.Kind == MicrophoneFailureKind.CableOccupied)
                {
                }
            }

            // With no free fallback, the original occupancy refusal for the preferred cable is
            // what the caller sees.
            throw;
        }
    }

    /// <summary>What kind of failure it is when the cable was not found, telling apart an
    /// absent driver from switched off endpoints.</summary>
    private static MicrophoneFailureKind KindOf(MicrophoneDriverProblem problem, MicrophoneDriverStatus status) => problem switch
    {
        MicrophoneDriverProblem.AudioSystemUnreadable => status.EndpointsErrorKind,
        MicrophoneDriverProblem.EndpointsSwitchedOff => MicrophoneFailureKind.EndpointsSwitchedOff,
        _ => MicrophoneFailureKind.ComponentMissing,
    };

    /// <summary>Pushes sound the microphone may still be delivering.</summary>
    public void Flush() => _player?.Flush();

    /// <summary>What has been played into the feed so far; <see langword="null"/> while no
    /// player was started.</summary>
    public FeedStatistics? Statistics() => _player?.Statistics();

    /// <summary>Stops the watching and the feed, and gives the endpoints back; what cannot be
    /// given back stays written down.</summary>
    public void Dispose()
    {
        // A second or concurrent call returns at once and does not wait for the first to finish.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Unsubscribing first keeps the system from signalling _changed while the rest is torn
        // down.
        _system.Changed -= OnChanged;

        _endWatch.Set();
        Thread? watcher = _watcher;
        // The join is skipped when Dispose runs on the watch thread itself, which happens when a
        // Failed handler disposes. Joining there would wait on its own thread.
        if (watcher is not null && watcher != Thread.CurrentThread && !watcher.Join(_options.EndTimeout))
            Say("the watch of the endpoints did not end in time and is left behind");

        Quietly(() =>
        {
            // The statistics are read before the player is stopped below.
            if (_player?.Statistics() is { } statistics)
                Say(
                    $"the feed played {statistics.Pulls} pulls of {statistics.Frames} frames in all, {statistics.SlowPulls} slow " +
                    $"(the longest {statistics.LongestPull.TotalMilliseconds:0.##} ms), {statistics.LateFills} late fills, " +
                    $"{statistics.SilentPulls} silent, {statistics.Flushes} flush(es), {statistics.SourceErrors} error(s) of the source");
        }, "reading the statistics of the feed");

        // Each step runs through Quietly, so a step that throws is logged and the later ones still
        // run.
        Quietly(() => _player?.Dispose(), "stopping the feed");

        Quietly(() =>
        {
            // Runs without cancellation so that giving back is never cut short. Changes that could
            // not be restored stay in the journal.
            MicrophoneRestoreReport report = _switch.Restore(CancellationToken.None);
            if (!report.IsClean)
                Say($"{report.Pending.Count} change(s) could not be given back and stay written down: {string.Join("; ", report.Pending)}");
        }, "giving the endpoints back");

        // Released last, after the switch and the player that use it.
        Quietly(_system.Dispose, "releasing the audio system");
    }

    /// <summary>
    /// Refuses the cable when somebody else plays into its feed, or when that cannot be told.
    /// </summary>
    private static void RequireFree(IMicrophoneAudioSystem system, MicrophoneCable cable, string when,
        GalneviaMicrophoneOptions options)
    {
        // Our own process id is passed so that our own stream is not counted as someone else's.
        CableOccupancy occupancy = MicrophoneCableOccupancy.Check(system, cable, Environment.ProcessId);
        switch (occupancy.Verdict)
        {
            case CableOccupancyVerdict.Free:
                Say(options, $"nobody else plays into {cable.ProductName} ({when})");
                break;
            case CableOccupancyVerdict.Occupied:
                throw new MicrophoneOpenException(MicrophoneFailureKind.CableOccupied, occupancy.Reason! + " (found " + when + ")", occupancy: occupancy, cable: cable);
            // Any verdict other than Free or Occupied counts as "cannot be told" and refuses the
            // cable. The error is classified when there is one and treated as Other when not.
            default:
                throw new MicrophoneOpenException(
                    occupancy.Error is null ? MicrophoneFailureKind.Other : MicrophoneErrors.Classify(occupancy.Error),
                    occupancy.Reason! + " (at the look " + when + ")", occupancy.Error);
        }
    }

    /// <summary>
    /// Builds the exception for a failure to open or start the feed. An in-use error on a cable
    /// that does not own its endpoints is reported as CableOccupied, with the occupancy found on a
    /// second look.
    /// </summary>
    private MicrophoneOpenException FeedFailure(Exception error, string what)
    {
        // the endpoint being in use means someone took the cable after the look; it is looked
        // at again to say who
        if (!Cable.OwnsEndpoints && error is COMException com && com.ErrorCode == AudioClientDeviceInUse)
        {
            CableOccupancy occupancy = MicrophoneCableOccupancy.Check(_system, Cable, Environment.ProcessId, exclusiveUse: true);
            return new MicrophoneOpenException(MicrophoneFailureKind.CableOccupied,
                occupancy.Reason! + " (the stream cannot be opened: " + error.Message + ")", error, occupancy, Cable);
        }

        return new MicrophoneOpenException(MicrophoneErrors.Classify(error), what + ": " + error.Message, error);
    }

    /// <summary>Opens the stream on the feed endpoint and starts playing the source into it.</summary>
    private void StartPlaying(IPcmSource source, CancellationToken cancellationToken)
    {
        IFeedClient client;
        try
        {
            // A BufferMilliseconds of 0 or less is passed through as is, which the options
            // describe as asking for the smallest buffer.
            client = _system.OpenFeed(Feed.Id, new FeedClientOptions(_options.BufferMilliseconds));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw FeedFailure(error, "the feed endpoint of " + Cable.Subject + " cannot be opened");
        }

        FeedPlayer player;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The Log from the player options is replaced with the microphone's own Log, so a Log
            // set there is ignored.
            player = new FeedPlayer(client, source, OnPlayerFailed,
                (_options.Player ?? new FeedPlayerOptions()) with { Log = _options.Log });
        }
        catch
        {
            // Until _player is set, nothing else owns the client, so it is disposed here on
            // failure or cancellation.
            client.Dispose();
            throw;
        }

        // From here on, Dispose stops the player, and with it the client, if starting fails.
        _player = player;

        // a cancellation must still be seen rather than turned into a different failure
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // OperationCanceledException passes through unwrapped; any other failure is turned
            // into a MicrophoneOpenException by FeedFailure.
            player.Start();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw FeedFailure(error, "the sound cannot be played into the feed endpoint of " + Cable.Subject);
        }

        FeedStatistics opened = player.Statistics();
        Say(
            $"the feed plays into '{Feed.Name}' with a buffer of {opened.BufferFrames} frames " +
            $"({Milliseconds(opened.BufferFrames)} ms) and a period of {opened.PeriodFrames} frames " +
            $"({Milliseconds(opened.PeriodFrames)} ms); " +
            (_options.BufferMilliseconds <= 0 ? "the least was asked for" : $"{_options.BufferMilliseconds} ms were asked for"));
    }

    /// <summary>
    /// Converts frames to milliseconds at a fixed 48000 frames per second, so 1920 frames gives
    /// "40" and 480 frames gives "10".
    /// </summary>
    private static string Milliseconds(int frames) =>
        (frames * 1000.0 / 48000.0).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Watches the endpoints, until <see cref="Dispose"/> is called or the
    /// microphone breaks on its own.</summary>
    private void StartWatching()
    {
        // Subscribed before the thread starts so that no change announced after the first look is
        // missed.
        _system.Changed += OnChanged;

        // A background thread, so one that fails to end within EndTimeout does not keep the
        // process alive.
        var thread = new Thread(Watch) { IsBackground = true, Name = "Galnevia microphone watch" };
        _watcher = thread;
        thread.Start();
    }

    /// <summary>
    /// The AutoResetEvent merges bursts of announcements into a single extra look.
    /// </summary>
    private void OnChanged() => _changed.Set();

    /// <summary>The pull thread is on its way out: speaking to it would wait on itself.</summary>
    private void OnPlayerFailed(Exception error) => Task.Run(() => Fail(Describe(error)));

    /// <summary>What a failure of the player was: its own kind when that is known, otherwise
    /// what reading the endpoints again shows.</summary>
    private MicrophoneFailure Describe(Exception error)
    {
        // An error of a known kind is trusted as it is. Only an Other error leads to reading the
        // endpoints for a better reason.
        MicrophoneFailureKind sure = MicrophoneErrors.Classify(error);
        if (sure != MicrophoneFailureKind.Other)
            return new MicrophoneFailure(sure, "the sound cannot be played into the microphone: " + error.Message);

        // When the endpoints look fine, the failure is still reported, with kind Other and the
        // player's message.
        return Look() ?? new MicrophoneFailure(MicrophoneFailureKind.Other, "the sound cannot be played into the microphone: " + error.Message);
    }

    /// <summary>What is wrong with the endpoints when they are looked at, or <see langword="null"/> while they and the microphone are as expected.</summary>
    private MicrophoneFailure? Look()
    {
        AudioEndpointState? feed;
        AudioEndpointState? microphone;
        try
        {
            // Both states are read before judging, so a missing feed is reported ahead of a
            // missing microphone.
            feed = _system.GetState(Feed.Id);
            microphone = _system.GetState(Microphone.Id);
        }
        catch (Exception error)
        {
            MicrophoneFailureKind kind = MicrophoneErrors.Classify(error);
            // An error of kind Other while reading is not taken as a failure, so the watch keeps
            // going and tries again later.
            return kind == MicrophoneFailureKind.Other ? null : new MicrophoneFailure(kind, "the audio system does not answer: " + error.Message);
        }

        return Judge(Cable, feed, microphone);
    }

    /// <summary>
    /// Missing states are checked before switched-off ones, and the feed before the microphone. For
    /// example, a feed that is active with a microphone that is Disabled gives kind EndpointsSwitchedOff with "the
    /// microphone of … was switched off". A null state counts as gone.
    /// </summary>
    private static MicrophoneFailure? Judge(MicrophoneCable cable, AudioEndpointState? feed, AudioEndpointState? microphone)
    {
        string subject = cable.Subject;

        if (feed is AudioEndpointState.NotPresent or AudioEndpointState.Unplugged or null)
            return new MicrophoneFailure(MicrophoneFailureKind.ComponentMissing, subject + " was removed: its feed endpoint is gone");
        if (microphone is AudioEndpointState.NotPresent or AudioEndpointState.Unplugged or null)
            return new MicrophoneFailure(MicrophoneFailureKind.ComponentMissing, subject + " was removed: its microphone endpoint is gone");
        if (feed == AudioEndpointState.Disabled)
            return new MicrophoneFailure(MicrophoneFailureKind.EndpointsSwitchedOff, "the feed endpoint of " + subject + " was switched off");
        if (microphone == AudioEndpointState.Disabled)
            return new MicrophoneFailure(MicrophoneFailureKind.EndpointsSwitchedOff, "the microphone of " + subject + " was switched off");

        return null;
    }

    private void Watch()
    {
        var stops = new WaitHandle[] { _changed, _endWatch.WaitHandle };

        // The wait ends early on a change (index 0) or at the interval, and the loop stops on
        // index 1 or once disposal has begun. A recorded failure ends the watch for good.
        while (WaitHandle.WaitAny(stops, _options.WatchInterval) != 1 && Volatile.Read(ref _disposed) == 0)
        {
            if (Look() is { } failure)
            {
                Fail(failure);
                break;
            }
        }
    }

    /// <summary>Records the first reason the microphone broke; later ones are kept out.</summary>
    private void Fail(MicrophoneFailure failure)
    {
        Action<MicrophoneFailure>? handlers;
        lock (_failureGate)
        {
            // The first failure wins. After disposal, nothing is recorded, so closing the
            // microphone ourselves never raises Failed.
            if (_failure is not null || Volatile.Read(ref _disposed) != 0)
                return;

            _failure = failure;
            handlers = _handlers;
            // Recorded while still under the lock, so a handler added at the same time either is
            // in this snapshot or finds _delivered false and is told by the add accessor.
            _delivered = handlers is not null;
        }

        Say($"the microphone broke: {failure.Text} ({failure.Kind})");
        // Handlers run on the thread that found the failure: the watch thread, or a pool thread
        // for player failures.
        Notify(handlers, failure);
    }

    /// <summary>Speaks to the listeners; what one of them throws is said and swallowed.</summary>
    private void Notify(Action<MicrophoneFailure>? handlers, MicrophoneFailure failure)
    {
        try
        {
            handlers?.Invoke(failure);
        }
        catch (Exception error)
        {
            // a failing listener must not break the thread that tells it
            Say("a listener to the failure of the microphone threw: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Used by Dispose so that one step that throws is logged and does not skip the steps after it.
    /// </summary>
    private void Quietly(Action step, string what)
    {
        try
        {
            step();
        }
        catch (Exception error)
        {
            Say($"{what} failed: {error.GetType().Name}: {error.Message}");
        }
    }

    private void Say(string line) => Say(_options, line);

    /// <summary>
    /// Static so that Open can log before any microphone exists. A throwing Log is swallowed
    /// everywhere it is used.
    /// </summary>
    private static void Say(GalneviaMicrophoneOptions options, string line)
    {
        try
        {
            options.Log?.Invoke(line);
        }
        catch (Exception)
        {
            // saying what is being done is never worth breaking the microphone over
        }
    }
}
