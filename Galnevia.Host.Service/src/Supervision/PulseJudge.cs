/*
 * Keeps the streamer's latest pulse and turns it into one verdict per check. The verdict is hung
 * when pulses stop arriving, blind when every stream has gone stale while input still arrives, and
 * fine otherwise. Note records a pulse and restarts the silence count, HeldUntil restarts the
 * count alone, and Check reads both. Detail holds the text of the last hung or blind verdict.
 */
using System.Globalization;
using System.Linq;
using Galnevia.Diagnostics;
using Galnevia.Host.Runtime.Supervisor;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The verdicts the service takes off the pulses of the streamer: the hung rule (silence, <see cref="PulseSilence"/>) and the blind rule (see <see cref="StreamerPulse"/>).
/// </summary>
public sealed class PulseJudge {
    private readonly SupervisorOptions _options;
    private readonly PulseSilence _silence;
    /// <summary>
    /// Makes the blind verdict fire once per blind spell. It is set when Blind is returned and
    /// cleared by the first check that finds a pulse not blind.
    /// </summary>
    private bool _blindTold;

    /// <summary>
    /// The last pulse the streamer left, <see langword="null"/> when none has come yet.
    /// </summary>
    public StreamerPulse? Last { get; private set; }

    /// <summary>
    /// Why the last <see cref="PulseVerdict.Hung"/> or <see cref="PulseVerdict.Blind"/> verdict was given, for the report of a restart.
    /// </summary>
    public string Detail { get; private set; } = string.Empty;

    /// <summary>
    /// Sets up the judge with its timing and the clock it is checked against.
    /// </summary>
    public PulseJudge(SupervisorOptions options, TimeProvider clock) {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(clock);
        // The silence watch is built from PulseTimeout and three check intervals. The judge only
        // asks it IsSilent and restarts it with Beat.
        _silence = new PulseSilence(options.PulseTimeout, 3 * options.PulseCheckInterval, clock);
    }

    /// <summary>
    /// Hears a pulse.
    /// </summary>
    /// <param name="pulse">The pulse.</param>
    /// <param name="timestamp">When it arrived.</param>
    public void Note(StreamerPulse pulse, long timestamp) {
        ArgumentNullException.ThrowIfNull(pulse);
        // Each pulse replaces the last one whole; only the newest pulse is ever judged.
        Last = pulse;
        _silence.Beat(timestamp);
    }

    /// <summary>
    /// Counts the silence anew from the given time, without a pulse.
    /// </summary>
    /// <param name="timestamp">The time the silence is counted from.</param>
    public void HeldUntil(long timestamp) => _silence.Beat(timestamp);

    /// <summary>
    /// Judges the pulses: <see cref="PulseVerdict.Hung"/> when the streamer has gone silent, <see cref="PulseVerdict.Blind"/> once when the pulse turns blind, until it is no longer blind.
    /// </summary>
    public PulseVerdict Check() {
        // Silence is read first, but a judge that has never heard a pulse returns Fine. It
        // therefore never calls a streamer hung before its first pulse.
        var silent = _silence.IsSilent();
        var pulse = Last;
        if (pulse == null) {
            return PulseVerdict.Fine;
        }

        // Hung is returned on every check while the silence lasts, not once, and Detail is
        // rewritten each time. _blindTold is left as it was.
        if (silent) {
            Detail = string.Create(CultureInfo.InvariantCulture, $"its pulse stopped ({_options.PulseTimeout.TotalSeconds:0} s) while the process lives");

            return PulseVerdict.Hung;
        }

        // A pulse that is not blind re-arms the blind verdict for the next blind spell.
        if (!IsBlind(pulse)) {
            _blindTold = false;
            return PulseVerdict.Fine;
        }

        if (_blindTold) {
            return PulseVerdict.Fine;
        }

        _blindTold = true;
        // Min cannot meet an empty list, because IsBlind required at least one stream. With
        // streams aged 12 and 15 s and input 2.1 s ago, the text reads "for 12 s while the client
        // works, 2.1 s ago last".
        Detail = string.Create(CultureInfo.InvariantCulture, $"no stream of the active session has taken a picture for {pulse.Streams.Min(s => s.Seconds):0} s while the client works, {pulse.InputSeconds:0.#} s ago last");

        return PulseVerdict.Blind;
    }

    /// <summary>
    /// The blind rule of one pulse: the state is active and input arrived lately enough, yet no stream has updated its picture for too long; an empty stream set or missing input stays fine.
    /// </summary>
    /// <param name="pulse">The pulse.</param>
    /// <returns>Whether the pulse shows a blind form.</returns>
    private bool IsBlind(StreamerPulse pulse) {
        // The state must be exactly "Active", and every stream must be stale. With BlindAfter at
        // 10 s, ages 12 and 15 are blind, but 12 and 3 are not. Input must be present and no older
        // than BlindInputWithin.
        return string.Equals(pulse.State, ActiveState, StringComparison.Ordinal) &&
            pulse.Streams.Count > 0 &&
            pulse.Streams.All(s => s.Seconds >= _options.BlindAfter.TotalSeconds) &&
            pulse.InputSeconds is { } input &&
            input <= _options.BlindInputWithin.TotalSeconds;
    }

    /// <summary>
    /// The state word the blind rule waits for.
    /// </summary>
    private static readonly string ActiveState = "Active";
}
