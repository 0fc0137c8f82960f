/*
 * Turns a microphone cable on for a streaming session and later undoes exactly what that session
 * changed. SwitchOn checks the cable, then Plan reads the endpoint states, the earlier journal and
 * the current default recording devices. SwitchOn writes the planned changes into the journal in
 * one update, and only then enables switched-off driver endpoints, waits for them to become
 * active, and either sets the defaults or gives back defaults an earlier session left behind.
 * Restore and every failed SwitchOn go through RestoreLocked, which walks the journal, gives back
 * defaults before switching endpoints off, and removes each entry once it is handled. All public
 * work runs under one lock, so switching on and restoring never interleave on one instance.
 */
using System.Runtime.CompilerServices;
using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// Switches audio endpoints on and off. The driver's own endpoints are
/// switched on when the microphone goes on and switched off when it goes
/// off. A third-party cable is taken as it is. Its endpoints are never
/// switched, and only the default recording device may change.
///
/// On: write everything down first, then switch on and, when the options
/// ask for it, make the microphone the default.
///
/// Off: give back what was changed and is still written down in the
/// journal.
/// </summary>
public sealed class MicrophoneEndpointSwitch
{
    /// <summary>
    /// All audio reads and writes go through this, and its exceptions are either classified into
    /// MicrophoneOpenException or logged by the callers below.
    /// </summary>
    private readonly IMicrophoneAudioSystem _system;
    /// <summary>
    /// Holds what was changed until it is given back: entries are added before any change and
    /// removed one at a time by Forget.
    /// </summary>
    private readonly MicrophoneJournal _journal;
    private readonly MicrophoneSwitchOptions _options;
    /// <summary>
    /// Used only to stamp journal entries; the timeouts below use a Stopwatch, so a custom clock
    /// does not shorten or stretch any wait.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serializes SwitchOn and Restore; every private method below assumes it is held.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Every value of AudioRole, read once; defaults are planned, journaled and set for each of
    /// them in this order.
    /// </summary>
    private static readonly AudioRole[] Roles = Enum.GetValues<AudioRole>();

    public MicrophoneEndpointSwitch(
        IMicrophoneAudioSystem system,
        MicrophoneJournal journal,
        MicrophoneSwitchOptions? options = null)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _options = options ?? new MicrophoneSwitchOptions();

        // A zero poll interval would make the waits below read the state in a tight loop, so it
        // must be positive. A zero timeout is allowed: a wait then reads the state once and fails
        // at once if it is not yet the wanted one.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_options.PollInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.StateTimeout, TimeSpan.Zero);

        _clock = _options.Clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Switches the driver's endpoints on and makes the microphone the
    /// default. This is the same as <see cref="SwitchOn(MicrophoneCable,CancellationToken)"/>
    /// with a cable of the driver.
    /// </summary>
    public void SwitchOn(AudioEndpointInfo feed, AudioEndpointInfo microphone, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(microphone);

        // The feed and microphone are checked above so that a null is reported under its own
        // parameter name before the cable is built.
        SwitchOn(new MicrophoneCable(MicrophoneCableKind.GalneviaDriver, feed, microphone), cancellationToken);
    }

