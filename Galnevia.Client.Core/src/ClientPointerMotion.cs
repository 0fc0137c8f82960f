/*
 * Counts pointer-motion activity on the client with Interlocked counters that the event,
 * correlation and send paths can bump from any thread. A thread-static route, set by
 * MovementScope, credits window matches, ready events and send outcomes to either the move
 * counters or the drag counters while a movement is open. Sample turns the running totals into one
 * paced log line. Live instead returns the change since the previous Live or Restart, under
 * _liveGate, and a capture change resets that baseline under the same gate.
 */
using System.Threading;
using Galnevia.Audio;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Input;
using Galnevia.Protocol;
using Galnevia.Transport;

namespace Galnevia.Client.Core;

/// <summary>
/// Client side of the pointer-motion diagnostic. Counts what the client saw each
/// display tick and splits the observed motion by the route that carried it to the host.
/// </summary>
public sealed class ClientPointerMotion
{
    /// <summary>
    /// Serialises Restart and Live, so the baseline (_previous, _since) and the epoch are always
    /// replaced together.
    /// </summary>
    readonly Lock _liveGate = new();
    readonly PointerTraceInterval _interval;
    /// <summary>
    /// Current only accepts one of these two instances, so a route that another ClientPointerMotion
    /// left on the thread is ignored here.
    /// </summary>
    readonly Route _move = new(), _drag = new();
    /// <summary>
    /// Handed out with every live sample; Restart marks it invalid and replaces it.
    /// </summary>
    LiveEpoch _life = new();

    /// <summary>1 while a ring of this client is captured, 0 while not, −1 unpublished.</summary>
    int _capture = -1;
    // Window state samples, counted apart from the motion totals.
    long _samples, _unknown, _notKey, _movesOptOut, _compared, _changed;
    /// <summary>
    /// Counted only while _capture is exactly 1, like the window state samples.
    /// </summary>
    long _eventRebounds;

    /// <summary>
    /// noWindow and otherWindow come from CheckWindow mismatches and the other four from Movement;
    /// Sample adds all six as its events total, and ReadCounts folds them into three categories.
    /// </summary>
    long _noWindow, _otherWindow, _zero, _settling, _fraction, _ready;
    /// <summary>
    /// Global host outcomes recorded by Sent, whether or not a route is open.
    /// </summary>
    long _sent, _refused;
    /// <summary>Display ticks seen by any event ring of this client, correlated or not.</summary>
    long _uiTicks;

    /// <summary>
    /// The clock only paces Sample lines; live intervals use the microsecond timestamps that
    /// callers pass to Restart and Live.
    /// </summary>
    internal ClientPointerMotion(TimeProvider clock)
    {
        _interval = new(clock);
    }

    /// <summary>Records whether a ring of this client owns the pointer at the moment of the tick.</summary>
    public void SetCaptured(bool held)
    {
        // Exchange returns the old value, so the first call, coming from −1, always restarts, and
        // repeating the current state restarts nothing.
        int next = held ? 1 : 0;
        using (_liveGate.EnterScope())
            if (Interlocked.Exchange(ref _capture, next) != next)
                // Counters accumulated before the change describe a state that no longer holds.
                // Restart under the reader lock — the exchange alone left a window where a
                // reader could snapshot the new state against counts accumulated in the old
                // one, producing a delta of the two observations' magnitudes.
                Restart(AudioClock.NowMicros());
    }

    /// <summary>Every display tick of an event ring of this client, correlated or not.</summary>
    public void WindowTick()
    {
        Interlocked.Increment(ref _uiTicks);
    }

    /// <summary>
    /// Compares the window correlation read for one display tick with the window the
    /// event was delivered to.
    /// </summary>
    /// <param name="owner">The window the event was delivered to, or null.</param>
    /// <param name="target">The window correlation read, or null when it read none.</param>
    public void CheckWindow(ICaptureWindow? owner, ICaptureWindow? target)
    {
        // An event with no delivery window is counted nowhere, not even as a mismatch.
        if (owner is null)
            return;
        // A match is decided by identity, not by equality.
        if (ReferenceEquals(owner, target))
        {
            // Same window: credit the open route, if any.
            Route? open = Current;
            if (open is not null)
                Interlocked.Increment(ref open.Routed);
            return;
        }
        if (target is null)
            Interlocked.Increment(ref _noWindow);
        else
            Interlocked.Increment(ref _otherWindow);
    }

