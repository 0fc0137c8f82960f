/*
 * Tracks a stall state for each stream from periodic samples and from client input, and turns it
 * into began, goes-on and ended events that StallText renders as log lines and client texts.
 * NoteInput counts user input against the stream the pointer was last on. Tick passes every sample
 * to its Track twice: first to take the new counters, then to judge it against the newest picture
 * time of all streams. Close ends any standing stall and forgets everything, and every public call
 * holds one lock over the tracks, the held keys and the pointer monitor. Times are in
 * milliseconds.
 */
using System.Globalization;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Seconds is the time since the stream's last new picture, Repeats how often the last picture went
/// out again since then, Inputs the input counted so far, and InputAgo the seconds since the last
/// input, or -1 if there was none.
/// </summary>
internal readonly record struct StallChange(byte StreamId, StallStep Step,
    StreamStallCause Cause, double Seconds, long Repeats, int Inputs, double InputAgo);

internal sealed class StallWatch
{
    /// <summary>
    /// Milliseconds without a new picture before a stream can stall; counted input must also be at
    /// least this old before it counts as unanswered.
    /// </summary>
    public const int AfterMs = 3000;

    /// <summary>Wie oft ein Stillstand, der noch anhält, erneut gemeldet wird.</summary>
    public const int RepeatMs = 10000;

    /// <summary>Wenigstens so viele Schritte eines Benutzers am selben Fenster muss es geben.</summary>
    public const int LeastSteps = 3;

    /// <summary>
    /// Button presses, relative moves, text and first key presses needed before they count as
    /// unanswered, next to LeastSteps for pointer moves.
    /// </summary>
    public const int LeastPresses = 8;

    private readonly object _gate = new();
    private readonly Dictionary<byte, Track> _tracks = [];
    private readonly HashSet<ushort> _heldKeys = [];
    /// <summary>
    /// Inputs without their own position are counted on this monitor; Tick sets it to the first
    /// stream it sees.
    /// </summary>
    private byte? _pointerOn;

    public void NoteInput(long now, SessionMessage message)
    {
        lock (_gate)
        {
            switch (message)
            {
                case PointerAbsMessage pointer:
                    _pointerOn = pointer.MonitorId;
                    Note(now, pointer.MonitorId, pointed: true);
                    break;

                case PointerPositionMessage position:
                    _pointerOn = position.MonitorId;
                    Note(now, position.MonitorId, pointed: true);
                    break;

                // A pressed button with a position moves the pointer's monitor but counts as other
                // input, not as pointing.
                case ButtonAtMessage { Down: true, HasPosition: true } button:
                    _pointerOn = button.MonitorId;
                    Note(now, button.MonitorId, pointed: false);
                    break;

                // Relative moves, text and buttons without a position count against the last known
                // monitor; button releases count nothing.
                case ButtonAtMessage { Down: true } or PointerRelMessage or PointerRelEpochMessage or TextInputMessage:
                    Note(now, _pointerOn, pointed: false);
                    break;

                case ButtonMessage { Down: true }:
                    Note(now, _pointerOn, pointed: false);
                    break;

                // A breaking key only releases it; a press counts once until that release, so
                // repeats of a held key and lone modifiers add nothing.
                case KeyMessage key:
                    if ((key.Flags & KeyFlags.Up) != 0)
                    {
                        _heldKeys.Remove(key.ScanCode);
                        break;
                    }
                    if (key is { } pressed && !IsModifier(key.ScanCode) && _heldKeys.Add(key.ScanCode))
                    {
                        Note(now, _pointerOn, pointed: false);
                    }
                    break;
            }
        }
    }

    private void Note(long now, byte? monitor, bool pointed)
    {
        // Input for a stream without a track, or before any pointer monitor is known, is dropped.
        if (monitor is byte id && _tracks.TryGetValue(id, out var track)) track.Note(now, pointed);
    }

    /// <summary>
    /// Strg, Alt, Umschalt und die Windows-Tasten tun am Bildgeber selbst
    /// nichts, wenn sie allein kommen.
    /// </summary>
    private static bool IsModifier(ushort scanCode) => scanCode is
        29 or 42 or 54 or
        56 or 91 or 92;

