/*
 * Restores the Windows recording-device changes recorded in a MicrophoneJournal. RemoveOnce does
 * this once on the calling thread, and Start runs a background loop that goes RunAsync, Attempt,
 * TryRemove. The loop retries on a dedicated thread until a pass is clean, time is up or it is
 * cancelled. Every attempt holds _gate, so SessionBegins can tell whether one is running and wait
 * for it, and _sessionActive makes later attempts skip the audio system. SessionEnded restarts the
 * loop while the journal still holds changes, and _attempt lets a timed-out session start or
 * Dispose cancel only the running attempt.
 */
using System.Diagnostics;
using Galnevia.Host.Platform.Audio.Microphone;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Gives back the Windows settings that an audio backend changed while it was in use, using the record
/// of the changes that was written down before they were made.
/// </summary>
/// <remarks>
/// The clean-up runs in the background and stays off the audio system while a microphone session runs,
/// so a microphone start is never blocked for longer than the configured wait.
/// </remarks>
internal sealed class MicrophoneCleanUp : IDisposable
{
    private const string AttemptThreadName = "Galnevia microphone clean-up";

    /// <summary>
    /// Called anew for every attempt, and the audio system it returns is disposed when that attempt
    /// ends.
    /// </summary>
    private readonly Func<IMicrophoneAudioSystem> _createSystem;

    private readonly ILogger _logger;

    private readonly MicrophoneBackendOptions _options;

    /// <summary>Cancels the clean-up when the backend is disposed.</summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Serialises the attempts, both the clean-up and the backend's own start of a session.</summary>
    private readonly object _gate = new();

    /// <summary>Guards the creation of the clean-up itself.</summary>
    private readonly object _runGate = new();

    /// <summary>
    /// Guards the attempt that runs right now, so a microphone start that gives up waiting for it can
    /// stop just that attempt.
    /// </summary>
    private readonly object _attemptGate = new();

    /// <summary>
    /// The current or last background run; Start hands back this same task while it is still
    /// running, so all callers share one loop.
    /// </summary>
    private Task<MicrophoneRestoreReport>? _run;

    /// <summary>
    /// Set by the first Start; until then SessionEnded restarts nothing.
    /// </summary>
    private bool _started;

    /// <summary>The attempt that runs right now; taken under <see cref="_attemptGate"/>.</summary>
    private CancellationTokenSource? _attempt;

    /// <summary>Set while a microphone session runs, so the clean-up leaves the audio system alone.</summary>
    private volatile bool _sessionActive;

    /// <summary>The last problem that was logged, so an attempt that runs again does not log it again.</summary>
    private string? _note;

    /// <summary>Whether the leftover changes have been logged already.</summary>
    private bool _seen;

    /// <summary>Marks that the backend has been disposed; set through an interlocked exchange.</summary>
    private int _disposed;

    public MicrophoneCleanUp(
        Func<IMicrophoneAudioSystem> createSystem, MicrophoneJournal journal, ILogger logger,
        MicrophoneBackendOptions? options = null)
    {
        _createSystem = createSystem ?? throw new ArgumentNullException(nameof(createSystem));
        Journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without options the constructor defaults apply: a 10 s wait, a 5 s retry pause and a 5
        // min retry span.
        _options = options ?? new MicrophoneBackendOptions();
    }

    /// <summary>The record of the changes.</summary>
    public MicrophoneJournal Journal { get; }

