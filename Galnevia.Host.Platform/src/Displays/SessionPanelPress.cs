/*
 * Decides whether a left-button, touch or pen click on the stop button is a real hardware click,
 * by combining the window's messages with what the low-level mouse hook saw. HookDown and HookUp
 * are fed from the hook and store each edge with its millisecond stamp. WindowDown/WindowUp and
 * PointerDown/PointerUp are fed from window messages, and the mouse pair matches message times to
 * those stamps. A down sets a press latch that the next hardware up reads and clears. Refusals go
 * to the optional callback, and flags keep a press and its release from being reported twice.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// What the low-level mouse hook saw for one edge on the button:
/// whether it saw one at the message's time, and the flag word it had.
/// </summary>
internal readonly record struct SessionPanelHookEdge(
    /// <summary>Whether the hook saw an edge at the very moment the
    /// message it matches was created: both come from one mouse
    /// event, so the times are the same milliseconds.</summary>
    bool Seen,

    /// <summary>The hook's <c>flags</c> word for that edge, when it
    /// could be kept. Only read when <see cref="Seen"/>.</summary>
    uint? Flags);

/// <summary>
/// The source Windows says made one message on a mouse or pointer
/// button. It is evidence for a person reading a refused press.
/// </summary>
public readonly record struct SessionPanelPressSource(
    /// <summary>The source code from <c>GetCurrentInputMessageSource</c>,
    /// when Windows could answer.</summary>
    uint? Origin,

    /// <summary>The device from the same answer, when there is one.</summary>
    uint? Device,

    /// <summary>The pointer type when the message is a touch or pen one;
    /// a mouse message has none.</summary>
    uint? Pointer)
{
    /// <summary>The source the way a log line reads it.</summary>
    public string Text
    {
        // Builds one phrase. For example, origin 1 with device 2 and no pointer reads "origin 1
        // (hardware), device 2 (mouse), a mouse message". With no origin, the device is not shown
        // at all.
        get
        {
            string device = Device is uint bits
                ? $"{bits} ({DeviceName(bits)})"
                : "not said";
            string source = Origin is uint origin
                ? $"origin {origin} ({OriginName(origin)}), device {device}"
                : "Windows did not say";
            return source + (Pointer is uint pointer
                ? $", pointer {pointer} ({PointerName(pointer)})"
                : ", a mouse message");
        }
    }

    /// <summary>
    /// The names come only from these arms; any other value reads as unknown.
    /// </summary>
    private static string OriginName(uint origin) => origin switch
    {
        0 => "unavailable",
        1 => "hardware",
        2 => "injected",
        4 => "system",
        _ => "unknown",
    };

    /// <summary>
    /// A value that matches no single arm, such as a combination of two listed codes, reads as
    /// unknown.
    /// </summary>
    private static string DeviceName(uint device) => device switch
    {
        0 => "unavailable",
        1 => "keyboard",
        2 => "mouse",
        4 => "touch",
        8 => "pen",
        16 => "touchpad",
        _ => "unknown",
    };

    private static string PointerName(uint pointer) => pointer switch
    {
        1 => "generic",
        2 => "touch",
        3 => "pen",
        4 => "mouse",
        5 => "touchpad",
        _ => "unknown",
    };
}

/// <summary>
/// One press that was refused, said with everything Windows and the
/// hook said about it, so the log is not only the outcome.
/// </summary>
/// <param name="Reason">Why it was refused.</param>
/// <param name="Source">Windows' own account of how the button event
/// was delivered, when it said it.</param>
/// <param name="Hooked">Whether the refusal concerns a mouse message,
/// which the hook can account for; false for a pointer message.</param>
/// <param name="Press">The hook's account of the press, when the
/// refusal concerns one.</param>
/// <param name="Release">The hook's account of the release, when the
/// release was the message.</param>
internal sealed record SessionPanelRefusal(
    SessionPanelRefusalReason Reason,
    SessionPanelPressSource Source,
    bool Hooked,
    SessionPanelHookEdge? Press,
    SessionPanelHookEdge? Release);

/// <summary>
/// The rule for a press on the indicator's own stop button.
///
/// Only a message Windows says came from hardware may press or
/// release the button. A press counts when it lands on the button
/// while the button is armed, and a stop needs the release after it
/// on that same button. For a mouse, the low-level mouse hook's flag
/// words for the same down and up edges then decide whether the click
/// was physical. A touch or pen press follows the same press and
/// release rule without hook flags. Every refused press on the button
/// is reported once.
/// </summary>
internal sealed class SessionPanelPress
{
    /// <summary>
    /// Used as a mask over the hook's flags word: IsInjected counts an edge as injected when any of
    /// these bits is set.
    /// </summary>
    private const uint Injected = 3;

    /// <summary>
    /// The press latch: true between an accepted hardware down on the armed button and the next
    /// hardware up.
    /// </summary>
    private bool _pressed;
    /// <summary>
    /// Holds the hook flags matched to the latched down, or null when no hook edge had the same
    /// stamp.
    /// </summary>
    private uint? _pressDownFlags;
    /// <summary>
    /// True from a non-injected hook down until the next non-injected hook up; HookUp keeps an up's
    /// flags only within that span.
    /// </summary>
    private bool _waitingForUp;
    /// <summary>
    /// _down and _up are the last hook edges with their stamps. Flags are null when two edges
    /// shared a stamp, or, for _up, when no physical down was waiting.
    /// </summary>
    private (int Time, uint? Flags)? _down;
    private (int Time, uint? Flags)? _up;
    /// <summary>
    /// Keeps every hook up with its flags as they came, used only to describe a release in a
    /// refusal.
    /// </summary>
    private (int Time, uint Flags)? _seenUp;
    /// <summary>
    /// The hook's account of the accepted down, reused in the refusal for its release.
    /// </summary>
    private SessionPanelHookEdge _pressEdge;
    private readonly Action<SessionPanelRefusal>? _refused;
    // One refusal per press on the button, so its release does not
    // say it again.
    private bool _otherDownTold;
    /// <summary>
    /// Set when a hardware down on the button was already refused, so its release adds no
    /// NoPressOnButton report.
    /// </summary>
    private bool _physicalDownTold;

    public SessionPanelPress(Action<SessionPanelRefusal>? refused = null)
    {
        _refused = refused;
    }

    /// <summary>Records the hook's left-button-down edge at its
    /// millisecond stamp (system time, the scale mouse messages use).</summary>
    public void HookDown(int time, uint flags)
    {
        // Two edges at one stamp cannot be told apart, so no flags are
        // kept for that stamp.
        _down = (time, _down is (var stamp, _) && stamp == time ? null : flags);
        // Only a physical press clears the latch and waits for its up.
        if (IsInjected(flags))
        {
            return;
        }
        // A physical hook down drops any latch left from an earlier press.
        _pressed = false;
        _pressDownFlags = null;
        _waitingForUp = true;
    }

    /// <summary>Records the hook's left-button-up edge at its
    /// millisecond stamp.</summary>
    public void HookUp(int time, uint flags)
    {
        // Example: two ups at stamp 500 in a row store null the second time. An up with no
        // physical down waiting also stores null, so PhysicalClick later gets no up flags.
        _up = (time, _waitingForUp && !(_up is (var stamp, _) && stamp == time) ? flags : null);
        _seenUp = (time, flags);
        if (!IsInjected(flags))
        {
            _waitingForUp = false;
        }
    }

    /// <summary>
    /// One <c>WM_LBUTTONDOWN</c> on the window.
    /// <paramref name="origin"/> and <paramref name="device"/> are
    /// what <c>GetCurrentInputMessageSource</c> said about the
    /// message being delivered now.
    /// </summary>
    public void WindowDown(
        int time,
        uint? origin,
        bool onButton,
        bool armed,
        uint? device = null)
    {
        var source = new SessionPanelPressSource(origin, device, null);
        // The hook edge is found by exact stamp; a message whose time matches no stored down
        // reports Seen as false.
        var hookEdge = Edge(_down, time);
        // Only a message Windows says came from hardware may press the
        // button.
        if (origin != 1 /* hardware, the only class that may be released */)
        {
            if (onButton)
            {
                Refuse(OriginReason(origin), source,
                    Press: hookEdge, Release: null);
                // Records that this non-hardware press was reported, so its matching up stays
                // silent.
                _otherDownTold = true;
            }
            return;
        }
        // A hardware down always clears the latch first, so a down off the button or before arming
        // cancels a press still held.
        _pressed = false;
        _pressDownFlags = null;
        _physicalDownTold = false;
        if (!onButton || !armed)
        {
            if (onButton)
            {
                Refuse(SessionPanelRefusalReason.TooEarly, source,
                    Press: hookEdge, Release: null);
                _physicalDownTold = true;
            }
            return;
        }
        _pressed = true;
        _pressEdge = hookEdge;
        // Takes the hook flags only when the stored down has this message's exact stamp; otherwise
        // null is passed on.
        _pressDownFlags = _down is (var stamp, var flags) && stamp == time ? flags : null;
    }

    /// <returns>True when this release is a physical click on the
    /// button, otherwise false (and the press latch is cleared whether
    /// or not the release was accepted).</returns>
    public bool WindowUp(
        int time,
        uint? origin,
        bool onButton,
        uint? device = null)
    {
        var source = new SessionPanelPressSource(origin, device, null);
        // Uses _seenUp rather than _up, so the report shows the up's flags even where _up dropped
        // them.
        var releaseEdge = ReleaseEdge(_seenUp, time);
        if (origin != 1 /* hardware, the only class that may be released */)
        {
            if (onButton && !_otherDownTold)
            {
                Refuse(OriginReason(origin), source, Press: null, Release: releaseEdge);
            }
            // Reset after every non-hardware up, so the next press's report is not suppressed.
            _otherDownTold = false;
            return false;
        }
        // The latch is read and then cleared before any check, so every hardware up ends the
        // press, whether or not it is accepted.
        bool pressed = _pressed;
        uint? pressDownFlags = _pressDownFlags;
        bool physicalDownTold = _physicalDownTold;
        _pressed = false;
        _pressDownFlags = null;
        _physicalDownTold = false;
        if (!pressed || !onButton)
        {
            // An up with no down is the matching up of an unrelated
            // press, and a press that ended off the button is a drag
            // of whatever was grabbed.
            if (pressed)
            {
                Refuse(SessionPanelRefusalReason.ReleasedOffButton, source,
                    Press: _pressEdge, Release: releaseEdge);
            }
            else if (onButton && !physicalDownTold)
            {
                Refuse(SessionPanelRefusalReason.NoPressOnButton, source,
                    Press: null, Release: releaseEdge);
            }
            return false;
        }
        // The hook's edge flags decide whether the release is a
        // physical click on the button.
        uint? upFlags = _up is (var stamp, var flags) && stamp == time ? flags : null;
        // origin is 1 here, so .Value cannot throw. The decision rests on PhysicalClick.Allows
        // with the down and up flags, either of which may be null.
        if (Galnevia.Host.Platform.Input.PhysicalClick.Allows(origin!.Value, pressDownFlags, upFlags))
        {
            return true;
        }
        // A latched press released on the button that Allows turns down is reported with both hook
        // edges.
        Refuse(SessionPanelRefusalReason.InjectedByHook, source,
            Press: _pressEdge, Release: releaseEdge);
        return false;
    }

    /// <summary>
    /// One WM_POINTERDOWN on the window; anything but a touch or pen
    /// pointer is ignored.
    /// </summary>
    public void PointerDown(
        uint pointer,
        uint? origin,
        bool onButton,
        bool armed,
        uint? device = null)
    {
        // Pointers typed as mouse or anything else return here, so a mouse click is judged only
        // through WindowDown and WindowUp.
        if (!IsTouchOrPen(pointer))
        {
            return;
        }
        var source = new SessionPanelPressSource(origin, device, pointer);
        // The hook sees no pointer press, so a hardware pointer press
        // is judged by its button and the armed state alone.
        if (origin != 1 /* hardware, the only class that may be released */)
        {
            if (onButton)
            {
                RefusePointer(OriginReason(origin), source);
                _otherDownTold = true;
            }
            return;
        }
        // A pointer press latches on the button and armed state alone, and _pressDownFlags stays
        // null because no hook flags exist for it.
        _pressed = onButton && armed;
        _pressDownFlags = null;
        _physicalDownTold = false;
        if (onButton && !armed)
        {
            RefusePointer(SessionPanelRefusalReason.TooEarly, source);
            _physicalDownTold = true;
        }
    }

    /// <returns>True when this is a hardware release on the button
    /// after a hardware press on it; otherwise false, and the latch is
    /// cleared either way.</returns>
    public bool PointerUp(
        uint pointer,
        uint? origin,
        bool onButton,
        uint? device = null)
    {
        if (!IsTouchOrPen(pointer))
        {
            return false;
        }
        var source = new SessionPanelPressSource(origin, device, pointer);
        if (origin != 1 /* hardware, the only class that may be released */)
        {
            if (onButton && !_otherDownTold)
            {
                RefusePointer(OriginReason(origin), source);
            }
            _otherDownTold = false;
            return false;
        }
        bool pressed = _pressed;
        bool physicalDownTold = _physicalDownTold;
        _pressed = false;
        _pressDownFlags = null;
        _physicalDownTold = false;
        // Accepted only when the latch was set and the release is on the button, and then only if
        // PhysicalClick.Allows agrees with no flags.
        if (pressed && onButton)
        {
            // No hook flags exist for a pointer press.
            if (Galnevia.Host.Platform.Input.PhysicalClick.Allows(origin!.Value, null, null))
            {
                return true;
            }
        }
        if (pressed)
        {
            RefusePointer(SessionPanelRefusalReason.ReleasedOffButton, source);
        }
        else if (onButton && !physicalDownTold)
        {
            RefusePointer(SessionPanelRefusalReason.NoPressOnButton, source);
        }
        return false;
    }

    /// <summary>
    /// Whether the pointer type is touch or pen: <c>PT_TOUCH</c> (2)
    /// or <c>PT_PEN</c> (3).
    /// </summary>
    public static bool IsTouchOrPen(uint pointer) => pointer is 2 or 3;

    private static bool IsInjected(uint flags) =>
        (flags & Injected) != 0;

    /// <summary>
    /// null maps to UnknownSource, 2 to InjectedMessage, and any other non-hardware value to
    /// NotFromHardware; origin 4, for example, gives NotFromHardware.
    /// </summary>
    private static SessionPanelRefusalReason OriginReason(uint? origin) => origin switch
    {
        null => SessionPanelRefusalReason.UnknownSource,
        2 => SessionPanelRefusalReason.InjectedMessage,
        _ => SessionPanelRefusalReason.NotFromHardware,
    };

    /// <summary>
    /// Edge and ReleaseEdge differ only in the tuple's flags type; a stored edge at a different
    /// stamp, or none, is reported as not seen with no flags.
    /// </summary>
    private static SessionPanelHookEdge Edge((int Time, uint? Flags)? edge, int time) =>
        edge is (var stamp, var flags) && stamp == time
            ? new SessionPanelHookEdge(true, flags)
            : new SessionPanelHookEdge(false, null);

    private static SessionPanelHookEdge ReleaseEdge((int Time, uint Flags)? edge, int time) =>
        edge is (var stamp, var flags) && stamp == time
            ? new SessionPanelHookEdge(true, flags)
            : new SessionPanelHookEdge(false, null);

    /// <summary>
    /// Refuse marks the refusal as concerning a mouse message; RefusePointer marks it false and
    /// sends no hook edges. Without a refused callback, both do nothing.
    /// </summary>
    private void Refuse(
        SessionPanelRefusalReason reason,
        SessionPanelPressSource source,
        SessionPanelHookEdge? Press,
        SessionPanelHookEdge? Release) =>
        _refused?.Invoke(new SessionPanelRefusal(
            reason, source, Hooked: true, Press, Release));

    private void RefusePointer(
        SessionPanelRefusalReason reason,
        SessionPanelPressSource source) =>
        _refused?.Invoke(new SessionPanelRefusal(
            reason, source, Hooked: false, Press: null, Release: null));
}
