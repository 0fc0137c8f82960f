/*
 * Wraps another supervisor link and decides, per session event, whether consumers of this wrapper
 * see it. Every call and the stop-request event go straight to the inner link. Only session events
 * pass through the intercept callback, which is given each event as the inner link raises it.
 */
using Galnevia.Host.Runtime.Supervisor;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Passes every supervisor call straight through, and forwards each <see cref="SupervisorSessionEvent"/>
/// unless the intercept callback claims it.
/// </summary>
internal sealed class FilteringSupervisorLink : ISupervisorLink, IAsyncDisposable {
  private readonly ISupervisorLink _inner;
  private readonly Func<SupervisorSessionEvent, bool> _intercept;

  public FilteringSupervisorLink(ISupervisorLink inner, Func<SupervisorSessionEvent, bool> intercept) {
    _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    _intercept = intercept ?? throw new ArgumentNullException(nameof(intercept));
    // Subscribed here and removed only in DisposeAsync. Events raised while nobody has subscribed
    // to SessionEvent are dropped.
    _inner.SessionEvent += OnSessionEvent;
  }

  public event Action<SupervisorSessionEvent>? SessionEvent;

  /// <summary>
  /// Handlers attach to the inner link itself, so stop requests never pass through the intercept.
  /// </summary>
  public event Action<SupervisorStopReason>? StopRequested {
    add => _inner.StopRequested += value;
    remove => _inner.StopRequested -= value;
  }

  public Task StartAsync(Func<Host.Core.HostSessionState> state, CancellationToken cancellationToken = default) => _inner.StartAsync(state, cancellationToken);

  public void RequestSas() => _inner.RequestSas();

  public void RequestUpdate() => _inner.RequestUpdate();

  public Task<KeyboardInstallResult> InstallKeyboardLayoutAsync(ReadOnlyMemory<byte> table, CancellationToken cancellationToken) => _inner.InstallKeyboardLayoutAsync(table, cancellationToken);

  public Task<bool> ReleaseKeyboardLayoutAsync(string klid, CancellationToken cancellationToken) => _inner.ReleaseKeyboardLayoutAsync(klid, cancellationToken);

  public ValueTask DisposeAsync() {
    // Unhooked before the inner link is disposed, so the inner link stops calling back into this
    // wrapper once disposal begins.
    _inner.SessionEvent -= OnSessionEvent;
    return _inner.DisposeAsync();
  }

  private void OnSessionEvent(SupervisorSessionEvent e) {
    // A true result claims the event and nobody downstream sees it; false forwards it. The
    // callback runs on whatever thread the inner link raises the event from.
    if (!_intercept(e)) SessionEvent?.Invoke(e);
  }
}