    /// <summary>Classifies one motion event.</summary>
    public void Movement(bool hasDelta, bool settling, bool produced)
    {
        // A produced event counts as ready, both globally and on the open route, and skips the
        // filter buckets entirely.
        if (produced)
        {
            Interlocked.Increment(ref _ready);
            Route? open = Current;
            if (open is not null)
                Interlocked.Increment(ref open.Ready);
            return;
        }
        // Precedence: a zero delta counts as zero even when settling is set, and settling wins
        // over fraction only for a non-zero delta.
        if (!hasDelta)
            Interlocked.Increment(ref _zero);
        else if (settling)
            Interlocked.Increment(ref _settling);
        else
            // Non-zero integral the normaliser did not keep: sub-event refinement held, or a
            // fractional event whose sum stayed below a unit. Those are real motion arriving.
            Interlocked.Increment(ref _fraction);
    }

    /// <summary>
    /// Every send is counted globally; the route counters move only while a MovementScope of this
    /// instance is open on the calling thread.
    /// </summary>
    internal void Sent(bool accepted)
    {
        if (accepted)
            Interlocked.Increment(ref _sent);
        else
            Interlocked.Increment(ref _refused);
        Route? open = Current;
        if (open is not null)
        {
            if (accepted)
                Interlocked.Increment(ref open.Sent);
            else
                Interlocked.Increment(ref open.Refused);
        }
    }

    /// <summary>
    /// Emits a diagnostic round. Silent while nothing has happened, so a control that has
    /// never seen input does not add lines to every log.
    /// </summary>
    internal void Sample(SessionId session, ulong ping, Action<string> trace)
    {
        // Before capture is published, and with nothing sent or refused, the method returns before
        // the pacing check.
        int held = Volatile.Read(ref _capture);
        long sent = Interlocked.Read(ref _sent);
        long refused = Interlocked.Read(ref _refused);
        if (held < 0 && sent == 0 && refused == 0)
            return;
        // Whether a line is due is decided by PointerTraceInterval from ping; a call that is not
        // due writes nothing.
        if (!_interval.Due(ping))
            return;

        string line = $"Pointer motion client session={session} ping={ping}"
            + $" sent={sent} refused={refused}";
        // Without a published capture state, only the send counts are printed.
        if (held >= 0)
        {
            long missed = Interlocked.Read(ref _noWindow);
            long elsewhere = Interlocked.Read(ref _otherWindow);
            long zero = Interlocked.Read(ref _zero);
            long settling = Interlocked.Read(ref _settling);
            long fractional = Interlocked.Read(ref _fraction);
            long ready = Interlocked.Read(ref _ready);
            // Example: missed 1, elsewhere 2, zero 3, settling 0, fractional 4 and ready 10 print
            // events=20.
            long events = missed + elsewhere + zero + settling + fractional + ready;
            line += $" held={held} uiTicks={Interlocked.Read(ref _uiTicks)}"
                + $" events={events} noWindow={missed} otherWindow={elsewhere}"
                + $" zero={zero} settling={settling} fractional={fractional} ready={ready}"
                + Routes();
        }
        try
        {
            trace(line);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A diagnostic line is never worth disturbing the session that produced it.
        }
    }

    /// <summary>Observed counters at one instant.</summary>
    readonly record struct Counts(long Ticks, long Elsewhere, long Filtered, long Ready, long Sent, long Refused);