    /// <summary>
    /// Makes the cable the microphone of this machine and, when
    /// <see cref="MicrophoneSwitchOptions.MakeDefault"/> is set, makes it
    /// the default recording device.
    ///
    /// The driver's endpoints are switched on first, and the call waits
    /// until Windows reports them active. A third-party cable is used as
    /// it is. The service does not own its endpoints and does not touch
    /// them.
    ///
    /// Whatever was there before is written down before the first step,
    /// so that crashed sessions are given back at the next start-up. What
    /// somebody else changed in between is never overwritten back.
    ///
    /// A failure inside the operation gives back what was already changed
    /// and re-throws the failure as <see cref="MicrophoneOpenException"/>
    /// (except when the call is cancelled). A call that has completed has
    /// succeeded on every endpoint of the cable.
    /// </summary>
    public void SwitchOn(MicrophoneCable cable, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(cable);

        var (feed, microphone) = (cable.Feed, cable.Microphone);
        // Checked before the lock and before any read, so a swapped pair fails without touching
        // Windows or the journal.
        if (feed.Flow != EndpointFlow.Render || microphone.Flow != EndpointFlow.Capture)
            throw new ArgumentException("The feed is a playback endpoint and the microphone a recording endpoint.");

        // Planning, the journal write and the changes all run under one lock, so the state Plan
        // reads cannot be altered by a Restore on this instance before it is acted on.
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();

            (var toEnable, var before) = Plan(cable, cancellationToken);

            // One timestamp for every entry this call writes. Plan has already read everything,
            // and nothing has been changed yet.
            var now = _clock.GetUtcNow();
            // All entries of this call go to the journal in a single update, before any endpoint
            // or default is touched. Only endpoints Plan found switched off are recorded;
            // endpoints that were already on are not written down by this session.
            var journaled = _journal.TryUpdate(state =>
            {
                foreach (var (endpoint, kind) in toEnable)
                {
                    state = state.WithEnabled(new EnabledEndpointRecord(
                        endpoint.Id, kind, endpoint.Name, now, Environment.ProcessId));
                }

                // before is null when the options do not ask for the default, and then no default
                // entries are written.
                if (before is not null)
                {
                    foreach (var role in Roles)
                    {
                        // Plan fills every role, so this lookup finds one; a missing role would
                        // leave device with a null Id and Name, the same as nothing to give back.
                        before.TryGetValue(role, out var device);

                        // PreviousId is the device to go back to and OurId the microphone. At
                        // restore time a default that no longer equals OurId counts as changed by
                        // somebody else and is left alone. Example: a headset was the default for
                        // this role, so the record holds the headset as previous and the cable's
                        // microphone as ours.
                        state = state.WithDefault(new DefaultDeviceRecord(
                            RoleText(role),
                            device.Id,
                            device.Name,
                            microphone.Id,
                            now,
                            Environment.ProcessId));
                    }
                }

                return state;
            });

            if (!journaled)
            {
                // Nothing at all has been switched, so nothing is changed.
                throw new MicrophoneOpenException(
                    MicrophoneFailureKind.Other,
                    "nothing was changed, because it cannot be written down first: " + _journal.Problem);
            }

            // From here on something may have changed, so every failure passes through
            // RestoreLocked, which works from the journal entries written above.
            try
            {
                foreach (var (endpoint, kind) in toEnable)
                {
                    // Checked between endpoints, so a cancellation after the feed is on still
                    // reaches the second catch below, and the feed is switched back off.
                    cancellationToken.ThrowIfCancellationRequested();

                    _system.SetEnabled(endpoint.Id, true);
                    Log($"the {kind} endpoint '{endpoint.Name}' is switched on");
                }

                // A third-party cable is not waited for: ReadState has already rejected its
                // endpoints unless they are active, and they are never switched here.
                if (cable.OwnsEndpoints)
                {
                    // the feed first, then the microphone; the endpoints of
                    // other cables are not waited for
                    WaitForState(feed, "feed", AudioEndpointState.Active, cancellationToken);
                    // Both must report Active before the defaults are set; a timeout or a vanished
                    // endpoint throws MicrophoneOpenException, which the second catch handles.
                    WaitForState(microphone, "microphone", AudioEndpointState.Active, cancellationToken);
                }

                if (before is not null)
                {
                    // SetDefaults only logs its per-role failures, so the call still completes
                    // when Windows refuses to change the default.
                    SetDefaults(microphone, cancellationToken);
                }
                else
                {
                    // this session does not make the cable the default:
                    // what is still the microphone from an earlier session
                    // is given back now, or it would keep on being one
                    GiveBackLeftoverDefaults(cancellationToken);
                }
            }
            catch (Exception error) when (error is not (OperationCanceledException or MicrophoneOpenException))
            {
                // Failures other than cancellation and an already classified
                // MicrophoneOpenException are rolled back, then wrapped, with
                // MicrophoneErrors.Classify choosing the failure kind and the message naming the
                // driver or the third-party product.
                Log(
                    $"the endpoints could not be switched on ({error.GetType().Name}: {error.Message}); " +
                    "what was changed is given back");

                // Called with the default token, so the rollback is not cut short by the caller's
                // cancellation.
                RestoreLocked();

                throw new MicrophoneOpenException(
                    MicrophoneErrors.Classify(error),
                    (cable.OwnsEndpoints
                        ? "the endpoints of the audio driver could not be switched on: "
                        : cable.ProductName + " could not be made ready: ") + error.Message,
                    error);
            }
            catch
            {
                // Cancellation and MicrophoneOpenException land here: the rollback is the same,
                // but the exception is re-thrown unchanged, so a cancelled call stays an
                // OperationCanceledException.
                Log("the endpoints were not switched on all the way; what was changed is given back");
                RestoreLocked();
                throw;
            }
        }
    }

    /// <summary>
    /// Gives back what was changed: the default recording devices nobody
    /// changed again after it, and the endpoints that are still switched
    /// on, microphone first.
    ///
    /// It can also be called without a preceding
    /// <see cref="SwitchOn(AudioEndpointInfo,AudioEndpointInfo,CancellationToken)"/>:
    /// Windows remembers the switches of this service, and the journal is
    /// what gets them back after a crash.
    ///
    /// Each driver endpoint that is switched off is waited for until
    /// Windows no longer reports it active.
    ///
    /// <para>Can be called any number of times. Calls serialize with
    /// <see cref="SwitchOn(AudioEndpointInfo,AudioEndpointInfo,CancellationToken)"/>.</para>
    /// </summary>
    public MicrophoneRestoreReport Restore(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A cancelled token stops the restore between entries; whatever is not yet handled
            // stays in the journal for the next call.
            return RestoreLocked(cancellationToken);
        }
    }

    /// <summary>
    /// Reads the state of the endpoints and the journal, and works out
    /// which endpoints are switched on and which default recording devices
    /// are written down first.
    /// </summary>
    private ((AudioEndpointInfo Endpoint, string Kind)[] ToEnable, Dictionary<AudioRole, DefaultDevice>? Before) Plan(
        MicrophoneCable cable,
        CancellationToken cancellationToken)
    {
        var (feed, microphone) = (cable.Feed, cable.Microphone);

        // Both states are read first, and ReadState throws for any state that makes the cable
        // unusable, so a bad cable ends the call before the journal is touched.
        var feedState = ReadState(cable, feed, "feed");
        var microphoneState = ReadState(cable, microphone, "microphone");

        cancellationToken.ThrowIfCancellationRequested();

        // The journal as earlier sessions left it, possibly after a crash; it decides which
        // already-active endpoints and which defaults count as this service's own.
        var earlier = _journal.Read();
        var toEnable = new List<(AudioEndpointInfo Endpoint, string Kind)>();

        // Builds the switch-on list: for the driver, only endpoints in the Disabled state are
        // added. Example: a Disabled feed and an Active microphone give a list holding just the
        // feed.
        foreach (var (endpoint, label, state) in new[] { (feed, "feed", feedState), (microphone, "mic", microphoneState) })
        {
            if (!cable.OwnsEndpoints)
            {
                // the service does not own a third-party cable and never
                // switches its endpoints
                Log($"the {label} endpoint '{endpoint.Name}' belongs to {cable.ProductName}: it is used as it is and never switched");
                continue;
            }

            if (state == AudioEndpointState.Disabled)
            {
                toEnable.Add((endpoint, label));
                continue;
            }

            // already on: it is switched off at the end only when the
            // journal holds it from an earlier session of the service
            var ours = earlier.Enabled.Any(e =>
                string.Equals(e.EndpointId, endpoint.Id, StringComparison.Ordinal));

            // An already-active endpoint is not added to toEnable either way; when an earlier
            // session's entry holds it, that entry stays in the journal untouched, so the restore
            // at the end still switches it off.
            if (ours)
            {
                Log($"the {label} endpoint '{endpoint.Name}' was left switched on by an earlier streamer: " +
                    "this session takes it over and switches it off at the end");
            }
            else
            {
                Log($"the {label} endpoint '{endpoint.Name}' was switched on before: it is left on at the end");
            }
        }

        Dictionary<AudioRole, DefaultDevice>? before = null;

        // Defaults are only examined when this session will set them; otherwise before stays null
        // and SwitchOn gives back leftovers instead.
        if (_options.MakeDefault)
        {
            before = new Dictionary<AudioRole, DefaultDevice>();

            IReadOnlyList<AudioEndpointInfo> endpoints;
            try
            {
                // The endpoint list supplies names for the journal and lets a current default be
                // recognized as the driver's.
                endpoints = _system.GetEndpoints();
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                throw new MicrophoneOpenException(
                    MicrophoneErrors.Classify(error),
                    "the audio endpoints of this PC cannot be read: " + error.Message,
                    error);
            }

            foreach (var role in Roles)
            {
                string? id;
                try
                {
                    id = _system.GetDefaultRecordingDevice(role);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    throw new MicrophoneOpenException(
                        MicrophoneErrors.Classify(error),
                        "the default recording device cannot be read: " + error.Message,
                        error);
                }

                // id is null when a role has no default; an id missing from the list leaves
                // endpoint null, so the recognizer below is skipped.
                var endpoint = id is null ? null : endpoints.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

                // A default counts as the service's own when it is one of the driver cable's two
                // endpoints, when, for a third-party cable, an earlier journal entry for this role
                // names it as ours, or when the recognizer identifies it as the driver's. Example:
                // a third-party microphone is the default and an earlier entry for this role holds
                // it as ours, so it is treated as a leftover, not as the user's choice.
                var ownsDefault = id is not null && ((cable.OwnsEndpoints
                    // over the driver: one of the cable's own endpoints
                    ? string.Equals(id, microphone.Id, StringComparison.Ordinal)
                      || string.Equals(id, feed.Id, StringComparison.Ordinal)
                    // over any other cable: the device this service made
                    // the default itself in an earlier session
                    : earlier.Defaults.Any(d =>
                        string.Equals(d.Role, RoleText(role), StringComparison.Ordinal) &&
                        string.Equals(d.OurId, id, StringComparison.Ordinal)))
                    // or an endpoint recognized as the driver's
                    || endpoint is not null && GalneviaEndpointRecognizer.Recognize(endpoint).IsOurs);

                // An own or missing default is recorded with a null Id, so a restore never sets
                // the microphone itself back as the earlier device.
                before[role] = id is null || ownsDefault
                    ? new DefaultDevice(null, null)
                    : new DefaultDevice(id, endpoint?.Name);

                if (ownsDefault && earlier.Defaults.Any(d => string.Equals(d.Role, RoleText(role), StringComparison.Ordinal)))
                {
                    Log($"the {RoleText(role)} default recording device was left as the microphone by an earlier streamer: " +
                        "the device it was before that is given back at the end");
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        return (toEnable.ToArray(), before);
    }

    /// <summary>
    /// Reads one endpoint state and turns every state the cable cannot be used in into a
    /// MicrophoneOpenException; it returns only Active, or Disabled for the driver's own endpoints.
    /// </summary>
    private AudioEndpointState ReadState(MicrophoneCable cable, AudioEndpointInfo endpoint, string label)
    {
        AudioEndpointState? state;
        try
        {
            state = _system.GetState(endpoint.Id);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new MicrophoneOpenException(
                MicrophoneErrors.Classify(error),
                "the state of the " + label + " endpoint cannot be read: " + error.Message,
                error);
        }

        switch (state)
        {
            case AudioEndpointState.Active:
                break;

            case AudioEndpointState.Disabled when cable.OwnsEndpoints:
                // switched off: the service switches its own endpoints on
                // itself
                break;

            // The when clause covers both states, so for a third-party cable Disabled and
            // Unplugged fail here, while for the driver an Unplugged endpoint falls through to the
            // default case.
            case AudioEndpointState.Disabled or AudioEndpointState.Unplugged when !cable.OwnsEndpoints:
                // someone else's cable, switched off: the service does not
                // switch endpoints that are not its own, so the failure
                // names the cable
                throw new MicrophoneOpenException(
                    MicrophoneFailureKind.CableDisabled,
                    $"the cable {cable.ProductName} is switched off in the sound settings of Windows: " +
                    $"its {label} endpoint is {state.ToString()!.ToLowerInvariant()}, and Galnevia" +
                    " does not switch an endpoint that is not its own",
                    cableKind: cable.Kind);

            // Reached for NotPresent, for an Unplugged driver endpoint and for a null state, which
            // means Windows does not know the id.
            default:
                throw new MicrophoneOpenException(
                    MicrophoneFailureKind.ComponentMissing,
                    $"the {label} endpoint of {cable.Subject} is gone ({state?.ToString() ?? "Windows does not know it"})");
        }

        // state is never null here, because the null case ends in the default branch.
        return state.Value;
    }

    /// <summary>
    /// Polls until the endpoint reaches the wanted state: each pass reads the state, fails at once
    /// when the endpoint is gone, fails on timeout, and otherwise waits one poll interval. Example:
    /// a 100 ms interval and a 5 s timeout give about fifty reads before the timeout failure.
    /// </summary>
    private void WaitForState(
        AudioEndpointInfo endpoint,
        string label,
        AudioEndpointState wanted,
        CancellationToken cancellationToken)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            var state = _system.GetState(endpoint.Id);

            if (state == wanted)
                return;

            if (state is null or AudioEndpointState.NotPresent or AudioEndpointState.Unplugged)
            {
                throw new MicrophoneOpenException(
                    MicrophoneFailureKind.ComponentMissing,
                    $"the {label} endpoint of the audio driver is gone");
            }

            // Checked after the read, so the state is always read at least once, even with a zero
            // timeout.
            if (timer.Elapsed >= _options.StateTimeout)
            {
                throw new MicrophoneOpenException(
                    MicrophoneFailureKind.Other,
                    $"Windows did not switch the {label} endpoint of the audio driver {(wanted == AudioEndpointState.Active ? "on" : "off")} within {_options.StateTimeout.TotalSeconds:0.#} s");
            }

            // waits on the cancellation, so that a cancelled token is
            // noticed at once
            if (cancellationToken.WaitHandle.WaitOne(_options.PollInterval))
            {
                // WaitOne returns true only when the token is cancelled; a false return means the
                // interval passed and the loop reads again.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Sets the microphone as default for each role in turn and reads each role back. A refusal or
    /// failure for one role is logged and the next role is still tried, so this method throws only
    /// on cancellation.
    /// </summary>
    private void SetDefaults(AudioEndpointInfo microphone, CancellationToken cancellationToken)
    {
        foreach (var role in Roles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                _system.SetDefaultRecordingDevice(microphone.Id, role);

                // not believed before it has been asked for back
                if (!string.Equals(_system.GetDefaultRecordingDevice(role), microphone.Id, StringComparison.Ordinal))
                    Log("Windows did not make the microphone the default recording device for the " + RoleText(role) + " role");
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // the microphone works as an endpoint either way; only
                // the convenience of choosing it automatically is missing
                Log(
                    $"the microphone could not be made the default recording device for the {RoleText(role)} role: " +
                    $"{error.GetType().Name}: {error.Message}");
            }
        }

        // Logged after the loop whatever the outcome; the per-role lines above record any role
        // that failed.
        Log("the microphone is the default recording device for the console, multimedia and communications roles");
    }

    /// <summary>
    /// Gives back the default recording devices that an earlier streamer
    /// left as the microphone, so that a session that does not make the
    /// cable the default does not leave it as the microphone for ever.
    /// What is not given back now stays in the journal.
    /// </summary>
    private void GiveBackLeftoverDefaults(CancellationToken cancellationToken)
    {
        // Reads the journal again; with no default entries there is nothing left over and no
        // endpoint list is needed.
        var earlier = _journal.Read();
        if (earlier.Defaults.Count == 0)
            return;

        Log("an earlier streamer left the microphone as the default recording device, and this session " +
            "does not make it the default: the defaults are given back now");

        IReadOnlyList<AudioEndpointInfo> endpoints;
        try
        {
            endpoints = _system.GetEndpoints();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Log($"the audio endpoints cannot be read ({error.GetType().Name}: {error.Message}); " +
                "the defaults stay written down and are given back at the end");
            // Returning here leaves every default entry in the journal, so RestoreLocked still
            // gives them back later.
            return;
        }

        var restored = new List<string>();
        var pending = new List<string>();

        foreach (var entry in earlier.Defaults)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each entry is handled as in a restore: a default still pointing at the microphone
            // goes back, one changed by somebody else is dropped, and one that cannot be given
            // back stays written down.
            GiveBackDefault(entry, endpoints, restored, pending);
        }
    }

    /// <summary>
    /// Restores what is still there from the journal: the defaults first,
    /// so that the microphone is taken out of them before its endpoints are
    /// switched off, and then the endpoints of the driver, microphone first.
    ///
    /// Whatever could not be restored this time stays in the journal and is
    /// given back at the next start-up.
    /// </summary>
    private MicrophoneRestoreReport RestoreLocked(CancellationToken cancellationToken = default)
    {
        // A journal problem is only logged; the restore goes on with whatever state Read returned.
        var state = _journal.Read();
        var problem = _journal.Problem;

        if (problem is not null)
            Log(problem);

        // An empty journal means nothing is left to give back, so repeated calls return Nothing
        // without touching Windows.
        if (state.IsEmpty)
            return MicrophoneRestoreReport.Nothing;

        var restored = new List<string>();
        var pending = new List<string>();

        IReadOnlyList<AudioEndpointInfo> endpoints;
        // Without the endpoint list no entry can be checked, so every entry is reported pending
        // and stays for the next call. This catch has no filter, so a cancellation here also
        // becomes a report.
        try
        {
            endpoints = _system.GetEndpoints();
        }
        catch (Exception error)
        {
            Log("the audio endpoints cannot be read, so nothing is given back now " +
                $"({error.GetType().Name}: {error.Message})");

            return new MicrophoneRestoreReport(Array.Empty<string>(), state.Defaults.Select(d => "the " + d.Role + " default recording device").Concat(state.Enabled.Select(e => $"the {e.Kind} endpoint '{e.Name}'")).ToArray());
        }

        // An entry whose default cannot be read or set stays pending, while the remaining entries
        // are still tried.
        foreach (var entry in state.Defaults)
        {
            cancellationToken.ThrowIfCancellationRequested();
            GiveBackDefault(entry, endpoints, restored, pending);
        }

        // the microphone before the feed
        foreach (var entry in state.Enabled.OrderByDescending(e => e.Kind == "mic"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // OrderByDescending on a boolean puts true first, so mic entries come before the feed;
            // each entry is tried even when an earlier one stays pending.
            SwitchOffEndpoint(entry, endpoints, restored, pending, cancellationToken);
        }

        return new MicrophoneRestoreReport(restored, pending);
    }

    /// <summary>
    /// Gives back one default entry and decides whether it leaves the journal. It is dropped when
    /// the role is unknown, when the default was changed by somebody else, when the earlier device
    /// is set again, or when Windows is left to choose; it stays when the default cannot be read or
    /// set, or when a third-party microphone would remain the default.
    /// </summary>
    private void GiveBackDefault(DefaultDeviceRecord entry, IReadOnlyList<AudioEndpointInfo> endpoints, List<string> restored, List<string> pending)
    {
        var label = "the " + entry.Role + " default recording device";

        // TryParse also accepts numeric text that names no member, so IsDefined is checked before
        // the role is passed to Windows.
        if (!Enum.TryParse<AudioRole>(entry.Role, ignoreCase: true, out var role) || !Enum.IsDefined(role))
        {
            Log(label + " has a role this version does not know; its entry is dropped");
            Forget(e => e.WithoutDefault(entry.Role), label, pending);
            return;
        }

        string? defaultId;
        try
        {
            defaultId = _system.GetDefaultRecordingDevice(role);
        }
        catch (Exception error)
        {
            Log($"{label} cannot be read ({error.GetType().Name}: {error.Message}); it stays written down");
            // Skipping Forget keeps the entry, so the next restore tries again.
            pending.Add(label);
            return;
        }

        // Compared with the microphone id written at switch-on: any other id, including none,
        // means the default was changed after this service set it.
        if (!string.Equals(defaultId, entry.OurId, StringComparison.Ordinal))
        {
            // somebody else has changed it already: that is not overwritten
            // back, and the entry has nothing to do with us anymore
            Log(label + " was changed by somebody else during the session: it is left as it is");
            restored.Add(label + ": left as the user chose it");
        }
        else
        {
            string? given = null;

            if (entry.PreviousId is not null)
            {
                var previous = endpoints.FirstOrDefault(e => string.Equals(e.Id, entry.PreviousId, StringComparison.Ordinal));
                // The earlier device is set again only when it is still listed, active and a
                // recording endpoint; otherwise given stays null.
                if (previous is { State: AudioEndpointState.Active } less && less.Flow == EndpointFlow.Capture)
                {
                    try
                    {
                        _system.SetDefaultRecordingDevice(entry.PreviousId, role);
                        Log(label + " is '" + less.Name + "' again");
                        restored.Add(label + ": '" + less.Name + "' again");
                        given = less.Name;
                    }
                    catch (Exception error)
                    {
                        Log($"{label} could not be given back to '{less.Name}' ({error.GetType().Name}: {error.Message}); it stays written down");
                        pending.Add(label);
                        // Returning skips Forget, so the entry stays for the next restore.
                        return;
                    }
                }
            }

            if (given is null)
            {
                // the earlier device is not there, or there was none
                var ours = entry.PreviousId is null ? null : endpoints.FirstOrDefault(e => string.Equals(e.Id, entry.OurId, StringComparison.Ordinal));

                // ours is looked up only when there was an earlier device, so an entry without one
                // is always dropped. A listed microphone the recognizer does not identify as the
                // driver's keeps its entry pending.
                if (ours is not null && !GalneviaEndpointRecognizer.Recognize(ours).IsOurs)
                {
                    // the microphone is a third-party cable, which is never
                    // switched off, so Windows would not choose another
                    // default: the entry stays in the journal
                    Log(label + " cannot go back to '" + entry.PreviousName + "', which is not there, " +
                        "and the microphone of a cable of another maker is never switched off, so Windows " +
                        "would not choose another one; it stays written down");
                    pending.Add(label);
                    return;
                }

                Log(label + " has no earlier device to go back to (" +
                    (entry.PreviousId is null ? "there was none" : "'" + entry.PreviousName + "' is not there") +
                    "); Windows chooses one when the microphone is switched off");
                // The entry is dropped: the driver's microphone is switched off after the
                // defaults, and the log leaves the choice of a new default to Windows.
                restored.Add(label + ": Windows chooses");
            }
        }

        // Reached on every path that treats the entry as done; a failed journal update turns it
        // into a pending item.
        Forget(e => e.WithoutDefault(entry.Role), label, pending);
    }

    /// <summary>
    /// Switches one journaled driver endpoint off and drops its entry, except when switching an
    /// active endpoint off fails, which keeps the entry for the next restore.
    /// </summary>
    private void SwitchOffEndpoint(EnabledEndpointRecord entry, IReadOnlyList<AudioEndpointInfo> endpoints, List<string> restored, List<string> pending, CancellationToken cancellationToken = default)
    {
        var label = $"the {entry.Kind} endpoint '{entry.Name}'";

        // The state checked below comes from the list read at the start of the restore, not from a
        // fresh read.
        var endpoint = endpoints.FirstOrDefault(e => string.Equals(e.Id, entry.EndpointId, StringComparison.Ordinal));

        if (endpoint is null || endpoint.State is AudioEndpointState.NotPresent or AudioEndpointState.Unplugged)
        {
            // gone: there is nothing left to switch off
            Log(label + " is gone: nothing is left to switch off");
            restored.Add(label + ": gone");
            Forget(e => e.WithoutEnabled(entry.EndpointId), label, pending);
            return;
        }

        var recognition = GalneviaEndpointRecognizer.Recognize(endpoint);

        // Both the driver check and the kind must match: an id that now belongs to another
        // endpoint, or an entry whose recorded kind differs from the recognized one, is never
        // switched off.
        if (!recognition.IsOurs || recognition.Kind != GalneviaEndpointKinds.TryParse(entry.Kind))
        {
            // the id that was written down matches an endpoint that is not
            // recognized as the driver's of that kind anymore: it is never
            // switched off, and the entry is dropped
            Log(label + " is not recognised as the driver's any more (" + recognition.Detail + "): it is left alone and its entry is dropped");
            restored.Add(label + ": left alone");
            Forget(e => e.WithoutEnabled(entry.EndpointId), label, pending);
            return;
        }

        switch (endpoint.State)
        {
            case AudioEndpointState.Active:
                try
                {
                    _system.SetEnabled(entry.EndpointId, false);
                    // Waits until Windows stops reporting it Active; a timeout throws
                    // TimeoutException, caught below like any other failure, while a cancellation
                    // leaves the method with the entry still in the journal.
                    WaitForGone(endpoint, entry.Kind, cancellationToken);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    Log($"{label} could not be switched off ({error.GetType().Name}: {error.Message}); it stays written down");
                    pending.Add(label);
                    return;
                }

                Log(label + " is switched off");
                restored.Add(label + ": switched off");
                break;

            default:
                // Active is the only state to switch off: everything else
                // is already off
                restored.Add(label + ": already off");
                break;
        }

        Forget(e => e.WithoutEnabled(entry.EndpointId), label, pending);
    }

    /// <summary>
    /// Loops while the endpoint reads Active; any other state, including null for an unknown id,
    /// ends the wait at once. Unlike WaitForState it throws a plain TimeoutException, which
    /// SwitchOffEndpoint turns into a pending entry.
    /// </summary>
    private void WaitForGone(AudioEndpointInfo endpoint, string label, CancellationToken cancellationToken)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (_system.GetState(endpoint.Id) == AudioEndpointState.Active)
        {
            if (timer.Elapsed >= _options.StateTimeout)
            {
                throw new TimeoutException(
                    $"Windows did not switch the {label} endpoint off within {_options.StateTimeout.TotalSeconds:0.#} s");
            }

            if (cancellationToken.WaitHandle.WaitOne(_options.PollInterval))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Takes a restored entry out of the journal; when that fails, the
    /// entry is reported as pending.
    /// </summary>
    private void Forget(Func<MicrophoneJournalState, MicrophoneJournalState> change, string label, List<string> pending)
    {
        // The journal applies the change itself; when the update fails, the entry is reported
        // pending so the caller's report shows it still needs handling.
        if (!_journal.TryUpdate(change))
        {
            Log(_journal.Problem ?? "the entry of " + label + " could not be taken out of the journal");
            pending.Add("the journal entry of " + label);
        }
    }

    /// <summary>
    /// Lower-case role names are what the journal stores and what Plan compares ordinally;
    /// GiveBackDefault parses them back ignoring case.
    /// </summary>
    private static string RoleText(AudioRole role) => role.ToString().ToLowerInvariant();

    /// <summary>
    /// Every message, including those written during a rollback, passes through here; a null hook
    /// means nothing is logged.
    /// </summary>
    private void Log(string line)
    {
        try
        {
            _options.Log?.Invoke(line);
        }
        catch (Exception)
        {
            // a logging hook must never stop the restore
        }
    }

    /// <summary>
    /// The default recording device of a role before the session, with its
    /// visible name; both are <see langword="null"/> when nothing is to be
    /// given back.
    /// </summary>
    /// <param name="Id">The ID of the endpoint; <see langword="null"/> when none.</param>
    /// <param name="Name">The visible name of the endpoint; otherwise <see langword="null"/>.</param>
    private readonly record struct DefaultDevice(string? Id, string? Name);
}
