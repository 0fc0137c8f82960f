/*
 * Implements the supervisor link as an inert one: start and dispose finish at once, and the
 * session and stop events drop every handler so they can never fire. The only live path is
 * RequestSas, which counts each call and relays it to any SasRequested subscriber.
 */
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>
/// The link used when the broker is not the production executable:
/// the installer deliberately starts it without <c>--supervised</c>
/// (test seam), and tests seat it directly. Publishes nothing and absorbs
/// every command, so the session serves exactly as it would with no tray
/// attached. One instance is shared by every co-host: the later start is a
/// no-op, so the earlier disposal stops nothing either.
/// </summary>
public sealed class NullSupervisorLink : ISupervisorLink
{
    /// <summary>
    /// Written only through Interlocked and read through Volatile.Read, so a count taken on another
    /// thread sees every finished increment.
    /// </summary>
    private int _sasRequests;

    /// <summary>Deliberately never raised — see the type doc.</summary>
    public event Action<SupervisorSessionEvent>? SessionEvent
    {
        // Empty accessors store no handler, so there is nothing to invoke.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public event Action<SupervisorStopReason>? StopRequested
    {
        // Same as SessionEvent: a subscription is accepted and kept nowhere.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public event Action? SasRequested;

    /// <summary>Test seam: how many Ctrl+Alt+Del sequences were delegated.</summary>
    public int SasRequests => Volatile.Read(ref _sasRequests);

    /// <inheritdoc />
    public Task StartAsync(
        Func<HostSessionState> state,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Forwards the combo to whatever is seated as its receiver — nothing
    /// in the headless/test shape, the single subscriber otherwise. Counts
    /// every delegation regardless, so a seam test can see the
    /// combo→RequestSas→receiver chain end to end without a session.
    /// </summary>
    public void RequestSas()
    {
        // Counted before the invoke, so a call still counts with no subscriber or a throwing one.
        Interlocked.Increment(ref _sasRequests);
        // Subscriber exceptions never reach the caller; a throw does skip any later handlers in
        // the invocation list.
        try { SasRequested?.Invoke(); }
        catch (Exception) { }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
