/*
 * Keeps the playback endpoint the loopback capture follows muted while a session has it engaged,
 * so the PC stays quiet and its sound still reaches the viewer, and only when muting leaves the
 * loopback whole. Each Reconcile pass first gives back every mute of its own that is not wanted
 * any more, then, for the followed endpoint, takes the verdict remembered for it or measures one:
 * with the capture's pushes held, the endpoint is muted (written down first) and a tone is listened
 * for in its loopback, and when nothing is heard the tone is listened for again unmuted, as a
 * control. A mute is written to the journal before it is applied and taken out after it is given
 * back, so RestoreLeftovers can give back what a process that ended early left muted.
 */

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Mutes the followed playback endpoint for a session, where that leaves its loopback whole.
/// </summary>
public sealed class OutputMute : IDisposable
{
    private readonly IPlaybackDevices _devices;
    private readonly OutputMuteJournal _journal;
    private readonly IToneCheck _check;
    private readonly Func<IDisposable>? _holdPushes;
    private readonly OutputMuteOptions _options;
    private readonly TimeProvider _clock;

    /// <summary>Guards the followed device and whether the mute is engaged.</summary>
    private readonly object _gate = new();

    /// <summary>One pass at a time: a pass reads, mutes and writes down as one step.</summary>
    private readonly object _pass = new();

    private PlaybackEndpoint? _device;
    private bool _engaged;
    private bool _disposed;