    public IReadOnlyList<StallChange> Tick(long now, IReadOnlyList<StallSample> samples, bool guardFailing)
    {
        lock (_gate)
        {
            var changes = new List<StallChange>();

            foreach (var sample in samples)
            {
                // A new stream only takes its first counters as a baseline here, so they cannot
                // look like a change.
                if (!_tracks.TryGetValue(sample.StreamId, out var track))
                {
                    _tracks[sample.StreamId] = new Track(sample, now);
                    _pointerOn ??= sample.StreamId;
                    continue;
                }

                track.Take(sample, now, changes);
            }

            // Newest picture time across all tracks; Judge drops other input once any screen
            // changed after it.
            var latest = _tracks.Count > 0 ? _tracks.Values.Max(t => t.LastPicture) : 0;
            foreach (var sample in samples)
            {
                var track = _tracks[sample.StreamId];
                // Only the stream the pointer is on can be blamed on blind hooks.
                track.Judge(now, sample, latest, guardFailing &&
                    _pointerOn is byte pointed && sample.StreamId == pointed, changes);
            }

            return changes;
        }
    }

    public IReadOnlyList<StallChange> Close(long now)
    {
        lock (_gate)
        {
            var changes = new List<StallChange>();
            foreach (var (id, track) in _tracks) track.End(id, now, changes);
            _tracks.Clear();
            _heldKeys.Clear();
            _pointerOn = null;
            return changes;
        }
    }

    private sealed class Track
    {
        private long _seen;
        private int _rebuilds;
        private int _losses;
        private long _sent;
        private long _sentAtLastSeen;
        private bool _lost;

        /// <summary>
        /// -1 means no input of that kind since the last restart.
        /// </summary>
        private long _firstPointing = -1, _firstOther = -1, _lastInput = -1;
        private int _pointing, _others;

        private bool _standing;
        private StreamStallCause _cause;
        private long _told;

        public long LastSeen { get; private set; }

        /// <summary>Time of the last new picture, or -1 if none was seen yet.</summary>
        public long LastPicture { get; private set; } = -1;

        public Track(StallSample first, long now)
        {
            _seen = first.Seen;
            _rebuilds = first.Rebuilds;
            _losses = first.Losses;
            _sent = first.Sent;
            _sentAtLastSeen = first.Sent;
            LastSeen = now;
        }

        public void Note(long now, bool pointed)
        {
            if (pointed)
            {
                _firstPointing = _pointing == 0 ? now : _firstPointing;
                _pointing++;
            }
            else
            {
                _firstOther = _others == 0 ? now : _firstOther;
                _others++;
            }
            _lastInput = now;
        }

        public void Take(StallSample sample, long now, List<StallChange> changes)
        {
            _sent = sample.Sent;

            // A change in the rebuild or loss counters marks capture as lost until the next new
            // picture or stop clears it.
            if (sample.Rebuilds != _rebuilds || sample.Losses != _losses)
            {
                _rebuilds = sample.Rebuilds;
                _losses = sample.Losses;
                _lost = true;
            }

            // A stopped stream ends any stall and restarts its clock, so once it runs again it
            // needs AfterMs before it can stall.
            if (!sample.Running)
            {
                End(sample.StreamId, now, changes);
                Restart(sample, now);
                return;
            }

            // A new picture ends the stall and clears the lost mark and counted input.
            if (sample.Seen != _seen)
            {
                LastPicture = now;
                End(sample.StreamId, now, changes);
                Restart(sample, now);
            }
        }

        public void Judge(long now, StallSample sample, long latest, bool guardBlind, List<StallChange> changes)
        {
            if (!sample.Running) return;

            if (_standing)
            {
                // A standing stall is only repeated every RepeatMs, and no cause is judged again
                // until End.
                if (now - _told >= StallWatch.RepeatMs)
                {
                    _told = now;
                    changes.Add(Change(sample.StreamId, StallStep.GoesOn, now));
                }
                return;
            }

            // For example, a first press at 5000 is given up when another screen showed a new
            // picture at 5200.
            if (_others > 0 && latest > _firstOther)
            {
                _others = 0;
                _firstOther = -1;
            }
            if (_pointing > 0 && !sample.AnswersPointer)
            {
                _pointing = 0;
                _firstPointing = -1;
            }

            if (now - LastSeen < StallWatch.AfterMs) return;

            // Lost capture ranks before blind hooks, and both before unanswered input; with none
            // of them a still screen is not reported.
            var cause = _lost
                ? StreamStallCause.CaptureLost
                : guardBlind ? StreamStallCause.InputBlind
                : Unanswered(now) ? StreamStallCause.NoAnswer
                : StreamStallCause.Over;

            if (cause != StreamStallCause.Over)
            {
                _standing = true;
                _cause = cause;
                _told = now;
                changes.Add(Change(sample.StreamId, StallStep.Began, now));
            }
        }

