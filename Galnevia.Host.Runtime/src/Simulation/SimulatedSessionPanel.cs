/*
 * Stands in for the on-screen session panel. ShowAsync records each content shown and keeps the
 * latest as Current along with its sharing callback; HideAsync clears both and counts the hide.
 * Tests drive the panel's events by hand: PressDisconnect raises DisconnectPressed for the session
 * showing now, and Lose takes the panel down and raises Lost. FailWith makes shows fail without
 * recording anything, and ShowsWaitFor holds a show back until a task finishes, so a test can
 * observe the host while a show is pending.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// The panel a test shows and presses and loses by hand - it shows nothing, only what it was last
/// shown, and presses a button only while something is shown, the way the real one has no button
/// up. Shows by any room at any time: which room gets the screen is the host's to decide.
/// </summary>
public sealed class SimulatedSessionPanel : ISessionPanel
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Every successful show in order; hiding or losing the panel never removes anything from it.
    /// </summary>
    private readonly List<SessionPanelContent> _shown = [];
    /// <summary>
    /// Set by each successful show and cleared on hide or loss, so Sharing gives the default value
    /// while nothing is showing.
    /// </summary>
    private Func<SessionSharing>? _sharing;
    /// <summary>
    /// Incremented with Interlocked outside the lock and read with Volatile.
    /// </summary>
    private int _hides;

    /// <inheritdoc />
    public event Action<SessionId>? DisconnectPressed;

    /// <inheritdoc />
    public event Action<SessionId, string>? Lost;

    /// <summary>Gets or sets what a show fails with, or <see langword="null"/> for a show that works.</summary>
    public string? FailWith { get; set; }

    /// <summary>Gets what it has been told to show, oldest first, so a test reads move by move what happened.</summary>
    public IReadOnlyList<SessionPanelContent> Shown
    {
        get { using (_gate.EnterScope()) { return [.. _shown]; } }
    }

    /// <summary>Gets what it is showing now, the move nothing followed, or <see langword="null"/> while it is hidden.</summary>
    public SessionPanelContent? Current { get; private set; }

    /// <summary>Gets how many times it has been hidden, showing or not.</summary>
    public int Hides => Volatile.Read(ref _hides);

    /// <summary>Gets what it reads its sharing with - what the disconnect button asks.</summary>
    public SessionSharing Sharing
    {
        // The callback is copied under the lock and called outside it, so a callback that reaches
        // back into the panel does not run while the lock is held.
        get { Func<SessionSharing>? read; using (_gate.EnterScope()) { read = _sharing; } return read is null ? default : read(); }
    }

    /// <summary>Gets or sets something that has to finish before the next show answers.</summary>
    public Task? ShowsWaitFor { get; set; }

    /// <inheritdoc />
    public ValueTask<StepResult> ShowAsync(SessionPanelContent content, Func<SessionSharing> sharing, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(sharing);
        // Read once per call, so changing it later does not affect a show already waiting; a
        // faulted or cancelled wait task makes that show throw rather than return a failure.
        Task? wait = ShowsWaitFor;
        return wait is null
            ? ValueTask.FromResult(Show(content, sharing))
            : new ValueTask<StepResult>(ShowLaterAsync(wait, content, sharing));
    }

    private async Task<StepResult> ShowLaterAsync(Task wait, SessionPanelContent content, Func<SessionSharing> sharing)
    {
        await wait.ConfigureAwait(false);
        return Show(content, sharing);
    }

    private StepResult Show(SessionPanelContent content, Func<SessionSharing> sharing)
    {
        using (_gate.EnterScope())
        {
            // FailWith is read at show time, after any wait, and a failed show leaves Shown,
            // Current and the sharing callback as they were.
            if (FailWith is { } failure)
            {
                return StepResult.Failure(failure);
            }

            _shown.Add(content);
            Current = content;
            _sharing = sharing;
            return StepResult.Success;
        }
    }

    /// <inheritdoc />
    public ValueTask<StepResult> HideAsync(CancellationToken cancellationToken)
    {
        using (_gate.EnterScope())
        {
            Current = null;
            _sharing = null;
        }

        // Hides are counted even when nothing was showing.
        Interlocked.Increment(ref _hides);
        return ValueTask.FromResult(StepResult.Success);
    }

    /// <summary>Presses the button on what is showing now - the room's voicer picked the disconnect button's one option.</summary>
    public void PressDisconnect()
    {
        // Pressing while nothing is shown does nothing.
        if (Current is { } move)
        {
            DisconnectPressed?.Invoke(move.SessionId);
        }
    }

    /// <summary>Loses whatever is showing now, taking it down the way a surface that stops being drawn does.</summary>
    public void Lose(string why)
    {
        SessionPanelContent? lost;
        using (_gate.EnterScope())
        {
            // The panel is cleared under the lock, and Lost is raised after the lock is released,
            // only if something was showing.
            lost = Current;
            Current = null;
            _sharing = null;
        }

        if (lost is not null)
        {
            Lost?.Invoke(lost.SessionId, why);
        }
    }
}