    /// <param name="devices">The playback endpoints.</param>
    /// <param name="journal">Where applied mutes are written down until they are given back.</param>
    /// <param name="check">Plays a tone and listens for it in the loopback.</param>
    /// <param name="holdPushes">Holds the capture's pushes while a tone plays; null when no capture runs.</param>
    /// <param name="options">How the mute is judged; the defaults when left out.</param>
    public OutputMute(IPlaybackDevices devices, OutputMuteJournal journal, IToneCheck check, Func<IDisposable>? holdPushes,
        OutputMuteOptions? options = null)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _check = check ?? throw new ArgumentNullException(nameof(check));
        _holdPushes = holdPushes;
        _options = options ?? new OutputMuteOptions();
        _clock = _options.Clock ?? TimeProvider.System;
    }

    /// <summary>The endpoint the capture follows now; null when it follows none.</summary>
    public void SetDevice(PlaybackEndpoint? device)
    {
        lock (_gate)
        {
            _device = device;
        }
    }

    /// <summary>Whether the session wants the followed endpoint muted; the next pass acts on it.</summary>
    public void SetEngaged(bool engaged)
    {
        lock (_gate)
        {
            _engaged = engaged;
        }
    }

    /// <summary>
    /// Brings the endpoints to what is wanted now: every own mute that is not wanted is given back,
    /// and the followed endpoint is muted while engaged, when muting leaves its loopback whole.
    /// </summary>
    public OutputMuteReport Reconcile()
    {
        lock (_pass)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            PlaybackEndpoint? target;
            bool engaged;
            lock (_gate)
            {
                target = _device;
                engaged = _engaged;
            }

            var (restored, pending) = GiveBack(keep: engaged ? target?.Id : null);
            if (!engaged || target is null)
            {
                return new OutputMuteReport(target!, OutputMuteOutcome.Untaken, MuteVerdict.Inconclusive,
                    engaged ? "no output is followed" : "the session does not hold the output muted", null, null, restored, pending);
            }

            return Apply(target, restored, pending);
        }
    }

    /// <summary>Gives back every mute the journal holds, whoever wrote it down.</summary>
    public OutputMuteReport RestoreLeftovers()
    {
        lock (_pass)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var (restored, pending) = GiveBack(keep: null);
            var detail = restored.Count + pending.Count == 0
                ? "no mute was left over"
                : $"{restored.Count} mute(s) given back, {pending.Count} still written down";
            // A restore follows no output, so the report names none.
            return new OutputMuteReport(null!, OutputMuteOutcome.Untaken, MuteVerdict.Inconclusive, detail, null, null, restored, pending);
        }
    }

    /// <summary>Ends the passes; what is still muted stays written down for the next restore.</summary>
    public void Dispose()
    {
        lock (_pass)
        {
            _disposed = true;
        }
    }

    private OutputMuteReport Apply(PlaybackEndpoint target, IReadOnlyList<MutedEndpointRecord> restored, IReadOnlyList<MutedEndpointRecord> pending)
    {
        OutputMuteReport Report(OutputMuteOutcome outcome, MuteVerdict verdict, string detail,
            ToneCheckResult? mutedCheck = null, ToneCheckResult? controlCheck = null)
        {
            Log($"'{target.Name}': {outcome}, {verdict}: {detail}");
            return new OutputMuteReport(target, outcome, verdict, detail, mutedCheck, controlCheck, restored, pending);
        }

        try
        {
            var muted = _devices.GetMute(target.Id);
            if (muted is null)
            {
                return Report(OutputMuteOutcome.Unsupported, MuteVerdict.Inconclusive, "the output offers no mute");
            }

            var ours = _journal.Read().Any(record => record.EndpointId == target.Id);
            if (muted == true && !ours)
            {
                // Someone else's mute is theirs to give back; it is neither measured nor taken over.
                return Report(OutputMuteOutcome.Untaken, MuteVerdict.Inconclusive, "the output was muted already, and not by the host");
            }

            var remembered = _options.Verdicts?.Find(target.Id);
            if (remembered is { Verdict: MuteVerdict.LoopbackKept or MuteVerdict.LoopbackSilenced })
            {
                return Settle(remembered.Verdict, $"as measured at {remembered.DecidedAt:u}", null, null);
            }

            var (verdict, mutedCheck, controlCheck) = Measure(target);
            if (verdict is MuteVerdict.LoopbackKept or MuteVerdict.LoopbackSilenced)
            {
                _options.Verdicts?.Remember(new RememberedVerdict(target.Id, target.Name, verdict, _clock.GetUtcNow()));
            }
            return Settle(verdict, "as measured now", mutedCheck, controlCheck);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return Report(OutputMuteOutcome.Failed, MuteVerdict.Inconclusive, failure.GetType().Name + ": " + failure.Message);
        }

        // Mutes the output when that leaves its loopback whole, and gives an own mute back otherwise.
        OutputMuteReport Settle(MuteVerdict verdict, string how, ToneCheckResult? mutedCheck, ToneCheckResult? controlCheck)
        {
            if (verdict == MuteVerdict.LoopbackKept)
            {
                if (!Mute(target))
                {
                    return Report(OutputMuteOutcome.Failed, verdict, "the mute cannot be written down: " + _journal.Problem, mutedCheck, controlCheck);
                }
                return Report(OutputMuteOutcome.Applied, verdict, $"the output is muted and its loopback keeps the sound ({how})", mutedCheck, controlCheck);
            }

            Unmute(target.Id);
            return Report(OutputMuteOutcome.Untaken, verdict, verdict == MuteVerdict.LoopbackSilenced
                    ? $"muting the output would silence what is captured of it ({how})"
                    : "it cannot be told whether muting the output would silence what is captured of it",
                mutedCheck, controlCheck);
        }
    }

    /// <summary>
    /// Listens for the tone with the output muted, and when nothing is heard, unmuted: heard while
    /// muted keeps the loopback, heard only unmuted silences it, heard in neither says nothing.
    /// </summary>
    private (MuteVerdict Verdict, ToneCheckResult Muted, ToneCheckResult? Control) Measure(PlaybackEndpoint target)
    {
        using var hold = _holdPushes?.Invoke();
        try
        {
            if (!Mute(target))
            {
                throw new IOException("the mute cannot be written down: " + _journal.Problem);
            }

            var whileMuted = _check.Listen(target.Id, CancellationToken.None);
            if (Sounds(whileMuted))
            {
                return (MuteVerdict.LoopbackKept, whileMuted, null);
            }

            Unmute(target.Id);
            var control = _check.Listen(target.Id, CancellationToken.None);
            return (Sounds(control) ? MuteVerdict.LoopbackSilenced : MuteVerdict.Inconclusive, whileMuted, control);
        }
        finally
        {
            // The tail of the tone passes before the capture pushes again.
            Task.Delay(_options.HoldTail, _clock).Wait();
        }
    }

    private bool Sounds(ToneCheckResult result) => result.Heard && result.ToneLevelDbfs >= _options.MinSoundWhileMutedDbfs;

    /// <summary>Writes the mute down, then applies it; false when it cannot be written down.</summary>
    private bool Mute(PlaybackEndpoint target)
    {
        if (!_journal.TryAdd(new MutedEndpointRecord(target.Id, target.Name, _clock.GetUtcNow(), Environment.ProcessId)))
        {
            return false;
        }
        _devices.SetMute(target.Id, true);
        return true;
    }

    /// <summary>Gives an own mute back and then forgets it.</summary>
    private void Unmute(string endpointId)
    {
        if (_journal.Read().Any(record => record.EndpointId == endpointId))
        {
            _devices.SetMute(endpointId, false);
            _journal.TryRemove(endpointId);
        }
    }

    /// <summary>
    /// Gives back every written-down mute but the one on <paramref name="keep"/>. A mute that was
    /// lifted meanwhile is only forgotten; one that cannot be given back stays written down.
    /// </summary>
    private (IReadOnlyList<MutedEndpointRecord> Restored, IReadOnlyList<MutedEndpointRecord> Pending) GiveBack(string? keep)
    {
        var restored = new List<MutedEndpointRecord>();
        var pending = new List<MutedEndpointRecord>();
        foreach (var record in _journal.Read().Where(record => record.EndpointId != keep))
        {
            try
            {
                if (_devices.GetMute(record.EndpointId) == true)
                {
                    _devices.SetMute(record.EndpointId, false);
                }
                if (_journal.TryRemove(record.EndpointId))
                {
                    restored.Add(record);
                    Log($"'{record.Name}' has its sound back");
                    continue;
                }
                Log($"'{record.Name}' has its sound back, but stays written down: {_journal.Problem}");
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                Log($"'{record.Name}' cannot be given its sound back: {failure.Message}");
            }
            pending.Add(record);
        }
        return (restored, pending);
    }

    private void Log(string line)
    {
        try
        {
            _options.Log?.Invoke(line);
        }
        catch (Exception)
        {
            // A log sink never changes what the mute does.
        }
    }
}