    /// <summary>
    /// Gives back the changes that an earlier streamer left, in the background.
    /// </summary>
    /// <remarks>
    /// It returns at once. An audio system that cannot be used goes on being tried, and everything else
    /// is logged as well, because the changes still stand on the host. The streamer is not affected.
    /// </remarks>
    public Task<MicrophoneRestoreReport> Start(CancellationToken cancellationToken = default)
    {
        // The check of _run and its replacement form one step under _runGate, so two concurrent
        // calls cannot launch two loops.
        lock (_runGate)
        {
            _started = true;

            Task<MicrophoneRestoreReport>? run = _run;
            // A completed run is replaced by a fresh one, so a call after the loop has ended, such
            // as from SessionEnded, retries again. While a run is still going, the token of a
            // later caller is ignored.
            return run is not null && !run.IsCompleted ? run : _run = RunAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Gives back the changes once, in place, and waits for them to be given back.
    /// </summary>
    /// <returns>What was given back, or <see langword="null"/> when nothing was written down or the
    /// attempt failed; problems are logged.</returns>
    public MicrophoneRestoreReport? RemoveOnce()
    {
        try
        {
            // Holding _gate keeps this pass apart from background attempts and lets SessionBegins
            // see it. Because retrying is false, a problem text ends with the note that the
            // changes stay for the next start.
            lock (_gate)
            {
                (MicrophoneRestoreReport? report, _, string? problem) = TryRemove(false, CancellationToken.None);
                LogProblem(problem);

                return report;
            }
        }
        catch (Exception exception)
        {
            // Any failure, including one while reading the journal, is logged and turned into
            // null, so the caller never sees an exception.
            _logger.LogWarning(exception, "Leftover changes of the audio settings could not be given back: {Error}", exception.Message);
            return null;
        }
    }

    /// <summary>
    /// A microphone session begins on the calling thread. It waits a while for a running clean-up
    /// attempt, and tells that attempt to stop when the wait is over.
    /// </summary>
    public void SessionBegins()
    {
        // Set before probing the gate, so any attempt that takes _gate after this point returns at
        // once without touching the audio system.
        _sessionActive = true;

        // A free gate means no attempt holds it now, so the session goes ahead at once; the lock
        // is released straight away because it only served as a probe.
        if (Monitor.TryEnter(_gate))
        {
            Monitor.Exit(_gate);
            return;
        }

        _logger.LogInformation("The clean-up of the changes that an earlier streamer left is under way; the microphone waits for it");

        // Waits up to LeftoverWait, 10 s by default, for the running attempt to release _gate.
        if (Monitor.TryEnter(_gate, _options.LeftoverWait))
        {
            Monitor.Exit(_gate);
            return;
        }

        _logger.LogWarning(
            "The clean-up of the changes that an earlier streamer left is still under way after {Time}; the microphone goes on without waiting for it, and the clean-up is told to stop at its next step",
            Describe(_options.LeftoverWait));

        // Only the attempt running now is cancelled, through the token it passed to Restore. When
        // that surfaces as OperationCanceledException, Attempt reports it as clean and the loop
        // ends.
        lock (_attemptGate)
        {
            _attempt?.Cancel();
        }
    }

    /// <summary>
    /// The microphone session is over; when changes are still written down, the clean-up runs again in
    /// the background.
    /// </summary>
    public void SessionEnded()
    {
        // Cleared first, so a restarted run is not skipped at once by Attempt.
        _sessionActive = false;

        try
        {
            lock (_runGate)
            {
                // Checked under the same lock Start takes: nothing restarts before the first Start
                // or after Dispose.
                if (!_started || Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }
            }

            MicrophoneJournalState state = Journal.Read();

            if (Journal.Problem is { } problem)
            {
                _logger.LogWarning("{Problem}", problem);
            }

            // A journal that reads as empty but reports a problem still leads to a restart, so the
            // problem is retried too.
            if (state.IsEmpty && Journal.Problem is null)
            {
                return;
            }

            _logger.LogInformation(
                "Changes of the audio settings are still written down after the microphone ended; the clean-up tries again in the background");
            // Start hands back a loop that is still running instead of launching a second one, and
            // the task is not awaited here. Such a loop may be ending after a cancelled attempt, so
            // another run follows once it has finished.
            Task<MicrophoneRestoreReport> run = Start();

            if (!run.IsCompleted)
            {
                _ = run.ContinueWith(
                    _ =>
                    {
                        if (Volatile.Read(ref _disposed) == 0)
                        {
                            _ = Start();
                        }
                    },
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Looking for changes of the audio settings that are still written down failed: {Error}", exception.Message);
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first of several concurrent calls do the work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Ends the retry loop through its linked token, including a pause in progress.
        _stop.Cancel();

        lock (_attemptGate)
        {
            // _stop is not passed into Attempt, so this cancel is how Dispose stops an attempt
            // that is already running.
            _attempt?.Cancel();
        }
    }

    /// <summary>
    /// Tries to give the changes back until an attempt needs no retry, the time for retries is up or the
    /// clean-up is cancelled. A failed attempt never faults this task; it is logged and tried again.
    /// </summary>
    private async Task<MicrophoneRestoreReport> RunAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, cancellationToken);
        // Linking _stop with the caller's token lets either Dispose or the caller end the loop.
        CancellationToken token = linked.Token;

        // Measured from the first attempt, so the retry span covers attempts and pauses together.
        Stopwatch clock = Stopwatch.StartNew();
        MicrophoneRestoreReport? last = null;

        while (!token.IsCancellationRequested)
        {
            (MicrophoneRestoreReport? Report, bool Clean) result;

            try
            {
                // The synchronous Attempt, with its locks and its blocking Restore, runs through
                // DedicatedThread.Run under AttemptThreadName and is awaited here.
                result = await DedicatedThread.Run(
                    AttemptThreadName, () => Attempt(retrying: true)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                lock (_gate)
                {
                    LogProblem("Leftover changes of the audio settings could not be given back: " + exception.Message);
                }

                // A failure outside Attempt counts as not clean, so it is retried.
                result = (null, false);
            }

            (MicrophoneRestoreReport? report, bool clean) = result;

            // Keeps the last real report, so a later skipped or failed attempt returning null does
            // not wipe it. If no attempt ever produced a report, the task yields null despite its
            // type.
            last = report ?? last;

            // Clean covers a finished restore, an empty journal without a problem, an attempt
            // skipped for a session and a cancelled attempt. All of them end the loop, and
            // SessionEnded starts a new one when changes remain.
            if (clean)
            {
                // Only a real, clean restore logs success; a skip or a cancel returns quietly.
                if (report?.IsClean is true)
                {
                    _logger.LogInformation("The changes of the audio settings that an earlier streamer left have been given back");
                }

                return last!;
            }

            // With the defaults, an attempt that ends at 5 min 2 s stops the loop, while one
            // ending at 4 min 58 s waits 5 s and tries once more.
            if (clock.Elapsed >= _options.LeftoverRetryFor)
            {
                _logger.LogWarning(
                    "The changes of the audio settings that an earlier streamer left are still there after {Time}; they stay written down in '{Path}' for the next microphone session and the next start",
                    Describe(_options.LeftoverRetryFor), Journal.Path);
                return last!;
            }

            try
            {
                await Task.Delay(_options.LeftoverRetryInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A pause cut short by Dispose or the caller becomes a normal return with the last
                // report.
                return last!;
            }
        }

        return last!;
    }

    /// <summary>One attempt over the leftover changes, skipped while a microphone session runs.</summary>
    private (MicrophoneRestoreReport? Report, bool Clean) Attempt(bool retrying)
    {
        try
        {
            lock (_gate)
            {
                // Checked under _gate, so no attempt starts on the audio system once SessionBegins
                // has set the flag. A skip is reported as clean, so the loop stops until
                // SessionEnded restarts it.
                if (_sessionActive)
                {
                    return (null, true);
                }

                using CancellationTokenSource attempt = new();

                lock (_attemptGate)
                {
                    // Published under _attemptGate so SessionBegins and Dispose cancel exactly
                    // this attempt. It is cleared in the finally block before the using disposes
                    // the source.
                    _attempt = attempt;
                }

                try
                {
                    (MicrophoneRestoreReport? report, bool clean, string? problem) = TryRemove(retrying, attempt.Token);
                    LogProblem(problem);

                    return (report, clean);
                }
                finally
                {
                    lock (_attemptGate)
                    {
                        _attempt = null;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation by SessionBegins or Dispose counts as clean, so the loop stops
            // without logging a problem.
            return (null, true);
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // _gate is taken again because every caller reads and writes _note through
                // LogProblem only under this lock.
                LogProblem("Leftover changes of the audio settings could not be given back: " + exception.Message);
            }

            return (null, false);
        }
    }

    /// <summary>
    /// Gives the changes back when there are any. The second value is whether the job needs no retry
    /// anymore, the third describes what is left over when it needs one.
    /// </summary>
    private (MicrophoneRestoreReport? Report, bool Clean, string? Problem) TryRemove(bool retrying, CancellationToken cancellationToken)
    {
        MicrophoneJournalState state = Journal.Read();

        if (state.IsEmpty)
        {
            // An empty state alone is not enough: when the journal reports a problem, the pass is
            // not clean and that problem is what gets logged.
            return (null, Journal.Problem is null, Journal.Problem);
        }

        // Set once per instance, so the count of leftovers is logged once however often attempts
        // repeat.
        if (!_seen)
        {
            _seen = true;

            _logger.LogWarning(
                "An earlier streamer left changes of the audio settings: {Enabled} endpoint(s) of the audio driver switched on and {Defaults} default recording device(s) replaced; giving them back",
                state.Enabled.Count, state.Defaults.Count);
        }

        IMicrophoneAudioSystem audio;

        try
        {
            // A failing factory becomes a problem to retry, not an exception.
            // OperationCanceledException is let through so Attempt treats it as a cancellation.
            audio = _createSystem();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return (null, false,
                $"The leftover changes cannot be given back, the audio system cannot be used: {exception.Message}{WhatNext(retrying)}");
        }

        using (audio)
        {
            // Built anew for each attempt, so Tune is applied every time.
            MicrophoneEndpointSwitch switch_ = new(audio, Journal, SwitchOptions());
            MicrophoneRestoreReport report = switch_.Restore(cancellationToken);

            // With two pending items the text reads "2 change(s) could not be given back and stay
            // written down in '<path>': a; b", followed by the WhatNext tail.
            return (report, report.IsClean,
                report.IsClean
                    ? null
                    : $"{report.Pending.Count} change(s) could not be given back and stay written down in '{Journal.Path}': {string.Join("; ", report.Pending)}{WhatNext(retrying)}");
        }
    }

    private void LogProblem(string? problem)
    {
        // An ordinal match against _note drops a repeat of the same text. _note becomes null after
        // a pass without a problem, so the same problem returning later is logged again.
        if (problem is not null && !string.Equals(problem, _note, StringComparison.Ordinal))
        {
            _logger.LogWarning("{Problem}", problem);
        }

        _note = problem;
    }

    private string WhatNext(bool retrying)
    {
        // With the defaults the retrying tail reads "; it is tried again every 5 s for up to 5
        // min".
        return retrying
            ? $"; it is tried again every {Describe(_options.LeftoverRetryInterval)} for up to {Describe(_options.LeftoverRetryFor)}"
            : "; it stays written down for the next start";
    }

    private MicrophoneSwitchOptions SwitchOptions()
    {
        MicrophoneSwitchOptions options = new() { Log = line => _logger.LogInformation("Microphone: {Message}", line) };
        // Tune gets fresh backend options, and only StateTimeout and PollInterval of what it
        // returns are taken over.
        GalneviaMicrophoneOptions? backend = _options.Tune?.Invoke(new GalneviaMicrophoneOptions());

        return backend is null
            ? options
            : options with { StateTimeout = backend.StateTimeout, PollInterval = backend.PollInterval };
    }

    private static string Describe(TimeSpan time)
    {
        // Below 120 s the time is shown in seconds with up to three decimals, otherwise in minutes
        // with one, using invariant culture. For example, 90 s gives "90 s", 300 s gives "5 min"
        // and 150 s gives "2.5 min".
        return time.TotalSeconds < 120
            ? time.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " s"
            : time.TotalMinutes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " min";
    }
}
