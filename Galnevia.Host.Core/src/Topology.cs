/*
 * Decides at a visible session start whether the screen is locked, and later attributes an unlock
 * to the client, to the person at the host or to neither. The request is classed as owner, trusted
 * or allowed. That class is combined with the PC's lock state, the panel and the always-lock
 * setting, and the console comparison is called only when the outcome depends on it. For an
 * unlock, the client's typing moment can first be moved back to the unlock moment. It is then
 * compared with the host's own input against the unlock moment on the monotonic timestamp clock.
 */
namespace Galnevia.Host.Core;

/// <summary>
/// The decision taken when a session starts visibly.
/// </summary>
/// <param name="Lock">Whether the screen is to be locked.</param>
/// <param name="Who">Whose session is starting.</param>
/// <param name="Pc">Whether the PC was locked at the start, or whether that could not be read.</param>
/// <param name="Console">The console account compared against the client's, when the comparison ran;
/// <c>null</c> otherwise.</param>
/// <param name="BySwitch">Whether the lock was forced by the always-lock setting.</param>
/// <param name="NoPanel">Whether the panel could not be shown.</param>
internal readonly record struct VisibleStartDecision(
    bool Lock, VisibleWho Who, PcLock Pc, WindowsAccountMatch? Console, bool BySwitch, bool NoPanel)
{
    /// <summary>Whether the screen is locked at the end: by the decision, or because the PC already was.</summary>
    public bool LockAtEnd => Lock || Pc == PcLock.Locked;
}

internal static class VisibleStart
{
    /// <summary>
    /// Who is starting the session: the owner when there is no guest, otherwise a trusted client or an
    /// allowed one.
    /// </summary>
    /// <param name="request">The session's request.</param>
    public static VisibleWho WhoOf(RemoteSessionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The owner is recognised by having no guest; among guests, trust alone decides between
        // trusted and allowed.
        return request.Guest is not { } guest ? VisibleWho.Owner
            : guest.ByTrust ? VisibleWho.Trusted
            : VisibleWho.Allowed;
    }

    /// <summary>
    /// The decision of the visible start: whether the screen is locked, and the console comparison when it
    /// was needed.
    /// </summary>
    /// <param name="who">Whose session is starting.</param>
    /// <param name="pc">Whether the host's computer is locked at the start, or whether that could not be read.</param>
    /// <param name="panel">Whether the panel was shown.</param>
    /// <param name="console">Compares the account the host's console shows with the client's, asked only when
    /// the PC is unlocked and the client is not an allowed one.</param>
    /// <param name="alwaysLock">The lock-the-screen setting; when on, the lock is forced.</param>
    public static VisibleStartDecision Decide(VisibleWho who, PcLock pc, bool panel,
        Func<WindowsAccountMatch> console, bool alwaysLock)
    {
        ArgumentNullException.ThrowIfNull(console);

        // The setting wins before the PC's state is looked at. The console is never compared, and
        // NoPanel stays false even when the panel was not shown.
        if (alwaysLock)
        {
            return new VisibleStartDecision(true, who, pc, null, true, false);
        }

        switch (pc)
        {
            // A PC that is already locked is not locked again, yet the screen is still locked at
            // the end, because LockAtEnd also counts a locked PC.
            case PcLock.Locked:
                return new VisibleStartDecision(false, who, pc, null, false, false);

            case PcLock.Unlocked:
                // An allowed client on an unlocked PC never causes a lock, and the console is not
                // asked.
                if (who == VisibleWho.Allowed)
                {
                    return new VisibleStartDecision(false, who, pc, null, false, false);
                }

                // This is the only place the console comparison runs, so its cost is paid only for
                // an owner or a trusted client on an unlocked PC.
                WindowsAccountMatch shown = console();

                // The screen locks if the panel is missing or the console shows a different
                // account. Example: the owner, a shown panel and a matching account give no lock,
                // while a missing panel always locks and sets NoPanel.
                return new VisibleStartDecision(!panel || shown != WindowsAccountMatch.Same, who, pc, shown,
                    false, !panel);

            // This also covers any PcLock value without its own case.
            default:
                // The PC's state could not be read: lock.
                return new VisibleStartDecision(true, who, pc, null, false, false);
        }
    }

    /// <summary>
    /// The moment the client is taken to have typed: the unlock moment when the typing moment is later than
    /// the unlock, is the kept login's taken moment, and that login began at or before the unlock; otherwise
    /// the typing moment unchanged.
    /// </summary>
    public static long TypingFor(long unlockAt, long typingAt, long keptLoginBegan, long keptLoginTaken)
        => typingAt > unlockAt && keptLoginTaken >= 0 && typingAt == keptLoginTaken && keptLoginBegan >= 0
            && keptLoginBegan <= unlockAt
            ? unlockAt
            : typingAt;

    /// <summary>
    /// Who caused an unlock: the client when only its typing is within the window, the person at the host
    /// when only the host's own input is, and unclear when both or neither are, or when the guard was blind.
    /// </summary>
    /// <param name="unlockAt">The attempt's moment on the monotonic clock.</param>
    /// <param name="typingAt">The client's presumed typing moment, or a negative value for unknown.</param>
    /// <param name="physicalAt">The last movement of the host's own input, or a negative value for
    /// unknown.</param>
    /// <param name="guardBlind">Whether the guard had gone blind to the unlocked desk.</param>
    /// <param name="window">How near a moment must be to count as this attempt's cause.</param>
    /// <param name="time">The provider whose elapsed time separates the moments.</param>
    public static UnlockBy WhoUnlocked(
        long unlockAt,
        long typingAt,
        long physicalAt,
        bool guardBlind,
        TimeSpan window,
        System.TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);

        // A blind guard gives unclear before any moment is weighed, even when the timing alone
        // would point at someone.
        if (guardBlind)
        {
            return UnlockBy.Unclear;
        }

        // GetElapsedTime turns the timestamp difference into a span. An unknown typing moment
        // becomes the largest span, so it can never fall within the window.
        TimeSpan SinceTyping = typingAt >= 0 ? time.GetElapsedTime(typingAt, unlockAt) : TimeSpan.MaxValue;
        // Typing after the unlock gives a negative span and does not count. Example: with a 2 s
        // window, typing 1.5 s before the unlock counts, and typing 3 s before does not.
        bool Client = typingAt >= 0 && SinceTyping >= TimeSpan.Zero && SinceTyping <= window;
        // Unlike typing, a host input moment later than the unlock gives a negative span and still
        // counts as within the window.
        bool Host = physicalAt >= 0 && time.GetElapsedTime(physicalAt, unlockAt) <= window;

        // Example: with a 2 s window, typing 0.5 s before and host input 10 s before give the
        // client; evidence on both sides, or on neither, gives unclear.
        return Client && !Host ? UnlockBy.Client
            : Host && !Client ? UnlockBy.PersonWithEvidence
            : UnlockBy.Unclear;
    }
}
