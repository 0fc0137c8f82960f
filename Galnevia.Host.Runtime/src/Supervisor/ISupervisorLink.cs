/*
 * Defines the worker's side of the supervisor channel: events for session arrivals and departures
 * and for stop requests, a start call, and requests to the supervisor. RequestUpdate and the
 * keyboard layout methods have default bodies that do nothing, report Unavailable or return false,
 * so an implementation may leave them out.
 */
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>What the supervisor reports to the worker as sessions arrive and leave.</summary>
public readonly record struct SupervisorSessionEvent(
    SupervisorSessionEventKind Kind,
    int SessionId);

/// <summary>
/// The worker's end of the channel to its supervisor.
/// </summary>
public interface ISupervisorLink : IAsyncDisposable
{
  event Action<SupervisorSessionEvent> SessionEvent;

  event Action<SupervisorStopReason> StopRequested;

  /// <summary>
  /// The session state is handed over as a function, so the link can obtain it at any time rather
  /// than only once at start.
  /// </summary>
  Task StartAsync(
      Func<HostSessionState> state,
      CancellationToken cancellationToken = default);

  void RequestSas();

  void RequestUpdate() { }

  /// <summary>
  /// Asks the supervisor to install a keyboard layout built from <paramref name="table" />.
  /// </summary>
  Task<KeyboardInstallResult> InstallKeyboardLayoutAsync(
      ReadOnlyMemory<byte> table,
      CancellationToken cancellationToken) =>
      Task.FromResult(KeyboardInstallResult.Unavailable);

  /// <summary>
  /// Asks the supervisor to withdraw the keyboard layout <paramref name="klid" />.
  /// </summary>
  Task<bool> ReleaseKeyboardLayoutAsync(
      string klid,
      CancellationToken cancellationToken) =>
      Task.FromResult(false);
}