        public void End(byte id, long now, List<StallChange> changes)
        {
            if (!_standing) return;
            changes.Add(Change(id, StallStep.Ended, now));
            _standing = false;
        }

        private void Restart(StallSample sample, long now)
        {
            _seen = sample.Seen;
            _sentAtLastSeen = sample.Sent;
            LastSeen = now;
            _lost = false;
            ForgetInput();
        }

        /// <summary>
        /// Example: three pointer moves from 2000 on count as unanswered at 5000, since 5000 - 2000
        /// reaches AfterMs.
        /// </summary>
        private bool Unanswered(long now) =>
            _pointing >= StallWatch.LeastSteps && now - _firstPointing >= StallWatch.AfterMs ||
            _others >= StallWatch.LeastPresses && now - _firstOther >= StallWatch.AfterMs;

        private void ForgetInput()
        {
            _pointing = 0;
            _others = 0;
            _firstPointing = -1;
            _firstOther = -1;
            _lastInput = -1;
        }

        /// <summary>
        /// With LastSeen 1000 and now 14000, Seconds is 13.0; Repeats is never below zero.
        /// </summary>
        private StallChange Change(byte streamId, StallStep step, long now) => new(
            streamId, step, _cause,
            (now - LastSeen) / 1000.0,
            Math.Max(0, _sent - _sentAtLastSeen),
            _pointing + _others,
            _lastInput < 0 ? -1 : (now - _lastInput) / 1000.0);
    }
}

internal static class StallText
{
    public static string Name(StreamStallCause cause) => cause switch
    {
        StreamStallCause.NoAnswer => "no-answer",
        StreamStallCause.InputBlind => "input-blind",
        StreamStallCause.CaptureLost => "capture-lost",
        _ => "not-explained",
    };

    /// <summary>
    /// Parts are joined by "; ", and the input, hooks, scene and capture parts appear only when
    /// they have content.
    /// </summary>
    public static string Line(StallChange change, string guard, string scene, string capture)
    {
        var heading = change.Step switch
        {
            StallStep.Began => $"Stream {change.StreamId} stands: nothing new from the screen for {change.Seconds.ToString("F1", CultureInfo.InvariantCulture)} s",
            StallStep.GoesOn => $"Stream {change.StreamId} still stands after {change.Seconds.ToString("F1", CultureInfo.InvariantCulture)} s",
            _ => $"Stream {change.StreamId} goes on after {change.Seconds.ToString("F1", CultureInfo.InvariantCulture)} s",
        };

        var parts = new List<string> { heading + " (" + Why(change.Cause) + ")" };
        if (change.Inputs > 0) parts.Add($"{change.Inputs} input events without an answer, the last {change.InputAgo.ToString("F1", CultureInfo.InvariantCulture)} s ago");
        parts.Add($"the last picture went out {change.Repeats.ToString(CultureInfo.InvariantCulture)} more times");
        if (guard.Length > 0) parts.Add("hooks: " + guard);
        if (scene.Length > 0) parts.Add(scene);
        if (capture.Length > 0) parts.Add("capture: " + capture);

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Ended events give an empty client text.
    /// </summary>
    public static string ForClient(StallChange change, string guard) => change.Step switch
    {
        StallStep.Ended => string.Empty,
        _ => guard.Length > 0 ? Why(change.Cause) + "; hooks: " + guard : Why(change.Cause),
    };

    private static string Why(StreamStallCause cause) => cause switch
    {
        StreamStallCause.NoAnswer => "the input of the client got no answer",
        StreamStallCause.InputBlind => "the hooks do not show the self-check",
        StreamStallCause.CaptureLost => "the capture was lost",
        _ => "not explained",
    };
}
