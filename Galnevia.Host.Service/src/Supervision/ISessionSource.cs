/*
 * Supplies the active console session id and a change event, plus lock and shell queries whose
 * defaults report unknown (null) and not running (false).
 */
using Galnevia.Host.Runtime.Supervisor;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Where session changes come from. Events are delivered on the supervisor's single execution context.
/// </summary>
public interface ISessionSource
{
    int? ActiveConsoleSessionId { get; }

    event Action<SupervisorSessionEvent> Changed;

    bool? IsLocked(int sessionId) => null;

    bool ShellRuns(int sessionId) => false;
}