    /// <summary>
    /// Elsewhere is noWindow plus otherWindow, and Filtered is zero plus settling plus fraction,
    /// matching the LiveMouseReading categories.
    /// </summary>
    Counts ReadCounts() => new(
        Interlocked.Read(ref _uiTicks),
        Interlocked.Read(ref _noWindow) + Interlocked.Read(ref _otherWindow),
        Interlocked.Read(ref _zero) + Interlocked.Read(ref _settling) + Interlocked.Read(ref _fraction),
        Interlocked.Read(ref _ready),
        Interlocked.Read(ref _sent),
        Interlocked.Read(ref _refused));

    /// <summary>Baseline and epoch under one gate (see <c>ClientDecodeProfile.Restart</c>).</summary>
    internal void Restart(long now)
    {
        using (_liveGate.EnterScope())
        {
            // The old epoch is invalidated before it is replaced, so samples already issued
            // against it can be recognised as stale.
            _life.Valid = false;
            _life = new();
            // With this baseline, the next Live reports only counts that accrued after now.
            _previous = ReadCounts();
            _since = now;
        }
    }

    /// <summary>Capture state, counters and elapsed time from one instant (see <see cref="LiveMouseReading"/>).</summary>
    internal LiveSample<LiveMouseReading> Live(long now, bool paused)
    {
        using (_liveGate.EnterScope())
        {
            Counts current = ReadCounts();
            Counts was = _previous;
            // _since is null until the first Restart or Live, and then falls back to now, giving a
            // zero interval. Microseconds divided by 1000 give milliseconds: a since of 1_000 and
            // a now of 2_501_000 give 2500.
            double interval = ((now - _since.GetValueOrDefault(now)) / 1_000.0);
            // The baseline advances even when the reading is rejected below, so counts from a
            // paused or bad interval are dropped, not carried into the next one.
            _previous = current;
            _since = now;
            // −1 maps to null (unknown), 0 maps to false and 1 maps to true.
            bool? capturedNow = _capture >= 0 ? _capture != 0 : null;
            // A negative interval breaks the one-clock invariant; an overlong one would
            // credit stale counts to this interval.
            bool bad = paused || interval < 0 || interval > 2500;
            // A rejected interval reports zero length, unknown capture and no counts, and keeps
            // Paused, so its condition reads Paused or Unavailable.
            LiveMouseReading reading = bad ? new(0, null, 0, 0, 0, 0, 0, 0, paused)
                : new(interval, capturedNow,
                    current.Ticks - was.Ticks,
                    current.Elsewhere - was.Elsewhere,
                    current.Filtered - was.Filtered,
                    current.Ready - was.Ready,
                    current.Sent - was.Sent,
                    current.Refused - was.Refused, false);
            // The current epoch goes out with the reading, so a later Restart invalidates it.
            return new(_life, now, reading);
        }
    }

    long? _since;
    Counts _previous;

    /// <summary>Counters of one interaction kind, move or drag.</summary>
    sealed class Route
    {
        /// <summary>
        /// Fields, so that Interlocked can take them by reference. Seen is raised by MovementScope,
        /// Routed by CheckWindow, Ready by Movement, and Sent and Refused by Sent.
        /// </summary>
        public long Seen, Routed, Ready, Sent, Refused;

        public string Format(string kind)
        {
            // Each counter is prefixed with the kind; for example, "move" yields " moveSeen=3
            // moveRouted=2 moveReady=1 moveSent=1 moveRefused=0".
            return string.Concat(" ", kind, "Seen=", Interlocked.Read(ref Seen),
                " ", kind, "Routed=", Interlocked.Read(ref Routed),
                " ", kind, "Ready=", Interlocked.Read(ref Ready),
                " ", kind, "Sent=", Interlocked.Read(ref Sent),
                " ", kind, "Refused=", Interlocked.Read(ref Refused));
        }
    }

    // Thread-local: correlation on the other queue is continuing a display tick that
    // has not finished, and must not write its classifications to the wrong route.
    [ThreadStatic]
    static Route? s_route;

    /// <summary>The route a queue-correlation tick is running under, or null.</summary>
    Route? Current
    {
        get
        {
            // The static is shared by every instance on the thread, so it is accepted only when it
            // is this instance's move or drag route.
            Route? r = s_route;
            return r is not null && (ReferenceEquals(r, _move) || ReferenceEquals(r, _drag)) ? r : null;
        }
    }

