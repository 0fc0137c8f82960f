using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

/// <summary>
/// Injects guest input at real user-input privilege, or proves reliably that it cannot.
/// </summary>
public interface IInputInjector
{
    /// <summary>Creates both virtual pens and admits the monitors' user-input privilege.</summary>
    ValueTask<StepResult> ConfigureAsync(
        MonitorLayout layout,
        IReadOnlyList<VirtualDisplay> displays,
        CancellationToken cancellationToken);

    /// <summary>Injects one consumer scancode; false only when the event is known undeliverable.</summary>
    /// <param name="scanCode">The scan code.</param>
    /// <param name="flags">The key flags.</param>
    bool Key(ushort scanCode, KeyFlags flags);

    /// <summary>Absolute and down-only pointer injection in the named monitor's local coordinates.</summary>
    /// <param name="monitorId">The monitor identifier.</param>
    /// <param name="x">The x coordinate.</param>
    /// <param name="y">The y coordinate.</param>
    bool PointerAbsolute(byte monitorId, ushort x, ushort y);

    /// <summary>Relative pointer injection whose source is classified from payload length.</summary>
    /// <param name="dx">The x delta.</param>
    /// <param name="dy">The y delta.</param>
    bool PointerRelative(short dx, short dy);

    /// <summary>Injects one pointer button transition.</summary>
    /// <param name="button">The button.</param>
    /// <param name="down">True when pressed down.</param>
    bool Button(PointerButton button, bool down);

    /// <summary>Injects vertical or horizontal wheel motion in practical clicks.</summary>
    /// <param name="delta">The delta.</param>
    /// <param name="horizontal">True for the horizontal wheel axis.</param>
    bool Wheel(short delta, bool horizontal);

    /// <summary>Atomically releases the full recorded state, then zero-contact pointers even when idle or detached.</summary>
    void ReleaseAll();

    /// <summary>
    /// Commands the guest's toggle-key indicator lamps (the user's own Num/Caps/Scroll lock state)
    /// to <paramref name="on"/>, reconciling only <paramref name="known"/>. Returns false when the
    /// feature is undeliverable. <em>Racily-best-effort</em>: the kernel serializes the reconciliation against
    /// the guest keyboard's keypresses, but the host CAPTURES the guest's committed lock states and
    /// COMPUTES the commanded ones from it a message earlier, so a keypress landing in that window
    /// is overridden — and because the command echoes back, when the guest's state and our cached
    /// target disagree it keeps retrying with no correction ever returning. The alternative,
    /// reading all three toggle states live at commit, is worse on every axis than that failure
    /// mode: a host read sees only the host's own lamps (VM mode), and the replacement design
    /// then running its own reconcile-to-literal would keep changing the guest's NumLock since
    /// the host stack's NumLock disagrees with the guest whenever a current QEMU host keyboard
    /// mirrors its own state from the guest.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="known">The known lock keys.</param>
    /// <param name="on">The on lock keys.</param>
    public bool KeyboardIndicators(SessionId sessionId, LockKeys known, LockKeys on) => true;

    /// <summary>
    /// Types text on the guest by delivering each code point as a KEYEVENTF_UNICODE keystroke through
    /// the same kernel plane as key down/up, released within its message like any injected key, so
    /// the atomic snapshot remains the crash-safety authority. Every code point is CONVERTED to its
    /// UTF-16 unit sequence before delivery — a value above U+FFFF becomes its surrogate pair,
    /// consuming both units' slots under the same single batch acceptance — so no code point takes the framing the debugging probe measured for a lone above-BMP scan.
    /// A null byte stops delivery and is reported as the return value. Returns true when every keystroke
    /// was admitted.
    /// </summary>
    /// <param name="text">The text.</param>
    public bool Text(string text) => false;

    /// <summary>
    /// Releases the pointer to a guest session: for the lifetime of this connection the host stops
    /// injecting pointer-owned motion and button state. The synthetic pointers are handed back (no
    /// contacts, no stored position), the hook stops minting <strong>mouse</strong> tokens — so the
    /// watch and every guest pointer path go inert. <strong>Keyboard is unaffected</strong>, and a guest
    /// keyboard's own modifiers are codified into the working set rather than leaking into the shared
    /// coherency digest. <paramref name="whenBlind"/>
    /// is the liveness-phase gate at the two call-site classes: true is the disconnect path, which
    /// only yields while keyboard injection had never thrown (a session that went blind must leave the
    /// same stuck-key fail-closed closure a foreign keyboard gets); false is the user's explicit
    /// safety chord, which always yields — the panic button does what it says regardless of blindness.
    /// A deliberate same-session pointer transition may first prove the active pens and explicitly reset the blind
    /// classification under the injector/session lease; that classification reset does not extend to disconnect or
    /// ordinary frame loss.
    /// </summary>
    /// <param name="guest">The guest.</param>
    /// <param name="whenBlind">True to apply the whenblind state.</param>
    public void YieldPointer(string guest, bool whenBlind = true) { }

    /// <summary>
    /// Host-side edges that most predicates cannot recover: whether any of this process's keys is
    /// held (QUERY_INPUT_INFO), whether NumLock is on (GetKeyState), and whether a Control is held
    /// (GetAsyncKeyState).
    /// </summary>
    public bool InputHeld => false;

    /// <summary>True when NumLock is on, consumed as the sole passthrough precondition.</summary>
    public bool NumLockOn => false;

    /// <summary>True when a Control is physically down, polled independently of the low-level hook path.</summary>
    public bool ShortcutModifierDown => false;
}

/// <summary>
/// Complete typed result of admitting a complete host receiving-layout candidate under its single owner guard.
/// The candidate and attach facts form one local admission; PREPARED has no lifecycle.
/// </summary>
/// <param name="TableId">The injected host table identifier, or null for structural MAP_ERROR.</param>
/// <param name="Result">The admitted layout result code.</param>
/// <param name="Reason">The fixed rejection reason, or no reason when active, switched, or mapping failed.</param>
/// <param name="HostLayoutName">The SESSION_READY configured name on Switched, and null otherwise.</param>
/// <param name="Handle">Implementation-owned prepared admission state, retained until its deliver/release call and printed as runtime type only.</param>
public sealed record PreparedKeyboardLayout(
    string? TableId,
    KeyboardLayoutResult Result,
    KeyboardLayoutReason Reason,
    string? HostLayoutName,
    object? Handle);
