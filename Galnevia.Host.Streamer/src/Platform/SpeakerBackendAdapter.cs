/*
 * Builds the speaker device for a session and gives back any mute an earlier streamer left behind.
 * Open runs on the thread pool, makes a fresh playback-devices instance, checks the default
 * device, waits for a running clean-up, and then hands the instance to a SpeakerDeviceAdapter,
 * which owns it from then on. RemoveLeftovers keeps at most one clean-up task running. That task
 * repeats single attempts under _cleanUpGate until the journal is empty, its time runs out, or a
 * session has opened. The session path and the clean-up path share _sessionOpened and
 * _cleanUpGate, so an attempt that has not yet begun skips the journal once a session has taken it
 * over.
 */
using Galnevia.Audio;
using Galnevia.Host.Platform.Audio;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The host's sound, for the streamer that runs here: the default playback device of this PC, captured
/// for as long as the viewer wants its sound, and the PC muted for as long as the viewer gets it.
/// </summary>
/// <param name="dataDirectory">
/// The directory the mute journal is kept in. It records which outputs were muted on account of a
/// running session, so a streamer that dies does not take the host's audio with it.
/// </param>
internal sealed class SpeakerBackendAdapter : ISpeakerBackend
{
    /// <summary>
    /// Called once per use, so each session and each clean-up attempt gets its own instance, which
    /// that user disposes.
    /// </summary>
    private readonly Func<IPlaybackDevices> _createDevices;
    private readonly OutputMuteJournal _journal;
    private readonly MuteVerdictStore _verdicts;
    private readonly ILogger _logger;
    private readonly SpeakerBackendOptions _options;

    /// <summary>One clean-up of a mute that an earlier streamer left, and its result once it has ended.</summary>
    private Task<OutputMuteReport>? _leftovers;
    /// <summary>
    /// Held for the whole of one clean-up attempt; a session start takes it only to find out
    /// whether an attempt is running and to wait for it.
    /// </summary>
    private readonly object _cleanUpGate = new();
    /// <summary>
    /// Guards only _leftovers and is held briefly, so asking for a clean-up does not wait on an
    /// attempt that is under way.
    /// </summary>
    private readonly object _leftoverGate = new();

    /// <summary>
    /// A session has begun, and the journal records its mute from then on. From then on a clean-up of an
    /// earlier streamer's mute has nothing of it to take back.
    /// </summary>
    private volatile bool _sessionOpened;

    /// <summary>The last problem reported, so a journal that cannot be read is reported once and not every few seconds.</summary>
    private string? _leftoverNote;

    /// <summary>Whether the earlier streamer has been reported at all, so a second start does not say so again.</summary>
    private bool _leftoversSeen;

    public SpeakerBackendAdapter(
        string dataDirectory,
        ILogger logger,
        SpeakerBackendOptions? options = null)
        : this(() => new WasapiPlaybackDevices(40), dataDirectory, logger, options)
    {
    }

    /// <param name="createDevices">
    /// Looks the audio system up anew for every thing it is asked for, so the capture session, the mute
    /// and the journal clean-up do not share one instance.
    /// </param>
    internal SpeakerBackendAdapter(
        Func<IPlaybackDevices> createDevices,
        string dataDirectory,
        ILogger logger,
        SpeakerBackendOptions? options = null)
    {
        _createDevices = createDevices ?? throw new ArgumentNullException(nameof(createDevices));
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        // The journal and the verdict store both live in dataDirectory; an empty directory is
        // refused before either is built.
        _journal = OutputMuteJournal.InDirectory(dataDirectory);
        _verdicts = MuteVerdictStore.InDirectory(dataDirectory);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? new SpeakerBackendOptions();
    }

    /// <summary>Where the journal of what could still be muted is kept.</summary>
    public string JournalPath => _journal.Path;