    /// <summary>Brackets one movement's correlation and emission under its route.</summary>
    public MovementScope BeginMovement(bool dragging)
    {
        // The returned scope must be disposed on the same thread, usually through a using
        // statement.
        return new(this, dragging);
    }

    /// <param name="isKey">Whether the window owned keyboard input at the display tick.</param>
    /// <param name="acceptsMoves">Whether the window reports move events to this process.</param>
    /// <param name="numberChanged">
    /// Whether the event number moved, with <c>null</c> when there was nothing to compare it against.
    /// </param>
    public void WindowState(bool? isKey, bool? acceptsMoves, bool? numberChanged)
    {
        // Window state is recorded only while capture is held (1); a released or unpublished state
        // drops the sample.
        if (Volatile.Read(ref _capture) != 1)
            return;
        Interlocked.Increment(ref _samples);
        // The flags are counted independently, so one sample can raise several counters; a null
        // isKey counts as unknown but never as notKey.
        if (isKey is null || acceptsMoves is null)
            Interlocked.Increment(ref _unknown);
        if (isKey == false)
            Interlocked.Increment(ref _notKey);
        if (acceptsMoves == false)
            Interlocked.Increment(ref _movesOptOut);
        // changed can only rise together with compared, so numberChanged never exceeds
        // numberCompared.
        if (numberChanged is not null)
            Interlocked.Increment(ref _compared);
        if (numberChanged == true)
            Interlocked.Increment(ref _changed);
    }

    /// <summary>One of this ring's events was posted to its window again, inside itself.</summary>
    public void EventRebound()
    {
        if (Volatile.Read(ref _capture) == 1)
            Interlocked.Increment(ref _eventRebounds);
    }

    string Routes()
    {
        string result = "";
        // A route that never carried an event prints nothing: a diagnostic for a feature
        // off in this session should not add zeros to every round of every session.
        if (Interlocked.Read(ref _move.Seen) != 0 || Interlocked.Read(ref _drag.Seen) != 0)
        {
            result = _move.Format("move") + _drag.Format("drag");
        }
        // The window-state and rebound sections are appended independently of the route section,
        // each only when it is non-zero.
        long samples = Interlocked.Read(ref _samples);
        if (samples > 0)
        {
            result += " windowSamples=" + samples
                + " windowUnknown=" + Interlocked.Read(ref _unknown)
                + " notKey=" + Interlocked.Read(ref _notKey)
                + " movesOptOut=" + Interlocked.Read(ref _movesOptOut)
                + " numberCompared=" + Interlocked.Read(ref _compared)
                + " numberChanged=" + Interlocked.Read(ref _changed);
        }
        long rebounds = Interlocked.Read(ref _eventRebounds);
        if (rebounds > 0)
            result += " eventRebounds=" + rebounds;
        return result;
    }

    /// <summary>
    /// Restores the previous route on <see cref="Dispose"/>. <b>This scope must be disposed
    /// on the thread that entered it</b> — the route is thread-local, and disposing on another
    /// thread restores that thread's variable instead and leaves the entry's route stuck.
    /// A ref struct makes that expressible for callers that stay on one method; it cannot
    /// make a thread hop through an <c>await</c> safe, so none exists across one.
    /// </summary>
    public readonly ref struct MovementScope
    {
        readonly Route? _before;
        readonly bool _entered;

        internal MovementScope(ClientPointerMotion meter, bool dragging)
        {
            // Saving the outer route lets nested scopes restore it; a drag scope opened inside a
            // move scope returns the thread to move on dispose.
            _before = s_route;
            // A default-constructed scope leaves _entered false, so its Dispose leaves the
            // thread's route untouched.
            _entered = true;
            Route next = dragging ? meter._drag : meter._move;
            s_route = next;
            // Seen counts every correlation of this interaction, attributed or not. Routed
            // counts only attributions.
            Interlocked.Increment(ref next.Seen);
        }

        public void Dispose()
        {
            if (_entered)
                s_route = _before;
        }
    }
}
