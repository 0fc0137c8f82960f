/*
 * Decides whether the client's pointer is shown on a ghost instead of acting, from the local
 * person's mouse activity and the input guard's health, and it moves that ghost. OnPhysical
 * records presses, releases and movement with lock-free writes. When activity starts after a quiet
 * spell, it wakes a background thread that raises Started. The client's pointer calls take the
 * gate and ask IsHeld through Holding, then either draw on the ghost or return false so the caller
 * lets the pointer act. Begin sets the guest and clears everything recorded, while Reset clears
 * only the ghost's state.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Input;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// While the person at the PC is using the mouse, the client's pointer is shown on a ghost instead
/// of acting. The moment they stop, the ghost goes away and the pointer returns to the client.
///
/// When the ghost is up is decided by <see cref="IsHeld"/>.
/// </summary>
internal sealed class PointerHold : IDisposable
{
    /// <summary>How long a physical input holds the ghost.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(3);

    /// <summary>How long a pressed button holds the ghost at most.</summary>
    public static readonly TimeSpan ButtonLimit = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the input guard's self-check may fail before the guard counts as blind.
    /// </summary>
    public static readonly TimeSpan BlindAfter = TimeSpan.FromSeconds(2);

    private readonly IGhostPointer _ghost;
    private readonly Func<InputGuardHealth> _health;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;

    /// <summary>The guest whose pointer the ghost shows; read by the transport thread.</summary>
    private volatile string? _guest;

    /// Read by the transport thread, which is why these are not under <see cref="_gate"/>.
    private long _lastPhysical;
    /// <summary>
    /// Buttons counted as down, as presses minus releases and never below zero. Together with
    /// _lastPhysical, this count is written by OnPhysical and zeroed by Begin.
    /// </summary>
    private int _buttons;

    /// Whether the guard was blind when last asked.
    private int _blind;

    /// <summary>Raises <see cref="Started"/> off the thread that reported the physical input.</summary>
    private readonly Thread _teller;
    /// <summary>
    /// Starts true, though IsHeld still returns false until Begin supplies a guest.
    /// </summary>
    private volatile bool _whenBlind = true;
    private volatile bool _disposed;
    /// <summary>
    /// Auto-reset, so several wakes that come before the teller runs collapse into one Started.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    /// <summary>The person at the PC took the mouse.</summary>
    public event Action? Started;

    public PointerHold(IGhostPointer ghost, Func<InputGuardHealth> health, ILogger logger, TimeProvider? time = null)
    {
        _ghost = ghost ?? throw new ArgumentNullException(nameof(ghost));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = time ?? TimeProvider.System;

        // A background thread does not keep the process alive. This one loops until Dispose.
        _teller = new Thread(Tell) { IsBackground = true, Name = "Galnevia pointer hold", Priority = ThreadPriority.AboveNormal };
        _teller.Start();
    }

    /// <summary>The guest at the PC whose pointer is on the ghost, or <c>null</c>.</summary>
    public string? Guest => _guest;

    /// <summary>
    /// Whether the ghost is up — for the transport thread, which polls rather than being told.
    ///
    /// It is up while the person at the PC is using the mouse, or while the input guard cannot see the person
    /// and the hand-off asked to hold then.
    /// </summary>
    public bool IsHeld
    {
        get
        {
            // Without a guest nothing holds the ghost, not even a blind guard.
            if (_guest is null)
            {
                return false;
            }

            // Blind is asked even when the person's activity alone would hold, so a change in the
            // guard's health is logged on every poll.
            bool blind = Blind();

            long now = _time.GetTimestamp();
            return HeldByPerson(now) || (_whenBlind && blind);
        }
    }

    /// <summary>
    /// A hand-off to <paramref name="guest"/>, or to nobody for <c>null</c>: the ghost is taken down and the
    /// person's input so far is forgotten.
    ///
    /// <paramref name="whenBlind"/> says whether the ghost stays up while the input guard cannot see the person.
    /// </summary>
    public void Begin(string? guest, bool whenBlind = true)
    {
        lock (_gate)
        {
            string? clean = guest is null ? null : SessionPanelWords.Name(guest);

            // The same client with only the blind setting changed is not a new hand-off.
            if (clean is not null && clean == _guest && whenBlind != _whenBlind)
            {
                _whenBlind = whenBlind;
                return;
            }

            // Anything else is a full reset, including the same guest with the same setting.
            // Recorded input, the button count, the blind flag, the last point and the ghost all
            // start over. Clearing the blind flag means a guard that is still blind is logged
            // again at the next check.
            _guest = clean;
            _whenBlind = whenBlind;
            Volatile.Write(ref _lastPhysical, 0);
            Volatile.Write(ref _buttons, 0);
            Volatile.Write(ref _blind, 0);
            _last = null;
            _holding = false;
            _shown = 0;
            _ghost.Hide();
        }
    }

    /// <summary>
    /// The person at this PC touched the mouse or wheel.
    /// </summary>
    public void OnPhysical(PhysicalInputObservation observation)
    {
        if (_guest is null)
        {
            return; // Nobody to hold the ghost for, so there is nothing to gain from starting.
        }

        long now = _time.GetTimestamp();

        // Taken before this input is recorded, so it tells whether the ghost was already up. Only
        // a change from not held to held wakes the teller.
        bool held = HeldByPerson(now);
        if (!held)
        {
            // When the last one let go: clear whatever a swallowed release left behind, so the next physical
            // input does not begin on a count the person never saw.
            Volatile.Write(ref _buttons, 0);
        }

        switch (observation.Kind)
        {
            case PhysicalInputKind.PointerMove:
                Volatile.Write(ref _lastPhysical, now);
                break;
            case PhysicalInputKind.ButtonDown:
                Interlocked.Increment(ref _buttons);
                Volatile.Write(ref _lastPhysical, now);
                break;
            case PhysicalInputKind.ButtonUp:
                // A release with no matching press would take the count below zero, so it is put
                // back at zero instead.
                if (Interlocked.Decrement(ref _buttons) < 0)
                {
                    Volatile.Write(ref _buttons, 0);
                }

                Volatile.Write(ref _lastPhysical, now);
                break;

            // A Wheel observation refreshes the timestamp just as movement does, without touching
            // the button count.
            case PhysicalInputKind.Wheel:
                Volatile.Write(ref _lastPhysical, now);
                break;

            // Kinds not listed here record nothing and wake nobody.
            default:
                return;
        }

        // Checking Started first means no wake is spent when nobody listens.
        if (!held && Started is not null)
        {
            _wake.Set();
        }
    }
    /// <summary>
    /// Whether the last Holding call found the ghost up. It is guarded by _gate, and lets the ghost
    /// be hidden once, when the hold falls.
    /// </summary>
    private bool _holding;
    private readonly Lock _gate = new();
    /// <summary>
    /// Pointer events drawn on the ghost during the current hold, reported in the log line when it
    /// ends.
    /// </summary>
    private int _shown;
    private (int X, int Y)? _last;

    /// <summary>Says where the client's pointer now is — absolutely.</summary>
    public bool Point(int x, int y)
    {
        lock (_gate)
        {
            // Recorded before the hold check, so a point that arrives while the pointer acts still
            // gives later moves and presses their start.
            _last = (x, y);
            if (!Holding())
            {
                return false;
            }

            // Absolute, not relative: the pointer claimed this point on the client's virtual monitor, and
            // moving it by the difference between two claims instead would leave it anywhere at all.
            _ghost.Show(_guest!, x, y);
            _shown++;
            return true;
        }
    }

    /// <summary>Moves the ghost by the client's delta from its last point.</summary>
    public bool Move(int dx, int dy)
    {
        lock (_gate)
        {
            // Without a last point there is nothing to move from.
            if (_last is { } value)
            {
                (int X, int Y) next = (Math.Clamp(value.X + dx, short.MinValue, short.MaxValue),
                    Math.Clamp(value.Y + dy, short.MinValue, short.MaxValue));
                // The coordinates are clamped to the range of a short, so a last point at x 32760
                // moved by 20 stays at 32767. The clamped point becomes the new last point, even
                // while the pointer acts.
                _last = next;
            }

            if (!Holding())
            {
                return false;
            }

            if (_last is { } point)
            {
                _ghost.Show(_guest!, point.X, point.Y);
            }

            // Counted even when there was no last point and nothing was drawn.
            _shown++;
            return true;
        }
    }

    /// <summary>The client pressed or released a button.</summary>
    public bool Press(GhostMark mark)
    {
        lock (_gate)
        {
            if (!Holding())
            {
                return false;
            }

            // Where it said it was, not where the ghost happens to be — a click between two moves has
            // to land where the moves said it landed.
            if (_last is { } value)
            {
                _ghost.Show(_guest!, value.X, value.Y);
            }
            // The press reaches the ghost even without a last point, wherever the ghost then is.
            _ghost.Press(mark);

            _shown++;
            return true;
        }
    }

    /// <summary>Re-shows the last point, so a button flash does not land the ghost somewhere else.</summary>
    public void ShowLast()
    {
        lock (_gate)
        {
            string? guest = _guest;
            // Unlike the other pointer calls, this returns nothing and does not add to the shown
            // count.
            if (guest is null || !Holding())
            {
                return;
            }

            if (_last is { } value)
            {
                _ghost.Show(guest, value.X, value.Y);
            }
        }
    }

    /// <summary>The transport going away — close the ghost and forget everything said over it.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            // The guest, the person's recorded input and the blind setting are left alone, so the
            // hold itself carries over to the next transport.
            _last = null;
            _holding = false;
            _shown = 0;
            _ghost.Hide();
        }
    }

    /// <summary>
    /// Whether the ghost stands — and below that, when it lets go.
    ///
    /// <see cref="IsHeld"/> answers per event, and when it falls the ghost is taken down at once rather
    /// than when a point next arrives under it.
    /// </summary>
    private bool Holding()
    {
        // Every pointer method calls this under _gate. IsHeld is evaluated on each call, so the
        // hold can end between two events.
        if (IsHeld)
        {
            _holding = true;
            return true;
        }

        if (_holding)
        {
            // Runs once per hold, because _holding is cleared first. Later calls made while
            // nothing holds skip the hide and the log.
            _holding = false;
            _ghost.Hide();
            _logger.LogInformation("The pointer of the client acts again ({Shown} of its pointer events were shown on the ghost)", _shown);
            _shown = 0;
        }

        return false;
    }

    /// <summary>
    /// Whether a recent physical input, or a button still down, holds the ghost — written by
    /// <see cref="OnPhysical"/>, read by the transport thread.
    /// </summary>
    private bool HeldByPerson(long now)
    {
        long last = Volatile.Read(ref _lastPhysical);
        // Zero means no physical input since the last Begin.
        if (last == 0)
        {
            return false;
        }

        TimeSpan since = _time.GetElapsedTime(last, now);
        // Three seconds of quiet release the ghost, but a button counted as down stretches that to
        // thirty. A press 10 seconds ago whose release is not yet seen still holds. Movement 4
        // seconds ago with no button down does not.
        return since < Hold || (Volatile.Read(ref _buttons) > 0 && since < ButtonLimit);
    }

    /// <summary>
    /// Whether the input guard cannot see the person at the PC: it has no hooks, or its self-check has failed
    /// for <see cref="BlindAfter"/> or longer. Each change is logged.
    /// </summary>
    private bool Blind()
    {
        InputGuardHealth health = _health();

        // Not running counts as blind; a running guard is blind only once its self-check has failed long enough.
        bool blind = !health.Running || health.FailingFor is { } failing && failing >= BlindAfter;

        // Exchange stores the new state and returns the old one, so only a change is logged,
        // whichever thread asks.
        if (Interlocked.Exchange(ref _blind, blind ? 1 : 0) != (blind ? 1 : 0))
        {
            if (blind)
            {
                string why = health.Running ? "its self-check fails" : "it has no hooks";
                string what = _whenBlind
                    ? "the pointer of the client only points until it does"
                    : "the pointer of the client acts, and does not yield to a hand on the mouse until it does";
                _logger.LogWarning("The input guard does not see the person at the PC ({Why}): {What}", why, what);
            }
            else
            {
                _logger.LogInformation("The input guard sees the person at the PC again");
            }
        }

        return blind;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the wake, so the teller sees it as soon as it wakes, and returns.
        _disposed = true;
        _wake.Set();
        // Waits at most two seconds, so a Started handler still running after that is left on its
        // background thread.
        _teller.Join(TimeSpan.FromSeconds(2));
    }

    private void Tell()
    {
        while (true)
        {
            // Each wake raises Started once. The disposed check comes after the wait, so the wake
            // from Dispose ends the loop instead of raising.
            _wake.WaitOne();
            if (_disposed)
            {
                return;
            }

            RaiseStarted();
        }
    }

    /// <summary>A consumer failure says nothing about the sighting — the pointer has stopped being held either way.</summary>
    private void RaiseStarted()
    {
        try
        {
            Started?.Invoke();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Giving the pointer to the person at the PC failed");
        }
    }
}