    public async ValueTask<ISpeakerDevice> OpenAsync(SpeakerRequest request, CancellationToken cancellationToken)
    {
        // The sink is checked before the format, so a request without a sink fails with
        // ArgumentNullException whatever its format is.
        ArgumentNullException.ThrowIfNull(request.Sink);
        if (request.Format != OutputFormat)
        {
            throw new ArgumentException(
                $"The sound of the PC is {OutputFormat}, not {request.Format}.", nameof(request));
        }

        // Opening talks to the audio system and can block, so it runs on the thread pool; a token
        // that is already cancelled keeps it from starting at all.
        return await Task.Run(() => Open(request, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gives any output back that an earlier streamer left muted.
    /// </summary>
    /// <remarks>
    /// One clean-up runs at a time. It tries again until it is done, until its time runs out, or until a
    /// session has opened and taken the journal over.
    /// </remarks>
    public Task<OutputMuteReport> RemoveLeftovers(CancellationToken cancellationToken = default)
    {
        lock (_leftoverGate)
        {
            var current = _leftovers;
            // A clean-up that is still running is shared by every caller. A finished one is
            // replaced by a fresh run, so calling again after an unclean result tries once more.
            if (current is not null && !current.IsCompleted)
            {
                return current;
            }

            // The task is started with CancellationToken.None so that it always runs and ends with
            // a result; the caller's token only cuts short the waits between attempts.
            return _leftovers = Task.Run(
                () => RemoveLeftoversUntilDoneAsync(cancellationToken),
                CancellationToken.None);
        }
    }

    private async Task<OutputMuteReport> RemoveLeftoversUntilDoneAsync(CancellationToken cancellationToken)
    {
        // Time counts from the first attempt. For example, with LeftoverRetryFor at 10 s and
        // LeftoverRetryInterval at 2 s, attempts run at about 0, 2, 4, 6, 8 and 10 s, and the
        // warning follows the last one.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        OutputMuteReport? last = null;

        while (true)
        {
            var (report, finished) = RemoveLeftoversOnce();
            // An attempt without a report keeps the previous report as the result. This happens
            // with an unreadable journal, an unreachable audio system, or an open session.
            last = report ?? last;
            if (finished)
            {
                return last;
            }

            if (clock.Elapsed >= _options.LeftoverRetryFor)
            {
                _logger.LogWarning(
                    "The mute that an earlier streamer left is still there after {Time}; it stays written down in '{Path}' for the first session and the next start",
                    _options.LeftoverRetryFor, _journal.Path);
                return last;
            }

            try
            {
                await Task.Delay(_options.LeftoverRetryInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the retries with the last report instead of faulting the task
                // that every caller shares.
                return last;
            }
        }
    }

    /// <summary>
    /// One attempt at taking the leftover mute back, skipped once a session has opened.
    /// </summary>
    private (OutputMuteReport? Report, bool Finished) RemoveLeftoversOnce()
    {
        lock (_cleanUpGate)
        {
            // Read under the same lock that TakeOverFromCleanUp waits for, so an attempt that has
            // begun runs to its end before a waiting session goes on.
            if (_sessionOpened)
            {
                // A session has taken the journal over; what it holds now is the session's own mute.
                return (null, true);
            }

            var (report, finished, note) = TryRemoveLeftovers();
            // Only a note that differs from the previous one is logged. A null note clears
            // _leftoverNote, so the same problem coming back later is logged again.
            if (note is not null && !string.Equals(note, _leftoverNote, StringComparison.Ordinal))
            {
                _logger.LogWarning("{Problem}", note);
            }

            _leftoverNote = note;
            return (report, finished);
        }
    }

    /// <summary>
    /// Reads the journal and gives the outputs it lists their sound back; the note says what kept the
    /// attempt from finishing.
    /// </summary>
    private (OutputMuteReport? Report, bool Finished, string? Note) TryRemoveLeftovers()
    {
        var records = _journal.Read();
        if (records.Count == 0)
        {
            // Either nothing is left muted, or the journal cannot be read, in which case the attempt is
            // not finished.
            return (null, _journal.Problem is null, _journal.Problem);
        }

        // Only touched under _cleanUpGate, so the list of outputs is logged once per adapter and
        // not on every retry.
        if (!_leftoversSeen)
        {
            _leftoversSeen = true;
            _logger.LogWarning(
                "{Count} output(s) were left muted by an earlier streamer: {Outputs}",
                records.Count,
                string.Join(", ", records.Select(record => $"'{record.Name}'")));
        }

        IPlaybackDevices devices;
        try
        {
            devices = _createDevices();
        }
        catch (Exception error)
        {
            return (null, false, "The leftover mute cannot be undone, the audio system cannot be asked: " + error.Message);
        }

        // The mute gets null for holding pushes, since no capture runs during a clean-up; it is
        // disposed before the devices it uses.
        using (devices)
        using (var mute = new OutputMute(
                   devices,
                   _journal,
                   new ToneCheck(devices),
                   null,
                   MuteOptions()))
        {
            // The attempt counts as finished only when the report is clean; outputs still pending
            // stay in the journal and lead to another attempt.
            var report = mute.RestoreLeftovers();
            return (
                report,
                report.IsClean,
                report.IsClean
                    ? null
                    : $"{report.Pending.Count} output(s) could not be given their sound back and stay written down in '{_journal.Path}'");
        }
    }

    /// <summary>
    /// The start of a session waits for a clean-up that is taking an earlier streamer's mute back, and
    /// goes on without it once it has waited for as long as the options allow.
    /// </summary>
    private void TakeOverFromCleanUp()
    {
        // Set before the lock is tried, so any attempt that takes the lock after this returns at
        // once without reading the journal.
        _sessionOpened = true;
        // A free lock means no attempt is running; it is taken and released at once only to find
        // that out.
        if (Monitor.TryEnter(_cleanUpGate))
        {
            Monitor.Exit(_cleanUpGate);
            return;
        }

        _logger.LogInformation(
            "The clean-up of a mute that an earlier streamer left is under way; the session waits for it");

        if (Monitor.TryEnter(_cleanUpGate, _options.LeftoverWait))
        {
            Monitor.Exit(_cleanUpGate);
            return;
        }

        _logger.LogWarning(
            "The clean-up of a mute that an earlier streamer left is still under way after {Time}; the session goes on without waiting for it",
            _options.LeftoverWait);
    }

    /// <summary>
    /// Opens the two components that share this session's audio system and rolls the audio system back when
    /// one of them cannot start.
    /// </summary>
    /// <remarks>
    /// The default device is looked up before anything else is started, so a host without a usable audio
    /// system is told so here.
    /// </remarks>
    private SpeakerDeviceAdapter Open(SpeakerRequest request, CancellationToken cancellationToken)
    {
        // A cancelled token ends opening before any audio system instance exists, so there is
        // nothing to dispose.
        cancellationToken.ThrowIfCancellationRequested();

        IPlaybackDevices devices;
        try
        {
            devices = _createDevices();
        }
        catch (Exception error)
        {
            // Failures the host has a code for become DeviceBackendException; any other failure is
            // rethrown as it is.
            var failure = ToBackendException(error, "The audio system of this PC cannot be used");
            if (failure is null)
            {
                throw;
            }
            throw failure;
        }

        // Once speaker exists it owns devices, so the catch disposes either the speaker or the
        // bare devices, and not both.
        SpeakerDeviceAdapter? speaker = null;
        try
        {
            AskTheAudioSystem(devices);
            // Runs only after the default device has been found; _sessionOpened stays set even if
            // the start below then fails.
            TakeOverFromCleanUp();
            speaker = new SpeakerDeviceAdapter(
                devices,
                request.Sink,
                _journal,
                _logger,
                _options,
                CaptureOptions(),
                MuteOptions());
            // Blocks until the capture has looked at the devices and the first mute pass has run;
            // it throws when the capture failed in the meantime.
            speaker.Start(cancellationToken);
            return speaker;
        }
        catch
        {
            if (speaker is not null)
            {
                speaker.Dispose();
            }
            else
            {
                devices.Dispose();
            }

            throw;
        }
    }

    private static void AskTheAudioSystem(IPlaybackDevices devices)
    {
        try
        {
            // The device returned is not kept; only whether the lookup throws matters here.
            devices.GetDefault();
        }
        catch (Exception error)
        {
            var failure = ToBackendException(error, "The default playback device cannot be looked up");
            if (failure is not null)
            {
                throw failure;
            }

            // Any other failure is left for the capture to report; opening carries on.
        }
    }

    /// <summary>
    /// Passes the audio system's answer on to the host, when it is one the host has a code for;
    /// <see langword="null"/> otherwise.
    /// </summary>
    private static DeviceBackendException? ToBackendException(Exception error, string what)
        => Galnevia.Host.Platform.Audio.AudioErrors.Classify(error) switch
        {
            SoundCaptureFailureKind.NoDefaultDevice => new DeviceBackendException(
                DeviceFailureCode.NoSuchDevice, what + ": " + error.Message, error),
            SoundCaptureFailureKind.AccessDenied => new DeviceBackendException(
                DeviceFailureCode.AccessDenied, what + ": " + error.Message, error),
            SoundCaptureFailureKind.ServiceUnavailable => new DeviceBackendException(
                DeviceFailureCode.InternalError, what + ": " + error.Message, error),
            _ => null,
        };

    /// <summary>
    /// The format of the sound this backend delivers.
    /// </summary>
    private static readonly Galnevia.Audio.PcmFormat OutputFormat = AudioStreamProfile.Sound.Format;

    // The options are kept as they are and the log is replaced, with a prefix saying which component
    // spoke.

    private SoundCaptureOptions CaptureOptions()
        => (_options.Capture ?? new SoundCaptureOptions()) with
        {
            Log = line => _logger.LogInformation("Sound capture: {Message}", line),
        };

    /// <summary>
    /// The with expression works on a copy, so the shared _options.Mute is left as it is while the
    /// log and the verdict store are replaced.
    /// </summary>
    private OutputMuteOptions MuteOptions()
        => (_options.Mute ?? new OutputMuteOptions()) with
        {
            Log = line => _logger.LogInformation("Output mute: {Message}", line),

            // Verdicts are kept beside the journal unless the options name a store of their own.
            Verdicts = _options.Mute?.Verdicts ?? _verdicts,
        };
}
