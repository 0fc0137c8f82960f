/*
 * Covers the virtual display contract and helpers used around it. RefreshCap clamps a layout to a
 * controller's refresh limit. PointerYield picks an account name for gaming sessions.
 * PositionedPointerInput orders pointer moves against button presses before passing them to an
 * IInputInjector.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Core;

public sealed record VirtualDisplay(
    byte MonitorId,
    long AdapterLuid,
    uint TargetId,
    string DeviceName,
    bool Physical = false,
    bool Rotated = false);

public interface IVirtualDisplayController
{
    ValueTask<StepResult<IReadOnlyList<VirtualDisplay>>> CreateAsync(MonitorLayout layout, CancellationToken cancellationToken);
    ValueTask<StepResult> RemoveAllAsync(CancellationToken cancellationToken);

    // Interval at which KeepAlive must be called while displays are up; null when the driver
    // needs no refresh.
    TimeSpan? KeepAliveInterval { get; }
    void KeepAlive();

    // Highest refresh rate the displays may be created with; 0 or less means no cap.
    int MostRefreshHz => 0;
}

// Software mode is Desktop Duplication, which stays at 60 Hz.
public static class RefreshCap
{
    public const int SoftwareDesktopHz = 60;

    /// <summary>
    /// Returns the same layout object when there is no cap or no monitor exceeds it. Otherwise
    /// every monitor is clamped: with a cap of 60, a 144 Hz monitor becomes 60 and a 50 Hz one
    /// stays 50.
    /// </summary>
    public static MonitorLayout Cap(MonitorLayout layout, int mostHz)
    {
        if (mostHz <= 0 || layout.Monitors.All(m => m.RefreshHz <= mostHz)) return layout;
        return new MonitorLayout(layout.Monitors.Select(m =>
            m with { RefreshHz = (ushort)Math.Min(m.RefreshHz, mostHz) }).ToArray());
    }
}

public readonly record struct PointerYield(string Name, bool WhenBlind)
{
    /// <summary>
    /// Sessions that are not open (shown) get default, with a null name and false. A guest always wins with
    /// WhenBlind true. Otherwise the owner's account is used, or the client name when there is no
    /// owner, with WhenBlind set unless the console account matches.
    /// </summary>
    public static PointerYield Of(RemoteSessionRequest request, WindowsAccountMatch console = WindowsAccountMatch.Same)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Mode != SessionMode.Open) return default;
        if (request.Guest is { } guest) return new(guest.Account, true);
        return new(request.Owner?.Account ?? request.ClientName, console != WindowsAccountMatch.Same);
    }
}

sealed class PositionedPointerInput
{
    PointerPositionMessage? _pending;
    ulong _latestMove, _latestPosition, _lastButton, _appliedButton;

    public bool Move(PointerPositionMessage position, IInputInjector injector)
    {
        // Moves and buttons share one sequence space. A move is dropped if it is not newer than
        // the last applied position, which a button also advances, or not newer than the newest
        // move seen.
        if (position.Sequence <= _latestPosition || position.Sequence <= _latestMove) return false;
        _latestMove = position.Sequence;
        // A move sent after a button that has not yet been applied waits in the single pending
        // slot, replacing any older waiting move.
        if (position.AfterButtonSequence > _appliedButton) { _pending = position; return false; }
        _pending = null;
        _latestPosition = position.Sequence;
        return injector.PointerAbsolute(position.MonitorId, position.X, position.Y);
    }

    public bool Button(ButtonAtMessage button, IInputInjector injector)
    {
        if (button.Sequence <= _lastButton) return false;
        _lastButton = button.Sequence;
        _latestPosition = Math.Max(_latestPosition, button.Sequence);
        // A release is still sent when positioning fails; a press is not.
        var located = !button.HasPosition
            || injector.PointerAbsolute(button.MonitorId, button.X, button.Y)
            || !button.Down;
        var applied = located && injector.Button(button.Button, button.Down);
        if (_pending is { Sequence: var pointer } && pointer <= _latestPosition) _pending = null;
        if (!applied) return false;
        _appliedButton = button.Sequence;
        // The waiting move is replayed once its button applies. For example, move 5 sent after
        // button 4 waits until button 4 succeeds, then is injected.
        if (_pending is { } position && position.AfterButtonSequence <= _appliedButton)
        {
            _pending = null;
            _latestPosition = position.Sequence;
            injector.PointerAbsolute(position.MonitorId, position.X, position.Y);
        }
        return true;
    }
}
